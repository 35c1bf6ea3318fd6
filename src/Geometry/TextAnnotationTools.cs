/*
 * Changes the height, width factor, spacing, whitespace layout and letter case of text entities in
 * a drawing. It also rescales text, circles and leaders on layers listed in a fixed
 * layer-to-factor table. The selection mutators keep only text entities, record one undo
 * checkpoint before any change and mark the drawing dirty afterwards. When there are no texts, or
 * the value is out of range, they return 0 without a checkpoint. FormatWhitespace and
 * ApplyCaseStyle are pure string helpers that take the most common whitespace run width as the
 * normal gap between words. UpdateTextHeights sets heights first and then restacks texts on two
 * layers by a line number read from extended data, so the stacking step sees the new heights.
 */
using CadPoint = GalriNor.App.CAD.Entities.ScPoint;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CadImport;
using Collections;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace Geometry;

/// <summary>
/// Shared selected-text mutators used by CAD commands and annotation surfaces.
/// </summary>
public sealed class TextAnnotationTools
{
    /// <summary>
    /// Marker that ProtectTables writes wherever a whitespace run is wider than the normal gap;
    /// FormatColumnTables turns each marker into at most one space, so it does not appear in the
    /// result.
    /// </summary>
    private const char LineBreakCode = '\u001F';

    /// <summary>
    /// Twelve pairs of layer name and factor key; the factor key decides which options factor
    /// TryGetLayerFactor uses for that layer. The list is returned as is when the extra layer is
    /// excluded.
    /// </summary>
    private static readonly IReadOnlyList<LayerFactorKey> LayerFactors = new ArrayReadOnlyList<LayerFactorKey>(new[]
    {
        new LayerFactorKey(StringTable.Wz(), StringTable.btB()),
        new LayerFactorKey(StringTable.hT(), StringTable.bOr()),
        new LayerFactorKey(StringTable.jC(), StringTable.bOr()),
        new LayerFactorKey(StringTable.CgK(), StringTable.bTj()),
        new LayerFactorKey(StringTable.CgJ(), StringTable.bTj()),
        new LayerFactorKey(StringTable.Cgj(), StringTable.bTj()),
        new LayerFactorKey(StringTable.bTk(), StringTable.bTj()),
        new LayerFactorKey(StringTable.MK(), StringTable.bTj()),
        new LayerFactorKey(StringTable.bbJ(), StringTable.bOr()),
        new LayerFactorKey(StringTable.bbI(), StringTable.bnv()),
        new LayerFactorKey(StringTable.dGH(), StringTable.bOr()),
        new LayerFactorKey(StringTable.dGh(), StringTable.bOr()),
    });

    /// <summary>
    /// Sets every text in the input to one height, clamped by ClampHeight, and returns how many
    /// texts were changed.
    /// </summary>
    public int ApplyTextHeight(CadDrawing drawing, IEnumerable<ScEntity> entities, double height)
    {
        List<ScText> texts = entities.OfType<ScText>().ToList();
        // A non-positive height is rejected before the undo checkpoint, so no empty undo step is
        // recorded.
        if (texts.Count == 0 || height <= 0.0)
        {
            return 0;
        }

        drawing.RecordUndoCheckpoint();
        foreach (ScText text in texts)
        {
            text.SetHeight(ClampHeight(height));
        }

        drawing.MarkDirty();
        return texts.Count;
    }

