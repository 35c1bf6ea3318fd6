using System;
using System.Collections;
using System.Collections.Generic;

namespace Collections;

/// <summary>
/// A read-only list that holds exactly one item.
/// </summary>
public sealed class SingleItemList<T> : IReadOnlyList<T>, IList<T>, IList
{
    private readonly T _item;

    public SingleItemList(T item)
    {
        // The item may be null; Count is still 1.
        _item = item;
    }

    public int Count => 1;

    public bool IsReadOnly => true;

    bool IList.IsFixedSize => true;

    bool ICollection.IsSynchronized => false;

    object ICollection.SyncRoot => this;

    public T this[int index]
    {
        get
        {
            // Only index 0 is valid; any other index throws, including through both explicit
            // indexers.
            if (index != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _item;
        }
    }

    T IList<T>.this[int index]
    {
        get => this[index];
        set => throw new NotSupportedException();
    }

    object? IList.this[int index]
    {
        get => this[index];
        set => throw new NotSupportedException();
    }

    public IEnumerator<T> GetEnumerator()
    {
        yield return _item;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Uses the default comparer, so two nulls compare equal.
    /// </summary>
    public bool Contains(T item) => EqualityComparer<T>.Default.Equals(_item, item);

    public int IndexOf(T item) => Contains(item) ? 0 : -1;

    public void CopyTo(T[] array, int arrayIndex)
    {
        ArgumentNullException.ThrowIfNull(array);
        // Writes exactly one element. Bounds are checked only by the destination array.
        array[arrayIndex] = _item;
    }

    void ICollection.CopyTo(Array array, int index)
    {
        ArgumentNullException.ThrowIfNull(array);
        // SetValue throws if the destination array's element type cannot hold the item.
        array.SetValue(_item, index);
    }

    /// <summary>
    /// A null value matches only when the stored item is null. A value of any other type never
    /// matches.
    /// </summary>
    bool IList.Contains(object? value) => value is T item ? Contains(item) : value == null && _item == null;

    int IList.IndexOf(object? value) => ((IList)this).Contains(value) ? 0 : -1;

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
