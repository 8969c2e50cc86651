using Evretec.LdapHost.Ldap;

namespace Evretec.LdapHost.Tests;

public sealed class FallbackLdapProviderTests
{
    [Fact]
    public void FirstResultWins_AndLaterTiersAreNotCalled()
    {
        var empty = new FuncProvider(() => null, "no directory");
        var found = new FuncProvider(() => new LdapResult(new LdapPayload(), "ad"));
        var later = new FuncProvider(() => throw new InvalidOperationException("not reached"));

        var result = new FallbackLdapProvider(empty, found, later).Fetch();

        Assert.Equal("ad", result!.Source);
        Assert.Equal((1, 1, 0), (empty.Calls, found.Calls, later.Calls));
    }

    [Fact]
    public void AllTiersEmpty_KeepsTheLastReasonGiven()
    {
        var chain = new FallbackLdapProvider(
            new FuncProvider(() => null, "first"),
            new FuncProvider(() => null, "second"),
            new FuncProvider(() => null));

        Assert.Null(chain.Fetch());
        Assert.Equal("second", chain.LastFailureReason);
    }
}

public sealed class DistinguishedNameTests
{
    [Theory]
    [InlineData(@"CN=Alice,OU=Sales\, EMEA,OU=Corp,DC=example,DC=corp", 10, new[] { "Sales, EMEA", "Corp" })]
    [InlineData("CN=Bob,ou=Eng, Ou = Product ,DC=x", 10, new[] { "Eng", "Product" })]
    [InlineData("OU=A,OU=B,OU=C,OU=D", 2, new[] { "A", "B" })]
    [InlineData("OU=,OU=A,OU= ,OU=B", 2, new[] { "A", "B" })]
    [InlineData("CN=NoOus,DC=x", 10, new string[0])]
    public void ParseOuComponents_KeepsOuValuesInOrder(string dn, int maxDepth, string[] expected)
    {
        Assert.Equal(expected, MockLdapProvider.ParseOuComponents(dn, maxDepth));
    }

    [Fact]
    public void GroupKey_IsAStableShortHashOfTheDn()
    {
        const string dn = "CN=Evretec-Engineers,OU=Engineering,OU=Product,DC=example,DC=corp";

        var group = MockLdapProvider.BuildGroup(dn);

        Assert.Matches("^g_[0-9a-f]{6}$", group.Key);
        Assert.Equal(group.Key, MockLdapProvider.BuildGroup(dn).Key);
        Assert.NotEqual(group.Key, MockLdapProvider.BuildGroup(dn.Replace("Engineers", "Admins")).Key);
        Assert.Equal(new[] { "Engineering", "Product" }, group.Ou);
    }
}