    /// <summary>
    /// Rescales text, circle and leader sizes on known layers to the plot scale and returns the
    /// count changed for each kind. Example: plot scale 1000 and a factor of 2.5 give a text height
    /// of 1000 * 2.5 / 1000 = 2.5.
    /// </summary>
    public UpdateTextHeightExecutionResult UpdateTextHeights(
        CadDrawing drawing,
        UpdateTextHeightOptions options,
        bool useTransaction = true)
    {
        // Only layers that are both in the factor table and in EnabledLayers take part; with none
        // of them, or with a non-positive plot scale, nothing is touched.
        Dictionary<string, string> layerFactorKeys = CreateLayerFactorKeyMap(options);
        if (layerFactorKeys.Count == 0 || options.PlotScale <= 0.0)
        {
            return new UpdateTextHeightExecutionResult(0, 0, 0);
        }

        List<ScEntity> targets = options.Scope switch
        {
            UpdateTextHeightScope.CurrentLayer => drawing.Entities.Where(entity =>
                entity.LayerName.Equals(drawing.CurrentLayerName, StringComparison.OrdinalIgnoreCase)).ToList(),
            UpdateTextHeightScope.SelectedObjects => drawing.Selection.SelectedEntities.ToList(),
            _ => drawing.Entities.ToList(),
        };

        if (targets.Count == 0)
        {
            return new UpdateTextHeightExecutionResult(0, 0, 0);
        }

        // With useTransaction false, this method records no undo checkpoint of its own for these
        // changes.
        if (useTransaction)
        {
            drawing.RecordUndoCheckpoint();
        }

        int textCount = 0;
        int circleCount = 0;
        int leaderCount = 0;
        // Target size for callout arrows, computed once for the whole run.
        double arrowSize = PreferencesSidecar.ClampScale(options.PlotScale, options.CalloutArrowFactor);
        List<ScText> stackedTexts = new();

        foreach (ScEntity entity in targets)
        {
            // A text on a matching layer takes its height from that layer's factor and skips the
            // checks below. Texts on the two lot-number layers are also kept for restacking after
            // the loop.
            if (entity is ScText text
                && TryGetTextFactor(text, layerFactorKeys, options, out double textFactor))
            {
                text.SetHeight(ClampHeight(textFactor));
                if (IsLotNoLayer(text.LayerName))
                {
                    stackedTexts.Add(text);
                }

                textCount += 1;
                continue;
            }

            // Circles on this layer get half the area-factor size as their radius, so their
            // diameter equals the height of texts that use the same factor key. Example: a factor
            // of 3.0 gives a radius of 1.5.
            if (options.UpdateTraverseStaCircleRadius
                && entity is ScCircle circle
                && circle.LayerName.Equals(StringTable.bbJ(), StringComparison.OrdinalIgnoreCase)
                && TryGetLayerFactor(StringTable.bOr(), options, out double circleFactor))
            {
                circle.SetRadius(ClampHeight(circleFactor / 2.0));
                circleCount += 1;
            }

            // Leaders on the lot-number layers are sized through ComputeTextScale and skip the
            // callout check below; they are counted even if their size was already right.
            if (entity is ScLeader leader
                && IsLotNoLayer(leader.LayerName)
                && TryGetLayerFactor(StringTable.bOr(), options, out double leaderFactor))
            {
                leader.SetArrowSize(PointCoordinateLabeler.ComputeTextScale(options.PlotScale, leaderFactor));
                leaderCount += 1;
                continue;
            }

            // Other leaders change only when they are marked as callout arrows and their size
            // differs by more than 0.000001, so arrows already at the target size are not counted.
            if (entity is ScLeader calloutLeader && IsCalloutArrow(calloutLeader) && Math.Abs(calloutLeader.ArrowSize - arrowSize) > 0.000001)
            {
                calloutLeader.SetArrowSize(ClampHeight(arrowSize));
                leaderCount += 1;
            }
        }

        // Runs after the loop so that the spacing between stacked texts uses the heights just set.
        StackTextInsertionPoints(stackedTexts, stackYDivisor: 1.5);

        // The drawing is marked dirty only when at least one entity was counted.
        if (textCount > 0 || circleCount > 0 || leaderCount > 0)
        {
            drawing.MarkDirty();
        }

        return new UpdateTextHeightExecutionResult(textCount, circleCount, leaderCount);
    }

