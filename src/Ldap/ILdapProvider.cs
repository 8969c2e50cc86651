namespace Evretec.LdapHost.Ldap;

/// <summary>
/// Provides the LDAP payload for a Evretec <c>qualify</c> request.
///
/// Implementations must be thread-safe; the host calls Fetch() exactly once per request but the same provider
/// instance is reused across the lifetime of the native host process.
///
/// Any failure to determine LDAP data MUST result in null (never a fabricated default). The native-messaging
/// handler surfaces null via the {success: false} envelope so the caller falls back to "no rule
/// context" automatically.
/// </summary>
public interface ILdapProvider
{
    /// <summary>
    /// Returns the LDAP result for the current environment, or null if no data could be determined.
    /// </summary>
    LdapResult? Fetch();

    /// <summary>
    /// Optional diagnostic surfaced by providers that wish to explain why Fetch() returned null. Null when
    /// the provider has nothing specific to report beyond the generic null contract.
    /// </summary>
    string? LastFailureReason { get; }

    /// <summary>
    /// Account UPNs the active authentication source (today: WAM, used by the Entra provider) exposed
    /// during the most recent <see cref="Fetch"/> attempt. Surfaced into the diagnostic so a
    /// misconfigured-tenant Entra failure clearly shows whether WAM had any account at all (empty array
    /// → no Microsoft / Entra account bound to the current Windows session, most likely). Providers that
    /// don't use WAM return an empty array.
    /// </summary>
    IReadOnlyList<string> LastWamAccountUpns { get; }
}

/// <summary>
/// Envelope returned by <see cref="ILdapProvider.Fetch"/>: the actual LDAP payload + its source tag
/// (<c>"ad"</c>, <c>"entra"</c> or <c>"mock"</c>) for diagnostics.
/// </summary>
public sealed record LdapResult(LdapPayload Payload, string Source);
