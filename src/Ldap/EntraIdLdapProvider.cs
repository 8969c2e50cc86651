using System.Net.Http.Json;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using System.Runtime.Versioning;
using System.Text.Json.Serialization;

namespace Evretec.LdapHost.Ldap;

/// <summary>
/// Microsoft Graph response shapes the Entra ID provider deserialises into. Trimmer-rooted via the
/// HostJsonContext source-generator entries.
/// </summary>
public sealed class GraphUser
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("userPrincipalName")] public string? UserPrincipalName { get; set; }
    [JsonPropertyName("displayName")] public string? DisplayName { get; set; }
    [JsonPropertyName("department")] public string? Department { get; set; }
    [JsonPropertyName("officeLocation")] public string? OfficeLocation { get; set; }
    [JsonPropertyName("onPremisesDistinguishedName")] public string? OnPremisesDistinguishedName { get; set; }
}

/// <summary>
/// Envelope for the Microsoft Graph <c>/me/memberOf</c> response — an OData collection with a paged
/// <c>@odata.nextLink</c> continuation cursor that the provider walks until the 100-group cap is reached.
/// </summary>
public sealed class GraphMemberOfResponse
{
    [JsonPropertyName("value")] public List<GraphDirectoryObject>? Value { get; set; }
    [JsonPropertyName("@odata.nextLink")] public string? NextLink { get; set; }
}

/// <summary>
/// A single directory object from Microsoft Graph <c>/me/memberOf</c>. This shape captures the
/// OData type discriminator + group identifiers we care about surfacing to the Evretec bridge.
/// </summary>
public sealed class GraphDirectoryObject
{
    [JsonPropertyName("@odata.type")] public string? ODataType { get; set; }
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("displayName")] public string? DisplayName { get; set; }
    [JsonPropertyName("onPremisesDistinguishedName")] public string? OnPremisesDistinguishedName { get; set; }
}

