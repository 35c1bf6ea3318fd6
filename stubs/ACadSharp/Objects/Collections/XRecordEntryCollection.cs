// Stands in for the ACadSharp library: the entries of an XRecord, in order.
using System.Collections;

namespace ACadSharp.Objects.Collections;

public sealed class XRecordEntryCollection : IReadOnlyList<XRecord.Entry>
{
    private readonly List<XRecord.Entry> entries = new();

    public int Count => entries.Count;
    public XRecord.Entry this[int index] => entries[index];

    internal void Add(XRecord.Entry entry) => entries.Add(entry);

    public IEnumerator<XRecord.Entry> GetEnumerator() => entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
