// Stands in for the ACadSharp library: the group code/value pairs of one DXF record, with typed look-ups.
using System.Globalization;
using CSMath;

namespace ACadSharp.IO;

internal readonly record struct DxfPair(int Code, string Value, int Line);

/// <summary>One record: the pairs from a group 0 up to the next group 0.</summary>
internal sealed class DxfRecord
{
    public DxfRecord(List<DxfPair> pairs)
    {
        Pairs = pairs;
        Type = pairs[0].Value;
        Line = pairs[0].Line;
        // The head holds the groups shared by all entities: up to the first subclass marker
        // other than AcDbEntity, or the whole record when there are no markers (R12).
        HeadEnd = pairs.FindIndex(1, p => p.Code == 100 && p.Value != "AcDbEntity");
        if (HeadEnd < 0)
            HeadEnd = pairs.Count;
        XDataStart = pairs.FindIndex(1, p => p.Code == 1001);
        if (XDataStart < 0)
            XDataStart = pairs.Count;
    }

    public string Type { get; }
    public int Line { get; }
    public List<DxfPair> Pairs { get; }
    public int HeadEnd { get; }
    public int XDataStart { get; }

    public bool HasSubclassMarkers => HeadEnd < Pairs.Count;

    /// <summary>The index of the first pair with the code before the extended data, or -1.</summary>
    public int Find(int code, int from = 1)
    {
        for (int i = from; i < XDataStart; i++)
        {
            if (Pairs[i].Code == code)
                return i;
        }

        return -1;
    }

    public string? Str(int code)
    {
        int i = Find(code);
        return i < 0 ? null : Pairs[i].Value;
    }

    /// <summary>A common entity group: looked for in the head only.</summary>
    public string? HeadStr(int code)
    {
        for (int i = 1; i < Math.Min(HeadEnd, XDataStart); i++)
        {
            if (Pairs[i].Code == code)
                return Pairs[i].Value;
        }

        return null;
    }

    public double Dbl(int code, double fallback = 0)
    {
        int i = Find(code);
        return i < 0 ? fallback : ParseDouble(Pairs[i]);
    }

    public int Int(int code, int fallback = 0)
    {
        int i = Find(code);
        return i < 0 ? fallback : ParseInt(Pairs[i]);
    }

    public ulong Handle(int code)
    {
        int i = Find(code);
        return i < 0 ? 0 : ParseHandle(Pairs[i]);
    }

    /// <summary>The point whose X is under the code, Y under code+10 and Z under code+20 after it.</summary>
    public XYZ Pt(int code, XYZ fallback = default)
    {
        int i = Find(code);
        return i < 0 ? fallback : PointAt(i);
    }

    public XYZ PointAt(int i)
    {
        int code = Pairs[i].Code;
        double x = ParseDouble(Pairs[i]), y = 0, z = 0;
        if (i + 1 < Pairs.Count && Pairs[i + 1].Code == code + 10)
        {
            y = ParseDouble(Pairs[i + 1]);
            if (i + 2 < Pairs.Count && Pairs[i + 2].Code == code + 20)
                z = ParseDouble(Pairs[i + 2]);
        }

        return new XYZ(x, y, z);
    }

    public static double ParseDouble(DxfPair pair)
        => double.TryParse(pair.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            ? value
            : throw Malformed(pair, "a number");

    public static int ParseInt(DxfPair pair)
    {
        string text = pair.Value.Trim();
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            return value;
        // Some writers put integer groups as reals ("1.0").
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double real) && real == Math.Floor(real) && Math.Abs(real) <= int.MaxValue)
            return (int)real;
        throw Malformed(pair, "an integer");
    }

    public static ulong ParseHandle(DxfPair pair)
        => ulong.TryParse(pair.Value.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong value)
            ? value
            : throw Malformed(pair, "a hexadecimal handle");

    public static InvalidDataException Malformed(DxfPair pair, string expected)
        => new($"DXF line {pair.Line + 1}: group {pair.Code} holds '{pair.Value}' where {expected} is expected.");
}
