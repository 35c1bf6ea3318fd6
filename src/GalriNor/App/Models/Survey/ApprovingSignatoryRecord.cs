/*
 * Holds the approving signatory's text fields and converts them to and from a string dictionary
 * keyed by short field codes. ToDictionary writes each field under one code, and the region under
 * three codes. FromDictionary reads the fields back, tries alternative codes in order and falls
 * back to empty strings for codes that are absent. Clone makes an independent copy with null
 * fields turned into empty strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace GalriNor.App.Models.Survey;

/// <summary>
/// UI record for Approving Signatory details.
/// </summary>
public sealed class ApprovingSignatoryRecord
{
    public string Region { get; set; } = string.Empty;

    public string Address { get; set; } = string.Empty;

    public string Division { get; set; } = string.Empty;

    public string NameChief { get; set; } = string.Empty;

    public string PositionChief { get; set; } = string.Empty;

    public string NameArd { get; set; } = string.Empty;

    public string PosArd { get; set; } = string.Empty;

    public string LraName { get; set; } = string.Empty;

    public string Admin { get; set; } = string.Empty;

    [JsonIgnore]
    public bool HasRegion => !string.IsNullOrWhiteSpace(Region);

    public ApprovingSignatoryRecord Clone()
    {
        // Each property is coalesced, so the copy never holds null even if a caller assigned null
        // to the original.
        return new ApprovingSignatoryRecord
        {
            Region = Region ?? string.Empty,
            Address = Address ?? string.Empty,
            Division = Division ?? string.Empty,
            NameChief = NameChief ?? string.Empty,
            PositionChief = PositionChief ?? string.Empty,
            NameArd = NameArd ?? string.Empty,
            PosArd = PosArd ?? string.Empty,
            LraName = LraName ?? string.Empty,
            Admin = Admin ?? string.Empty
        };
    }

    /// <summary>
    /// Convert to a case-insensitive lookup dictionary; the region is also stored under alias keys.
    /// </summary>
    public Dictionary<string, string> ToDictionary()
    {
        // With the OrdinalIgnoreCase comparer, "region" and "REGION" find the same entry.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["REGION"] = Region ?? string.Empty,
            ["REG"] = Region ?? string.Empty,
            ["I1NAME"] = Region ?? string.Empty,

            ["ADDRESS"] = Address ?? string.Empty,

            ["CDIV"] = Division ?? string.Empty,

            ["CREGD"] = NameChief ?? string.Empty,

            ["CPOS"] = PositionChief ?? string.Empty,

            ["ARD"] = NameArd ?? string.Empty,

            ["RPOS"] = PosArd ?? string.Empty,

            ["CRALO"] = LraName ?? string.Empty,

            ["ADMIN"] = Admin ?? string.Empty
        };
    }

    /// <summary>
    /// For example, if REGION is "" and REG is "North", then Region becomes "North". Key matching
    /// follows the comparer of the dictionary that is passed in, and a null dictionary throws.
    /// </summary>
    public static ApprovingSignatoryRecord FromDictionary(IReadOnlyDictionary<string, string> values)
    {
        return new ApprovingSignatoryRecord
        {
            Region = FirstNonEmpty(GetValue(values, "REGION"), GetValue(values, "REG"), GetValue(values, "I1NAME")),
            Address = FirstNonEmpty(GetValue(values, "ADDRESS"), GetValue(values, "CADDRESS")),
            Division = GetValue(values, "CDIV"),
            NameChief = GetValue(values, "CREGD"),
            PositionChief = FirstNonEmpty(GetValue(values, "CPOS"), GetValue(values, "CPOS2")),
            NameArd = GetValue(values, "ARD"),
            PosArd = GetValue(values, "RPOS"),
            LraName = GetValue(values, "CRALO"),
            Admin = GetValue(values, "ADMIN")
        };
    }

    private static string GetValue(IReadOnlyDictionary<string, string> values, string key)
    {
        // A key that is present but holds null returns null, so single-code fields such as
        // Division can end up null.
        return values.TryGetValue(key, out var value) ? value : string.Empty;
    }

    private static string FirstNonEmpty(params string[] values)
    {
        // Strings that are null or only whitespace are skipped, and if none qualify the result is
        // an empty string.
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
    }
}
