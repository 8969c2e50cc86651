// Stand-in for Windows' System.DirectoryServices.AccountManagement on machines without it. The
// directory is a plain LDIF file named by the environment variable LDAP_HOST_DIRECTORY; only the
// members the host calls are here.

namespace System.DirectoryServices.AccountManagement;

public enum ContextType
{
    Machine,
    Domain,
}

public sealed class PrincipalContext(ContextType contextType) : IDisposable
{
    public ContextType ContextType { get; } = contextType;

    /// <summary>
    /// The directory file is read whole by UserPrincipal.Current, so no connection stays open.
    /// </summary>
    public void Dispose()
    {
    }
}

public sealed class UserPrincipal : IDisposable
{
    private readonly DirectoryEntry? _entry;

    private UserPrincipal(ContextType contextType, DirectoryEntry? entry)
    {
        Context = new PrincipalContext(contextType);
        _entry = entry;
    }

    public PrincipalContext Context { get; }

    /// <summary>
    /// The user's entry in the directory file; null for a local account.
    /// </summary>
    public object? GetUnderlyingObject() => _entry;

    /// <summary>
    /// The entry from GetUnderlyingObject is the principal's to release; it holds attributes in
    /// memory only, so there is nothing to release.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Without a directory file the user is a local account on a computer not joined to a domain;
    /// with one, the entry whose sAMAccountName is the current user's name.
    /// </summary>
    public static UserPrincipal Current
    {
        get
        {
            var path = Environment.GetEnvironmentVariable("LDAP_HOST_DIRECTORY");
            if (string.IsNullOrEmpty(path))
            {
                return new UserPrincipal(ContextType.Machine, null);
            }

            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new PrincipalServerDownException($"The directory '{path}' can't be read: {ex.Message}");
            }

            foreach (var attributes in ReadEntries(lines))
            {
                if (attributes.TryGetValue("sAMAccountName", out var names)
                    && names.Contains(Environment.UserName, StringComparer.OrdinalIgnoreCase))
                {
                    return new UserPrincipal(ContextType.Domain, new DirectoryEntry(attributes));
                }
            }

            throw new NoMatchingPrincipalException(
                $"No entry in '{path}' has sAMAccountName '{Environment.UserName}'.");
        }
    }

    /// <summary>
    /// LDIF entries, separated by blank lines, of "name: value" lines; "#" starts a comment, a
    /// repeated name adds a value and "dn" is the distinguishedName.
    /// </summary>
    private static IEnumerable<Dictionary<string, List<string>>> ReadEntries(IEnumerable<string> lines)
    {
        var attributes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Append(""))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                if (attributes.Count > 0)
                {
                    yield return attributes;
                    attributes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                }
                continue;
            }

            var colon = line.IndexOf(':');
            if (line.StartsWith('#') || colon <= 0)
            {
                continue;
            }

            var name = line[..colon].Trim();
            if (name.Equals("dn", StringComparison.OrdinalIgnoreCase))
            {
                name = "distinguishedName";
            }
            if (!attributes.TryGetValue(name, out var values))
            {
                attributes[name] = values = new List<string>();
            }
            values.Add(line[(colon + 1)..].Trim());
        }
    }
}

public sealed class PrincipalServerDownException(string message) : Exception(message);

public sealed class PrincipalOperationException(string message) : Exception(message);

public sealed class NoMatchingPrincipalException(string message) : Exception(message);
