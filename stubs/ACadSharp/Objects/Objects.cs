// Stands in for the ACadSharp library: the non-graphical objects of the OBJECTS section.
using System.Diagnostics.CodeAnalysis;
using ACadSharp.Attributes;
using ACadSharp.Objects.Collections;

namespace ACadSharp.Objects;

public abstract class NonGraphicalObject : CadObject
{
    /// <summary>The name under which the owning dictionary holds the object.</summary>
    public string Name { get; set; } = string.Empty;
}

/// <summary>Named entries, names compared ignoring case, kept in the order they were added.</summary>
[DxfName("DICTIONARY")]
public class CadDictionary : NonGraphicalObject
{
    private readonly List<string> names = new();
    private readonly Dictionary<string, NonGraphicalObject> entries = new(StringComparer.OrdinalIgnoreCase);

    public CadDictionary()
    {
    }

    public CadDictionary(string name) => Name = name;

    /// <summary>Entries owned hard (group 280): written as hard-owner links.</summary>
    public bool HardOwnerFlag { get; set; }

    public IEnumerable<string> EntryNames => names.ToList();

    internal IEnumerable<NonGraphicalObject> Entries => names.Select(name => entries[name]).ToList();

    public bool ContainsKey(string name) => entries.ContainsKey(name);

    /// <summary>False when the name is missing or its entry is of another type.</summary>
    public bool TryGetEntry<T>(string name, [NotNullWhen(true)] out T? entry) where T : NonGraphicalObject
    {
        entry = entries.TryGetValue(name, out var found) ? found as T : null;
        return entry is not null;
    }

    /// <summary>Throws when the name is taken.</summary>
    public void Add(string name, NonGraphicalObject value)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(value);
        if (entries.ContainsKey(name))
            throw new ArgumentException($"The dictionary already holds '{name}'.", nameof(name));
        value.Name = name;
        names.Add(name);
        entries[name] = value;
        value.Owner = this;
        Document?.Register(value);
    }

    public void Add(NonGraphicalObject value) => Add(value.Name, value);

    public bool Remove(string name)
    {
        if (!entries.Remove(name, out var value))
            return false;
        names.RemoveAll(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        value.Owner = null;
        Document?.Unregister(value);
        return true;
    }
}

/// <summary>Group code/value entries; a point value is an XYZ (or XY) on one entry.</summary>
[DxfName("XRECORD")]
public class XRecord : NonGraphicalObject
{
    public XRecord()
    {
    }

    public XRecord(string name) => Name = name;

    public XRecordEntryCollection Entries { get; } = new();

    public void CreateEntry(int code, object value) => Entries.Add(new Entry(code, value));

    public sealed class Entry
    {
        public Entry(int code, object? value)
        {
            Code = code;
            Value = value;
        }

        public int Code { get; }
        public object? Value { get; }
    }
}

[DxfName("DICTIONARYVAR")]
public class DictionaryVariable : NonGraphicalObject
{
    public string? Value { get; set; }
}

[DxfName("LAYOUT")]
public class Layout : NonGraphicalObject
{
    /// <summary>The layout name (group 1), e.g. Model.</summary>
    public string LayoutName { get; set; } = string.Empty;

    /// <summary>For a layout read from a file: its groups as read, plot settings included.</summary>
    internal IReadOnlyList<(int Code, string Value)>? SourceGroups { get; set; }
}

/// <summary>An object of a kind the stand-in does not model, kept as read so it is written back.</summary>
public sealed class UnknownObject : NonGraphicalObject
{
    private readonly string objectName;

    internal UnknownObject(string objectName, IReadOnlyList<(int Code, string Value)> groups)
    {
        this.objectName = objectName;
        Groups = groups;
    }

    public override string ObjectName => objectName;

    internal IReadOnlyList<(int Code, string Value)> Groups { get; }
}
