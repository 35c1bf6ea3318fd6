// Stands in for the ACadSharp library: the base of every object a document holds, and its collections.
using System.Collections;
using ACadSharp.Attributes;
using ACadSharp.XData;

namespace ACadSharp;

public abstract class CadObject
{
    /// <summary>Zero until the object joins a document, which hands out a unique handle.</summary>
    public ulong Handle { get; internal set; }

    /// <summary>The block record, table, dictionary or insert that holds the object.</summary>
    public CadObject? Owner { get; internal set; }

    public CadDocument? Document { get; internal set; }

    public virtual string ObjectName => DxfNameAttribute.Of(GetType());

    public ExtendedDataDictionary ExtendedData { get; private set; } = new();

    /// <summary>A detached copy: no handle, owner or document, with its own extended data.</summary>
    internal T CloneDetached<T>() where T : CadObject
    {
        var copy = (T)MemberwiseClone();
        copy.Handle = 0;
        copy.Owner = null;
        copy.Document = null;
        copy.ExtendedData = ExtendedData.Copy();
        return copy;
    }
}

/// <summary>
/// An ordered list of objects with one owner; objects added join the owner's document.
/// </summary>
public class CadObjectCollection<T> : IReadOnlyList<T> where T : CadObject
{
    private readonly List<T> items = new();

    internal CadObjectCollection(CadObject owner) => Owner = owner;

    public CadObject Owner { get; }
    public int Count => items.Count;
    public T this[int index] => items[index];

    public void Add(T item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Owner is not null && !ReferenceEquals(item.Owner, Owner))
            throw new InvalidOperationException($"{item.ObjectName} already belongs to another owner.");
        if (items.Contains(item))
            return;
        items.Add(item);
        item.Owner = Owner;
        Owner.Document?.Register(item);
    }

    public bool Remove(T item)
    {
        if (!items.Remove(item))
            return false;
        item.Owner = null;
        item.Document?.Unregister(item);
        return true;
    }

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
