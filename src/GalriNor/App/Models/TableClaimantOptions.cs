/*
 * Holds seven column toggles for a claimant table and converts them to and from string
 * dictionaries keyed by the constant names, writing Yes or No as the values. Reading falls back to
 * Default, with all columns on, when the dictionary is null or empty, while a key missing from a
 * non-empty dictionary reads as false. WithCoreColumns keeps the lot number, claimant and area
 * columns from all being off at once, and the dialog result record wraps one options value.
 */
namespace GalriNor.App.Models;

public sealed record TableClaimantOptions(
    bool IncludeLotNumber,
    bool IncludeClaimant,
    bool IncludeArea,
    bool IncludeMotherLot,
    bool IncludeResultantLot,
    bool IncludeRoadLot,
    bool IncludeAlley)
{
    public const string IncludeLotNumberKey = "IncludeLotNumber";
    public const string IncludeClaimantKey = "IncludeClaimant";
    public const string IncludeAreaKey = "IncludeArea";
    public const string IncludeMotherLotKey = "IncludeMotherLot";
    public const string IncludeResultantLotKey = "IncludeResultantLot";
    public const string IncludeRoadLotKey = "IncludeRoadLot";
    public const string IncludeAlleyKey = "IncludeAlley";

    public static TableClaimantOptions Default { get; } = new(
        IncludeLotNumber: true,
        IncludeClaimant: true,
        IncludeArea: true,
        IncludeMotherLot: true,
        IncludeResultantLot: true,
        IncludeRoadLot: true,
        IncludeAlley: true);

    /// <summary>
    /// When none of the three core columns is on, this returns a copy with all three turned on and
    /// leaves the other four flags unchanged. For example, all-false options become lot number,
    /// claimant and area on, with the rest still off.
    /// </summary>
    public TableClaimantOptions WithCoreColumns()
    {
        if (!IncludeLotNumber &&
            !IncludeClaimant &&
            !IncludeArea)
        {
            return this with
            {
                IncludeLotNumber = true,
                IncludeClaimant = true,
                IncludeArea = true
            };
        }

        return this;
    }

    public Dictionary<string, string> ToDictionary()
    {
        // Keys compare case-insensitively, so a lookup using different casing still finds the
        // value.
        return new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase)
        {
            [IncludeLotNumberKey] = Bool(IncludeLotNumber),
            [IncludeClaimantKey] = Bool(IncludeClaimant),
            [IncludeAreaKey] = Bool(IncludeArea),
            [IncludeMotherLotKey] = Bool(IncludeMotherLot),
            [IncludeResultantLotKey] = Bool(IncludeResultantLot),
            [IncludeRoadLotKey] = Bool(IncludeRoadLot),
            [IncludeAlleyKey] = Bool(IncludeAlley)
        };
    }

    public static TableClaimantOptions FromDictionary(
        IReadOnlyDictionary<string, string>? values)
    {
        if (values == null || values.Count == 0)
        {
            return Default;
        }

        return new TableClaimantOptions(
            Bool(values, IncludeLotNumberKey),
            Bool(values, IncludeClaimantKey),
            Bool(values, IncludeAreaKey),
            Bool(values, IncludeMotherLotKey),
            Bool(values, IncludeResultantLotKey),
            Bool(values, IncludeRoadLotKey),
            Bool(values, IncludeAlleyKey));
    }

    private static string Bool(bool value)
    {
        return value ? "Yes" : "No";
    }

    private static bool Bool(
        IReadOnlyDictionary<string, string> values,
        string key)
    {
        // Missing, empty or whitespace-only values count as false.
        if (!values.TryGetValue(key, out var value) ||
            string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        value = value.Trim();

        // After trimming, this accepts exactly Yes (case-sensitive), True in any casing, or 1; for
        // example, yes or No both give false.
        return value.Equals("Yes", StringComparison.Ordinal) ||
               value.Equals("True", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("1", StringComparison.OrdinalIgnoreCase);
    }
}

public sealed record TableClaimantDialogResult(
    TableClaimantOptions Options);
