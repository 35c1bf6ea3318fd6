/*
 * Lays out lot description sheets for a CAD drawing. For each lot polyline it writes MText for the
 * lot label, claimant, optional land use and first-vertex coordinates, then a tie line from a tie
 * point in the field values to the first vertex, a bearing and distance for each edge, and the
 * polygon area. A PagePosition cursor walks down rows measured from the PageTemplate. When the
 * next row would drop below the template's minimum Y, a new sheet is placed PageShiftX to the
 * right and the cursor resets to the first row. Every text and sheet reference is also registered
 * with the pager, which numbers pages and builds the final page entities only after all lots are
 * placed.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;
using CadDrawing = CadImport.CadDrawing;
using GeoMath = Subdivision.GeoMath;
using LotDescriptionFormKind = App.Validation.LotDescriptionFormKind;
using NameFormatter = App.Validation.NameFormatter;
using SegmentCorrector = Subdivision.SegmentCorrector;
using StringTable = Localization.StringTable;

namespace Boundary;

/// <summary>
/// The pager is configured and filled during BuildDescriptionAsync and is never reset in this
/// class, so successive builds on one instance add to the same pager state.
/// </summary>
public sealed class LotDescriptionBuilder
{
    public const string LotDescTextKey = "LotDesc_text";
    private readonly TemplateLocator templateLocator;
    private readonly DrawingPageBuilder pageBuilder;
    private readonly LotDescriptionPager pager;

    /// <summary>
    /// Each dependency falls back to a default when null. pageBuilder receives the locator argument
    /// exactly as passed, so it can be null there even though templateLocator got a default.
    /// </summary>
    public LotDescriptionBuilder(TemplateLocator? locator = null, DrawingPageBuilder? builder = null, LotDescriptionPager? descriptionPager = null)
    {
        templateLocator = locator ?? new TemplateLocator(null);
        pageBuilder = builder ?? new DrawingPageBuilder(locator, null, null, null);
        pager = descriptionPager ?? new LotDescriptionPager();
    }

    public async Task<GalriNor.App.Services.Survey.LotDescriptionBuildResult> BuildDescriptionAsync(
        CadDrawing drawing,
        CadNodSidecarData sidecar,
        LotDescriptionRequest request,
        IReadOnlyDictionary<string, string> fieldValues,
        IReadOnlyList<PolylineAnnotation> lots,
        LdcCorrectionResolver correctionResolver,
        ScPoint origin)
    {
        // The alternate form type is matched case-insensitively and selects the FirstAlt template;
        // any other form type selects First.
        var template = templateLocator.CreateTemplate(request.FormType.Equals(StringTable.AlternateFormType(), StringComparison.OrdinalIgnoreCase) ? LotDescriptionFormKind.FirstAlt : LotDescriptionFormKind.First);
        // The prefix is set before any sheet is added, so every page the pager later builds uses
        // it.
        pager.SetFilePrefix(request.Procedure.Equals(StringTable.GroupedProcedure(), StringComparison.OrdinalIgnoreCase) ? StringTable.LookupString23908() : StringTable.LookupString23907());
        var entities = new List<ScEntity>();
        var definitions = new List<ScBlockDefinition>();
        var layers = new List<CadLayer>();
        var missingTemplates = new List<string>();
        var warnings = new List<string>();
        // Failures to load the positions file are recorded in warnings rather than thrown, and
        // land use then falls back to its default.
        var labelValues = LoadLabelValues(warnings);
        // The first sheet is anchored at origin and gets page number pager.PageCount + 1.
        await AppendSheetAsync(drawing, sidecar, fieldValues, origin, template, entities, definitions, layers, missingTemplates);

        // The cursor starts at the template's first-row midline on page 1. Later sheets keep
        // origin.PreciseY as their base and shift only in X.
        var position = new PagePosition(origin.PreciseX, origin.PreciseY + template.FirstRowMidY, 1);
        var currentContext = string.Empty;
        var groupByContext = request.Procedure.Equals(StringTable.GroupedProcedure(), StringComparison.OrdinalIgnoreCase);
        var lotCount = 0;
        var correctedCount = 0;
        // One cache is shared by all lots in this build. Segment data stored while handling one
        // lot is therefore visible when later lots resolve their segments.
        var ldcCorrectedSegmentCache = new Dictionary<string, LdcCorrectedSegmentData>(StringComparer.OrdinalIgnoreCase);
        foreach (var lotRequest in lots)
        {
            // A heading is emitted whenever the context changes, compared case-insensitively. The
            // lots are not sorted here, so a context that reappears after another one gets a
            // second heading. Before the heading, room is ensured for one line; if that forces a
            // new sheet, the generic context heading is written on the new sheet first.
            if (groupByContext
                && !lotRequest.Context.Equals(currentContext, StringComparison.OrdinalIgnoreCase))
            {
                position = await EnsureRoomAsync(position, origin, template, drawing, sidecar, fieldValues, entities, definitions, layers, missingTemplates, 1, StringTable.ContextSectionHeading());
                AddSectionHeading(entities, pager, lotRequest.Context, ref position, template);
                currentContext = lotRequest.Context;
            }

            // When grouping, the lot's context is passed on so that any sheet break inside the lot
            // repeats it as a heading. Without grouping the empty title suppresses that.
            var sectionTitle = groupByContext ? lotRequest.Context : string.Empty;
            position = await EnsureRoomAsync(position, origin, template, drawing, sidecar, fieldValues, entities, definitions, layers, missingTemplates, 1, sectionTitle);
            var (nextPosition, corrections) = await AppendLotRowsAsync(entities, lotRequest, position, origin, template, fieldValues, labelValues, correctionResolver, ldcCorrectedSegmentCache, sectionTitle, drawing, sidecar, definitions, layers, missingTemplates);
            position = nextPosition;
            correctedCount += corrections;
            lotCount++;
        }
        // Page numbers are applied only after every sheet and text exists, so each page can be
        // numbered against the final page count. This must precede BuildLotDescriptionPages.
        pager.ApplyPageNumbers();

        var pages = pager.BuildLotDescriptionPages(entities);
        definitions.AddRange(pages.Definitions);

        // The entity count reported is the count of the built page entities, not of the raw
        // entities list.
        return new GalriNor.App.Services.Survey.LotDescriptionBuildResult(
            lotCount,
            pager.PageCount,
            pages.Entities.Count,
            template.TemplateFileName,
            warnings,
            missingTemplates,
            correctedCount,
            layers,
            definitions,
            pages.Entities);
    }

    /// <summary>
    /// Writes one lot's rows starting at position and returns the cursor moved below the lot,
    /// together with the number of lines that took a correction. Header fields are placed only on
    /// the lot's first sheet. Segment rows can continue onto further sheets, each created through
    /// AppendSheetAsync.
    /// </summary>
    private async Task<(PagePosition Position, int Corrections)> AppendLotRowsAsync(
        List<ScEntity> entities,
        PolylineAnnotation lot,
        PagePosition position,
        ScPoint coordinateMarker,
        PageTemplate template,
        IReadOnlyDictionary<string, string> lotFields,
        IReadOnlyDictionary<string, string> labelValues,
        LdcCorrectionResolver correctionResolver,
        Dictionary<string, GalriNor.App.Services.Survey.LdcCorrectedSegmentData> ldcCorrectedSegments,
        string sectionTitle,
        CadDrawing drawing,
        CadNodSidecarData sidecar,
        List<ScBlockDefinition> definitions,
        List<CadLayer> layers,
        List<string> missingTemplates)
    {
        var corrections = 0;
        var belongingSubdivision = FormatLotLabel(lot);
        // An empty or whitespace claimant is shown as the missing-value placeholder.
        var claimant = string.IsNullOrWhiteSpace(lot.Claimant) ? StringTable.MissingValue() : lot.Claimant;
        // The area is computed from raw vertex coordinates and printed without rounding, using the
        // current culture.
        var area = ComputeArea(lot.Polyline);

        // The widths 19.5 and 27 cap the fitted text for the lot number and claimant cells. Height
        // and line count can be overridden per field key through lotFields.
        AddFittedText(entities, pager, belongingSubdivision, new ScPoint(position.CurrentX + template.LotNoCenterX, position.CurrentY, 0.0), 2f, lotFields, StringTable.LotNumberFieldKey(), 19.5);
        AddFittedText(entities, pager, claimant, new ScPoint(position.CurrentX + template.ClaimantCenterX, position.CurrentY, 0.0), 2f, lotFields, StringTable.ClaimantFieldKey(), 27.0);
        if (template.HasLandUse)
        {
            AddText(entities, pager, ResolveLandUse(lotFields, labelValues), new ScPoint(position.CurrentX + template.LandUseCenterX, position.CurrentY, 0.0), 2f, TextAttachmentPoint.MiddleCenter, StringTable.DefaultTextColor());
        }
        // The first vertex's Y and X are printed LineDy above and below the row midline, formatted
        // in the current culture.
        if (template.HasCoordinates && lot.Polyline.Vertices.Count > 0)
        {
            var firstVertex = lot.Polyline.Vertices[0];
            AddText(entities, pager, StringTable.NorthingLabel() + firstVertex.PreciseY.ToString(CultureInfo.CurrentCulture), new ScPoint(position.CurrentX + template.CoordCenterX, position.CurrentY + template.LineDy, 0.0), 2f, TextAttachmentPoint.MiddleCenter, StringTable.DefaultTextColor());
            AddText(entities, pager, StringTable.CachedText12517() + firstVertex.PreciseX.ToString(CultureInfo.CurrentCulture), new ScPoint(position.CurrentX + template.CoordCenterX, position.CurrentY - template.LineDy, 0.0), 2f, TextAttachmentPoint.MiddleCenter, StringTable.DefaultTextColor());
        }

        // The tie line counts as one correction when the resolver supplies corrected data for the
        // first vertex.
        var lotBearing = BuildTieLine(lot, lotFields, correctionResolver, out var correctionChanged);
        if (correctionChanged)
        {
            corrections++;
        }
        var tieLineY = position.CurrentY + template.LineDy;
        AddText(entities, pager, lotBearing.Bearing, new ScPoint(position.CurrentX + template.TieLineCenterX, tieLineY, 0.0), 2f, TextAttachmentPoint.MiddleCenter, StringTable.DefaultTextColor());
        AddText(entities, pager, lotBearing.Distance, new ScPoint(position.CurrentX + template.TieLineCenterX, tieLineY - template.HalfRowY, 0.0), 2f, TextAttachmentPoint.MiddleCenter, StringTable.DefaultTextColor());

        var firstGroup = 0;
        var groupTop = position.CurrentY;
        var lastDistancePoint = new ScPoint(position.CurrentX + template.AreaCenterX, position.CurrentY - template.HalfRowY, 0.0);
        // Segments fill SegmentColumnsPerRow columns per row. With 3 columns, segment 7 gives
        // group 2 and column 1, and its bearing sits (2 - firstGroup) RowStepY below the top line
        // of the current sheet.
        for (var segment = 0; segment < lot.Polyline.SegmentCount; segment++)
        {
            var group = segment / template.SegmentColumnsPerRow;
            var column = segment % template.SegmentColumnsPerRow;
            var rowOffset = group - firstGroup;
            var rowY = groupTop + template.LineDy - rowOffset * template.RowStepY;
            // A sheet break is considered only at column 0, so all columns of one row stay on one
            // sheet. The test uses the distance line, HalfRowY under the bearing, against the
            // sheet's minimum text Y.
            if (column == 0 && rowY - template.HalfRowY < coordinateMarker.PreciseY + template.MinYForText)
            {
                position.CurrentX += template.PageShiftX;
                position.CurrentY = coordinateMarker.PreciseY + template.FirstRowMidY;
                position.PageNumber += 1;

                // firstGroup is reset after the new sheet so row offsets restart at zero; the
                // repeated section heading has already lowered CurrentY by one row.
                await AppendSheetAsync(drawing, sidecar, lotFields, new ScPoint(position.CurrentX, coordinateMarker.PreciseY, 0.0), template, entities, definitions, layers, missingTemplates);
                if (!string.IsNullOrWhiteSpace(sectionTitle))
                {
                    AddSectionHeading(entities, pager, sectionTitle, ref position, template);
                }

                groupTop = position.CurrentY;
                firstGroup = group;
                rowY = groupTop + template.LineDy;
            }

            // Each column is offset by SegmentColumnStepX from the first segment column centre.
            var columnX = position.CurrentX + template.SegmentStartCenterX + column * template.SegmentColumnStepX;
            var bearingPoint = new ScPoint(columnX, rowY, 0.0);
            var distancePoint = new ScPoint(columnX, rowY - template.HalfRowY, 0.0);
            // Each segment whose measurement source is not the uncorrected source adds one to the
            // correction count.
            var segmentLine = BuildSegmentLine(lot, segment, lotFields, correctionResolver, ldcCorrectedSegments, out var correctionChanged2);
            if (correctionChanged2)
            {
                corrections++;
            }
            AddText(entities, pager, segmentLine.Bearing, bearingPoint, 2f, TextAttachmentPoint.MiddleCenter, StringTable.DefaultTextColor());
            AddText(entities, pager, segmentLine.Distance, distancePoint, 2f, TextAttachmentPoint.MiddleCenter, StringTable.DefaultTextColor());
            lastDistancePoint = distancePoint;
        }

        // The area goes beside the last distance line. For a lot with no segments it uses the
        // default point half a row below the starting row.
        var areaText = area.ToString(CultureInfo.CurrentCulture);
        AddText(entities, pager, areaText, new ScPoint(position.CurrentX + template.AreaCenterX, lastDistancePoint.PreciseY, 0.0), 2f, TextAttachmentPoint.MiddleCenter, StringTable.DefaultTextColor());
        // Example: 7 segments and 3 columns give (7 - 1) / 3 = 2, so with firstGroup 0 the cursor
        // ends 3 RowStepY below groupTop. With 0 segments, integer division gives 0, so one row is
        // still reserved.
        var rowsUsed = Math.Max(0, (lot.Polyline.SegmentCount - 1) / template.SegmentColumnsPerRow) - firstGroup;
        position.CurrentY = groupTop - (rowsUsed + 1) * template.RowStepY;
        return (position, corrections);
    }

    /// <summary>
    /// Adds one template sheet through the page builder, numbered after the pager's current page
    /// count. A null page adds the template name to missingTemplates, but callers advance the
    /// cursor regardless.
    /// </summary>
    private async Task AppendSheetAsync(
        CadDrawing drawing,
        CadNodSidecarData sidecar,
        IReadOnlyDictionary<string, string> fieldValues,
        ScPoint pageOrigin,
        PageTemplate template,
        List<ScEntity> entities,
        List<ScBlockDefinition> definitions,
        List<CadLayer> layers,
        List<string> missingTemplates)
    {
        var page = await pageBuilder.BuildPageAsync(drawing, sidecar, fieldValues, template.TemplateFileName, pageOrigin, pager.PageCount + 1);
        if (page is null)
        {
            missingTemplates.Add(template.TemplateFileName);
        }
        else
        {
            layers.AddRange(page.Layers);
            definitions.AddRange(page.Definitions);
            entities.Add(page.Reference);
            pager.AddPage(page.Reference);
        }
    }

    /// <summary>
    /// Returns the cursor unchanged when the bottom of the last required line stays at or above
    /// pageOrigin.PreciseY + MinYForText. Otherwise it starts a new sheet PageShiftX to the right
    /// and resets Y to the first row. Example: requiredLines 1 checks CurrentY + LineDy - HalfRowY.
    /// A requiredLines of 0 or less is treated as 1.
    /// </summary>
    private async Task<PagePosition> EnsureRoomAsync(
        PagePosition cursor,
        ScPoint pageOrigin,
        PageTemplate template,
        CadDrawing drawing,
        CadNodSidecarData sidecar,
        IReadOnlyDictionary<string, string> fieldValues,
        List<ScEntity> entities,
        List<ScBlockDefinition> definitions,
        List<CadLayer> layers,
        List<string> missingTemplates,
        int requiredLines = 1,
        string headingText = "")
    {
        var lines = Math.Max(1, requiredLines);
        if (cursor.CurrentY + template.LineDy - (lines - 1) * template.RowStepY - template.HalfRowY >= pageOrigin.PreciseY + template.MinYForText)
        {
            return cursor;
        }

        cursor.CurrentX += template.PageShiftX;
        cursor.CurrentY = pageOrigin.PreciseY + template.FirstRowMidY;
        cursor.PageNumber += 1;

        await AppendSheetAsync(drawing, sidecar, fieldValues, new ScPoint(cursor.CurrentX, pageOrigin.PreciseY, 0.0), template, entities, definitions, layers, missingTemplates);
        if (!string.IsNullOrWhiteSpace(headingText))
        {
            AddSectionHeading(entities, pager, headingText, ref cursor, template);
        }
        return cursor;
    }

    /// <summary>
    /// The heading is drawn top-left, 100 units right and 1.5 up from the cursor at height 3.
    /// Moving the cursor down one RowStepY keeps the next row from overlapping it.
    /// </summary>
    private static void AddSectionHeading(
        List<ScEntity> entities,
        LotDescriptionPager descriptionPager,
        string heading,
        ref PagePosition position,
        PageTemplate template)
    {
        AddText(entities, descriptionPager, heading, new ScPoint(position.CurrentX + 100.0, position.CurrentY + 1.5, 0.0), 3f, TextAttachmentPoint.TopLeft, StringTable.SectionHeadingColor());
        position.CurrentY -= template.RowStepY;
    }

    /// <summary>
    /// Reads the positions section of the positions JSON file into a case-insensitive map. Any
    /// failure is recorded in the given list and an empty map is returned.
    /// </summary>
    private Dictionary<string, string> LoadLabelValues(List<string> missingRequiredTemplates)
    {
        try
        {
            var path = templateLocator.LocateFile(StringTable.PositionsFileName(), false);
            if (!File.Exists(path))
            {
                missingRequiredTemplates.Add(StringTable.PositionsFileName());
                return new Dictionary<string, string>();
            }

            using var stream = File.OpenRead(path);
            using var document = JsonDocument.Parse(stream);
            // The section key is matched case-insensitively, and the section must be a JSON
            // object.
            if (!TryGetProperty(document.RootElement, StringTable.PositionsSectionKey(), out var elementValues) || elementValues.ValueKind != JsonValueKind.Object)
            {
                missingRequiredTemplates.Add(StringTable.MissingPositionsSection());
                return new Dictionary<string, string>();
            }

            // JsonElement.GetString throws for values that are not strings or null, and duplicate
            // names differing only in case throw in ToDictionary. The catch below turns either
            // case into an empty map.
            return elementValues.EnumerateObject().ToDictionary(
                property => property.Name,
                property => property.Value.GetString() ?? string.Empty,
                StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // Every exception, including a failure to open or parse the file, is reported as the
            // positions file name.
            missingRequiredTemplates.Add(StringTable.PositionsFileName());
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Reads an optional height and line count for positionsKey from the field values, fits the
    /// text, and skips the entity entirely when the fitted text is blank.
    /// </summary>
    private static void AddFittedText(
        List<ScEntity> entities,
        LotDescriptionPager descriptionPager,
        string text,
        ScPoint point,
        float defaultHeight,
        IReadOnlyDictionary<string, string> positions,
        string positionsKey,
        double maxWidth)
    {
        var height = (float)ReadDouble(positions, positionsKey + StringTable.HeightKeySuffix(), defaultHeight);
        // ReadInt first clamps to 0..8, and this narrows it to 1..6; for example a stored 9
        // becomes 8 and then 6.
        var lineCount = Math.Clamp(ReadInt(positions, positionsKey + StringTable.LineCountKeySuffix(), 2), 1, 6);
        var fitted = FitText(text, height, lineCount, maxWidth);
        if (!string.IsNullOrWhiteSpace(fitted.Text))
        {
            AddText(entities, descriptionPager, fitted.Text, point, fitted.Height, TextAttachmentPoint.MiddleCenter, StringTable.DefaultTextColor());
        }
    }

    /// <summary>
    /// Text height is floored at 0.5 and null text becomes empty. Each MText goes into both the
    /// output list and the pager.
    /// </summary>
    private static void AddText(
        List<ScEntity> entities,
        LotDescriptionPager descriptionPager,
        string text,
        ScPoint point,
        float height,
        TextAttachmentPoint attachmentPoint = TextAttachmentPoint.MiddleCenter,
        string color = "ByLayer")
    {
        var mText = new ScMText(point, text ?? string.Empty, Math.Max(height, 0.5f), 120f, StringTable.LotDescTextLayer(), color, StringTable.LotDescTextStyle(), -1f, null);
        mText.SetAttachmentPoint(attachmentPoint);
        entities.Add(mText);
        descriptionPager.AddEntity(mText);
    }

    /// <summary>
    /// Whitespace runs collapse to the word separator. Text that fits on one line at the given
    /// height is returned unchanged. Otherwise it is split into lines, and the height shrinks to
    /// fit the longest line.
    /// </summary>
    private static (string Text, float Height) FitText(string text, float height, int lineCount, double maxWidth)
    {
        var normalized = Regex.Replace((text ?? string.Empty).Trim(), StringTable.WhitespacePattern(), StringTable.WordSeparator());
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return (string.Empty, height);
        }

        // Characters are assumed to be 0.85 × height wide. For width 19.5 and height 2, 19.5 / 1.7
        // = 11.47, so 11 characters fit.
        var maxChars = Math.Max(1, (int)Math.Floor(maxWidth / Math.Max(0.01, height * 0.85)));
        if (normalized.Length <= maxChars)
        {
            return (normalized, height);
        }

        var lines = SplitIntoLines(normalized, lineCount);
        var longest = lines.Max(w => w.Length);
        var fittedHeight = height;
        if (longest > 0)
        {
            // Example: a longest line of 14 characters at width 19.5 gives 19.5 / 11.9 ≈ 1.64,
            // which is below 2 and above the 0.75 floor.
            fittedHeight = (float)Math.Max(0.75, Math.Min(height, maxWidth / (longest * 0.85)));
        }

        return (string.Join(StringTable.LineSeparator(), lines), fittedHeight);
    }

    /// <summary>
    /// Words come from splitting on a space only, not on other whitespace.
    /// </summary>
    private static List<string> SplitIntoLines(string text, int lineCount)
    {
        lineCount = Math.Max(1, lineCount);
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A single word or a single-line request returns the text as one line.
        if (lineCount == 1 || words.Length <= 1)
        {
            return [text];
        }

        // For two lines every split point is tried, and the one whose longer half is shortest
        // wins. On ties the earliest split is kept.
        if (lineCount == 2)
        {
            var bestSplit = 1;
            var bestWidth = int.MaxValue;
            for (var split = 1; split < words.Length; split++)
            {
                var width = Math.Max(
                    string.Join(StringTable.WordSeparator(), words.Take(split)).Length,
                    string.Join(StringTable.WordSeparator(), words.Skip(split)).Length);
                if (width < bestWidth)
                {
                    bestWidth = width;
                    bestSplit = split;
                }
            }

            return
            [
                string.Join(StringTable.WordSeparator(), words.Take(bestSplit)),
                string.Join(StringTable.WordSeparator(), words.Skip(bestSplit))
            ];
        }

        var lines = new List<string>();
        var current = string.Empty;
        // Lines are filled greedily up to a target length. For 20 characters over 3 lines the
        // target is ceil(20 / 3) = 7. A word is never split, and the last line takes whatever
        // remains.
        var targetLength = (int)Math.Ceiling(text.Length / (double)lineCount);
        foreach (var word in words)
        {
            var candidate = string.IsNullOrEmpty(current) ? word : current + StringTable.WordSeparator() + word;
            if (candidate.Length > targetLength && lines.Count < lineCount - 1 && !string.IsNullOrEmpty(current))
            {
                lines.Add(current);
                current = word;
            }
            else
            {
                current = candidate;
            }
        }

        if (!string.IsNullOrEmpty(current))
        {
            lines.Add(current);
        }

        // Any lines beyond lineCount are joined into the final line.
        if (lines.Count > lineCount)
        {
            var result = new List<string>();
            result.AddRange(lines.Take(lineCount - 1));
            result.Add(string.Join(StringTable.WordSeparator(), lines.Skip(lineCount - 1)));
            return result;
        }
        return lines;
    }

    /// <summary>
    /// Looks up the land-use field and returns the key of the first label entry, in enumeration
    /// order, whose value matches it wholly or partly, ignoring case. A blank field or no match
    /// gives the default land use.
    /// </summary>
    private static string ResolveLandUse(
        IReadOnlyDictionary<string, string> fieldValues,
        IReadOnlyDictionary<string, string> labelValues)
    {
        var landUse = ReadValue(fieldValues, StringTable.LandUseKey());
        if (string.IsNullOrWhiteSpace(landUse))
        {
            return StringTable.DefaultLandUse();
        }

        foreach (var entry in labelValues)
        {
            if (entry.Value.Equals(landUse, StringComparison.OrdinalIgnoreCase)
                || entry.Value.Contains(landUse, StringComparison.OrdinalIgnoreCase))
            {
                return entry.Key;
            }
        }

        return StringTable.DefaultLandUse();
    }

    /// <summary>
    /// Layer names are compared with ==, so case-sensitively. The prefixed layer adds the lot
    /// prefix unless the number already starts with it, ignoring case. The fixed-label layer
    /// ignores the lot number entirely.
    /// </summary>
    private static string FormatLotLabel(PolylineAnnotation lot)
    {
        var lotNumber = string.IsNullOrWhiteSpace(lot.LotNumber) ? StringTable.MissingValue() : lot.LotNumber.Trim();
        return lot.LayerName switch
        {
            var layer when layer == StringTable.PrefixedLotLayer() => lotNumber.StartsWith(StringTable.LotNumberPrefix(), StringComparison.OrdinalIgnoreCase)
                ? lotNumber
                : StringTable.LotNumberPrefix() + lotNumber,
            var layer when layer == StringTable.FormattedLotLayer() => NameFormatter.FormatLotNumber(lot.LayerName, lotNumber, null),
            var layer when layer == StringTable.FormattedLotLayerAlt() => NameFormatter.FormatLotNumber(lot.LayerName, lotNumber, null),
            var layer when layer == StringTable.FixedLabelLayer() => StringTable.FixedLotLabel(),
            _ => lotNumber
        };
    }

    /// <summary>
    /// The tie point is parsed from the field values with the invariant culture. Easting is used as
    /// X and northing as Y, and the line is measured from there to the first vertex.
    /// </summary>
    private static BearingDistance BuildTieLine(
        PolylineAnnotation lot,
        IReadOnlyDictionary<string, string> fieldValues,
        LdcCorrectionResolver correctionResolver,
        out bool corrected)
    {
        corrected = false;
        // No vertices, or a missing or unparseable tie coordinate, yields placeholders for both
        // bearing and distance, with no correction counted.
        if (lot.Polyline.Vertices.Count == 0
            || !double.TryParse(ReadValue(fieldValues, StringTable.TieNorthingKey()), NumberStyles.Float, CultureInfo.InvariantCulture, out var northing)
            || !double.TryParse(ReadValue(fieldValues, StringTable.TieEastingKey()), NumberStyles.Float, CultureInfo.InvariantCulture, out var easting))
        {
            return new BearingDistance(StringTable.MissingValue(), StringTable.MissingValue());
        }

        LdcCorrectedSegmentData? ldcCorrectedSegment = null;
        var startPoint = lot.Polyline.Vertices[0];
        // A correction found for this lot and first vertex is passed to the measurement and sets
        // corrected.
        if (correctionResolver.TryGetCorrectionByLotAndPoint(lot.LotNumber, startPoint, out var correctedSegment))
        {
            ldcCorrectedSegment = correctedSegment;
            corrected = true;
        }

        return MeasureLine(new ScPoint(easting, northing, 0.0), startPoint, fieldValues, ldcCorrectedSegment);
    }

    /// <summary>
    /// Measures segment segmentIndex from vertex i to vertex i + 1. The index wraps, so the last
    /// segment closes back to vertex 0.
    /// </summary>
    private static BearingDistance BuildSegmentLine(
        PolylineAnnotation lot,
        int segmentIndex,
        IReadOnlyDictionary<string, string> fieldValues,
        LdcCorrectionResolver correctionResolver,
        Dictionary<string, GalriNor.App.Services.Survey.LdcCorrectedSegmentData> correctedSegments,
        out bool corrected)
    {
        corrected = false;
        if (segmentIndex < 0 || segmentIndex >= lot.Polyline.SegmentCount)
        {
            return new BearingDistance(StringTable.MissingValue(), StringTable.MissingValue());
        }

        var start = lot.Polyline.Vertices[segmentIndex];
        var end = lot.Polyline.Vertices[(segmentIndex + 1) % lot.Polyline.Vertices.Count];
        var blockNumber = NameFormatter.NormalizeBlockNumber(lot.BlockNumber);
        var measurement = SegmentCorrector.ResolveCorrectedSegment(start, end, lot.LayerName, lot.LotNumber, blockNumber, segmentIndex, lot.Polyline.Vertices.Count, correctionResolver, correctedSegments);
        // Any source other than the uncorrected source counts as a correction.
        corrected = !measurement.Source.Equals(StringTable.UncorrectedSource(), StringComparison.OrdinalIgnoreCase);
        if (lot.LayerName.Equals(StringTable.BoundaryLayer(), StringComparison.OrdinalIgnoreCase))
        {
            // Only boundary-layer lots write into the shared cache, using the measured distance
            // and azimuth.
            SegmentCorrector.StoreReciprocalSegments(correctedSegments, start, end, measurement.Distance, measurement.Azimuth);
        }

        // The azimuth is formatted as a quadrant bearing, and the distance is rounded to the
        // precision read from the field values.
        var precision = GeoMath.ReadPrecision(fieldValues);
        return new BearingDistance(GeoMath.FormatQuadrantBearing(measurement.Azimuth, fieldValues), GeoMath.FormatRounded(measurement.Distance, precision));
    }

    private static BearingDistance MeasureLine(
        ScPoint from,
        ScPoint to,
        IReadOnlyDictionary<string, string> fieldValues,
        LdcCorrectedSegmentData? correction = null)
    {
        // Both texts come pre-formatted from GeoMath; a null correction measures the raw points.
        var measurement = GeoMath.Measure(from, to, fieldValues, correction);
        return new BearingDistance(measurement.BearingText, measurement.DistanceText);
    }

    /// <summary>
    /// Uses the shoelace formula. For the square (0,0),(10,0),(10,10),(0,10) the terms are 0, 100,
    /// 100 and 0, and the sum of 200 halves to 100. The modulo closes the polygon, and fewer than 3
    /// vertices give 0.
    /// </summary>
    private static double ComputeArea(ScPolyline polyline)
    {
        if (polyline.Vertices.Count < 3)
        {
            return 0;
        }

        double sum = 0;
        for (var index = 0; index < polyline.Vertices.Count; index++)
        {
            var current = polyline.Vertices[index];
            var next = polyline.Vertices[(index + 1) % polyline.Vertices.Count];
            sum += current.PreciseX * next.PreciseY - next.PreciseX * current.PreciseY;
        }
        return Math.Abs(sum) / 2.0;
    }

    /// <summary>
    /// The value is parsed with the invariant culture and clamped to 0..8; a missing or unparseable
    /// value returns the fallback unclamped.
    /// </summary>
    private static int ReadInt(
        IReadOnlyDictionary<string, string> values,
        string key,
        int fallback)
        => int.TryParse(ReadValue(values, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? Math.Clamp(parsed, 0, 8)
            : fallback;

    /// <summary>
    /// The value is parsed with the invariant culture and clamped to 0.5..5.0, so "0.2" becomes
    /// 0.5; the fallback is returned unclamped.
    /// </summary>
    private static double ReadDouble(
        IReadOnlyDictionary<string, string> values,
        string key,
        double fallback)
        => double.TryParse(ReadValue(values, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? Math.Clamp(parsed, 0.5, 5.0)
            : fallback;

    /// <summary>
    /// Returns the trimmed value of the first key that has a non-whitespace value, or an empty
    /// string when none does.
    /// </summary>
    private static string ReadValue(IReadOnlyDictionary<string, string> values, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Returns the first property whose name matches ignoring case, and false for non-object
    /// elements.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }
}
