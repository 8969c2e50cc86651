// Stand-in for Windows' System.DirectoryServices on machines without it: an entry of the LDIF
// directory file that UserPrincipal.Current reads. Only the members the host calls are here.

namespace System.DirectoryServices;

public sealed class DirectoryEntry
{
    internal DirectoryEntry(IReadOnlyDictionary<string, List<string>> attributes)
    {
        Properties = new PropertyCollection(attributes);
    }

    public PropertyCollection Properties { get; }

    /// <summary>
    /// Every attribute was read with the entry, so there is nothing more to load.
    /// </summary>
    public void RefreshCache(string[] propertyNames)
    {
    }
}

public sealed class PropertyCollection
{
    private readonly IReadOnlyDictionary<string, List<string>> _attributes;

    internal PropertyCollection(IReadOnlyDictionary<string, List<string>> attributes)
    {
        _attributes = attributes;
    }

    public bool Contains(string propertyName) => _attributes.ContainsKey(propertyName);

    /// <summary>
    /// The attribute's values in file order; none when the entry doesn't have it.
    /// </summary>
    public PropertyValueCollection this[string propertyName] =>
        new(_attributes.TryGetValue(propertyName, out var values) ? values : new List<string>());
}

public sealed class PropertyValueCollection
{
    private readonly List<string> _values;

    internal PropertyValueCollection(List<string> values)
    {
        _values = values;
    }

    public int Count => _values.Count;

    public object? this[int index] => _values[index];
}
