// Stands in for the ACadSharp library: extended data (XData), records kept per registered application.
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.XData;

/// <summary>The extended data of one object: one record list per application, in the order added.</summary>
public class ExtendedDataDictionary : IEnumerable<KeyValuePair<AppId, ExtendedData>>
{
    private readonly List<KeyValuePair<AppId, ExtendedData>> items = new();

    public int Count => items.Count;

    internal IEnumerable<AppId> AppIds => items.Select(item => item.Key);

    /// <summary>Sets the records of the application, replacing any it had.</summary>
    public void Add(AppId app, IEnumerable<ExtendedDataRecord> records)
    {
        ArgumentNullException.ThrowIfNull(app);
        var data = new ExtendedData(records);
        int index = items.FindIndex(item => item.Key.Name.Equals(app.Name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            items[index] = new(app, data);
        else
            items.Add(new(app, data));
    }

    public void Clear() => items.Clear();

    public bool Remove(string appName)
        => items.RemoveAll(item => item.Key.Name.Equals(appName, StringComparison.OrdinalIgnoreCase)) > 0;

    public bool TryGet(string appName, [NotNullWhen(true)] out ExtendedData? data)
    {
        data = items.FirstOrDefault(item => item.Key.Name.Equals(appName, StringComparison.OrdinalIgnoreCase)).Value;
        return data is not null;
    }

    /// <summary>The records keyed by application name.</summary>
    public Dictionary<string, ExtendedData> GetExtendedDataByName()
    {
        var result = new Dictionary<string, ExtendedData>(StringComparer.OrdinalIgnoreCase);
        foreach (var (app, data) in items)
            result.TryAdd(app.Name, data);
        return result;
    }

    internal void ReplaceAppId(AppId old, AppId held)
    {
        int index = items.FindIndex(item => ReferenceEquals(item.Key, old));
        if (index >= 0)
            items[index] = new(held, items[index].Value);
    }

    internal ExtendedDataDictionary Copy()
    {
        var copy = new ExtendedDataDictionary();
        foreach (var (app, data) in items)
            copy.items.Add(new(app, new ExtendedData(data.Records)));
        return copy;
    }

    public IEnumerator<KeyValuePair<AppId, ExtendedData>> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class ExtendedData
{
    public ExtendedData()
    {
    }

    public ExtendedData(IEnumerable<ExtendedDataRecord> records) => Records.AddRange(records);

    public List<ExtendedDataRecord> Records { get; } = new();
}

public abstract class ExtendedDataRecord
{
    protected ExtendedDataRecord(DxfCode code, object value)
    {
        Code = code;
        RawValue = value;
    }

    public DxfCode Code { get; }
    public object RawValue { get; }
    public object Value => RawValue;
}

public class ExtendedDataString : ExtendedDataRecord
{
    public ExtendedDataString(string value) : base(DxfCode.ExtendedDataAsciiString, value ?? string.Empty) { }
}

/// <summary>A brace: false opens a list ("{"), true closes it ("}").</summary>
public class ExtendedDataControlString : ExtendedDataRecord
{
    public ExtendedDataControlString(bool isClosing) : base(DxfCode.ExtendedDataControlString, isClosing) { }
}

/// <summary>A layer, by handle.</summary>
public class ExtendedDataLayer : ExtendedDataRecord
{
    public ExtendedDataLayer(ulong handle) : base(DxfCode.ExtendedDataLayerName, handle) { }
}

public class ExtendedDataBinaryChunk : ExtendedDataRecord
{
    public ExtendedDataBinaryChunk(byte[] value) : base(DxfCode.ExtendedDataBinaryChunk, value) { }
}

public class ExtendedDataHandle : ExtendedDataRecord
{
    public ExtendedDataHandle(ulong handle) : base(DxfCode.ExtendedDataHandle, handle) { }
}

public class ExtendedDataCoordinate : ExtendedDataRecord
{
    public ExtendedDataCoordinate(XYZ value) : base(DxfCode.ExtendedDataXCoordinate, value) { }
}

public class ExtendedDataWorldCoordinate : ExtendedDataRecord
{
    public ExtendedDataWorldCoordinate(XYZ value) : base(DxfCode.ExtendedDataWorldXCoordinate, value) { }
}

public class ExtendedDataDisplacement : ExtendedDataRecord
{
    public ExtendedDataDisplacement(XYZ value) : base(DxfCode.ExtendedDataWorldXDisp, value) { }
}

public class ExtendedDataDirection : ExtendedDataRecord
{
    public ExtendedDataDirection(XYZ value) : base(DxfCode.ExtendedDataWorldXDir, value) { }
}

public class ExtendedDataReal : ExtendedDataRecord
{
    public ExtendedDataReal(double value) : base(DxfCode.ExtendedDataReal, value) { }
}

public class ExtendedDataDistance : ExtendedDataRecord
{
    public ExtendedDataDistance(double value) : base(DxfCode.ExtendedDataDist, value) { }
}

public class ExtendedDataScale : ExtendedDataRecord
{
    public ExtendedDataScale(double value) : base(DxfCode.ExtendedDataScale, value) { }
}

public class ExtendedDataInteger16 : ExtendedDataRecord
{
    public ExtendedDataInteger16(short value) : base(DxfCode.ExtendedDataInteger16, value) { }
}

public class ExtendedDataInteger32 : ExtendedDataRecord
{
    public ExtendedDataInteger32(int value) : base(DxfCode.ExtendedDataInteger32, value) { }
}
