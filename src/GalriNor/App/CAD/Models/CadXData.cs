/*
 * Holds DXF-style extended data as an application name plus an ordered list of groups, each
 * carrying a numeric group code and several typed value slots. The static factories pair each slot
 * with one fixed code, and Value reads back the slot that the code selects. Clone copies the whole
 * tree so that the copy gets its own item objects.
 */
using System.Text.Json.Serialization;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Models;

/// <summary>
/// Serializable application-specific data (DXF XData).
/// </summary>
public sealed class CadXData
{
    public const string DefaultApplicationName = "SeltaNoCustomData";

    public string ApplicationName { get; set; } = "SeltaNoCustomData";

    public List<CadXDataItem> Items { get; set; } = [];

    /// <summary>
    /// A null or whitespace ApplicationName becomes the literal default in the copy, and each item
    /// is cloned rather than shared.
    /// </summary>
    public CadXData Clone() => new()
    {
        ApplicationName = string.IsNullOrWhiteSpace(ApplicationName) ? "SeltaNoCustomData" : ApplicationName,
        Items = Items.Select(item => item.Clone()).ToList()
    };
}

/// <summary>
/// A serializable DXF XData group.
/// </summary>
public sealed class CadXDataItem
{
    public int Code { get; set; }

    public string? StringValue { get; set; }

    public int? IntegerValue { get; set; }

    public double? DoubleValue { get; set; }

    public ScPoint? PointValue { get; set; }

    /// <summary>
    /// This is derived from Code and so is kept out of JSON. For example, code 1070 returns
    /// IntegerValue, while an unlisted code such as 1001 returns null even when a slot is filled.
    /// </summary>
    [JsonIgnore]
    public object? Value => Code switch
    {
        1000 or 1002 or 1003 or 1004 or 1005 => StringValue,
        1010 or 1011 or 1012 or 1013 => PointValue,
        1040 or 1041 or 1042 => DoubleValue,
        1070 or 1071 => IntegerValue,
        _ => null
    };

    public static CadXDataItem FromString(string value) => new() { Code = 1000, StringValue = value };

    public static CadXDataItem FromHandle(string value) => new() { Code = 1005, StringValue = value };

    public static CadXDataItem FromLongInteger(int value) => new() { Code = 1071, IntegerValue = value };

    public static CadXDataItem FromInteger(int value) => new() { Code = 1070, IntegerValue = value };

    public static CadXDataItem FromDouble(double value) => new() { Code = 1040, DoubleValue = value };

    public static CadXDataItem FromPoint(ScPoint value) => new() { Code = 1010, PointValue = value };

    /// <summary>
    /// Copies every slot whatever Code is, so values outside the slot that Code selects are
    /// preserved.
    /// </summary>
    public CadXDataItem Clone() => new()
    {
        Code = Code,
        StringValue = StringValue,
        IntegerValue = IntegerValue,
        DoubleValue = DoubleValue,
        PointValue = PointValue
    };
}
