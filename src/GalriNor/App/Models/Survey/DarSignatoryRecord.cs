using System.Collections.Generic;
using System.Linq;

namespace GalriNor.App.Models.Survey;

/// <summary>
/// Two signatories' printable identity blocks: name, position, and the license details
/// (issuing place, issue date, certificate number, ID number, office and ID date).
/// Dates are stored as the literal printed text rather than parsed DateTime values.
/// </summary>
public sealed class DarSignatoryRecord
{
    /// <summary>
    /// The first signatory's eight fields; each one pairs with a short tag in ToDictionary and
    /// FromDictionary.
    /// </summary>
    public string NameGalbedor { get; set; } = string.Empty;
    public string PosGalbedor { get; set; } = string.Empty;
    public string IssuedAtGalbedor { get; set; } = string.Empty;
    public string DateResGalbedor { get; set; } = string.Empty;
    public string ResCertGalbedor { get; set; } = string.Empty;
    public string EmpIDGalbedor { get; set; } = string.Empty;
    public string AdOfcGalbedor { get; set; } = string.Empty;
    public string DateIDGalbedor { get; set; } = string.Empty;

    /// <summary>
    /// The second signatory's eight fields, in the same order and with the same tag prefixes as the
    /// first block.
    /// </summary>
    public string NameDirector { get; set; } = string.Empty;
    public string PosDirector { get; set; } = string.Empty;
    public string IssuedAtDirector { get; set; } = string.Empty;
    public string DateResDirector { get; set; } = string.Empty;
    public string ResCertDirector { get; set; } = string.Empty;
    public string EmpIDDirector { get; set; } = string.Empty;
    public string AdOfcDirector { get; set; } = string.Empty;
    public string DateIDDirector { get; set; } = string.Empty;

    /// <summary>
    /// Field-by-field copy; strings are immutable, so the copy shares no mutable state with this
    /// record. A field added to the class must also be added here, in Merge and in both dictionary
    /// methods.
    /// </summary>
    public DarSignatoryRecord Clone()
    {
        return new DarSignatoryRecord
        {
            NameGalbedor = NameGalbedor,
            PosGalbedor = PosGalbedor,
            IssuedAtGalbedor = IssuedAtGalbedor,
            DateResGalbedor = DateResGalbedor,
            ResCertGalbedor = ResCertGalbedor,
            EmpIDGalbedor = EmpIDGalbedor,
            AdOfcGalbedor = AdOfcGalbedor,
            DateIDGalbedor = DateIDGalbedor,
            NameDirector = NameDirector,
            PosDirector = PosDirector,
            IssuedAtDirector = IssuedAtDirector,
            DateResDirector = DateResDirector,
            ResCertDirector = ResCertDirector,
            EmpIDDirector = EmpIDDirector,
            AdOfcDirector = AdOfcDirector,
            DateIDDirector = DateIDDirector
        };
    }

    /// <summary>
    /// True when any field carries non-blank text.
    /// </summary>
    public bool HasAnyValue()
    {
        // Values are already trimmed by ToDictionary, so a field that holds only spaces counts as
        // empty; a fresh record returns false.
        return ToDictionary().Values.Any(v => !string.IsNullOrWhiteSpace(v));
    }

    /// <summary>
    /// Field-by-field merge: keeps this record's value for every field that is non-blank,
    /// taking <paramref name="incoming"/>'s value only when the existing field is blank.
    /// </summary>
    public DarSignatoryRecord Merge(DarSignatoryRecord incoming)
    {
        // Starts from a copy so that neither this record nor incoming is changed. Incoming must
        // not be null, because its properties are read without a check.
        DarSignatoryRecord merged = Clone();
        // Whitespace-only text counts as blank, so incoming replaces it. Current values are kept
        // untrimmed, which differs from ToDictionary.
        merged.NameGalbedor = FirstNonBlank(merged.NameGalbedor, incoming.NameGalbedor);
        merged.PosGalbedor = FirstNonBlank(merged.PosGalbedor, incoming.PosGalbedor);
        merged.IssuedAtGalbedor = FirstNonBlank(merged.IssuedAtGalbedor, incoming.IssuedAtGalbedor);
        merged.DateResGalbedor = FirstNonBlank(merged.DateResGalbedor, incoming.DateResGalbedor);
        merged.ResCertGalbedor = FirstNonBlank(merged.ResCertGalbedor, incoming.ResCertGalbedor);
        merged.EmpIDGalbedor = FirstNonBlank(merged.EmpIDGalbedor, incoming.EmpIDGalbedor);
        merged.AdOfcGalbedor = FirstNonBlank(merged.AdOfcGalbedor, incoming.AdOfcGalbedor);
        merged.DateIDGalbedor = FirstNonBlank(merged.DateIDGalbedor, incoming.DateIDGalbedor);
        merged.NameDirector = FirstNonBlank(merged.NameDirector, incoming.NameDirector);
        merged.PosDirector = FirstNonBlank(merged.PosDirector, incoming.PosDirector);
        merged.IssuedAtDirector = FirstNonBlank(merged.IssuedAtDirector, incoming.IssuedAtDirector);
        merged.DateResDirector = FirstNonBlank(merged.DateResDirector, incoming.DateResDirector);
        merged.ResCertDirector = FirstNonBlank(merged.ResCertDirector, incoming.ResCertDirector);
        merged.EmpIDDirector = FirstNonBlank(merged.EmpIDDirector, incoming.EmpIDDirector);
        merged.AdOfcDirector = FirstNonBlank(merged.AdOfcDirector, incoming.AdOfcDirector);
        merged.DateIDDirector = FirstNonBlank(merged.DateIDDirector, incoming.DateIDDirector);
        return merged;
    }

