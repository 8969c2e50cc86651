namespace Evretec.LdapHost.Ldap;

/// <summary>
/// Executes an ordered chain of <see cref="ILdapProvider"/> implementations and returns the first success.
/// Each tier reports failure by returning null and the chain moves on to the next tier.
/// </summary>
public sealed class FallbackLdapProvider : ILdapProvider
{
    private readonly IReadOnlyList<ILdapProvider> _chain;
    private string? _lastFailureReason;

    public FallbackLdapProvider(params ILdapProvider[] chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        if (chain.Length == 0)
        {
            throw new ArgumentException("Chain must not be empty.", nameof(chain));
        }
        _chain = chain;
    }

    public string? LastFailureReason => _lastFailureReason;

    /// <summary>
    /// Unions the WAM account UPNs from every tier in the chain (distinct, case-insensitive).
    /// Only the Entra provider populates it today.
    /// </summary>
    public IReadOnlyList<string> LastWamAccountUpns =>
        _chain.SelectMany(p => p.LastWamAccountUpns).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public LdapResult? Fetch()
    {
        _lastFailureReason = null;
        // Providers run in order and the first non-null result wins; later providers are never
        // called.
        foreach (var provider in _chain)
        {
            var result = provider.Fetch();
            if (result is not null)
            {
                return result;
            }
            // Keeps the most recent non-null reason, so a tier with nothing to report, such as
            // Mock, does not erase an earlier tier's explanation.
            _lastFailureReason = provider.LastFailureReason ?? _lastFailureReason;
        }
        return null;
    }
}
