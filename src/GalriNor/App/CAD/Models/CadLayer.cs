/*
 * CadLayer holds one layer's display settings plus derived strings that are excluded from JSON,
 * and CadLineWeight keeps line weights on a fixed set of integer steps with three negative
 * sentinel values. Every CadLineWeight member routes its input through Normalize, so any float
 * becomes either a sentinel or a standard step before it is displayed, parsed, scaled to a width
 * or resolved. ResolveWithFallbacks chains an entity weight to its layer and then its block,
 * ending at a non-negative step.
 */
using System.Text.Json.Serialization;
using Localization;
namespace GalriNor.App.CAD.Models;
public sealed class CadLayer
{
/// <summary>Layer of the setout point markers.</summary>
public const string SetoutPointsName = "SetoutPoints";

/// <summary>Layer of the technical description table.</summary>
public const string TdTableName = "TdTable";

/// <summary>
/// The parameterless constructor takes its three strings from the string table and passes a weight
/// of 0, so it also goes through Normalize.
/// </summary>
public CadLayer() : this(StringTable.n(), StringTable.CHW(), StringTable.bHv()) { }

public CadLayer(string name, string colorName = "Black", string lineTypeName = "Continuous", float lineWeight = 0f)
{
Name = name;
ColorName = colorName;
LineTypeName = lineTypeName;
// Only the constructor normalizes; the LineWeight setter stores any float as given, which is why
// LineWeightDisplay normalizes again.
LineWeight = CadLineWeight.Normalize(lineWeight);
}

public string Name { get; set; }
public string ColorName { get; set; }
public string LineTypeName { get; set; }
public float LineWeight { get; set; }
public bool IsOn { get; set; } = true;
public bool IsFrozen { get; set; }
public bool IsLocked { get; set; }
public bool IsPlotEnabled { get; set; } = true;
public bool IsCurrent { get; set; }

[JsonIgnore] public string LineWeightDisplay => CadLineWeight.ToDisplayString(LineWeight);
/// <summary>
/// This is empty unless the layer is the current one.
/// </summary>
[JsonIgnore] public string CurrentGlyph => IsCurrent ? StringTable.bW() : string.Empty;

/// <summary>
/// Several line type names share one preview string, and any name not listed falls through to the
/// last arm.
/// </summary>
[JsonIgnore]
public string LineTypePreview => LineTypeName switch
{
var name when name == StringTable.bhJ() => StringTable.dhV(),
var name when name == StringTable.cGo() => StringTable.dhv(),
var name when name == StringTable.CGN() => StringTable.dhv(),
var name when name == StringTable.cGP() => StringTable.dhV(),
var name when name == StringTable.KC() => StringTable.dhW(),
var name when name == StringTable.cGp() => StringTable.dhw(),
var name when name == StringTable.CGp() => StringTable.dhX(),
var name when name == StringTable.CGn() => StringTable.dhx(),
var name when name == StringTable.cGQ() => StringTable.dhY(),
var name when name == StringTable.CGP() => StringTable.dhy(),
var name when name == StringTable.aui() => StringTable.dhX(),
_ => StringTable.dhZ(),
};
}

public static class CadLineWeight
{
    /// <summary>
    /// The sentinels are negative, so they can never collide with a standard step, all of which are
    /// zero or more.
    /// </summary>
    public const int ByLayer = -1;
    public const int ByBlock = -2;
    public const int Default = -3;
    public const int ZeroWeight = 0;
    /// <summary>
    /// Steps are in hundredths of the displayed unit, because ToDisplayString divides by 100; 25
    /// shows as 0.25.
    /// </summary>
    public static readonly int[] StandardValues = [0, 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211];
    public static readonly int[] SelectableValues = [ByLayer, ByBlock, Default, 0, 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211];

    /// <summary>
    /// The checks run in order: sentinel, exact step, small whole number, then nearest step. For
    /// 22, the nearest step is 20 (distance 2, against 3 for 25). For a tie such as 19, 18 wins
    /// over 20 because OrderBy is stable and 18 comes first in the list. Negative values other than
    /// the sentinels round to 0.
    /// </summary>
    public static int Normalize(float value)
    {
        var rounded = (int)MathF.Round(value);
        if (rounded is ByLayer or ByBlock or Default)
        {
            return rounded;
        }

        if (StandardValues.Contains(rounded))
        {
            return rounded;
        }

        // Whole numbers from 1 to 6 that are not already steps are read as a coarse scale, so 2
        // gives 50. A fractional value such as 2.3 misses the 0.001 test and is snapped to the
        // nearest step, giving 0.
        if (value is > 0f and <= 6f && MathF.Abs(value - MathF.Round(value)) < 0.001f)
        {
            return rounded switch
            {
                1 => 25,
                2 => 50,
                3 => 70,
                4 => 100,
                5 => 140,
                6 => 200,
                _ => 0,
            };
        }

        return StandardValues.OrderBy(candidate => Math.Abs(candidate - rounded)).First();
    }