    /// <summary>
    /// The field set as a flat, case-insensitive <c>tag → value</c> map with every value trimmed.
    /// </summary>
    public Dictionary<string, string> ToDictionary()
    {
        // Keys are matched ignoring case, so "idcGalbedor" and "IDCGALBEDOR" find the same entry.
        // Each tag must match its key in FromDictionary exactly, or that field is lost on a round
        // trip.
        return new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["NamGalbedor"] = Reduce(NameGalbedor),
            ["PosGalbedor"] = Reduce(PosGalbedor),
            ["IasGalbedor"] = Reduce(IssuedAtGalbedor),
            ["DdrGalbedor"] = Reduce(DateResGalbedor),
            ["RceGalbedor"] = Reduce(ResCertGalbedor),
            ["idcGalbedor"] = Reduce(EmpIDGalbedor),
            ["AorGalbedor"] = Reduce(AdOfcGalbedor),
            ["DdiGalbedor"] = Reduce(DateIDGalbedor),
            ["NamDirector"] = Reduce(NameDirector),
            ["PosDirector"] = Reduce(PosDirector),
            ["IasDirector"] = Reduce(IssuedAtDirector),
            ["DdrDirector"] = Reduce(DateResDirector),
            ["RceDirector"] = Reduce(ResCertDirector),
            ["idcDirector"] = Reduce(EmpIDDirector),
            ["AorDirector"] = Reduce(AdOfcDirector),
            ["DdiDirector"] = Reduce(DateIDDirector),
        };
    }

    /// <summary>
    /// Restores a <see cref="DarSignatoryRecord"/> from a tag-keyed value map — the inverse of
    /// <see cref="ToDictionary"/>. Missing keys restore as empty strings.
    /// </summary>
    public static DarSignatoryRecord FromDictionary(IReadOnlyDictionary<string, string?> values)
    {
        // Values are copied as given, with no trimming, so a round trip through ToDictionary trims
        // the fields but FromDictionary alone does not. Whether key case is ignored depends on the
        // comparer of the map passed in.
        return new DarSignatoryRecord
        {
            NameGalbedor = GetValueOrEmpty(values, "NamGalbedor"),
            PosGalbedor = GetValueOrEmpty(values, "PosGalbedor"),
            IssuedAtGalbedor = GetValueOrEmpty(values, "IasGalbedor"),
            DateResGalbedor = GetValueOrEmpty(values, "DdrGalbedor"),
            ResCertGalbedor = GetValueOrEmpty(values, "RceGalbedor"),
            EmpIDGalbedor = GetValueOrEmpty(values, "idcGalbedor"),
            AdOfcGalbedor = GetValueOrEmpty(values, "AorGalbedor"),
            DateIDGalbedor = GetValueOrEmpty(values, "DdiGalbedor"),
            NameDirector = GetValueOrEmpty(values, "NamDirector"),
            PosDirector = GetValueOrEmpty(values, "PosDirector"),
            IssuedAtDirector = GetValueOrEmpty(values, "IasDirector"),
            DateResDirector = GetValueOrEmpty(values, "DdrDirector"),
            ResCertDirector = GetValueOrEmpty(values, "RceDirector"),
            EmpIDDirector = GetValueOrEmpty(values, "idcDirector"),
            AdOfcDirector = GetValueOrEmpty(values, "AorDirector"),
            DateIDDirector = GetValueOrEmpty(values, "DdiDirector"),
        };
    }

    /// <summary>
    /// A null map, a missing key and a null value all give an empty string, so the properties are
    /// never null.
    /// </summary>
    internal static string GetValueOrEmpty(IReadOnlyDictionary<string, string?>? values, string key)
    {
        return values != null && values.TryGetValue(key, out string? value) ? value ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Null becomes empty and surrounding whitespace is removed; e.g. "  A1 " becomes "A1".
    /// </summary>
    private static string Reduce(string? value)
    {
        return value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Only current is tested, so when both are blank the incoming value is returned as it is,
    /// which may be whitespace or null.
    /// </summary>
    private static string FirstNonBlank(string current, string incoming)
    {
        return !string.IsNullOrWhiteSpace(current) ? current : incoming;
    }
}
