namespace Evretec.LdapHost.Ldap;

/// <summary>
/// Entra ID (Azure AD) authentication configuration for the LDAP Host's Entra ID provider.
///
/// <para>
/// This is the centralised constants file for Entra ID. To switch an existing install to a new app id, no other
/// file needs to change — edit the constants here.
/// </para>
///
/// <para>
/// The Client ID is the multi-tenant Evretec app id. It's baked at build time — there is no runtime
/// override; spec'd behaviour is one fixed app id. Admin must pre-consent the app in their tenant before
/// prompt-free user flows will work.
/// </para>
/// </summary>
public static class EntraIdConfig
{
    /// <summary>
    /// Evretec multi-tenant Entra ID application (client) id.
    /// </summary>
    internal const string ClientId = "00000000-0000-0000-0000-000000000000";

    /// <summary>
    /// True when <see cref="ClientId"/> is empty. The Entra provider short-circuits to a clean
    /// fall-through when this is set, so a host built without a client id doesn't attempt
    /// a network call against Entra.
    /// </summary>
    public static bool IsPlaceholderClientId =>
        string.IsNullOrWhiteSpace(ClientId);

    /// <summary>
    /// Scopes requested silently via WAM / MSAL on behalf of the current Windows user.
    /// Admin pre-consented the Evretec app for these scopes in the customer tenant, so no
    /// interactive prompt is shown to the user.
    /// </summary>
    public static readonly string[] Scopes = { "https://graph.microsoft.com/User.Read" };
}
