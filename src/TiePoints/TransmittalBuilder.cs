/*
 * Builds a transmittal block from a support drawing and fills its attribute values from a
 * drawing's sidecar data. LoadDefinitionAsync resolves and loads the drawing, then wraps the
 * loaded entities and model-space attribute definitions in a block definition anchored at the
 * origin. BuildAttributeReferences merges the sidecar string groups into one case-insensitive
 * dictionary, maps each attribute tag to a value through ResolveValue, and reports the keys whose
 * values were blank. A separate set of helpers reads DXF text as code/value pairs and extracts
 * ATTDEF entities from the *MODEL_SPACE block.
 */
using System.Globalization;
using Alignment;
using CadImport;
using Geometry;
using Localization;
using Platform;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace TiePoints;

public sealed class TransmittalBuilder
{
    public const string TransmitTag = "Transmit";
    public const string TransmitBlockTag = "Transmit_Block";

    private readonly CadHost _cadHost;
    private readonly SupportFileLocator _supportFileLocator;
    private readonly SupportDrawingResolver _supportDrawingResolver;
    private readonly SupportDrawingLoader _loader;

    /// <summary>
    /// Every dependency is optional and falls back to a default instance when null.
    /// </summary>
    public TransmittalBuilder(
        CadHost? cadHost = null,
        SupportFileLocator? supportFileLocator = null,
        SupportDrawingLoader? loader = null,
        SupportDrawingResolver? supportDrawingResolver = null)
    {
        _cadHost = cadHost ?? new CadHost();
        _supportFileLocator = supportFileLocator ?? SupportFileLocator.Shared;
        // The default resolver is built from whichever locator was chosen just above, so an
        // injected locator still drives resolution when no resolver is given.
        _supportDrawingResolver = supportDrawingResolver ?? new SupportDrawingResolver(_supportFileLocator);
        _loader = loader ?? new SupportDrawingLoader(null);
    }

    public async Task<TransmittalInfo> LoadDefinitionAsync()
    {
        var resolved = _supportDrawingResolver.ResolveSupportDrawing(StringTable.eaa());

        // Fails before any loading is attempted, and carries the resolver's own missing-file
        // message.
        if (!resolved.Exists)
        {
            throw new FileNotFoundException(resolved.BuildMissingMessage(), StringTable.eaa());
        }

        // Passing CancellationToken.None means this load cannot be cancelled by the caller.
        var loadResult = await _loader.LoadAsync(resolved, CancellationToken.None);
        _ = loadResult.SourceFilePath;
        var modelSpaceAttributeDefinitions = loadResult.ModelSpaceAttributeDefinitions;

        // The entity sequence is handed over as a deferred Select, so Clone runs whenever the
        // block definition enumerates it. The nested block definitions are cloned eagerly through
        // ToList.
        return new TransmittalInfo(
            new ScBlockDefinition(
                StringTable.eaB(),
                new ScPoint(0f, 0f, 0f),
                loadResult.Entities.Select(static entity => entity.Clone()),
                StringTable.eab(),
                StringTable.bPT(),
                attributeDefinitions: modelSpaceAttributeDefinitions),
            loadResult.BlockDefinitions.Select(static definition => definition.Clone()).ToList(),
            loadResult.Summary);
    }

    public TransmittalAttributeBuildResult BuildAttributeReferences(
        ScBlockDefinition definition,
        CadNodSidecarData sidecarData,
        DateTime? createdAt = null)
    {
        var values = CollectSidecarData(sidecarData);
        // A null createdAt means the local current time is used for any date tag.
        var createdAtValue = createdAt ?? DateTime.Now;
        var attributes = new List<ScBlockAttributeReference>();
        var missingValueTags = new List<string>();

        // Produces one reference per attribute definition, in definition order. Each reference
        // copies the definition's geometry and style, and only the value comes from ResolveValue.
        foreach (var definition_item in definition.AttributeDefinitions)
        {
            var value = ResolveValue(definition_item.Tag, values, createdAtValue, missingValueTags);
            attributes.Add(new ScBlockAttributeReference(
                definition_item.Tag,
                value,
                definition_item.Position,
                definition_item.Height,
                definition_item.RotationDegrees,
                definition_item.LayerName,
                definition_item.ColorName,
                definition_item.LineTypeName,
                definition_item.LineWeight,
                definition_item.StyleName,
                definition_item.IsVisible,
                definition_item.HorizontalJustification,
                definition_item.VerticalJustification,
                definition_item.AttachmentPoint,
                definition_item.IsUpsideDown,
                definition_item.IsBackwards,
                definition_item.WidthFactor,
                default(double?),
                StringTable.aOp(),
                StringTable.biJ()));
        }

        // The same key can be recorded more than once, for example when several tags read it.
        // Distinct keeps the first spelling seen and compares keys case-insensitively.
        var missingNames = missingValueTags.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return new TransmittalAttributeBuildResult(attributes, missingNames);
    }