/// <summary>
/// Reads department, office, OU, and group memberships from Microsoft Entra ID (Azure AD) through
/// the local Windows session's Web Account Manager (WAM) broker and Microsoft Graph.
///
/// No password is stored or asked for. Tokens are acquired silently through WAM for the
/// already-signed-in Windows user.
///
/// All exceptions are captured and surfaced via <see cref="LastFailureReason"/>; the provider
/// returns null on any failure so FallbackLdapProvider continues to Mock.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class EntraIdLdapProvider : ILdapProvider
{
    // Shared HttpClient with explicit timeouts: 5 seconds to connect, 8 seconds per Graph call.
    // Fail fast → fallback.
    private static readonly HttpClient HttpClient = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(5),
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
    })
    {
        // Applies per request, so paging through memberOf can take up to 8 seconds per page.
        Timeout = TimeSpan.FromSeconds(8),
    };

    /// <summary>
    /// Diagnostic string surfaced to the native-messaging handler when the Entra provider returns
    /// null. Examples: "Silent token acquisition would require user interaction — Entra admin hasn't
    /// pre-consented this app", or "Graph GET /me returned 401 — token rejected". Lets the browser
    /// debug log explain why a real tenant isn't producing LDAP data.
    /// </summary>
    public string? LastFailureReason { get; private set; }

    /// <summary>
    /// Account UPNs WAM exposed on the most recent <see cref="Fetch"/> attempt. Surfaced by the
    /// native-messaging handler so a misconfigured-tenant failure (e.g. no Microsoft account signed
    /// in at Windows-level, only a local user) shows up as an empty array in the diagnostic rather
    /// than just "MSAL couldn't acquire a token".
    /// </summary>
    public IReadOnlyList<string> LastWamAccountUpns => _lastWamAccountUpns;
    /// <summary>
    /// Replaced only after account enumeration, so if MSAL initialisation fails the previous call's
    /// UPNs stay visible.
    /// </summary>
    private IReadOnlyList<string> _lastWamAccountUpns = Array.Empty<string>();

    /// <summary>
    /// Synchronous entry point used by the FallbackLdapProvider cascade. We bridge into the async
    /// MSAL / WAM / Graph chain via <c>GetAwaiter().GetResult()</c> — this is safe in this context
    /// because the Evretec LDAP Host doesn't have a SynchronizationContext (no Forms/WPF dispatcher in
    /// a console native-messaging host), so <c>.GetResult()</c> won't deadlock on a captured context.
    /// </summary>
    public LdapResult? Fetch()
    {
        LastFailureReason = null;
        // With no client id the provider returns before any network call or MSAL setup.
        if (EntraIdConfig.IsPlaceholderClientId)
        {
            LastFailureReason = "Entra ID client id has not been configured in this build. Evretec admin pre-consent is required.";
            return null;
        }

        try
        {
            // Blocking on the async chain relies on the host having no SynchronizationContext;
            // with one, this could deadlock.
            return FetchOnWindowsAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // Catches what escapes the helpers so the never-throw contract holds.
            LastFailureReason = ex.GetType().Name + ": " + ex.Message;
            return null;
        }
    }

    private async Task<LdapResult?> FetchOnWindowsAsync()
    {
        var accessToken = await AcquireTokenSilentlyAsync().ConfigureAwait(false);
        if (accessToken is null)
        {
            // LastFailureReason already populated by AcquireTokenSilentlyAsync on the cause being
            // user-interaction-required, consent missing, etc.
            return null;
        }

        // /me failing ends the fetch, whereas memberOf failures below only shorten the group list.
        var user = await GetMeAsync(accessToken).ConfigureAwait(false);
        if (user is null)
        {
            // LastFailureReason populated by GetMeAsync on Graph HTTP error / parse error.
            return null;
        }
        var memberOf = await GetMemberOfAsync(accessToken).ConfigureAwait(false);

        var department = string.IsNullOrWhiteSpace(user.Department) ? null : user.Department;
        var office = string.IsNullOrWhiteSpace(user.OfficeLocation) ? null : user.OfficeLocation;
        var ou = string.IsNullOrEmpty(user.OnPremisesDistinguishedName)
            ? Array.Empty<string>()
            : MockLdapProvider.ParseOuComponents(user.OnPremisesDistinguishedName, 10);

        // Same rule as the AD path: a user object with nothing usable is a failure, not an empty
        // payload.
        if (department is null && office is null && ou.Count == 0 && memberOf.Count == 0)
        {
            LastFailureReason = "Entra ID returned the user object but department, office location, on-prem DN, and group memberships are all empty.";
            return null;
        }

        return new LdapResult(new LdapPayload
        {
            Department = department,
            Office = office,
            Ou = ou,
            Groups = memberOf,
        }, "entra");
    }

    private async Task<string?> AcquireTokenSilentlyAsync()
    {
        IPublicClientApplication pca;
        try
        {
            pca = PublicClientApplicationBuilder.Create(EntraIdConfig.ClientId)
                .WithAuthority("https://login.microsoftonline.com/organizations", true)
                .WithDefaultRedirectUri()
                .WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows)
                {
                    Title = "Evretec LDAP host",
                })
                .Build();
        }
        catch (Exception ex)
        {
            LastFailureReason = "MSAL initialisation failed: " + ex.Message;
            return null;
        }

        // Try attempts in this order of preference:
        //   1. PublicClientApplication.OperatingSystemAccount — MSAL's well-known sentinel meaning
        //      "the Windows user the native host process is running as". For native-messaging
        //      hosts this is the account the browser launched us as — almost always the same Windows user
        //      that's logged into the OS.
        //   2. Any other account enumerated via GetAccountsAsync — handles the case where WAM has a
        //      real account but the OS-account sentinel doesn't bind to it.
        // Track which UPNs WAM actually exposed — placed in the LastWamAccountUpns public surface so the
        // native-messaging handler can emit them into the browser debug log even when the MSAL flow
        // ultimately throws (on a tenant where this array is empty, "no Microsoft account signed in to
        // this Windows session" is the likely cause).
        var attemptedAccounts = new List<IAccount> { PublicClientApplication.OperatingSystemAccount };
        var wamUpns = new List<string>();
        try
        {
            var listedAccounts = await pca.GetAccountsAsync().ConfigureAwait(false);
            foreach (var account in listedAccounts)
            {
                if (account is null) continue;
                if (!string.IsNullOrEmpty(account.Username))
                {
                    wamUpns.Add(account.Username);
                }
                // The sentinel is already first in the list; this skips a duplicate attempt for
                // the same username.
                if (account.Username != PublicClientApplication.OperatingSystemAccount.Username)
                {
                    attemptedAccounts.Add(account);
                }
            }
        }
        catch
        {
            // GetAccountsAsync can fail in WAM-broker-init edge cases; the OS-account attempt still runs.
        }
        // Assigned even when enumeration threw, giving an empty list that the diagnostics read as
        // no WAM accounts.
        _lastWamAccountUpns = wamUpns;

        MsalUiRequiredException? lastUiRequired = null;
        try
        {
            // Accounts are tried in order and the first token wins; only UI-required errors move
            // on to the next account, any other MSAL error ends the attempt.
            foreach (var account in attemptedAccounts)
            {
                try
                {
                    var result = await pca.AcquireTokenSilent(EntraIdConfig.Scopes, account)
                        .ExecuteAsync()
                        .ConfigureAwait(false);
                    return result.AccessToken;
                }
                catch (MsalUiRequiredException ex)
                {
                    lastUiRequired = ex;
                    // try the next account
                }
            }
            // Nothing worked. Explain the most likely operator action (consent / sign-in /
            // CA-policy) and the admin-consent URL they have to hit when cause is consent.
            throw lastUiRequired ?? new MsalUiRequiredException("no_account", "WAM exposed no accounts to attempt silent acquisition with.");
        }
        catch (MsalUiRequiredException ex)
        {
            LastFailureReason =
                "Silent Entra token acquisition would require user interaction. Common causes: " +
                "(1) this box has no Entra account signed in to Windows (check 'appearsDomainJoined' in environment " +
                "— if false, see this first); (2) the customer's Entra admin has not yet consented to Evretec's app; " +
                "(3) a Conditional Access policy is blocking the app. Underlying MSAL message: " + ex.Message +
                ". Admin-consent URL (for cause 2): " +
                "https://login.microsoftonline.com/organizations/v2.0/adminconsent?client_id=" + EntraIdConfig.ClientId +
                "&scope=https://graph.microsoft.com/User.Read";
            return null;
        }
        catch (MsalServiceException ex)
        {
            LastFailureReason = "Entra service rejected the token request (" + ex.ErrorCode + "): " + ex.Message;
            return null;
        }
        catch (MsalClientException ex)
        {
            LastFailureReason = "MSAL client error (" + ex.ErrorCode + "): " + ex.Message;
            return null;
        }
        catch (Exception ex)
        {
            LastFailureReason = "Unexpected MSAL failure: " + ex.GetType().Name + ": " + ex.Message;
            return null;
        }
    }

    private async Task<GraphUser?> GetMeAsync(string accessToken)
    {
        // $select limits the response to the fields GraphUser maps.
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/me?$select=id,userPrincipalName,displayName,department,officeLocation,onPremisesDistinguishedName");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

        try
        {
            using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LastFailureReason = "Graph /me returned HTTP " + (int)response.StatusCode + ".";
                return null;
            }
            var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            return await System.Text.Json.JsonSerializer.DeserializeAsync(stream, Evretec.LdapHost.NativeMessaging.HostJsonContext.Default.GraphUser).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LastFailureReason = "Graph /me call failed: " + ex.GetType().Name + ": " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Reads <c>/me/memberOf</c> paged through Microsoft Graph and converts each entry into an
    /// <see cref="LdapGroup"/>. Entra-side group identifiers are GUIDs (non-DN-shaped); each entry's
    /// <see cref="LdapGroup.Key"/> is hashed with the same <c>g_</c> key convention as on-prem AD
    /// from <see cref="MockLdapProvider.BuildGroup"/>. OU components are sourced from
    /// <c>onPremisesDistinguishedName</c> when synced from on-prem AD; absent for cloud-only security
    /// groups, in which case the list is empty.
    ///
    /// Ordering is whatever Graph returns; the bridge does any rank-by-specificity downstream.
    /// </summary>
    private static async Task<List<LdapGroup>> GetMemberOfAsync(string accessToken)
    {
        var groups = new List<LdapGroup>();
        var nextLink = "https://graph.microsoft.com/v1.0/me/memberOf?$select=id,displayName,onPremisesDistinguishedName";

        // Stops on an empty nextLink, which the loop sets when Graph sends no continuation, or
        // once 100 groups are collected.
        while (!string.IsNullOrEmpty(nextLink) && groups.Count < 100)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, nextLink);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

            GraphMemberOfResponse? page;
            try
            {
                using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // A failed page ends paging but keeps the groups gathered so far instead of
                    // failing the whole fetch.
                    break;
                }
                var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                page = await System.Text.Json.JsonSerializer.DeserializeAsync(stream, Evretec.LdapHost.NativeMessaging.HostJsonContext.Default.GraphMemberOfResponse).ConfigureAwait(false);
            }
            catch
            {
                break;
            }

            if (page?.Value is null)
            {
                break;
            }

            foreach (var memberObject in page.Value)
            {
                if (groups.Count >= 100)
                {
                    break;
                }
                // Entries without an id cannot be hashed into a key and are skipped.
                if (string.IsNullOrEmpty(memberObject.Id))
                {
                    continue;
                }
                // Graph /me/memberOf returns a polymorphic collection of directory objects (group /
                // directory role / administrative unit). Evretec surfaces only group memberships; non-group
                // entries are dropped silently. The odata.type is compared case-insensitively so unusual
                // fixtures still pass through; entries without a type are kept.
                if (memberObject.ODataType is not null
                    && !memberObject.ODataType.Contains("group", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                IReadOnlyList<string> ouComponents = string.IsNullOrEmpty(memberObject.OnPremisesDistinguishedName)
                    ? Array.Empty<string>()
                    : MockLdapProvider.ParseOuComponents(memberObject.OnPremisesDistinguishedName, 10);
                // The id, not the display name, is hashed, so renaming a group keeps its key.
                groups.Add(MockLdapProvider.BuildGroupFromIdentifier(memberObject.Id, ouComponents));
            }

            nextLink = page.NextLink ?? string.Empty;
        }

        return groups;
    }
}
