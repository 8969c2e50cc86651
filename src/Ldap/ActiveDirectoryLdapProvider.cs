using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Evretec.LdapHost.Ldap;

/// <summary>
/// Reads department, office, OU, and group memberships for the current Windows session from the on-premises
/// Active Directory server via System.DirectoryServices.
///
/// <para>
/// Note: System.DirectoryServices.AccountManagement is wrapped in Windows only;
/// the provider returns null on non-Windows (Entra provider is the alternate for non-domain-joined devices).
/// No password is provided or stored — the integrated security token in the current Windows session carries
/// authentication.
/// </para>
///
/// <para>
/// Scope is the current logged-in Windows user only (UserPrincipal.Current). All failure modes return null
/// and the cascade falls through to the Entra provider or the mock provider — never throws.
/// </para>
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ActiveDirectoryLdapProvider : ILdapProvider
{
    /// <summary>
    /// RefreshCache below fetches exactly these attributes in one round trip; a name read later but
    /// missing here is fetched separately on first access.
    /// </summary>
    private static readonly string[] LoadedAttributes =
    {
        "department",
        "physicalDeliveryOfficeName",
        "distinguishedName",
        "memberOf",
    };

    /// <summary>
    /// Diagnostic string populated on every failure path. Read by the native-messaging handler to
    /// surface the exception class + message to the browser-side debug log instead of leaving
    /// "execution failed" as the only signal on Entra-joined machines.
    /// </summary>
    public string? LastFailureReason { get; private set; }

    /// <summary>
    /// The on-premise AD path has no WAM account-picker — return empty for these.
    /// </summary>
    public IReadOnlyList<string> LastWamAccountUpns => Array.Empty<string>();

    public LdapResult? Fetch()
    {
        // Cleared first so a reason left over from an earlier call never shows up beside a
        // successful result.
        LastFailureReason = null;
        return TryFetchOnWindows();
    }

    private LdapResult? TryFetchOnWindows()
    {
        UserPrincipal principal;
        try
        {
            // Resolving the current user is where a missing domain, an unreachable controller or
            // an incompatible join state shows up, so every failure is caught here and turned into
            // a null result plus a reason.
            principal = UserPrincipal.Current;
        }
        catch (PrincipalServerDownException ex)
        {
            LastFailureReason = "PrincipalServerDownException: " + ex.Message + " (domain controller unreachable; check VPN / network reachability to your AD server)";
            return null;
        }
        catch (PrincipalOperationException ex)
        {
            LastFailureReason = "PrincipalOperationException: " + ex.Message + " (LDAP operation failed; the user account may not exist in the directory or the query was rejected)";
            return null;
        }
        catch (InvalidOperationException ex)
        {
            // The most common case: machine isn't on a domain at all (workgroup / personal Windows).
            LastFailureReason = "InvalidOperationException: " + ex.Message + " (this machine is not joined to an on-premise Active Directory domain — Entra ID / Azure AD only is not currently supported)";
            return null;
        }
        catch (NoMatchingPrincipalException ex)
        {
            LastFailureReason = "NoMatchingPrincipalException: " + ex.Message + " (the current user has no matching principal in the directory)";
            return null;
        }
        catch (NotSupportedException ex)
        {
            LastFailureReason = "NotSupportedException: " + ex.Message + " (COM interop disabled or ADSI absent from this Windows variant)";
            return null;
        }
        catch (COMException ex)
        {
            LastFailureReason = $"COMException: 0x{ex.HResult:X8} {ex.Message}";
            return null;
        }
        catch (InvalidCastException ex)
        {
            // Seen on machines that aren't actually domain-joined (e.g. Entra-joined devices);
            // falls through to the same diagnostic surface as the other cases.
            LastFailureReason = "InvalidCastException: " + ex.Message + " (known incompatibility between System.DirectoryServices.AccountManagement and Entra-joined / Azure AD-joined devices; the on-premise AD path doesn't apply here — the Entra provider is the right path for these machines)";
            return null;
        }
        catch (Exception ex)
        {
            // Catch-all so the provider keeps its never-throw contract; the specific handlers
            // above only give a better message.
            LastFailureReason = ex.GetType().Name + ": " + ex.Message + " (unexpected failure from System.DirectoryServices; the AD path is being skipped)";
            return null;
        }

        if (principal is null)
        {
            LastFailureReason = "UserPrincipal.Current returned null (no logged-in domain user resolved).";
            return null;
        }
        // The principal and the context that UserPrincipal.Current opened for it are released on
        // every path below; releasing the principal also releases the DirectoryEntry it hands out.
        using var context = principal.Context;
        using var ownedPrincipal = principal;

        // Disambiguate the source of the principal. UserPrincipal.Current resolves against the
        // current machine's PrincipalContext, which on Windows defaults to the local Windows
        // Security Account Manager (SAM) — i.e. the local user database created at OS install
        // (or by Microsoft Account / Entra SSO sign-in). That's NOT on-premise Active Directory.
        // Without this check, a non-domain-joined Windows machine silently resolves LOCALMACHINE\<user>,
        // reads an empty department / OU / memberOf from the bare local account, and Evretec applies an
        // empty policy selection — violating both the "organisational AD support only" spec and the
        // "don't emit defaults" rule.
        if (principal.Context is { ContextType: ContextType.Machine })
        {
            // A SAM-bound principal would yield empty attributes and an empty policy selection, so
            // it is refused here and the cascade moves on.
            LastFailureReason = "Current Windows session is not bound to an on-premise Active Directory user. " +
                                "UserPrincipal.Current resolved against the local Windows account database (SAM), " +
                                "which is the case for local Windows accounts, Microsoft Accounts, and Entra-only " +
                                "sign-ins on Entra-joined devices. The AD path is being skipped; if your tenant " +
                                "uses Entra ID, check the Entra provider's reason.";
            return null;
        }

        DirectoryEntry? entry;
        try
        {
            // The underlying object can be a different type for unusual principals; the null check
            // after the cast covers that.
            entry = principal.GetUnderlyingObject() as DirectoryEntry;
        }
        catch (Exception ex)
        {
            LastFailureReason = ex.GetType().Name + " while resolving DirectoryEntry: " + ex.Message;
            return null;
        }
        if (entry is null)
        {
            LastFailureReason = "UserPrincipal.GetUnderlyingObject did not return a DirectoryEntry (unexpected principal type).";
            return null;
        }

        try
        {
            // Failure here is ignored because each property read below can still fetch its own
            // attribute.
            entry.RefreshCache(LoadedAttributes);
        }
        catch (Exception)
        {
            // RefreshCache is a perf optimisation; continue without it if it fails. Property access will
            // re-fetch each attribute individually.
        }

        var department = ReadStringProperty(entry, "department");
        var office = ReadStringProperty(entry, "physicalDeliveryOfficeName");
        var dn = ReadStringProperty(entry, "distinguishedName");
        var memberOf = ReadStringList(entry, "memberOf");

        // Department and office count as empty when blank, but a present DN counts even when
        // blank; if all four are empty the result is null rather than an empty payload.
        if (string.IsNullOrWhiteSpace(department) && string.IsNullOrWhiteSpace(office) && dn is null && memberOf.Count == 0)
        {
            LastFailureReason = "The user object was found in the directory but none of department, office, distinguishedName, or memberOf are populated.";
            return null;
        }

        // At most 10 OU names are kept; an absent DN gives an empty list, not null.
        var ou = dn is not null ? MockLdapProvider.ParseOuComponents(dn, 10) : Array.Empty<string>();
        var groups = new List<LdapGroup>(Math.Min(memberOf.Count, 100));
        foreach (var groupDn in memberOf)
        {
            // Caps groups at 100, the same limit the Entra provider uses, so the payload size
            // stays bounded whatever the directory returns.
            if (groups.Count >= 100)
            {
                break;
            }
            // Each DN is hashed into a short key; the raw DN never leaves this method.
            groups.Add(MockLdapProvider.BuildGroup(groupDn));
        }

        return new LdapResult(new LdapPayload
        {
            Department = department,
            Office = office,
            Ou = ou,
            Groups = groups,
        }, "ad");
    }

    private static string? ReadStringProperty(DirectoryEntry entry, string name)
    {
        if (!entry.Properties.Contains(name))
        {
            return null;
        }
        var values = entry.Properties[name];
        if (values.Count == 0)
        {
            return null;
        }
        // Only the first value is used for multi-valued attributes; a null value yields null.
        return values[0]?.ToString();
    }

    private static IReadOnlyList<string> ReadStringList(DirectoryEntry entry, string name)
    {
        if (!entry.Properties.Contains(name))
        {
            return Array.Empty<string>();
        }
        var values = entry.Properties[name];
        var list = new List<string>(values.Count);
        for (var i = 0; i < values.Count; i++)
        {
            // Null or empty values are skipped, so the list never holds blanks.
            var raw = values[i]?.ToString();
            if (!string.IsNullOrEmpty(raw))
            {
                list.Add(raw);
            }
        }
        return list;
    }
}