    /// <summary>
    /// Builds options from the sidecar values and runs the main overload; a null sidecar gives all
    /// default values.
    /// </summary>
    public UpdateTextHeightExecutionResult UpdateTextHeights(
        CadDrawing drawing,
        CadNodSidecarData? nodData,
        bool includeCornoRoadLot = true,
        bool useTransaction = true)
    {
        UpdateTextHeightOptions options = BuildHeightOptions(nodData, includeCornoRoadLot);
        return UpdateTextHeights(drawing, options, useTransaction);
    }

    /// <summary>
    /// Reads the sidecar's string values under one group key and fills the options from them. A
    /// missing, blank or unparsable value falls back to 1000 for the first number and to 2.0 for
    /// the others. Every layer of the factor map is enabled, so CreateLayerFactorKeyMap later keeps
    /// the whole map.
    /// </summary>
    public static UpdateTextHeightOptions BuildHeightOptions(CadNodSidecarData? nodData, bool includeCornoRoadLot = true)
    {
        Dictionary<string, string> getVar = nodData is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : SidecarStore.CollectStringValues(nodData, StringTable.pl());

        return new UpdateTextHeightOptions(
            UpdateTextHeightScope.AllMatchingLayers,
            GetPositiveDouble(getVar, StringTable.cp(), 1000.0),
            GetPositiveDouble(getVar, StringTable.btB(), 2.0),
            GetPositiveDouble(getVar, StringTable.bnv(), 2.0),
            GetPositiveDouble(getVar, StringTable.bOr(), 2.0),
            GetPositiveDouble(getVar, StringTable.bTj(), 2.0),
            GetPositiveDouble(getVar, StringTable.CVh(), 2.0),
            includeCornoRoadLot,
            true,
            false,
            true,
            GetLayerFactorMap(includeCornoRoadLot).Select(static definition => definition.LayerName).ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the shared twelve-entry list, or a new thirteen-entry copy with one layer appended.
    /// That layer uses the same factor key as five of the existing entries.
    /// </summary>
    public static IReadOnlyList<LayerFactorKey> GetLayerFactorMap(bool includeCornoRoadLot)
    {
        if (!includeCornoRoadLot)
        {
            return LayerFactors;
        }

        IReadOnlyList<LayerFactorKey> definitions = LayerFactors;
        LayerFactorKey[] values = new LayerFactorKey[definitions.Count + 1];
        int index = 0;
        foreach (LayerFactorKey definition in definitions)
        {
            values[index] = definition;
            index += 1;
        }

        values[index] = new LayerFactorKey(StringTable.CKW(), StringTable.bTj());
        return new ArrayReadOnlyList<LayerFactorKey>(values);
    }

    /// <summary>
    /// Sets one width factor on every text; a non-positive factor returns 0 before the undo
    /// checkpoint.
    /// </summary>
    public int ScaleTextWidth(CadDrawing drawing, IEnumerable<ScEntity> entities, float widthFactor)
    {
        List<ScText> texts = entities.OfType<ScText>().ToList();
        if (texts.Count == 0 || widthFactor <= 0f)
        {
            return 0;
        }

        drawing.RecordUndoCheckpoint();
        foreach (ScText text in texts)
        {
            text.SetWidthFactor(widthFactor);
        }

        drawing.MarkDirty();
        return texts.Count;
    }

    public int NormalizeSpacing(CadDrawing drawing, IEnumerable<ScEntity> entities)
    {
        return NormalizeSpacing(drawing, entities, 1);
    }

    /// <summary>
    /// Spacing is clamped to 0..5. Zero removes the separator string from the text; any other value
    /// puts that many spaces between every pair of characters, so spacing 2 turns "AB" into "A  B".
    /// </summary>
    public int NormalizeSpacing(CadDrawing drawing, IEnumerable<ScEntity> entities, int spacing)
    {
        int width = Math.Clamp(spacing, 0, 5);
        return ApplyTextTransform(drawing, entities, value => width <= 0
            ? RemoveSeparators(value)
            : JoinCharsWith(value, new string(' ', width)));
    }

    public int FormatTexts(CadDrawing drawing, IEnumerable<ScEntity> entities)
    {
        return ApplyTextTransform(drawing, entities, FormatWhitespace);
    }

    public int ApplyCaseStyleToTexts(CadDrawing drawing, IEnumerable<ScEntity> entities)
    {
        return ApplyTextTransform(drawing, entities, ApplyCaseStyle);
    }

    /// <summary>
    /// Shared by the string-based mutators: one checkpoint is recorded before any text changes, so
    /// it covers the whole batch.
    /// </summary>
    private static int ApplyTextTransform(CadDrawing drawing, IEnumerable<ScEntity> entities, Func<string, string> transform)
    {
        List<ScText> texts = entities.OfType<ScText>().ToList();
        if (texts.Count == 0)
        {
            return 0;
        }

        drawing.RecordUndoCheckpoint();
        foreach (ScText text in texts)
        {
            text.SetText(transform(text.TextString));
        }

        drawing.MarkDirty();
        return texts.Count;
    }

    /// <summary>
    /// Removes every occurrence of one table string and splits the text into lines on '\n'. It
    /// drops all whitespace inside each line, joins each line's remaining characters with a
    /// separator string, and joins the lines with another string. Null or blank input comes back
    /// unchanged, with null returned as an empty string.
    /// </summary>
    public static string CleanTextLines(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value ?? string.Empty;
        }

        string[] lines = value
            .Replace(StringTable.bMp(), string.Empty)
            .Split('\n');

        for (int i = 0; i < lines.Length; i++)
        {
            lines[i] = string.Join(StringTable.bDQ(), lines[i].Where(ch => !char.IsWhiteSpace(ch)));
        }

        return string.Join(StringTable.bjk(), lines);
    }

    /// <summary>
    /// Strings shorter than two characters have nothing to separate and are returned as they are.
    /// Example: "ABC" with "-" gives "A-B-C".
    /// </summary>
    public static string JoinCharsWith(string value, string separator)
    {
        if (string.IsNullOrEmpty(value) || value.Length < 2)
        {
            return value ?? string.Empty;
        }

        return string.Join(separator, value.ToCharArray());
    }

    public static string RemoveSeparators(string? value)
    {
        return (value ?? string.Empty).Replace(StringTable.bDQ(), string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// Blank input becomes empty. The most common whitespace run width is taken as the normal gap.
    /// Text with no lowercase letters has its gaps collapsed, and mixed-case text goes through the
    /// column-table path.
    /// </summary>
    public static string FormatWhitespace(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        List<int> widths = CollectWhitespaceWidths(value);
        if (widths.Count == 0)
        {
            return value.Trim();
        }

        int indentationWidth = FindMostCommonWidth(widths);
        if (!ContainsLowerCaseLetter(value))
        {
            return CollapseRegularSurveyingSpaces(value, indentationWidth);
        }

        return FormatColumnTables(value, indentationWidth);
    }

    /// <summary>
    /// Toggles case. Text with a lowercase letter, or with no letters, becomes upper case, so "lot
    /// 5" becomes "LOT 5". Text whose letters are all upper case goes through
    /// FormatTitleCaseWithExceptions.
    /// </summary>
    public static string ApplyCaseStyle(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value ?? string.Empty;
        }

        if (!NeedsTitleCaseExceptions(value))
        {
            return value.ToUpperInvariant();
        }

        return FormatTitleCaseWithExceptions(value);
    }

    private static bool ContainsLowerCaseLetter(string value)
    {
        return value.Any(ch => char.IsLetter(ch) && char.IsLower(ch));
    }

    /// <summary>
    /// Example with a normal gap of 2: ProtectTables first reduces "Lot  12,  Block 3" to
    /// "Lot12,Block3". Spaces then go back in at each letter-digit boundary and after the comma,
    /// giving "Lot 12, Block 3".
    /// </summary>
    private static string FormatColumnTables(string value, int indentationWidth)
    {
        string protectedValue = ProtectTables(value, indentationWidth);
        StringBuilder sb = new(protectedValue.Length + 8);

        for (int i = 0; i < protectedValue.Length; i++)
        {
            char current = protectedValue[i];
            if (current == LineBreakCode)
            {
                AppendSpaceIfNeeded(sb);
                continue;
            }

            // Spaces before a comma are dropped, and one space follows it only if real characters,
            // not just markers, remain after it.
            if (current == ',')
            {
                TrimTrailingSpaces(sb);
                sb.Append(',');
                if (HasNonProtectedTableData(protectedValue, i + 1))
                {
                    sb.Append(' ');
                }
                continue;
            }

            // A dash is joined to the character before it, and no space follows it because
            // ShouldInsertTextNumberBoundarySpace refuses to add one after a dash.
            if (current == '-')
            {
                TrimTrailingSpaces(sb);
                sb.Append('-');
                continue;
            }

            if (ShouldInsertTextNumberBoundarySpace(sb, current))
            {
                sb.Append(' ');
            }

            sb.Append(current);
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Each whitespace run no wider than the normal gap becomes one separator string, and each
    /// wider run becomes another. Runs at the start or end are dropped, because either nothing has
    /// been written yet or only whitespace follows.
    /// </summary>
    private static string CollapseRegularSurveyingSpaces(string value, int indentationWidth)
    {
        StringBuilder sb = new(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char current = value[i];
            if (!char.IsWhiteSpace(current))
            {
                sb.Append(current);
                continue;
            }

            int width = 1;
            while (i + width < value.Length && char.IsWhiteSpace(value[i + width]))
            {
                width++;
            }

            if (sb.Length > 0 && HasNonWhitespace(value, i + width))
            {
                sb.Append(width <= indentationWidth
                    ? StringTable.bDQ()
                    : StringTable.bOI());
            }

            // Skips the rest of the run; the loop's own increment then moves past its last
            // character.
            i += width - 1;
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Drops every whitespace run no wider than the normal gap and puts one LineBreakCode in place
    /// of each wider run. A wide run at the end is dropped, because the marker is written only
    /// before the next non-whitespace character.
    /// </summary>
    private static string ProtectTables(string value, int indentationWidth)
    {
        StringBuilder sb = new(value.Length);
        int pendingSpaceWidth = 0;
        foreach (char current in value)
        {
            if (char.IsWhiteSpace(current))
            {
                pendingSpaceWidth += 1;
                continue;
            }

            if (pendingSpaceWidth > indentationWidth)
            {
                sb.Append(LineBreakCode);
            }

            pendingSpaceWidth = 0;
            sb.Append(current);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Lengths of the maximal whitespace runs, in order. Newlines count as whitespace, so a line
    /// break joins the runs on either side of it. Example: "A  B C" gives [2, 1].
    /// </summary>
    private static List<int> CollectWhitespaceWidths(string value)
    {
        List<int> widths = [];
        for (int i = 0; i < value.Length; i++)
        {
            if (!char.IsWhiteSpace(value[i]))
            {
                continue;
            }

            int width = 1;
            while (i + width < value.Length && char.IsWhiteSpace(value[i + width]))
            {
                width++;
            }

            widths.Add(width);
            i += width - 1;
        }

        return widths;
    }

    /// <summary>
    /// Ties go to the smaller width: [3, 1, 3, 1] counts two of each, so 1 is returned. Both
    /// callers check for an empty list, since widths[0] is read.
    /// </summary>
    private static int FindMostCommonWidth(List<int> widths)
    {
        Dictionary<int, int> counts = new();
        foreach (int width in widths)
        {
            counts[width] = counts.GetValueOrDefault(width) + 1;
        }

        int mostCommon = widths[0];
        int mostCommonCount = counts[mostCommon];
        foreach (KeyValuePair<int, int> pair in counts)
        {
            if (pair.Value > mostCommonCount || (pair.Value == mostCommonCount && pair.Key < mostCommon))
            {
                mostCommon = pair.Key;
                mostCommonCount = pair.Value;
            }
        }

        return mostCommon;
    }

    private static bool HasNonProtectedTableData(string value, int start)
    {
        for (int i = start; i < value.Length; i++)
        {
            if (value[i] != LineBreakCode)
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasNonWhitespace(string value, int start)
    {
        for (int i = start; i < value.Length; i++)
        {
            if (!char.IsWhiteSpace(value[i]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Separates letters and digits that touch, turning "Lot12" into "Lot 12". No space is added at
    /// the start or after a space, comma or dash.
    /// </summary>
    private static bool ShouldInsertTextNumberBoundarySpace(StringBuilder sb, char next)
    {
        if (sb.Length == 0)
        {
            return false;
        }

        char previous = sb[^1];
        if (previous == ' ' || previous == ',' || previous == '-')
        {
            return false;
        }

        return (char.IsLetter(previous) && char.IsDigit(next))
            || (char.IsDigit(previous) && char.IsLetter(next));
    }

    private static void AppendSpaceIfNeeded(StringBuilder sb)
    {
        if (sb.Length > 0 && sb[^1] != ' ')
        {
            sb.Append(' ');
        }
    }

    private static void TrimTrailingSpaces(StringBuilder sb)
    {
        while (sb.Length > 0 && sb[^1] == ' ')
        {
            sb.Length -= 1;
        }
    }

    /// <summary>
    /// True only when the text has at least one letter and none of its letters is lowercase.
    /// </summary>
    private static bool NeedsTitleCaseExceptions(string value)
    {
        bool hasLetter = false;
        foreach (char ch in value)
        {
            if (!char.IsLetter(ch))
            {
                continue;
            }

            hasLetter = true;
            if (char.IsLower(ch))
            {
                return false;
            }
        }

        return hasLetter;
    }

    /// <summary>
    /// Lowercases the text and upper-cases the first letter of each word. A word starts at the
    /// beginning and after the listed punctuation. After whitespace it starts only when
    /// canTitleCase is false or the run is wider than the normal gap. Example: "NORTH EAST" has one
    /// single-space gap between letters, so canTitleCase is false and the result is "North East".
    /// </summary>
    private static string FormatTitleCaseWithExceptions(string value)
    {
        string lower = value.ToLowerInvariant();
        StringBuilder sb = new(lower.Length);
        bool startWord = true;
        List<int> widths = CollectWhitespaceWidths(value);
        // With no whitespace at all, the normal gap defaults to 1.
        int indentationWidth = widths.Count > 0 ? FindMostCommonWidth(widths) : 1;
        bool canTitleCase = HasTitleCaseExceptions(value, indentationWidth);

        for (int i = 0; i < lower.Length; i++)
        {
            char current = lower[i];
            if (startWord && char.IsLetter(current))
            {
                sb.Append(char.ToUpperInvariant(current));
                startWord = false;
                continue;
            }

            if (char.IsWhiteSpace(current))
            {
                int width = 1;
                while (i + width < lower.Length && char.IsWhiteSpace(lower[i + width]))
                {
                    width++;
                }

                sb.Append(lower, i, width);
                startWord = !canTitleCase || width > indentationWidth;
                i += width - 1;
                continue;
            }

            sb.Append(current);
            if (current is '\n' or '\r' or '-' or '.' or '!' or '?' or ',' or '(' or ')')
            {
                startWord = true;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// True once two letter-to-letter gaps of exactly the normal width are found. Example: "A B C"
    /// with a normal width of 1 has two such gaps, so only wider gaps start new words and the
    /// title-case result is "A b c".
    /// </summary>
    private static bool HasTitleCaseExceptions(string value, int indentationWidth)
    {
        int surveySpaceCount = 0;
        for (int i = 0; i < value.Length; i++)
        {
            if (!char.IsLetter(value[i]))
            {
                continue;
            }

            int next = i + 1;
            int width = 0;
            while (next < value.Length && char.IsWhiteSpace(value[next]))
            {
                width += 1;
                next += 1;
            }

            if (width == indentationWidth && next < value.Length && char.IsLetter(value[next]))
            {
                surveySpaceCount += 1;
                if (surveySpaceCount >= 2)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// A later entry replaces an earlier one with the same layer name, compared without case.
    /// </summary>
    private static Dictionary<string, string> CreateLayerFactorKeyMap(UpdateTextHeightOptions options)
    {
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        foreach (LayerFactorKey definition in GetLayerFactorMap(options.IncludeCornoRoadLot))
        {
            if (options.EnabledLayers.Contains(definition.LayerName))
            {
                values[definition.LayerName] = definition.FactorKey;
            }
        }

        return values;
    }

    /// <summary>
    /// Multiline texts are checked against UpdateMText and other texts against UpdateText before
    /// the layer lookup. factor stays 0 whenever false is returned.
    /// </summary>
    private static bool TryGetTextFactor(
        ScText text,
        IReadOnlyDictionary<string, string> layerFactorKeys,
        UpdateTextHeightOptions options,
        out double factor)
    {
        factor = 0.0;
        if (text is ScMText && !options.UpdateMText)
        {
            return false;
        }

        if (text is not ScMText && !options.UpdateText)
        {
            return false;
        }

        return layerFactorKeys.TryGetValue(text.LayerName, out string? factorKey)
            && TryGetLayerFactor(factorKey, options, out factor);
    }

    /// <summary>
    /// Maps the factor key to an options factor, using AreaFactor for any key not listed, then
    /// multiplies by the plot scale and divides by 1000. Example: plot scale 500 and factor 2.0
    /// give 1.0. A non-positive result returns false.
    /// </summary>
    private static bool TryGetLayerFactor(string factorKey, UpdateTextHeightOptions options, out double factor)
    {
        double factorValue;
        if (factorKey == StringTable.btB())
        {
            factorValue = options.LotNoFactor;
        }
        else if (factorKey == StringTable.bnv())
        {
            factorValue = options.AdjLotFactor;
        }
        else if (factorKey == StringTable.bOr())
        {
            factorValue = options.AreaFactor;
        }
        else if (factorKey == StringTable.bTj())
        {
            factorValue = options.CornoFactor;
        }
        else
        {
            factorValue = options.AreaFactor;
        }

        factor = options.PlotScale * factorValue / 1000.0;
        return factor > 0.0;
    }

    /// <summary>
    /// A leader counts as a callout arrow when its extended data has the expected application name
    /// and any item string equals the marker value, both compared without case.
    /// </summary>
    private static bool IsCalloutArrow(ScLeader leader)
    {
        return leader.XData.ApplicationName.Equals(StringTable.dGg(), StringComparison.OrdinalIgnoreCase)
            && leader.XData.Items.Any(static item =>
                item.StringValue?.Equals(StringTable.dDh(), StringComparison.OrdinalIgnoreCase) ?? false);
    }

    /// <summary>
    /// Both layers also appear in the factor table, under the same factor key the circle and leader
    /// checks use.
    /// </summary>
    private static bool IsLotNoLayer(string layerName)
    {
        return layerName.Equals(StringTable.dGH(), StringComparison.OrdinalIgnoreCase)
            || layerName.Equals(StringTable.dGh(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Within each group of texts that share a line number, the top text (highest Y, then lowest X)
    /// stays in place. The others are moved down below it in order, keeping their X and Z. Example:
    /// height 2 and divisor 1.5 give a step of 3, so with the top at Y 100 the next texts go to 97
    /// and 94.
    /// </summary>
    private static void StackTextInsertionPoints(IReadOnlyList<ScText> texts, double stackYDivisor)
    {
        if (texts.Count < 2)
        {
            return;
        }

        foreach (var group in texts
            .Select(static text => new { Text = text, Metadata = GetSidecarLineNo(text) })
            .Where(static item => item.Metadata.LineNo is not null)
            .GroupBy(static item => item.Metadata.LineNo!, StringComparer.OrdinalIgnoreCase))
        {
            // Distinct stops a text listed twice from taking two slots in the stack.
            List<ScText> ordered = group
                .Select(static item => item.Text)
                .Distinct()
                .OrderByDescending(static text => text.InsertionPoint.PreciseY)
                .ThenBy(static text => text.InsertionPoint.PreciseX)
                .ToList();
            if (ordered.Count < 2)
            {
                continue;
            }

            // The step uses the top text's height for the whole group, and the divisor is floored
            // at 0.1.
            double stackStepY = ordered[0].Height * Math.Max(stackYDivisor, 0.1);
            double topY = ordered[0].InsertionPoint.PreciseY;
            for (int index = 1; index < ordered.Count; index++)
            {
                CadPoint point = ordered[index].InsertionPoint;
                ordered[index].SetInsertionPoint(new CadPoint(
                    point.PreciseX,
                    topY - (stackStepY * index),
                    point.PreciseZ));
            }
        }
    }

    /// <summary>
    /// Returns nulls unless the extended data has the expected application name and contains the
    /// marker string. The line number is the part after a prefix in the first item that starts with
    /// that prefix, and a blank remainder becomes null. Code is the first item matching either of
    /// two values.
    /// </summary>
    private static (string? LineNo, string? Code) GetSidecarLineNo(ScText text)
    {
        if (!text.XData.ApplicationName.Equals(StringTable.dGG(), StringComparison.OrdinalIgnoreCase))
        {
            return (null, null);
        }

        List<string> strings = text.XData.Items
            .Select(static item => item.StringValue)
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(static value => value!)
            .ToList();
        if (!strings.Any(static value => value.Equals(StringTable.dgT(), StringComparison.OrdinalIgnoreCase)))
        {
            return (null, null);
        }

        string? rawLineNo = strings.FirstOrDefault(static value => value.StartsWith(StringTable.dGI(), StringComparison.OrdinalIgnoreCase));
        string? lineNo = rawLineNo is null
            ? null
            : rawLineNo[StringTable.dGI().Length..];
        string? code = strings.FirstOrDefault(static value =>
            value.Equals(StringTable.hZ(), StringComparison.OrdinalIgnoreCase)
            || value.Equals(StringTable.hz(), StringComparison.OrdinalIgnoreCase));
        return (string.IsNullOrWhiteSpace(lineNo) ? null : lineNo, code);
    }

    /// <summary>
    /// Returns the fallback for a missing or blank value, or for one that parses in neither
    /// culture.
    /// </summary>
    private static double GetPositiveDouble(IReadOnlyDictionary<string, string> values, string key, double fallback)
    {
        if (!values.TryGetValue(key, out string? value)
            || string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        // The invariant culture, without group separators, is tried first, then the current
        // culture. For example, "2,5" reads as 2.5 on a comma-decimal system, not as 25.
        if (double.TryParse(
                value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double parsed)
            || double.TryParse(
                value,
                System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.CurrentCulture,
                out parsed))
        {
            return parsed;
        }

        return fallback;
    }

    /// <summary>
    /// Keeps sizes at least 0.001 and caps them at float.MaxValue before the cast to float.
    /// </summary>
    private static float ClampHeight(double value)
    {
        return value >= float.MaxValue ? float.MaxValue : (float)Math.Max(value, 0.001);
    }
}
