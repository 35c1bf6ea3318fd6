using System;
using System.Collections;
using System.Collections.Generic;

namespace Collections;

/// <summary>
/// A read-only view over a list. The list is not copied, so later changes to it show through.
/// </summary>
public sealed class ListReadOnlyWrapper<T> : IReadOnlyList<T>, IList<T>, IList
{
    private readonly List<T> _items;

    public ListReadOnlyWrapper(List<T> items)
    {
        // A null list is rejected. Items added to or removed from the list later show through, and
        // Count follows them.
        _items = items ?? throw new ArgumentNullException(nameof(items));
    }

    public int Count => _items.Count;

    public bool IsReadOnly => true;

    /// <summary>
    /// IsFixedSize reports true even though Count changes whenever the underlying list grows or
    /// shrinks.
    /// </summary>
    bool IList.IsFixedSize => true;

    bool ICollection.IsSynchronized => false;

    object ICollection.SyncRoot => this;

    /// <summary>
    /// An out-of-range index throws the list's ArgumentOutOfRangeException.
    /// </summary>
    public T this[int index] => _items[index];

    T IList<T>.this[int index]
    {
        get => _items[index];
        set => throw new NotSupportedException();
    }

    object? IList.this[int index]
    {
        get => _items[index];
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// Changing the list while this enumeration runs makes the list's enumerator throw
    /// InvalidOperationException.
    /// </summary>
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

    public bool Contains(T item) => _items.Contains(item);

    public int IndexOf(T item) => _items.IndexOf(item);

    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

    /// <summary>
    /// The cast is needed because List&lt;T&gt; implements the non-generic CopyTo explicitly.
    /// </summary>
    void ICollection.CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);

    bool IList.Contains(object? value) => ((IList)_items).Contains(value);

    int IList.IndexOf(object? value) => ((IList)_items).IndexOf(value);

    void ICollection<T>.Add(T item) => throw new NotSupportedException();

    void ICollection<T>.Clear() => throw new NotSupportedException();

    bool ICollection<T>.Remove(T item) => throw new NotSupportedException();

    void IList<T>.Insert(int index, T item) => throw new NotSupportedException();

    void IList<T>.RemoveAt(int index) => throw new NotSupportedException();

    int IList.Add(object? value) => throw new NotSupportedException();

    void IList.Clear() => throw new NotSupportedException();

    void IList.Insert(int index, object? value) => throw new NotSupportedException();

    void IList.Remove(object? value) => throw new NotSupportedException();

    void IList.RemoveAt(int index) => throw new NotSupportedException();
}
