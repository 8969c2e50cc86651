using System.Text.Json.Serialization;

namespace Evretec.LdapHost.Ldap;

/// <summary>
/// LDAP metadata resolved for a <c>qualify</c> request.
///
/// <para>
/// Every implementation — <see cref="MockLdapProvider"/>, <see cref="ActiveDirectoryLdapProvider"/>, and
/// <see cref="EntraIdLdapProvider"/> — produces an instance of this class: department and office from the
/// corresponding directory attributes, the OU path, and the ordered group memberships. The wire
/// format mirrors the JS bridge qualify request so the browser side can forward it unchanged.
/// </para>
/// </summary>
public sealed class LdapPayload
{
    /// <summary>
    /// Null when the directory has no value; providers never fill in a default.
    /// </summary>
    [JsonPropertyName("department")]
    public string? Department { get; init; }

    [JsonPropertyName("office")]
    public string? Office { get; init; }

    /// <summary>OU components (e.g. <c>["Product", "Engineering", "Backend"]</c>).</summary>
    [JsonPropertyName("ou")]
    public IReadOnlyList<string> Ou { get; init; } = Array.Empty<string>();

    /// <summary>Group memberships, ordered by the Directory Service's <c>memberOf</c> order.</summary>
    [JsonPropertyName("groups")]
    public IReadOnlyList<LdapGroup> Groups { get; init; } = Array.Empty<LdapGroup>();
}

/// <summary>
/// A single group membership entry. <see cref="Key"/> is the opaque hashed identifier; <see cref="Ou"/> carries
/// the group's own OU path when derivable (on-prem AD groups parse their <c>distinguishedName</c>;
/// Entra ID groups use <c>onPremisesDistinguishedName</c> when present and omit otherwise). Most
/// providers return groups in directory-service order; downstream bridge sorts by specificity
/// before emitting a rule context.
/// </summary>
public sealed class LdapGroup
{
    [JsonPropertyName("key")]
    public required string Key { get; init; }

    /// <summary>
    /// Empty when the group's DN has no OU components or the group has no DN.
    /// </summary>
    [JsonPropertyName("ou")]
    public IReadOnlyList<string> Ou { get; init; } = Array.Empty<string>();
}
