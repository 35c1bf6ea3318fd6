// Stands in for the ACadSharp library: a symbol table (layers, line types, styles, applications, block records).
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace ACadSharp.Tables.Collections;

/// <summary>Entries keyed by name, ignoring case, in the order they were added.</summary>
public class Table<T> : CadObject, IEnumerable<T> where T : TableEntry
{
    private readonly Dictionary<string, T> byName = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<T> entries = new();
    private readonly string tableName;

    internal Table(CadDocument document, string tableName)
    {
        this.tableName = tableName;
        document.Register(this);
    }

    public override string ObjectName => "TABLE";

    /// <summary>The DXF name of the table (LAYER, LTYPE, STYLE ...).</summary>
    public string TableName => tableName;

    public int Count => entries.Count;

    public T this[string name] => byName[name];

    public bool Contains(string name) => byName.ContainsKey(name);

    /// <summary>Throws when an entry of that name is already in the table.</summary>
    public void Add(T entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (string.IsNullOrWhiteSpace(entry.Name))
            throw new ArgumentException("A table entry needs a name.", nameof(entry));
        if (byName.ContainsKey(entry.Name))
            throw new ArgumentException($"The {tableName} table already holds '{entry.Name}'.", nameof(entry));
        byName[entry.Name] = entry;
        entries.Add(entry);
        entry.Owner = this;
        Document!.Register(entry);
    }

    /// <summary>Adds the entry unless one of that name is there; returns the entry the table holds.</summary>
    public T TryAdd(T entry)
    {
        if (byName.TryGetValue(entry.Name, out var existing))
            return existing;
        Add(entry);
        return entry;
    }

    public bool TryGetValue(string name, [MaybeNullWhen(false)] out T entry) => byName.TryGetValue(name, out entry);

    public bool Remove(string name)
    {
        if (!byName.Remove(name, out var entry))
            return false;
        entries.Remove(entry);
        entry.Owner = null;
        Document?.Unregister(entry);
        return true;
    }

    /// <summary>The entry itself when held here, else the held one of its name, else the entry once added.</summary>
    internal T Import(T entry)
    {
        if (ReferenceEquals(entry.Owner, this))
            return entry;
        return TryAdd(entry);
    }

    public IEnumerator<T> GetEnumerator() => entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
