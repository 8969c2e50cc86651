using System.Text.Json.Serialization;
using Evretec.LdapHost.Ldap;

namespace Evretec.LdapHost.NativeMessaging;

/// <summary>
/// Success envelope carrying <c>source</c>, <c>fetchedAt</c>, <c>ttlSec</c>,
/// and <c>ldap</c>.
/// </summary>
public sealed class HostSuccessResponse
{
    /// <summary>
    /// Copied from the request. Null in --dry-run output and for requests that could not be parsed.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("source")]
    public required string Source { get; init; }

    /// <summary>
    /// The time the data was fetched, not when the response was built. Cache hits replay the
    /// original value.
    /// </summary>
    [JsonPropertyName("fetchedAt")]
    public required DateTimeOffset FetchedAt { get; init; }

    /// <summary>
    /// In seconds. Fresh fetches set 3600 (one hour), and cache hits pass through the stored value.
    /// </summary>
    [JsonPropertyName("ttlSec")]
    public required int TtlSec { get; init; }

    [JsonPropertyName("ldap")]
    public required LdapPayload Ldap { get; init; }

    /// <summary>
    /// Get-only with an initializer, so every success envelope serializes "ok": true and no caller
    /// can change it.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; } = true;
}

/// <summary>
/// Error envelope.
/// </summary>
public sealed class HostErrorResponse
{
    /// <summary>
    /// Null for framing errors and for JSON that failed to parse, since there is no request to
    /// echo.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    /// <summary>
    /// Fixed at false, mirroring the success envelope, so ok alone separates the two shapes.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; } = false;

    /// <summary>One of: bad_request, unknown_type, unavailable, internal, framing.</summary>
    [JsonPropertyName("error")]
    public required string Error { get; init; }

    /// <summary>
    /// May carry raw exception text from deserialization, framing or the provider.
    /// </summary>
    [JsonPropertyName("message")]
    public string? Message { get; init; }

    /// <summary>
    /// Provider's most recent failure reason. Surfaced verbatim by
    /// `--dry-run` so the user can see exactly why the host couldn't
    /// produce a payload (e.g. "Failed to query AD: …") instead of just
    /// the generic "did not produce a payload" filler.
    /// </summary>
    [JsonPropertyName("reason")]
    public string? Reason { get; init; }

    /// <summary>
    /// Machine + user state captured at error time. Populated by
    /// `--dry-run` only (the message loop never sets it). Helps
    /// users self-diagnose "AD unavailable" situations where the host
    /// silently fell through to Entra sign-in — `appearsDomainJoined`
    /// will say false, `wamAccounts` will tell them what Windows was
    /// willing to hand back. That empty pair is what an Entra-joined
    /// device with the user not signed in looks like; surfacing it is
    /// strictly better than emitting a blank LDAP block.
    /// </summary>
    [JsonPropertyName("environment")]
    public HostDiagnosticEnvironment? Environment { get; init; }
}

/// <summary>
/// Machine snapshot embedded in `--dry-run` output when the host could
/// not produce an LDAP payload. Allows users to copy a single paste-able
/// diagnostic and share verbatim with the Evretec support channel.
/// </summary>
public sealed class HostDiagnosticEnvironment
{
    /// <summary>
    /// Each field is null when reading it threw. One failure does not blank the others.
    /// </summary>
    [JsonPropertyName("userName")]
    public string? UserName { get; init; }

    /// <summary>
    /// Value of <c>%USERDOMAIN%</c>. On AD joined hosts where the user's
    /// SID resolves through the domain, this is the NetBIOS domain (e.g.
    /// "CORP"). On Entra-joined hosts it's typically the machine name.
    /// </summary>
    [JsonPropertyName("userDomainName")]
    public string? UserDomainName { get; init; }

    /// <summary>
    /// Compared case-insensitively against UserDomainName to derive AppearsDomainJoined.
    /// </summary>
    [JsonPropertyName("machineName")]
    public string? MachineName { get; init; }

    /// <summary>
    /// True when <c>UserDomainName</c> differs from <c>MachineName</c> —
    /// the same heuristic the AD provider applies before attempting a
    /// real domain-controller query.
    /// </summary>
    [JsonPropertyName("appearsDomainJoined")]
    public bool AppearsDomainJoined { get; init; }

    /// <summary>
    /// DNS domain name from <c>IPGlobalProperties</c>. Useful for telling
    /// "domain-joined but AD query failed due to network/DC issue" apart
    /// from "not domain joined at all".
    /// </summary>
    [JsonPropertyName("dnsDomainName")]
    public string? DnsDomainName { get; init; }

    /// <summary>
    /// Every UPN the WAM cascade walked during the last fetch attempt.
    /// Null when WAM was not consulted or returned no accounts.
    /// </summary>
    [JsonPropertyName("wamAccounts")]
    public List<string>? WamAccounts { get; init; }
}