    /// <summary>
    /// Parses the value stored under the scale key and divides it by 1000. For example, "500" gives
    /// 0.5. A missing, non-numeric, non-finite, zero or negative value gives 1.
    /// </summary>
    public float GetDrawingScale(CadNodSidecarData sidecarData)
    {
        return TryParseNumber(
            CollectSidecarData(sidecarData),
            StringTable.cp(),
            out var millimeters) && millimeters > 0f
            ? millimeters / 1000f
            : 1f;
    }

    private static string ResolveValue(
        string tag,
        IReadOnlyDictionary<string, string> values,
        DateTime createdAt,
        List<string> missingValueTags)
    {
        // Tags are trimmed and upper-cased first, so " tag " and "TAG" choose the same arm. The
        // first matching arm wins. An unmatched tag yields an empty string and is not recorded as
        // missing.
        var normalizedTag = tag.Trim().ToUpperInvariant();
        return normalizedTag switch
        {
            _ when normalizedTag == StringTable.Cyt() => RequireValue(StringTable.bpG()).ToUpperInvariant(),
            _ when normalizedTag == StringTable.cCW() => SentenceCase(RequireValue(StringTable.CKs())),
            _ when normalizedTag == StringTable.bXt() => RequireValue(StringTable.bTC()).ToUpperInvariant(),
            _ when normalizedTag == StringTable.auk() => RequireValue(StringTable.FF()),
            _ when normalizedTag == StringTable.CZb() => RequireValue(StringTable.bos()),
            _ when normalizedTag == StringTable.Cyr() => RequireValue(StringTable.buQ()).ToUpperInvariant(),
            _ when normalizedTag == StringTable.bXx() => SentenceCase(RequireValue(StringTable.bxC())),
            _ when normalizedTag == StringTable.cCY() => ResolveDerivedValue(values, StringTable.CcJ(), missingValueTags),
            _ when normalizedTag == StringTable.CXU() => ResolveDerivedValue(values, StringTable.Ccj(), missingValueTags),
            _ when normalizedTag == StringTable.cCy() => ResolveDerivedValue(values, StringTable.cCZ(), missingValueTags),
            _ when normalizedTag == StringTable.cCw() => ResolveDerivedValue(values, StringTable.CachedText12432(), missingValueTags),
            _ when normalizedTag == StringTable.cCX() => FormatDate(createdAt),
            _ when normalizedTag == StringTable.cCx() => ResolveCombinedValue(
                GetValue(values, StringTable.BXp()),
                GetValue(values, StringTable.BXM())),
            _ => string.Empty
        };

        // Records the sidecar key, not the attribute tag, when the value is blank. It still
        // returns that blank value, so the attribute is created with empty text rather than
        // skipped.
        string RequireValue(string key)
        {
            var value = GetValue(values, key);
            if (string.IsNullOrWhiteSpace(value))
            {
                missingValueTags.Add(key);
            }

            return value;
        }
    }

    /// <summary>
    /// Blank values are recorded as missing and return the placeholder string. A value that is
    /// present but not an integer returns the same placeholder without being recorded. An integer
    /// is doubled, so "7" gives "14" and "-3" gives "-6".
    /// </summary>
    private static string ResolveDerivedValue(
        IReadOnlyDictionary<string, string> values,
        string key,
        List<string> missingValueTags)
    {
        var value = GetValue(values, key);
        if (string.IsNullOrWhiteSpace(value))
        {
            missingValueTags.Add(key);
            return StringTable.n();
        }

        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return StringTable.n();
        }

