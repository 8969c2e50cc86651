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
        // Tiers run in order and stop at the first non-null result.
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
        // The third tier gives no reason, and that null does not replace the earlier "second".
        Assert.Equal("second", chain.LastFailureReason);
    }
}

public sealed class DistinguishedNameTests
{
    /// <summary>
    /// Escaped commas stay in the value, and attribute names match in any case with spaces trimmed.
    /// maxDepth caps the count, empty or blank OU values are skipped without counting, and CN and
    /// DC parts are dropped.
    /// </summary>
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

        // The key is g_ plus six lowercase hex digits. It repeats for one DN and differs here for
        // a changed DN.
        Assert.Matches("^g_[0-9a-f]{6}$", group.Key);
        Assert.Equal(group.Key, MockLdapProvider.BuildGroup(dn).Key);
        Assert.NotEqual(group.Key, MockLdapProvider.BuildGroup(dn.Replace("Engineers", "Admins")).Key);
        Assert.Equal(new[] { "Engineering", "Product" }, group.Ou);
    }
}

/// <summary>
/// ActiveDirectoryLdapProvider's own rules, run against the LDIF directory named by
/// LDAP_HOST_DIRECTORY (the stand-in off Windows).
/// </summary>
[Collection(ProcessStateCollection.Name)]
public sealed class ActiveDirectoryLdapProviderTests : IDisposable
{
    internal const string UserDn = @"CN=Dana Test,OU=Backend,OU=Engineering\, R&D,DC=example,DC=corp";
    internal const string EngineersDn = "CN=Engineers,OU=Groups,OU=Engineering,DC=example,DC=corp";
    internal const string VpnDn = "CN=VPN Users,OU=Groups,DC=example,DC=corp";

    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LDAP_HOST_DIRECTORY", null);
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Writes a directory holding someone else and then the current user with the given lines.
    /// </summary>
    internal static string WriteDirectory(string dir, params string[] userLines)
    {
        var path = Path.Combine(dir, "directory.ldif");
        // Another user's record comes first and the current user's name is upper-cased, so the
        // provider must skip records and match names ignoring case.
        File.WriteAllLines(path, [
            "# another user comes first",
            "dn: CN=Other,OU=Sales,DC=example,DC=corp",
            "sAMAccountName: someone-else",
            "department: Sales",
            "",
            $"sAMAccountName: {Environment.UserName.ToUpperInvariant()}",
            .. userLines,
        ]);
        return path;
    }

    [Fact]
    public void UserWithAttributes_GivesTheAdPayload()
    {
        Environment.SetEnvironmentVariable("LDAP_HOST_DIRECTORY", WriteDirectory(_dir,
            $"dn: {UserDn}",
            "department: Engineering",
            "physicalDeliveryOfficeName: Copenhagen HQ",
            $"memberOf: {EngineersDn}",
            $"memberOf: {VpnDn}"));

        var result = new ActiveDirectoryLdapProvider().Fetch();

        Assert.Equal("ad", result!.Source);
        Assert.Equal("Engineering", result.Payload.Department);
        Assert.Equal("Copenhagen HQ", result.Payload.Office);
        // OUs run leaf first, with the escaped comma unescaped.
        Assert.Equal(new[] { "Backend", "Engineering, R&D" }, result.Payload.Ou);
        // Group keys equal the mock's BuildGroup keys, in memberOf order.
        Assert.Equal(
            new[] { MockLdapProvider.BuildGroup(EngineersDn).Key, MockLdapProvider.BuildGroup(VpnDn).Key },
            result.Payload.Groups.Select(g => g.Key));
    }

    [Fact]
    public void UserWithoutAttributes_IsRefused()
    {
        // A record with only displayName has none of the payload attributes.
        Environment.SetEnvironmentVariable("LDAP_HOST_DIRECTORY", WriteDirectory(_dir, "displayName: Dana Test"));
        var provider = new ActiveDirectoryLdapProvider();

        Assert.Null(provider.Fetch());
        Assert.Contains("none of department, office", provider.LastFailureReason);
    }

    [Fact]
    public void LocalAccount_IsRefused()
    {
        // With no directory named, the provider refuses, and its reason points at the local
        // account database.
        Environment.SetEnvironmentVariable("LDAP_HOST_DIRECTORY", null);
        var provider = new ActiveDirectoryLdapProvider();

        Assert.Null(provider.Fetch());
        Assert.Contains("local Windows account database (SAM)", provider.LastFailureReason);
    }
}