    /// <summary>
    /// The number is formatted with the current culture, so the decimal separator depends on the
    /// thread culture.
    /// </summary>
    public static string ToDisplayString(float value)
    {
        var normalized = Normalize(value);
        return normalized switch
        {
            ByLayer => StringTable.bHx(),
            ByBlock => StringTable.bHw(),
            Default => StringTable.BHB(),
            _ => (normalized / 100f).ToString() + StringTable.dhz(),
        };
    }

    /// <summary>
    /// On every failure value stays Default. Keywords match without regard to case, and the two
    /// string-table markers are stripped before the number is parsed.
    /// </summary>
    public static bool TryParse(string? text, out int value)
    {
        value = Default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        if (trimmed.Equals(StringTable.bHx(), StringComparison.OrdinalIgnoreCase))
        {
            value = ByLayer;
            return true;
        }

        if (trimmed.Equals(StringTable.bHw(), StringComparison.OrdinalIgnoreCase))
        {
            value = ByBlock;
            return true;
        }

        if (trimmed.Equals(StringTable.BHB(), StringComparison.OrdinalIgnoreCase))
        {
            value = Default;
            return true;
        }

        trimmed = trimmed.Replace(StringTable.CachedString6536(), string.Empty, StringComparison.OrdinalIgnoreCase)
                         .Replace(StringTable.fU(), string.Empty, StringComparison.OrdinalIgnoreCase)
                         .Trim();
        if (!float.TryParse(trimmed, out var number))
        {
            return false;
        }

        // Whole numbers up to 6 keep the coarse scale, while anything else is read as a display
        // value and multiplied by 100: "0.35" gives 35, "3" gives 70, and "2.5" becomes 250, which
        // snaps to 211.
        value = Normalize(number <= 6f && number % 1f == 0f ? number : number * 100f);
        return true;
    }

    /// <summary>
    /// Sentinels clamp to 0 and give no width; otherwise the result is weight/100 times a
    /// non-negative factor, so 50 with 2 gives 1.
    /// </summary>
    public static float ScaleWidth(int value, float towVisual)
    {
        var resolved = Math.Max(Normalize(value), ZeroWeight);
        return resolved == ZeroWeight ? 0f : resolved / 100f * MathF.Max(towVisual, 0f);
    }

    /// <summary>
    /// The pixel width is weight/25 clamped to 1..12: 13 gives 1, 100 gives 4, 211 gives about
    /// 8.44.
    /// </summary>
    public static float GetPixelWidth(int value, bool lineWeightDisplay)
    {
        if (!lineWeightDisplay)
        {
            return 0f;
        }

        var resolved = Math.Max(Normalize(value), ZeroWeight);
        return resolved == ZeroWeight ? 0f : Math.Clamp(resolved / 25f, 1f, 12f);
    }

    /// <summary>
    /// ByLayer defers to the layer weight, and if that is a sentinel too, to the block weight.
    /// ByBlock and Default go straight to the block weight, and a sentinel block weight ends as 0.
    /// </summary>
    public static int ResolveWithFallbacks(float entityLineWeight, float layerLineWeight, float blockLineWeight)
    {
        var entity = Normalize(entityLineWeight);
        return entity switch
        {
            ByLayer => ResolveWithDefault(layerLineWeight, blockLineWeight),
            ByBlock => ToNonNegative(blockLineWeight),
            Default => ToNonNegative(blockLineWeight),
            _ => entity,
        };
    }

    public static int ResolveWithDefault(float lineWeight, float blockLineWeight)
    {
        var value = Normalize(lineWeight);
        return value is ByLayer or ByBlock or Default ? ToNonNegative(blockLineWeight) : value;
    }

    public static int ToNonNegative(float effectiveLineWeight)
    {
        var value = Normalize(effectiveLineWeight);
        return value < 0 ? ZeroWeight : value;
    }
}
