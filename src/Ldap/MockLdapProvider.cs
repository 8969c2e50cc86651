using System.Security.Cryptography;
using System.Text;

namespace Evretec.LdapHost.Ldap;

/// <summary>
/// Cross-platform mock provider — the always-available final tier of the fallback cascade. Mirrors the canned
/// payload produced by the JS bridge's <c>mock-ldap.ts</c> so the alert flow remains testable even when neither
/// Active Directory nor Entra ID yields data.
/// </summary>
public sealed class MockLdapProvider : ILdapProvider
{
    public string? LastFailureReason => null;

    /// <summary>
    /// Mock is the bottom of the cascade — no upstream auth to expose, so the diagnostic list stays empty.
    /// </summary>
    public IReadOnlyList<string> LastWamAccountUpns => Array.Empty<string>();

    public LdapResult Fetch()
    {
        // Built through BuildGroup so mock keys follow the same hashing as real AD groups.
        var groups = new List<LdapGroup>
        {
            BuildGroup("CN=Evretec-Engineers,OU=Engineering,OU=Product,DC=example,DC=corp"),
            BuildGroup("CN=Evretec-Security,OU=Security,OU=Operations,DC=example,DC=corp"),
        };

        return new LdapResult(new LdapPayload
        {
            Department = "Engineering",
            Office = "Copenhagen HQ",
            Ou = ["Product", "Engineering", "Backend"],
            Groups = groups,
        }, "mock");
    }

    internal static LdapGroup BuildGroup(string distinguishedName)
    {
        var parsed = ParseOuComponents(distinguishedName, 10);
        return BuildGroupFromIdentifier(distinguishedName, parsed);
    }

    /// <summary>
    /// Sources of <see cref="LdapGroup.Key"/> shapes:
    /// on-prem AD providers pass a <c>distinguishedName</c> in <paramref name="identifier"/>;
    /// Entra ID provider passes a Graph group ID GUID. Keys are hashed via <see cref="HashKey"/> in
    /// both cases so the bridge's <c>Pick("g_")</c> gets a deterministic, short, non-PII identifier
    /// regardless of source.
    /// </summary>
    internal static LdapGroup BuildGroupFromIdentifier(string identifier, IReadOnlyList<string> ou)
    {
        return new LdapGroup { Key = HashKey(identifier), Ou = ou };
    }

    private static string HashKey(string identifier)
    {
        // SHA-256 truncated to 3 bytes / 6 hex chars + a fixed 'g_' prefix.
        // Deterministic hashing means repeat directory-service responses produce stable keys across runs,
        // so downstream rule-eval caching by key works correctly.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(identifier));
        // Result is always 8 characters: "g_" plus 6 hex digits from the first 3 bytes of SHA-256.
        var sb = new StringBuilder("g_", 2 + 6);
        for (var i = 0; i < 3; i++)
        {
            // Lowercase, invariant culture, so keys are identical on every machine and locale.
            sb.Append(bytes[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Pulls every <c>OU=&lt;name&gt;</c> component out of a comma-delimited distinguished name, in the order
    /// they appear in the string, stopping after <paramref name="maxDepth"/> components. The downstream bridge
    /// ranks them by specificity; providers need not apply that sorting themselves.
    ///
    /// Accepts AD's standard DN form (<c>CN=Alice,OU=Engineering,OU=Product,DC=example,DC=corp</c>) and Entra
    /// ID's `onPremisesDistinguishedName` form (same shape, set only for AD-synchronised groups).
    /// </summary>
    internal static IReadOnlyList<string> ParseOuComponents(string distinguishedName, int maxDepth)
    {
        // Splitting must respect escapes, or an escaped comma inside a name would split it.
        var components = SplitUnescaped(distinguishedName);
        var found = new List<string>(components.Count);

        foreach (var raw in components)
        {
            // Case-insensitive match on the "OU" attribute type, ignoring whitespace around it; AD accepts either case in DN parsing.
            var separator = raw.IndexOf('=', StringComparison.Ordinal);
            // For "CN=Alice,OU=Eng,ou=Product,DC=x" this keeps "Eng" and "Product" in string
            // order; CN and DC parts are skipped.
            if (separator < 0 || !raw.AsSpan(0, separator).Trim().Equals("OU".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Unescape RFC 4514 reserved characters before storing; downstream regex matching then compares on canonical names.
            var value = raw.AsSpan(separator + 1).Trim();
            var unescaped = Unescape(value);
            // Empty OU values are dropped and do not count toward maxDepth.
            if (unescaped.Length > 0)
            {
                found.Add(unescaped);
                // Cap OU depth — RFC 4514 allows arbitrary depth but anything deeper than
                // the cap is pathological (or attacker-supplied); stop scanning rather than allocate
                // unboundedly.
                if (found.Count >= maxDepth)
                {
                    break;
                }
            }
        }

        return found;
    }

    private static List<string> SplitUnescaped(string dn)
    {
        var result = new List<string>();
        var sb = new StringBuilder();
        for (var i = 0; i < dn.Length; i++)
        {
            var c = dn[i];
            // A trailing lone backslash has no pair and falls through as an ordinary character.
            if (c == '\\' && i + 1 < dn.Length)
            {
                // Escape pair: keep BOTH chars verbatim so a later Unescape pass recognises the pair
                // (an escaped ',' must not act as a DN separator).
                sb.Append(c);
                sb.Append(dn[++i]);
                continue;
            }
            if (c == ',')
            {
                result.Add(sb.ToString());
                sb.Clear();
                continue;
            }
            sb.Append(c);
        }
        // A trailing empty component after a final comma is not added.
        if (sb.Length > 0)
        {
            result.Add(sb.ToString());
        }

        return result;
    }

    private static string Unescape(ReadOnlySpan<char> value)
    {
        // Fast path: no backslashes → return as is.
        if (value.IndexOf('\\') < 0)
        {
            return value.ToString();
        }

        var sb = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] == '\\' && i + 1 < value.Length)
            {
                // Only single-character escapes are undone; a hex pair such as "\2C" becomes "2C",
                // not a comma.
                sb.Append(value[++i]);
                continue;
            }
            sb.Append(value[i]);
        }
        return sb.ToString();
    }
}