        return (parsed * 2).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Maps four pairs of first and second values to four fixed outputs, ignoring case. Any other
    /// pair, including blanks, returns an empty string.
    /// </summary>
    private static string ResolveCombinedValue(string first, string second)
    {
        if (first.Equals(StringTable.BWC(), StringComparison.OrdinalIgnoreCase)
            && second.Equals(StringTable.BdA(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.bvz();
        }

        if (first.Equals(StringTable.BWc(), StringComparison.OrdinalIgnoreCase)
            && second.Equals(StringTable.BdA(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.cCz();
        }

        if (first.Equals(StringTable.BWC(), StringComparison.OrdinalIgnoreCase)
            && second.Equals(StringTable.BdB(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.ccA();
        }

        if (first.Equals(StringTable.BWc(), StringComparison.OrdinalIgnoreCase)
            && second.Equals(StringTable.BdB(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.cca();
        }

        return string.Empty;
    }

    /// <summary>
    /// The order of the merges sets precedence. An earlier group keeps its value unless that value
    /// is blank, in which case a later group's value replaces it. Keys compare case-insensitively
    /// across all groups.
    /// </summary>
    internal static Dictionary<string, string> CollectSidecarData(CadNodSidecarData sidecarData)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        MergeValues(values, SidecarStore.CollectStringValues(sidecarData, StringTable.aYc()));
        MergeValues(values, SidecarStore.CollectStringValues(sidecarData, StringTable.avQ()));
        MergeValues(values, SidecarStore.CollectStringValues(sidecarData, StringTable.boQ()));
        MergeValues(values, SidecarStore.CollectStringValues(sidecarData, StringTable.pl()));
        MergeValues(values, SidecarStore.CollectStringValues(sidecarData, StringTable.CgU()));
        MergeValues(values, SidecarStore.CollectStringValues(sidecarData, StringTable.bXM()));
        MergeValues(values, SidecarStore.CollectStringValues(sidecarData, StringTable.CDQ()));
        // Runs last, on the same dictionary that already holds the merged groups.
        SidecarStore.CopyAllValuesInto(sidecarData, values);
        return values;
    }

    /// <summary>
    /// Fills keys that are absent or whitespace-only and leaves non-blank values alone. Given
    /// target {A:" "} and source {A:"x"}, A becomes "x". Given target {A:"y"}, A stays "y".
    /// </summary>
    private static void MergeValues(
        Dictionary<string, string> target,
        IReadOnlyDictionary<string, string> source)
    {
        foreach (var entry in source)
        {
            if (!target.ContainsKey(entry.Key) || string.IsNullOrWhiteSpace(target[entry.Key]))
            {
                target[entry.Key] = entry.Value;
            }
        }
    }

    /// <summary>
    /// Reads the whole file and looks for a group-0 BLOCK pair whose very next pair is group 2 with
    /// the value *MODEL_SPACE. Inside that block, every ATTDEF up to ENDBLK is parsed. The loop
    /// stops one pair early because it reads index + 1.
    /// </summary>
    private static IReadOnlyList<ScBlockAttributeDefinition> ParseModelSpaceAttributeDefinitions(string filePath)
    {
        var pairs = ParsePairs(File.ReadAllLines(filePath));
        var definitions = new List<ScBlockAttributeDefinition>();

        for (var index = 0; index < pairs.Count - 1; index++)
        {
            if (!MatchesPair(pairs[index], 0, "BLOCK"))
            {
                continue;
            }

            if (!MatchesPair(pairs[index + 1], 2, "*MODEL_SPACE"))
            {
                continue;
            }

            // When no ENDBLK follows, the block runs to the end of the pair list.
            var endBlock = FindEndBlock(pairs, index + 2);
            var cursor = index + 2;
            while (cursor < endBlock)
            {
                if (!MatchesPair(pairs[cursor], 0, "ATTDEF"))
                {
                    cursor++;
                    continue;
                }

                // An entity's pairs run from just after its group-0 marker up to the next group-0
                // pair.
                var next = FindNextEntityStart(pairs, cursor + 1);
                var definition = ParseAttributeDefinition(pairs, cursor + 1, next);
                if (definition is not null)
                {
                    definitions.Add(definition);
                }

                // Jumping to the next entity start always moves the cursor forward, because that
                // search begins at cursor + 1.
                cursor = next;
            }

            // Scanning resumes after ENDBLK once the for loop increments, so a later model-space
            // block is parsed as well.
            index = endBlock;
        }

        return definitions;
    }

    private static ScBlockAttributeDefinition? ParseAttributeDefinition(
        IReadOnlyList<DxfPair> pairs,
        int start,
        int end)
    {
        // An ATTDEF without a non-blank tag (group 2) yields null, and the caller drops it.
        var tag = ReadStringValue(pairs, start, end, 2, StringTable.Bqh());
        if (string.IsNullOrWhiteSpace(tag))
        {
            return null;
        }

        // A missing group 72 reads as 0 before it is converted to a justification.
        var horizontalJustification = DxfExporter.HorizontalJustificationFromCode((int)ReadFloatValue(pairs, start, end, 72));
        // Group 74 is used for vertical justification when present; otherwise group 73 is read.
        var attachmentCode = HasValue(pairs, start, end, 74) ? 74 : 73;
        var verticalJustification = DxfExporter.VerticalJustificationFromCode((int)ReadFloatValue(pairs, start, end, attachmentCode));

        // The alignment point (groups 11 and 21) is used only when both are present and the text
        // is not left and base-point aligned. Otherwise the insertion point (groups 10 and 20) is
        // used. Z is always 0.
        var position = HasValue(pairs, start, end, 11)
            && HasValue(pairs, start, end, 21)
            && (horizontalJustification != TextHorizontalJustification.Left || verticalJustification != TextVerticalJustification.AtBasePoint)
                ? new ScPoint(ReadFloatValue(pairs, start, end, 11), ReadFloatValue(pairs, start, end, 21), 0f)
                : new ScPoint(ReadFloatValue(pairs, start, end, 10), ReadFloatValue(pairs, start, end, 20), 0f);

        // In DXF, group 71 holds the text generation flags, where 2 means backwards and 4 means
        // upside down. Group 70 holds the attribute flags, where 1 means invisible, 2 constant, 4
        // verify and 8 preset.
        var flags = (int)ReadFloatValue(pairs, start, end, 71);
        var flags2 = (int)ReadFloatValue(pairs, start, end, 70);

        // Height defaults to 12 when absent or unparseable and is raised to at least 0.001. The
        // width factor (group 41) defaults to 1. Rotation is wrapped into the 0–360 range.
        return new ScBlockAttributeDefinition(
            tag,
            ReadStringValue(pairs, start, end, 3, StringTable.Bqh()),
            ReadStringValue(pairs, start, end, 1, StringTable.Bqh()),
            position,
            MathF.Max(ReadFloatValue(pairs, start, end, 40, 12f), 0.001f),
            NormalizeRotation(ReadFloatValue(pairs, start, end, 50)),
            ReadStringValue(pairs, start, end, 8, StringTable.n()),
            StringTable.bHx(),
            StringTable.bHv(),
            -1f,
            ReadStringValue(pairs, start, end, 7, StringTable.WS()),
            (flags2 & 1) == 0,
            (flags2 & 2) == 2,
            (flags2 & 4) == 4,
            (flags2 & 8) == 8,
            horizontalJustification,
            verticalJustification,
            ScText.ToAttachmentPoint(horizontalJustification, verticalJustification),
            (flags & 4) == 4,
            (flags & 2) == 2,
            ReadFloatValue(pairs, start, end, 41, 1f),
            default(double?),
            StringTable.aOp(),
            StringTable.biJ());
    }

    /// <summary>
    /// Lines alternate between a code and a value, so the index steps by two. A code line that is
    /// not an integer drops only that pair; the next pair is still read two lines later. An odd
    /// trailing line is ignored.
    /// </summary>
    private static List<DxfPair> ParsePairs(IReadOnlyList<string> lines)
    {
        var pairs = new List<DxfPair>();
        for (var index = 0; index < lines.Count - 1; index += 2)
        {
            if (!int.TryParse(lines[index].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
            {
                continue;
            }

            pairs.Add(new DxfPair(code, lines[index + 1], index + 1));
        }

        return pairs;
    }

    /// <summary>
    /// Returns pairs.Count when no group-0 pair follows, so callers treat the end of the list as
    /// the end of the entity.
    /// </summary>
    private static int FindNextEntityStart(IReadOnlyList<DxfPair> pairs, int start)
    {
        for (var index = start; index < pairs.Count; index++)
        {
            if (pairs[index].Code == 0)
            {
                return index;
            }
        }

        return pairs.Count;
    }

    private static int FindEndBlock(IReadOnlyList<DxfPair> pairs, int start)
    {
        for (var index = start; index < pairs.Count; index++)
        {
            if (MatchesPair(pairs[index], 0, "ENDBLK"))
            {
                return index;
            }
        }

        return pairs.Count;
    }

    /// <summary>
    /// The group code must match exactly. The value is trimmed and compared ignoring case.
    /// </summary>
    private static bool MatchesPair(DxfPair pair, int expectedCode, string expectedValue)
    {
        return pair.Code == expectedCode
               && string.Equals(pair.Value.Trim(), expectedValue, StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasValue(IReadOnlyList<DxfPair> pairs, int start, int end, int targetCode)
    {
        for (var index = start; index < end; index++)
        {
            if (pairs[index].Code == targetCode)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the trimmed value of the first pair in the range with the code, or the fallback when
    /// the code is absent.
    /// </summary>
    private static string ReadStringValue(
        IReadOnlyList<DxfPair> pairs,
        int start,
        int end,
        int targetCode,
        string fallback = "")
    {
        for (var index = start; index < end; index++)
        {
            if (pairs[index].Code == targetCode)
            {
                return pairs[index].Value.Trim();
            }
        }

        return fallback;
    }

    /// <summary>
    /// Pairs with the code that do not parse under the invariant culture, or parse to NaN or
    /// infinity, are skipped and the search continues. With two group-40 pairs "abc" then "2.5",
    /// the result is 2.5. A value such as "2,5" never parses.
    /// </summary>
    private static float ReadFloatValue(
        IReadOnlyList<DxfPair> pairs,
        int start,
        int end,
        int targetCode,
        float fallback = 0f)
    {
        for (var index = start; index < end; index++)
        {
            if (pairs[index].Code != targetCode)
            {
                continue;
            }

            if (float.TryParse(
                    pairs[index].Value.Trim(),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var value)
                && float.IsFinite(value))
            {
                return value;
            }
        }

        return fallback;
    }

    /// <summary>
    /// A missing key turns into an empty string in GetValue, which fails to parse and returns
    /// false.
    /// </summary>
    private static bool TryParseNumber(
        IReadOnlyDictionary<string, string> values,
        string key,
        out float value)
    {
        return float.TryParse(
                   GetValue(values, key),
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out value)
               && float.IsFinite(value);
    }

    /// <summary>
    /// A missing key or a null value both come back as an empty string. Present values are trimmed.
    /// </summary>
    private static string GetValue(IReadOnlyDictionary<string, string> values, string key)
    {
        return values.TryGetValue(key, out var value)
            ? value?.Trim() ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// Lower-cases the text and then title-cases each word with the current culture. For example,
    /// "NORTH FIELD" becomes "North Field", so the result can differ between cultures.
    /// </summary>
    private static string SentenceCase(string value)
    {
        var normalized = value.Trim();
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        var culture = CultureInfo.CurrentCulture;
        return culture.TextInfo.ToTitleCase(normalized.ToLower(culture));
    }

    /// <summary>
    /// Formats the date as a two-digit day, month and year separated by hyphens.
    /// </summary>
    private static string FormatDate(DateTime value)
    {
        return value.ToString("dd-MM-yy", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// The C# remainder keeps the sign of the dividend, so negative angles get 360 added. For
    /// example, -90 gives 270 and 450 gives 90.
    /// </summary>
    private static float NormalizeRotation(float degrees)
    {
        var normalized = degrees % 360f;
        return normalized < 0f ? normalized + 360f : normalized;
    }

    /// <summary>
    /// One DXF group: its integer code, the raw value line, and index + 1 from the line list.
    /// </summary>
    private readonly record struct DxfPair(int Code, string Value, int LineNumber);
}
