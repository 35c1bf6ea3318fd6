/*
 * Static helpers that turn free-form parcel, lot, block and address text from drawings and report
 * files into normalized strings, labels and parsed values. Most methods pass their input through
 * CollapseSpaces, upper-casing and regexes whose patterns and literal pieces all come from
 * StringTable, so their exact behavior follows those table values. Type handling runs as a chain:
 * InferParcelType guesses a type name from text, ClassifyParcelType maps a type name to a category
 * marker, and BuildParcelLabel, BuildLotAddress and ExpandParcelPrefix choose a format by
 * comparing against those markers. TryParseHeader tries several header patterns in a fixed order
 * and is reused by TryGetLotNumber. There is no instance state; the lookup sets are the only
 * shared data.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Localization;

namespace CloudSync2;

/// <summary>
/// Every member is static, so callers use the class directly and no instance ever holds state.
/// </summary>
public sealed class ParcelNormalizer
{
    /// <summary>
    /// Extensions of the report files that are read as plain text. Matching is case-sensitive,
    /// as ReportFileReader expects.
    /// </summary>
    public static readonly HashSet<string> aoas = new(StringComparer.Ordinal)
    {
        ".txt",
        ".csv",
        ".tsv",
        ".json",
        ".xml"
    };

    // Layers of the generated subdivision drawing: the changed (new) boundaries and the dashed
    // previous lots. Parcel polylines are read from these layers.
    public const string ChangedBoundaryLayer = "ChangedBoundary";
    public const string DashedLotLayer = "DashedLot";

    /// <summary>
    /// Unlike aoas, this set ignores case, so a layer named in any casing of either constant counts
    /// as a parcel layer.
    /// </summary>
    public static readonly HashSet<string> ParcelLayerNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ChangedBoundaryLayer,
        DashedLotLayer
    };

    /// <summary>
    /// Holds the six ParcelTypeName values, compared ignoring case; these are the same names that
    /// InferParcelType returns and ExpandParcelPrefix passes to BuildLotAddress.
    /// </summary>
    public static readonly HashSet<string> NumericParcelTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.ParcelTypeName2(),
        StringTable.ParcelTypeName1(),
        StringTable.ParcelTypeName3(),
        StringTable.ParcelTypeName4(),
        StringTable.ParcelTypeName5(),
        StringTable.ParcelTypeName6()
    };

    /// <summary>
    /// Nine table strings compared ignoring case; if two table entries are equal, Add keeps one and
    /// the set holds fewer than nine.
    /// </summary>
    public static readonly HashSet<string> DispositionNumberTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.DispositionType1(),
        StringTable.DispositionType2(),
        StringTable.DispositionType3(),
        StringTable.DispositionType4(),
        StringTable.GetString17888(),
        StringTable.GetString17889(),
        StringTable.DispositionType5(),
        StringTable.DispositionType6(),
        StringTable.GetString17890()
    };

    /// <summary>
    /// Null becomes empty. The result is upper-cased, cleaned, collapsed and then padded with one
    /// Space on each side, so an ordinal Contains on two padded strings matches a term only at word
    /// boundaries; ContainsAnyTerm relies on this.
    /// </summary>
    public static string NormalizeAddressLine(string text)
    {
        var normalized = text ?? string.Empty;
        // Upper-casing comes first, so the later literal replace and cleanup regex only ever see
        // upper-case text.
        normalized = normalized.ToUpperInvariant();
        normalized = normalized.Replace(StringTable.AddressReplaceSource(), StringTable.GetString17839(), StringComparison.Ordinal);
        normalized = Regex.Replace(normalized, StringTable.AddressCleanupPattern(), StringTable.Space());
        // The cleanup regex can leave runs of spaces, so whitespace is collapsed and trimmed only
        // after it.
        normalized = Regex.Replace(normalized, StringTable.WhitespacePattern(), StringTable.Space()).Trim();
        return StringTable.Space() + normalized + StringTable.Space();
    }

    public static string StripAddressNoise(string text)
    {
        // Five literal replacements run first (the first and last ignore case, the other three are
        // ordinal), then the GetString17843 pattern becomes Space, then whitespace is collapsed
        // and trimmed. The casing of the input is kept, unlike NormalizeAddressLine.
        return Regex.Replace(Regex.Replace((text ?? string.Empty)
            .Replace(StringTable.AddressNoise1(), StringTable.Space(), StringComparison.OrdinalIgnoreCase)
            .Replace(StringTable.GetString17840(), StringTable.Space(), StringComparison.Ordinal)
            .Replace(StringTable.AddressNoise2(), StringTable.Space(), StringComparison.Ordinal)
            .Replace(StringTable.AddressNoise3(), StringTable.Space(), StringComparison.Ordinal)
            .Replace(StringTable.GetString17841(), StringTable.GetString17842(), StringComparison.OrdinalIgnoreCase), StringTable.GetString17843(), StringTable.Space()), StringTable.WhitespacePattern(), StringTable.Space()).Trim();
    }

    /// <summary>
    /// Base normalization used by almost every other method: null becomes empty, each whitespace
    /// run becomes one Space, and the ends are trimmed.
    /// </summary>
    public static string CollapseSpaces(string text)
    {
        return Regex.Replace(text ?? string.Empty, StringTable.WhitespacePattern(), StringTable.Space()).Trim();
    }

    public static string NormalizeLotText(string text)
    {
        // Removing the GetString17844 matches can leave adjacent spaces, so the text is collapsed
        // again afterwards.
        return CollapseSpaces(Regex.Replace(StripAddressNoise(text), StringTable.GetString17844(), string.Empty, RegexOptions.IgnoreCase));
    }

    /// <summary>
    /// The text should already be normalized with NormalizeAddressLine, because each term is
    /// normalized and padded the same way and then matched ordinally. The first hit returns true;
    /// blank or null terms are skipped, but a null terms sequence throws when enumerated.
    /// </summary>
    public static bool ContainsAnyTerm(string text, IEnumerable<string> terms)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        foreach (var term in terms)
        {
            var normalizedTerm = NormalizeAddressLine(term);
            if (!string.IsNullOrWhiteSpace(normalizedTerm) && text.Contains(normalizedTerm, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Blank entries are dropped, the rest trimmed and deduplicated ignoring case; for example ["
    /// A", "a", "", "B"] gives ["A", "B"], keeping the first spelling.
    /// </summary>
    public static List<string> DistinctNonBlankTerms(IEnumerable<string> values)
    {
        return values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Collapses and upper-cases, removes GetString17845 matches, then rewrites GetString17846
    /// matches to BlockSuffixReplacement. BuildParcelLabel applies it to both lot and block values.
    /// </summary>
    public static string NormalizeBlockText(string text)
    {
        return Regex.Replace(Regex.Replace(CollapseSpaces(text).ToUpperInvariant(), StringTable.GetString17845(), string.Empty, RegexOptions.IgnoreCase), StringTable.GetString17846(), StringTable.BlockSuffixReplacement(), RegexOptions.IgnoreCase).Trim();
    }

    /// <summary>
    /// Markers are tested in a fixed order and the first one found wins, so text holding several
    /// markers gets the earliest category; reordering the checks changes results. Blank input gives
    /// empty, and text with no marker comes back collapsed and upper-cased, so unknown types pass
    /// through unchanged.
    /// </summary>
    public static string ClassifyParcelType(string parcelType)
    {
        var text = CollapseSpaces(parcelType).ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        if (text.Contains(StringTable.CachedString12875(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.GetString17847();
        }

        if (text.Contains(StringTable.GetString17848(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.GetString17849();
        }

        if (text.Contains(StringTable.ParcelTypeMarker3(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.GetString17850();
        }

        if (text.Contains(StringTable.ParcelTypeMarker4(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.GetString17851();
        }

        // This marker is its own category value, unlike the other branches, which map to a
        // different table string.
        if (text.Contains(StringTable.ParcelTypeMarker5(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.ParcelTypeMarker5();
        }

        if (text.Contains(StringTable.GetString17852(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.GetString17853();
        }

        return text;
    }

    /// <summary>
    /// A blank lot gives empty whatever the layer, and withLayer false gives just the normalized
    /// lot. Otherwise the layer is classified and the lot gets a category-specific prefix. Any
    /// other category, including an empty layer, takes the last branch. The == comparisons are
    /// ordinal, which holds because ClassifyParcelType returns these exact table strings.
    /// </summary>
    public static string BuildParcelLabel(bool withLayer, string layer, string lotNumber, string blockNumber)
    {
        var lot = NormalizeBlockText(lotNumber ?? string.Empty);
        if (string.IsNullOrWhiteSpace(lot))
        {
            return string.Empty;
        }

        if (!withLayer)
        {
            return lot;
        }

        var block = NormalizeBlockText(blockNumber ?? string.Empty);
        var parcelType = ClassifyParcelType(layer ?? string.Empty);
        string label;
        // Here and in the last branch the block is included only when it is not blank; otherwise a
        // lot-only prefix is used.
        if (parcelType == StringTable.GetString17847())
        {
            label = !string.IsNullOrWhiteSpace(block)
                ? StringTable.GetString17855() + block + StringTable.GetString17856() + lot
                : StringTable.GetString17854() + lot;
        }
        else if (parcelType == StringTable.GetString17850())
        {
            label = StringTable.GetString17857() + lot;
        }
        else if (parcelType == StringTable.GetString17851())
        {
            label = StringTable.GetString17858() + lot;
        }
        else if (parcelType == StringTable.ParcelTypeMarker5())
        {
            label = StringTable.GetString17859() + lot;
        }
        else if (parcelType == StringTable.GetString17853())
        {
            label = StringTable.GetString17860() + lot;
        }
        else if (parcelType == StringTable.GetString17849())
        {
            label = StringTable.GetString17861() + lot;
        }
        else
        {
            label = !string.IsNullOrWhiteSpace(block)
                ? StringTable.GetString17863() + block + StringTable.GetString17856() + lot
                : StringTable.GetString17862() + lot;
        }

        return label;
    }

    /// <summary>
    /// A null parcel gives an empty label; otherwise its layer, lot and block go to
    /// BuildParcelLabel.
    /// </summary>
    public static string BuildParcelLabelFromParcel(DrawingParcel? parcel, bool withLayer)
    {
        return parcel == null
            ? string.Empty
            : BuildParcelLabel(withLayer, parcel.Layer, parcel.LotNumber, parcel.BlockNumber);
    }

    /// <summary>
    /// Unlike BuildParcelLabel, the lot is only collapsed, not passed through NormalizeBlockText,
    /// and a blank lot gives GetString17864 instead of empty. A GetString17847 category with a
    /// blank block skips the first rule and returns the bare lot, as do the GetString17849 and
    /// GetString17853 categories.
    /// </summary>
    public static string BuildLotAddress(string layer, string lotNumber, string blockNumber)
    {
        var lot = CollapseSpaces(lotNumber ?? string.Empty);
        var block = NormalizeBlockText(blockNumber ?? string.Empty);
        var parcelType = ClassifyParcelType(layer ?? string.Empty);

        if (string.IsNullOrWhiteSpace(lot))
        {
            return StringTable.GetString17864();
        }

        if (string.Equals(parcelType, StringTable.GetString17847(), StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(block))
        {
            return lot + StringTable.GetString17865() + block + StringTable.LotAddressSuffix();
        }

        if (string.Equals(parcelType, StringTable.GetString17850(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.LotAddressPrefix1() + lot;
        }

        if (string.Equals(parcelType, StringTable.GetString17851(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.LotAddressPrefix2() + lot;
        }

        if (string.Equals(parcelType, StringTable.ParcelTypeMarker5(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.LotAddressPrefix3() + lot;
        }

        return lot;
    }

    /// <summary>
    /// Reads a label back into address form: a known leading prefix selects a type name,
    /// ExtractGroupValue pulls out the values, and BuildLotAddress formats them. Blank input gives
    /// Separator, and text with no known prefix comes back collapsed. Only the first prefix reads a
    /// block; the others pass null, which BuildLotAddress treats as empty.
    /// </summary>
    public static string ExpandParcelPrefix(string label)
    {
        var text = CollapseSpaces(label);
        if (string.IsNullOrWhiteSpace(text))
        {
            return StringTable.Separator();
        }

        // StartsWith checks run in this order, so if one prefix begins with another, the earlier
        // check decides.
        if (text.StartsWith(StringTable.GetString17866(), StringComparison.OrdinalIgnoreCase))
        {
            return BuildLotAddress(StringTable.ParcelTypeName1(), ExtractGroupValue(text, StringTable.PrefixGroupLabel()), ExtractGroupValue(text, StringTable.BlockGroupLabel()));
        }

        if (text.StartsWith(StringTable.GetString17867(), StringComparison.OrdinalIgnoreCase))
        {
            return BuildLotAddress(StringTable.ParcelTypeName5(), ExtractGroupValue(text, StringTable.PrefixGroupLabel()), null!);
        }

        if (text.StartsWith(StringTable.GetString17868(), StringComparison.OrdinalIgnoreCase))
        {
            return BuildLotAddress(StringTable.ParcelTypeName4(), ExtractGroupValue(text, StringTable.PrefixGroupLabel()), null!);
        }

        if (text.StartsWith(StringTable.GetString17869(), StringComparison.OrdinalIgnoreCase))
        {
            return BuildLotAddress(StringTable.ParcelTypeName6(), ExtractGroupValue(text, StringTable.PrefixGroupLabel()), null!);
        }

        if (text.StartsWith(StringTable.GetString17870(), StringComparison.OrdinalIgnoreCase))
        {
            return BuildLotAddress(StringTable.ParcelTypeName2(), ExtractGroupValue(text, StringTable.PrefixGroupLabel()), null!);
        }

        if (text.StartsWith(StringTable.GetString17871(), StringComparison.OrdinalIgnoreCase))
        {
            return BuildLotAddress(StringTable.ParcelTypeName3(), ExtractGroupValue(text, StringTable.PrefixGroupLabel()), null!);
        }

        return text;
    }

    /// <summary>
    /// The label is escaped, so it is matched literally between the two table pattern pieces; the
    /// value comes from the ValueGroupName group and is collapsed. No match gives empty.
    /// </summary>
    public static string ExtractGroupValue(string text, string label)
    {
        var match = Regex.Match(text ?? string.Empty, StringTable.GetString17872() + Regex.Escape(label) + StringTable.GetString17873(), RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return string.Empty;
        }

        return CollapseSpaces(match.Groups[StringTable.ValueGroupName()].Value);
    }

    /// <summary>
    /// Blank text or one of the three ignored labels gives false. The comparison is ordinal against
    /// the upper-cased text. A match of the GetString17874 pattern maps to CommonLotLabel;
    /// otherwise the prefix and suffix groups are joined with Separator.
    /// </summary>
    public static bool TryParseLotLabel(string text, out string label)
    {
        label = string.Empty;
        var normalized = CollapseSpaces(text).ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(normalized)
            || normalized == StringTable.IgnoredLabel1()
            || normalized == StringTable.IgnoredLabel2()
            || normalized == StringTable.IgnoredLabel3())
        {
            return false;
        }

        if (Regex.IsMatch(normalized, StringTable.GetString17874()))
        {
            label = StringTable.CommonLotLabel();
            return true;
        }

        var match = Regex.Match(normalized, StringTable.GetString17875());
        if (!match.Success)
        {
            return false;
        }

        label = match.Groups[StringTable.PrefixGroupName()].Value + StringTable.Separator() + match.Groups[StringTable.SuffixGroupName()].Value;
        return true;
    }

    /// <summary>
    /// Both separator variants become RangeSeparator before matching, so different spellings of a
    /// range give the same output.
    /// </summary>
    public static bool TryNormalizeRange(string text, out string range)
    {
        range = string.Empty;
        var match = Regex.Match(CollapseSpaces(text).ToUpperInvariant()
            .Replace(StringTable.RangeSeparatorVariant(), StringTable.RangeSeparator(), StringComparison.Ordinal)
            .Replace(StringTable.GetString17876(), StringTable.RangeSeparator(), StringComparison.OrdinalIgnoreCase), StringTable.GetString17877());
        if (!match.Success)
        {
            return false;
        }

        // Start and end are parsed as Int32 and printed back, which drops leading zeros: "007"
        // becomes "7". If a captured value is not a valid Int32, int.Parse throws instead of the
        // method returning false.
        range = match.Groups[StringTable.RangePrefixGroupName()].Value
                + StringTable.Space()
                + int.Parse(match.Groups[StringTable.RangeStartGroupName()].Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)
                + StringTable.RangeSeparator()
                + int.Parse(match.Groups[StringTable.RangeEndGroupName()].Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)
                + StringTable.RangeSuffixSeparator()
                + match.Groups[StringTable.RangeSuffixGroupName()].Value;
        return true;
    }

    /// <summary>
    /// Only the last regex match is used, with NumberNoise removed before an invariant Float parse.
    /// No match, or a failed parse, returns false with value 0.
    /// </summary>
    public static bool TryGetLastNumber(string text, out double value)
    {
        value = 0d;
        var matches = Regex.Matches(text ?? string.Empty, StringTable.GetString17878());
        if (matches.Count == 0)
        {
            return false;
        }

        return double.TryParse(matches[^1].Value.Replace(StringTable.NumberNoise(), string.Empty, StringComparison.Ordinal), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// The invariant culture is tried first and the current culture second. For example, "1.234,5"
    /// fails the invariant parse because a group separator follows the decimal point, and under a
    /// culture such as de-DE the second attempt gives 1234.5.
    /// </summary>
    public static bool TryParseNumber(string text, out double value)
    {
        text = (text ?? string.Empty).Trim();
        return double.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value)
               || double.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Both sides go through NormalizeComparableText and are compared ignoring case, so texts that
    /// differ only in whitespace, case or range-separator spelling are equal.
    /// </summary>
    public static bool AreEquivalentText(string left, string right)
    {
        return string.Equals(NormalizeComparableText(left), NormalizeComparableText(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Absolute tolerance with an inclusive bound: 1.00 and 1.02 differ by 0.02 and are not equal.
    /// A NaN on either side gives false.
    /// </summary>
    public static bool AreApproximatelyEqual(double left, double right)
    {
        return Math.Abs(left - right) <= 0.01;
    }

    /// <summary>
    /// Uses the invariant culture, so the decimal point is '.' whatever the user's locale.
    /// </summary>
    public static string FormatDecimal(double value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rounds half to even before formatting in the current culture: 2.5 gives "2" and 3.5 gives
    /// "4".
    /// </summary>
    public static string FormatRoundedNumber(double value)
    {
        return Math.Round(value, 0, MidpointRounding.ToEven).ToString(CultureInfo.CurrentCulture);
    }

    public static string FormatInvariantNumber(double value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null gives the GetString17778 placeholder; values are rounded as in FormatRoundedNumber.
    /// </summary>
    public static string FormatNullableNumber(double? value)
    {
        return value.HasValue ? FormatRoundedNumber(value.Value) : StringTable.GetString17778();
    }

    /// <summary>
    /// Blank text gives GetString17879, and text with no DigitsPattern match gives GetString17880
    /// plus the upper-cased text. Otherwise the first match is padded with zeros to 12 characters
    /// and put before the upper-cased original, so ids with up to 12 digits have equal width and
    /// sort numerically under ordinal comparison; longer digit runs are not padded.
    /// </summary>
    public static string FormatParcelId(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return StringTable.GetString17879();
        }

        var match = Regex.Match(text, StringTable.DigitsPattern());
        if (!match.Success)
        {
            return StringTable.GetString17880() + text.ToUpperInvariant();
        }

        return StringTable.GetString17881() + match.Value.PadLeft(12, '0') + StringTable.ParcelIdSeparator() + text.ToUpperInvariant();
    }

    /// <summary>
    /// Three named levels map to 0, 1 and 3 ignoring case. Every other value, including null, ranks
    /// 2.
    /// </summary>
    public static int MapLevelRank(string level)
    {
        if (string.Equals(level, StringTable.LevelName0(), StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        if (string.Equals(level, StringTable.LevelName1(), StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (string.Equals(level, StringTable.LevelName3(), StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        return 2;
    }

    /// <summary>
    /// Both parts are trimmed. The default lot and block pair, compared ordinally, is checked first
    /// and maps to CommonLotLabel. A blank lot gives empty even when a block is present.
    /// </summary>
    public static string JoinLotAndBlock(string lotNumber, string blockNumber)
    {
        var lot = (lotNumber ?? string.Empty).Trim();
        var block = (blockNumber ?? string.Empty).Trim();
        if (lot == StringTable.DefaultLotName() && block == StringTable.DefaultBlockName())
        {
            return StringTable.CommonLotLabel();
        }

        if (string.IsNullOrWhiteSpace(lot))
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(block))
        {
            return lot + StringTable.Separator() + block;
        }

        return lot;
    }

    /// <summary>
    /// Four child elements are read; a missing one casts to null and becomes empty, and any blank
    /// field gives an empty result. The output has the same shape as TryNormalizeRange output, but
    /// the middle values are not re-parsed, so leading zeros stay. A null element throws.
    /// </summary>
    public static string ReadParcelElement(XElement element)
    {
        var first = CollapseSpaces((string?)element.Element(StringTable.ParcelField1()) ?? string.Empty);
        var second = CollapseSpaces((string?)element.Element(StringTable.ParcelField2()) ?? string.Empty);
        var third = CollapseSpaces((string?)element.Element(StringTable.ParcelField3()) ?? string.Empty);
        var fourth = CollapseSpaces((string?)element.Element(StringTable.ParcelField4()) ?? string.Empty);
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second) || string.IsNullOrWhiteSpace(third) || string.IsNullOrWhiteSpace(fourth))
        {
            return string.Empty;
        }

        return first.ToUpperInvariant() + StringTable.Space() + second + StringTable.RangeSeparator() + third + StringTable.RangeSuffixSeparator() + fourth.ToUpperInvariant();
    }

    /// <summary>
    /// Checks run in order: two Contains tests, then a StartsWith test. Text matching none of them
    /// is typed by Separator: without it the result is ParcelTypeName1, and with it
    /// ParcelTypeName2.
    /// </summary>
    public static string InferParcelType(string text)
    {
        var normalized = CollapseSpaces(text);
        if (normalized.Contains(StringTable.GetString17852(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.ParcelTypeName3();
        }

        if (normalized.Contains(StringTable.ParcelTypeMarker7(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.ParcelTypeName4();
        }

        if (normalized.StartsWith(StringTable.ParcelTypeMarker3(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.ParcelTypeName5();
        }

        if (!normalized.Contains(StringTable.Separator(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.ParcelTypeName1();
        }

        return StringTable.ParcelTypeName2();
    }

    /// <summary>
    /// The text's inferred type name is returned only when it classifies into one of three
    /// categories; otherwise the caller's fallback is returned. The result is a type name, not a
    /// category marker.
    /// </summary>
    public static string ResolveBlockValue(string fallback, string text)
    {
        var inferred = InferParcelType(text);
        var classified = ClassifyParcelType(inferred);
        if (string.Equals(classified, StringTable.GetString17851(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(classified, StringTable.GetString17850(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(classified, StringTable.GetString17853(), StringComparison.OrdinalIgnoreCase))
        {
            return inferred;
        }

        return fallback;
    }

    /// <summary>
    /// If TryParseHeader succeeds but its lot is blank, the result is false and the second pattern
    /// is not tried. Only when no header matches is the GetString17882 pattern used.
    /// </summary>
    public static bool TryGetLotNumber(string text, out string lotNumber)
    {
        lotNumber = string.Empty;
        if (TryParseHeader(text, out var header))
        {
            lotNumber = header.LotNumber;
            return !string.IsNullOrWhiteSpace(lotNumber);
        }

        var match = Regex.Match(text ?? string.Empty, StringTable.GetString17882(), RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return false;
        }

        lotNumber = CollapseSpaces(match.Groups[StringTable.LotGroupName()].Value);
        return !string.IsNullOrWhiteSpace(lotNumber);
    }

    /// <summary>
    /// Patterns are tried in a fixed order and the first success wins: lot only, lot with block,
    /// block only, a fixed header, and then a generic lot with two excluded values. A blank lot in
    /// the first pattern falls through to the later ones, but the lot-with-block branch accepts
    /// whatever its groups hold, even empty.
    /// </summary>
    public static bool TryParseHeader(string text, [NotNullWhen(true)] out ParcelIdentity? header)
    {
        header = null;
        var normalized = CollapseSpaces(text);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        var lotMatch = Regex.Match(normalized, StringTable.GetString17883(), RegexOptions.IgnoreCase);
        if (lotMatch.Success)
        {
            var lot = CollapseSpaces(lotMatch.Groups[StringTable.LotGroupName()].Value);
            if (!string.IsNullOrWhiteSpace(lot))
            {
                header = new ParcelIdentity { LotNumber = lot, ParcelType = StringTable.ParcelTypeName4() };
                return true;
            }
        }

        var lotBlockMatch = Regex.Match(normalized, StringTable.GetString17884(), RegexOptions.IgnoreCase);
        if (lotBlockMatch.Success)
        {
            header = new ParcelIdentity
            {
                LotNumber = CollapseSpaces(lotBlockMatch.Groups[StringTable.LotGroupName()].Value),
                BlockNumber = CollapseSpaces(lotBlockMatch.Groups[StringTable.BlockGroupName()].Value),
                ParcelType = StringTable.ParcelTypeName1()
            };
            return true;
        }

        var blockMatch = Regex.Match(normalized, StringTable.GetString17885(), RegexOptions.IgnoreCase);
        if (blockMatch.Success)
        {
            var block = CollapseSpaces(blockMatch.Groups[StringTable.BlockGroupName()].Value);
            if (!string.IsNullOrWhiteSpace(block))
            {
                // The block is copied into LotNumber as well, so callers that read only LotNumber,
                // such as TryGetLotNumber, still get a value.
                header = new ParcelIdentity { LotNumber = block, BlockNumber = block, ParcelType = StringTable.ParcelTypeName5() };
                return true;
            }
        }

        if (Regex.Match(normalized, StringTable.GetString17886(), RegexOptions.IgnoreCase).Success)
        {
            header = new ParcelIdentity { LotNumber = StringTable.DefaultHeaderLot(), ParcelType = StringTable.ParcelTypeName3() };
            return true;
        }

        var genericMatch = Regex.Match(normalized, StringTable.GetString17887(), RegexOptions.IgnoreCase);
        if (!genericMatch.Success)
        {
            return false;
        }

        var genericLot = CollapseSpaces(genericMatch.Groups[StringTable.LotGroupName()].Value);
        if (string.IsNullOrWhiteSpace(genericLot)
            || string.Equals(genericLot, StringTable.ExcludedLot1(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(genericLot, StringTable.ExcludedLot2(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The parcel type here is inferred from the lot text itself rather than fixed by the
        // pattern.
        header = new ParcelIdentity { LotNumber = genericLot, ParcelType = InferParcelType(genericLot) };
        return true;
    }

    /// <summary>
    /// Applies the same separator unification as TryNormalizeRange, but then removes whitespace
    /// entirely rather than collapsing it, so spacing differences cannot affect AreEquivalentText.
    /// </summary>
    private static string NormalizeComparableText(string text)
    {
        return Regex.Replace(CollapseSpaces(text ?? string.Empty).ToUpperInvariant()
            .Replace(StringTable.RangeSeparatorVariant(), StringTable.RangeSeparator(), StringComparison.Ordinal)
            .Replace(StringTable.GetString17876(), StringTable.RangeSeparator(), StringComparison.OrdinalIgnoreCase), StringTable.WhitespacePattern(), string.Empty);
    }
}
