/*
 * Places lot-number labels, and optional area labels, on closed polylines in a CAD drawing, using
 * options parsed from string dictionaries. ReadOptions builds a LabelParcelNoOptions from
 * automation values and scale values. LabelParcelNos selects closed polylines on the definition
 * layers and hands them to LabelPolylines. LabelPolylines labels each polyline at its centroid,
 * and LabelPoint labels one clicked point inside the smallest enclosing polyline. Each label
 * carries extended data pointing back to its polyline, and all new and removed entities are
 * committed together through ReplaceEntities. The options object is shared mutable state: when
 * labels come from the counter, IncrementParcelNumber advances it, so a caller that reuses the
 * same options continues the sequence.
 */
using System.Globalization;
using System.Linq;
using CadImport;
using Localization;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;

namespace Geometry;

public sealed partial class ParcelNoLabeler
{
    /// <summary>
    /// Shared text factory used by both CreateParcelLabel and TryCreateAreaLabel, which is why
    /// those two are instance methods.
    /// </summary>
    private readonly LabelFactory _annotationService = new();

    /// <summary>
    /// Reads labeling settings from values, and text heights and area decimal places from
    /// scaleValues. A missing or unparsable key falls back to its default. Booleans are the
    /// exception, as ParseBool explains.
    /// </summary>
    public static LabelParcelNoOptions ReadOptions(IReadOnlyDictionary<string, string> values, IReadOnlyDictionary<string, string> scaleValues)
    {
        // Any mode string other than the complex mode name, compared ignoring case, selects simple
        // mode.
        var isComplex = string.Equals(
            ParseString(values, AutomationVariableNames.ParcelLabelMode, BuiltinAutomationNames.DefaultParcelLabelMode),
            BuiltinAutomationNames.ComplexParcelLabelMode,
            StringComparison.OrdinalIgnoreCase);
        // The prefix is dropped only in complex mode when UseComplexPrefix is present and not
        // "true". In every other case the configured prefix, or the default one, is used.
        var prefix = isComplex && !ParseBool(values, AutomationVariableNames.UseComplexPrefix, true)
            ? string.Empty
            : ParseString(values, AutomationVariableNames.ParcelPrefix, BuiltinAutomationNames.DefaultParcelPrefix);
        // Both heights scale the multiplier by BaseScale/1000. For example, BaseScale 500 with
        // multiplier 2 gives a height of 1.
        var parcelTextHeight = ResolveParcelLotTextHeight(scaleValues, AutomationVariableNames.ParcelTextHeight, 2f);
        var areaTextHeight = ResolveParcelLotTextHeight(scaleValues, AutomationVariableNames.AreaTextHeight, 2f);
        // The custom height applies only in complex mode and sets both heights to the same value,
        // floored at 0.001. If the custom value cannot be parsed, the scale-derived parcel height
        // is used for both.
        if (isComplex && ParseBool(values, AutomationVariableNames.UseCustomTextHeight, false))
        {
            var customHeight = ParseFloat(values, AutomationVariableNames.CustomTextHeight, parcelTextHeight);
            parcelTextHeight = MathF.Max(customHeight, 0.001f);
            areaTextHeight = MathF.Max(customHeight, 0.001f);
        }

        // FromDefinition is forced to false in complex mode. ParcelNumber falls back to
        // StartNumber, then to the built-in default, and is trimmed. NumericSuffix and Increment
        // are at least 1. AreaDecimalPlaces is clamped to 0..8. IsContinuesMode is true unless the
        // mode equals the single labeling mode.
        return new LabelParcelNoOptions
        {
            IsComplex = isComplex,
            FromDefinition = !isComplex && ParseBool(values, AutomationVariableNames.FromDefinition, false),
            AutoLotLabel = ParseBool(values, AutomationVariableNames.AutoLotLabel, false),
            Prefix = prefix,
            ParcelNumber = ParseString(values, AutomationVariableNames.ParcelNumber, ParseString(values, AutomationVariableNames.StartNumber, BuiltinAutomationNames.DefaultParcelNumber)).Trim(),
            SurveyNumber = ParseString(values, AutomationVariableNames.SurveyNumber, string.Empty),
            ConcatenateSurvey = ParseBool(values, AutomationVariableNames.ConcatenateSurvey, false),
            IsAlphabetic = ParseBool(values, AutomationVariableNames.IsAlphabetic, false),
            IsNumeric = ParseBool(values, AutomationVariableNames.IsNumeric, false),
            AlphabeticSuffix = ParseString(values, AutomationVariableNames.AlphabeticSuffix, BuiltinAutomationNames.DefaultAlphabeticSuffix),
            NumericSuffix = Math.Max(1, ParseInt(values, AutomationVariableNames.NumericSuffix, 1)),
            Increment = Math.Max(1, ParseInt(values, AutomationVariableNames.Increment, 1)),
            RotationDegrees = ParseFloat(values, AutomationVariableNames.RotationDegrees, 0f),
            ShowArea = ParseBool(values, AutomationVariableNames.ShowArea, false),
            UseAreaPrefix = ParseBool(values, AutomationVariableNames.UseAreaPrefix, true),
            UseAreaSuffix = ParseBool(values, AutomationVariableNames.UseAreaSuffix, true),
            AreaPrefix = ParseString(values, AutomationVariableNames.AreaPrefix, BuiltinAutomationNames.DefaultAreaPrefix),
            AreaSuffix = ParseString(values, AutomationVariableNames.AreaSuffix, StringTable.CachedText12342()),
            UpperCase = ParseBool(values, AutomationVariableNames.UpperCase, false),
            MotherLot = ParseBool(values, AutomationVariableNames.MotherLot, false),
            ResultantLot = ParseBool(values, AutomationVariableNames.ResultantLot, true),
            ConsolidationBoundary = ParseBool(values, AutomationVariableNames.ConsolidationBoundary, false),
            BlockLot = ParseBool(values, AutomationVariableNames.BlockLot, false),
            RoadLot = ParseBool(values, AutomationVariableNames.RoadLot, false),
            Alley = ParseBool(values, AutomationVariableNames.Alley, false),
            ParcelTextHeight = parcelTextHeight,
            AreaTextHeight = areaTextHeight,
            AreaDecimalPlaces = Math.Clamp(ParseInt(scaleValues, AutomationVariableNames.AreaDecimalPlaces, 0), 0, 8),
            IsPerpendicular = ParseBool(values, AutomationVariableNames.IsPerpendicular, true),
            IsDoubleRow = ParseBool(values, AutomationVariableNames.IsDoubleRow, false),
            IsContinuesMode = !string.Equals(
                ParseString(values, AutomationVariableNames.LabelingMode, BuiltinAutomationNames.DefaultLabelingMode),
                BuiltinAutomationNames.SingleLabelingMode,
                StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Always labels from definition data, so each lot number comes from the polyline's own
    /// extended data rather than from the counter, whatever options.FromDefinition holds.
    /// </summary>
    public LabelParcelNoResult LabelParcelNos(CadDrawing document, LabelParcelNoOptions options)
    {
        // Layer membership ignores case, so "PARCEL" and "parcel" in the list match the same
        // polylines.
        var parcelLayers = new HashSet<string>(options.ParcelDefinitionLayers, StringComparer.OrdinalIgnoreCase);
        var closedEntities = document.Entities
            .OfType<ScPolyline>()
            .Where(polyline => polyline.IsClosed && parcelLayers.Contains(polyline.LayerName))
            .ToList();
        return LabelPolylines(document, closedEntities, options, fromDefinition: true);
    }

    /// <summary>
    /// Labels each usable polyline and collects the new entities and the linked labels to replace.
    /// Nothing touches the drawing until the single ReplaceEntities call at the end. With
    /// fromDefinition, lot numbers come from extended data; otherwise they come from the counter in
    /// options.
    /// </summary>
    public LabelParcelNoResult LabelPolylines(CadDrawing document, IEnumerable<ScPolyline> closedEntities, LabelParcelNoOptions options, bool fromDefinition)
    {
        var parcelEntities = new List<ScEntity>();
        var removableEntities = new List<ScEntity>();
        var parcelCount = 0;
        var areaCount = 0;
        // Distinct drops repeated entries, as judged by ScPolyline's default equality. Polylines
        // with fewer than three vertices enclose no area and are skipped.
        foreach (var polyline in closedEntities.Distinct().Where(polyline => polyline.IsClosed && polyline.Vertices.Count >= 3))
        {
            var definitionLotNumber = GetExistingLotNumber(polyline);
            // Polylines with no stored lot number, or marked as mother or consolidation-result
            // boundaries, get no label in definition mode.
            if (fromDefinition && IsExcludedFromNumbering(definitionLotNumber))
            {
                continue;
            }

            // Definition text keeps the stored number as it is. Counter text adds prefix, suffixes
            // and survey number from the current options state.
            var baseLotNumber = fromDefinition
                ? BuildParcelDisplayText(polyline, definitionLotNumber, options)
                : BuildLotNumber(options);
            var location = GetParcelLocation(polyline);
            var parcelLabel = CreateParcelLabel(document, location, baseLotNumber, options, polyline);

            // Earlier labels linked to this polyline are queued for removal. ReplaceEntities
            // removes them before adding the new ones, so a rerun does not stack duplicate labels.
            if (options.ReplaceExistingLinkedParcelLabel)
            {
                removableEntities.AddRange(FindLinkedParcelLabels(document, polyline));
            }

            parcelEntities.Add(parcelLabel);
            parcelCount++;

            // The area label counts only when TryCreateAreaLabel succeeds; a near-zero area
            // produces no area label.
            if (options.ShowArea && TryCreateAreaLabel(document, polyline, location, options, out var areaLabel) && areaLabel is not null)
            {
                parcelEntities.Add(areaLabel);
                areaCount++;
            }

            // The counter moves only in counter mode, and only after a polyline is actually
            // labeled.
            if (!fromDefinition)
            {
                IncrementParcelNumber(options);
            }
        }

        // The whole batch becomes one undo step. If there was nothing to add and nothing to
        // remove, the drawing is left untouched.
        ReplaceEntities(document, parcelEntities, removableEntities, CadPostCreateAutomationCommands.RenumberOrderedText);
        return new LabelParcelNoResult(parcelCount, areaCount);
    }

    /// <summary>
    /// Places the label at the given point rather than at a centroid. When no closed polyline
    /// contains the point, the label gets no link data and no area label, yet it still counts as
    /// one parcel and the counter still advances.
    /// </summary>
    public LabelParcelNoResult LabelPoint(CadDrawing document, ScPoint location, LabelParcelNoOptions options)
    {
        var polyline = FindContainingPolyline(document, location);
        var text = BuildLotNumber(options);
        var parcelLabel = CreateParcelLabel(document, location, text, options, polyline);

        var entities = new List<ScEntity> { parcelLabel };
        var areaCount = 0;
        if (options.ShowArea && polyline is not null && TryCreateAreaLabel(document, polyline, location, options, out var areaLabel) && areaLabel is not null)
        {
            entities.Add(areaLabel);
            areaCount = 1;
        }

        ReplaceEntities(
            document,
            entities,
            new List<ScEntity>(),
            CadPostCreateAutomationCommands.LabelParcelNoAtPoint);

        IncrementParcelNumber(options);
        return new LabelParcelNoResult(1, areaCount);
    }

    /// <summary>
    /// Creates a middle-centered text on the parcel layer, creating the layer first if needed.
    /// Upper-casing, when requested, uses the invariant culture. The height is floored at 0.001 so
    /// a zero or negative option still yields visible text.
    /// </summary>
    private ScDText CreateParcelLabel(
        CadDrawing document,
        ScPoint location,
        string content,
        LabelParcelNoOptions options,
        ScPolyline? sourcePolyline)
    {
        LabelFactory.EnsureLayer(document, BuiltinLayerNames.Parcel, "2", false);
        var text = _annotationService.CreateText(
            document,
            location,
            options.UpperCase ? content.ToUpperInvariant() : content,
            new LabelCreationOptions(
                LayerName: BuiltinLayerNames.Parcel,
                TextHeight: MathF.Max(options.ParcelTextHeight, 0.001f),
                ColorName: CadBlockTableRecord.ByLayerColor,
                AttachmentPoint: TextAttachmentPoint.MiddleCenter,
                RotationDegrees: options.RotationDegrees,
                null));

        // The link data written here is what FindLinkedParcelLabels matches on later to find
        // labels to replace.
        if (sourcePolyline is not null)
        {
            text.SetXData(BuildLinkedParcelXData(sourcePolyline));
        }

        return text;
    }

    /// <summary>
    /// Returns false and leaves areaLabel null when the absolute area is 0.000001 or less.
    /// </summary>
    private bool TryCreateAreaLabel(
        CadDrawing document,
        ScPolyline polyline,
        ScPoint location,
        LabelParcelNoOptions options,
        out ScDText? areaLabel)
    {
        areaLabel = null;
        var area = CalculateArea(polyline);
        if (area <= 0.000001d)
        {
            return false;
        }

        LabelFactory.EnsureLayer(document, BuiltinLayerNames.AreaLabel, "1", false);
        // The area text sits 1.5 times the larger text height below the parcel label. For example,
        // parcel height 2 and area height 1.5 give an offset of 3 down the Y axis, regardless of
        // the rotation option.
        var areaLocation = location.Translate(0, -(Math.Max(options.AreaTextHeight, options.ParcelTextHeight) * 1.5d));
        var areaText = BuildAreaContent(area, options);
        areaLabel = _annotationService.CreateText(
            document,
            areaLocation,
            areaText,
            new LabelCreationOptions(
                LayerName: BuiltinLayerNames.AreaLabel,
                TextHeight: MathF.Max(options.AreaTextHeight, 0.001f),
                ColorName: CadBlockTableRecord.ByLayerColor,
                AttachmentPoint: TextAttachmentPoint.MiddleCenter,
                RotationDegrees: options.RotationDegrees,
                null));

        // Records the prefix, suffix and decimal places that were used, next to the link to the
        // source polyline.
        areaLabel.SetXData(BuildAreaLaXData(polyline, options));
        return true;
    }

    /// <summary>
    /// The prefix is added only on road and alley layers; other definition layers show the stored
    /// number bare. For example, stored number "5" on the road layer with prefix "R" gives "R5".
    /// </summary>
    private static string BuildParcelDisplayText(ScPolyline polyline, string lotNumber, LabelParcelNoOptions options)
    {
        var text = (IsRoadDefinitionLayer(polyline.LayerName) ? options.Prefix : string.Empty) + lotNumber;
        if (options.ConcatenateSurvey && !string.IsNullOrWhiteSpace(options.SurveyNumber))
        {
            text += $" {options.SurveyNumber}";
        }

        return text;
    }

    /// <summary>
    /// Builds counter text as prefix + number + suffix. For example, prefix "L", number "12" and
    /// alphabetic suffix "b" give "L12-B". A number ending in a letter, such as "12A", gets the
    /// suffix with no hyphen: "L12AB". The numeric form gives "L12-3". Alphabetic wins when both
    /// flags are set.
    /// </summary>
    private static string BuildLotNumber(LabelParcelNoOptions options)
    {
        var parcelNumber = options.ParcelNumber.Trim();
        var text = options.Prefix + parcelNumber;
        if (options.IsAlphabetic)
        {
            var alphabeticSuffix = NormalizeAlphabeticSuffix(options.AlphabeticSuffix);
            var needsHyphen = parcelNumber.Length > 0 && char.IsLetter(parcelNumber[^1]);
            text += needsHyphen ? alphabeticSuffix : "-" + alphabeticSuffix;
        }
        else if (options.IsNumeric)
        {
            text += "-" + options.NumericSuffix.ToString(CultureInfo.InvariantCulture);
        }

        if (options.ConcatenateSurvey && !string.IsNullOrWhiteSpace(options.SurveyNumber))
        {
            text += $" {options.SurveyNumber}";
        }

        return text;
    }

    /// <summary>
    /// Changes options in place, checking in the same order as BuildLotNumber: alphabetic suffix,
    /// then numeric suffix, then the bare number. For example, "12" with increment 2 becomes "14".
    /// A number that is not an integer, such as "12B", stays unchanged, so the same text repeats.
    /// </summary>
    private static void IncrementParcelNumber(LabelParcelNoOptions options)
    {
        if (options.IsAlphabetic)
        {
            options.AlphabeticSuffix = IncrementAlphabeticSuffix(options.AlphabeticSuffix, Math.Max(1, options.Increment));
            return;
        }

        if (options.IsNumeric)
        {
            options.NumericSuffix += Math.Max(1, options.Increment);
            return;
        }

        if (int.TryParse(options.ParcelNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parcel))
        {
            options.ParcelNumber = (parcel + Math.Max(1, options.Increment)).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The number format is a fixed prefix followed by the decimal count. It uses the current
    /// culture, so the decimal and group separators follow the user's locale. The suffix is
    /// preceded by a space; the prefix is not.
    /// </summary>
    private static string BuildAreaContent(double area, LabelParcelNoOptions options)
    {
        var content = string.Empty;
        if (options.UseAreaPrefix)
        {
            content += options.AreaPrefix ?? string.Empty;
        }

        content += area.ToString($"{BuiltinAutomationNames.AreaNumberFormatPrefix}{Math.Max(0, options.AreaDecimalPlaces)}", CultureInfo.CurrentCulture);

        if (options.UseAreaSuffix)
        {
            content += " " + (options.AreaSuffix ?? string.Empty);
        }

        return content;
    }

    /// <summary>
    /// Computes the polygon centroid with the shoelace formula, dividing the summed terms by 6
    /// times the signed area so vertex order cancels out. For example, the square
    /// (0,0),(2,0),(2,2),(0,2) gives 24/(6·4) = 1 on each axis, so (1,1). It falls back to the
    /// bounding-box center when the area is near zero or the result is not finite.
    /// </summary>
    private static ScPoint GetParcelLocation(ScPolyline polyline)
    {
        var area = CalculatePolygonArea(polyline);
        if (Math.Abs(area) <= 1e-10)
        {
            return GetAverageCenter(polyline);
        }

        var centroidX = 0d;
        var centroidY = 0d;
        var vertices = polyline.Vertices;
        for (var i = 0; i < vertices.Count; i++)
        {
            var current = vertices[i];
            var next = vertices[(i + 1) % vertices.Count];
            var cross = (current.PreciseX * next.PreciseY) - (next.PreciseX * current.PreciseY);
            centroidX += (current.PreciseX + next.PreciseX) * cross;
            centroidY += (current.PreciseY + next.PreciseY) * cross;
        }

        centroidX /= 6d * area;
        centroidY /= 6d * area;
        if (!double.IsFinite(centroidX) || !double.IsFinite(centroidY))
        {
            return GetAverageCenter(polyline);
        }

        return new ScPoint(centroidX, centroidY, 0);
    }

    /// <summary>
    /// Returns the midpoint of the bounding box, not the mean of the vertices, and the origin when
    /// there are no vertices.
    /// </summary>
    private static ScPoint GetAverageCenter(ScPolyline polyline)
    {
        if (polyline.Vertices.Count == 0)
        {
            return new ScPoint(0, 0, 0);
        }

        var minX = polyline.Vertices.Min(point => point.PreciseX);
        var maxX = polyline.Vertices.Max(point => point.PreciseX);
        var minY = polyline.Vertices.Min(point => point.PreciseY);
        var maxY = polyline.Vertices.Max(point => point.PreciseY);
        return new ScPoint((minX + maxX) / 2d, (minY + maxY) / 2d, 0);
    }

    private static double CalculateArea(ScPolyline polyline)
    {
        return Math.Abs(CalculatePolygonArea(polyline));
    }

    /// <summary>
    /// Signed shoelace area; the modulo adds the closing edge from the last vertex back to the
    /// first. For example, the square above sums to 8, and halving gives 4. The result is positive
    /// for counterclockwise vertex order.
    /// </summary>
    private static double CalculatePolygonArea(ScPolyline polyline)
    {
        var area = 0d;
        var vertices = polyline.Vertices;
        for (var i = 0; i < vertices.Count; i++)
        {
            var current = vertices[i];
            var next = vertices[(i + 1) % vertices.Count];
            area += (current.PreciseX * next.PreciseY) - (next.PreciseX * current.PreciseY);
        }

        return area * 0.5d;
    }

    /// <summary>
    /// Among closed polylines containing the point, picks the one with the smallest absolute area,
    /// so the innermost of nested lots wins. OrderBy is stable, so drawing order breaks ties.
    /// Returns null when no polyline contains the point.
    /// </summary>
    private static ScPolyline? FindContainingPolyline(CadDrawing document, ScPoint point)
    {
        return document.Entities
            .OfType<ScPolyline>()
            .Where(polyline => polyline.IsClosed && polyline.Vertices.Count >= 3 && PointInPolygon(polyline, point))
            .OrderBy(CalculateArea)
            .FirstOrDefault();
    }

    /// <summary>
    /// Even-odd ray casting toward +X. Each edge that straddles the horizontal line through the
    /// point flips the result when it crosses that line to the right of the point. The strict
    /// greater-than on both ends counts a vertex lying on the ray only once. A point exactly on an
    /// edge may land either way.
    /// </summary>
    private static bool PointInPolygon(ScPolyline polyline, ScPoint point)
    {
        var inside = false;
        var vertices = polyline.Vertices;
        for (int i = 0, j = vertices.Count - 1; i < vertices.Count; j = i++)
        {
            var current = vertices[i];
            var previous = vertices[j];
            var crossesRay = (current.PreciseY > point.PreciseY) != (previous.PreciseY > point.PreciseY);
            if (!crossesRay)
            {
                continue;
            }

            // A near-zero vertical span is clamped to ±1e-12, keeping the division finite.
            var deltaY = previous.PreciseY - current.PreciseY;
            if (Math.Abs(deltaY) <= 1e-12)
            {
                deltaY = deltaY < 0 ? -1e-12 : 1e-12;
            }

            var xIntersection = ((previous.PreciseX - current.PreciseX) * (point.PreciseY - current.PreciseY) / deltaY) + current.PreciseX;
            if (point.PreciseX < xIntersection)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// A text matches when it is on the parcel layer, uses the application name, and its third
    /// extended-data item equals the polyline's handle, ignoring case. EnsureHandle is the same
    /// call used when the link was written.
    /// </summary>
    private static IEnumerable<ScEntity> FindLinkedParcelLabels(CadDrawing document, ScPolyline polyline)
    {
        var sourceHandle = polyline.EnsureHandle();
        return document.Entities
            .OfType<ScText>()
            .Where(text => text.LayerName.Equals(BuiltinLayerNames.Parcel, StringComparison.OrdinalIgnoreCase)
                           && text.XData.ApplicationName.Equals(BuiltinAutomationNames.SeltaNoApplicationName, StringComparison.OrdinalIgnoreCase)
                           && TryGetLinkedParcelSourceGuid(text, out var linkedGuid)
                           && linkedGuid.Equals(sourceHandle, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Item order matters: lot number (empty when none), source layer, source handle, then two kind
    /// markers. The handle at index 2 is what TryGetLinkedParcelSourceGuid reads.
    /// </summary>
    private static CadXData BuildLinkedParcelXData(ScPolyline polyline)
    {
        return new CadXData
        {
            ApplicationName = BuiltinAutomationNames.SeltaNoApplicationName,
            Items =
            [
                CadXDataItem.FromString(GetExistingLotNumber(polyline) ?? string.Empty),
                CadXDataItem.FromString(polyline.LayerName),
                CadXDataItem.FromHandle(polyline.EnsureHandle()),
                CadXDataItem.FromString(BuiltinAutomationNames.LinkedParcelKind),
                CadXDataItem.FromString(BuiltinAutomationNames.LotNumberKind)
            ]
        };
    }

    /// <summary>
    /// Area-label layout: area layer marker, lot number, source layer, source handle, prefix,
    /// suffix, decimal places. The handle sits at index 3 here, not 2, and the text lives on the
    /// area layer, so FindLinkedParcelLabels does not match area labels.
    /// </summary>
    private static CadXData BuildAreaLaXData(ScPolyline polyline, LabelParcelNoOptions options)
    {
        return new CadXData
        {
            ApplicationName = BuiltinAutomationNames.SeltaNoApplicationName,
            Items =
            [
                CadXDataItem.FromString(BuiltinLayerNames.AreaLabel),
                CadXDataItem.FromString(GetExistingLotNumber(polyline) ?? string.Empty),
                CadXDataItem.FromString(polyline.LayerName),
                CadXDataItem.FromHandle(polyline.EnsureHandle()),
                CadXDataItem.FromString(options.UseAreaPrefix ? options.AreaPrefix : string.Empty),
                CadXDataItem.FromString(options.UseAreaSuffix ? options.AreaSuffix : string.Empty),
                CadXDataItem.FromLongInteger(Math.Max(0, options.AreaDecimalPlaces))
            ]
        };
    }

    /// <summary>
    /// Reads item 2 if its DXF group code is 1005 (a database handle) or 1000 (a string), and
    /// returns its trimmed value. Fails on a different application name, fewer than three items,
    /// another code, or a blank value.
    /// </summary>
    private static bool TryGetLinkedParcelSourceGuid(ScEntity entity, out string sourceGuid)
    {
        sourceGuid = string.Empty;
        if (!entity.XData.ApplicationName.Equals(BuiltinAutomationNames.SeltaNoApplicationName, StringComparison.OrdinalIgnoreCase) || entity.XData.Items.Count < 3)
        {
            return false;
        }

        var guidItem = entity.XData.Items.Count > 2 && entity.XData.Items[2].Code == 1005 ? entity.XData.Items[2] : null;
        guidItem ??= entity.XData.Items.Count > 2 && entity.XData.Items[2].Code == 1000 ? entity.XData.Items[2] : null;
        var value = guidItem?.StringValue;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        sourceGuid = value.Trim();
        return true;
    }

    /// <summary>
    /// First pass: the first non-blank string item that starts with one of the listed prefixes
    /// wins, with items taken in order and prefixes tried in list order. The text after the prefix
    /// is returned, trimmed.
    /// </summary>
    private static string? GetExistingLotNumber(ScEntity entity)
    {
        foreach (var item in entity.XData.Items)
        {
            var value = item.StringValue?.Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            foreach (var prefix in new[] { AutomationVariableNames.PrefixPath, AutomationVariableNames.PrefixParcel, AutomationVariableNames.PrefixRow, AutomationVariableNames.PrefixLot, AutomationVariableNames.PrefixPar })
            {
                if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return value[prefix.Length..].Trim();
                }
            }
        }

        // Second pass: the non-blank 1000-code strings, used when no item carries a known prefix.
        var candidates = entity.XData.Items
            .Where(item => item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))
            .Select(item => item.StringValue.Trim())
            .ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        // Falls back to the first candidate even if it is a system name, so null is returned only
        // when there are no non-blank string items at all.
        return candidates.FirstOrDefault(candidate => IsNotSystemName(candidate, entity)) ?? candidates[0];
    }

    /// <summary>
    /// Rejects the marker strings written by BuildLinkedParcelXData and BuildAreaLaXData, the
    /// entity's own layer name, and any value containing a colon.
    /// </summary>
    private static bool IsNotSystemName(string value, ScEntity entity)
    {
        return !value.Equals(BuiltinLayerNames.AreaLabel, StringComparison.OrdinalIgnoreCase)
               && !value.Equals(BuiltinAutomationNames.LinkedParcelKind, StringComparison.OrdinalIgnoreCase)
               && !value.Equals(BuiltinAutomationNames.LotNumberKind, StringComparison.OrdinalIgnoreCase)
               && !value.Equals(entity.LayerName, StringComparison.OrdinalIgnoreCase)
               && !value.Contains(':', StringComparison.Ordinal);
    }

    /// <summary>
    /// A blank number, or one equal to a mother or consolidation-result boundary name (ignoring
    /// case), is excluded.
    /// </summary>
    private static bool IsExcludedFromNumbering(string? existingLotNumber)
    {
        return string.IsNullOrWhiteSpace(existingLotNumber)
               || existingLotNumber.Equals(BuiltinBoundaryNames.Mother, StringComparison.OrdinalIgnoreCase)
               || existingLotNumber.Equals(BuiltinBoundaryNames.ResultantOfConsolidation, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRoadDefinitionLayer(string layerName)
    {
        return layerName.Equals(BuiltinLayerNames.Road, StringComparison.OrdinalIgnoreCase)
               || layerName.Equals(BuiltinLayerNames.Alley, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies single steps one at a time; zero steps returns just the normalized suffix.
    /// </summary>
    private static string IncrementAlphabeticSuffix(string suffix, int steps)
    {
        var value = NormalizeAlphabeticSuffix(suffix);
        for (var i = 0; i < steps; i++)
        {
            value = IncrementAlphabeticSuffix(value);
        }

        return value;
    }

    /// <summary>
    /// Public entry point; negative steps are treated as zero.
    /// </summary>
    public static string AdvanceLabel(string suffix, int steps)
    {
        return IncrementAlphabeticSuffix(suffix, Math.Max(0, steps));
    }

    /// <summary>
    /// One step: a letter advances to the next character code, Z moves to the first repeated-Z
    /// form, and a value of the form "Z-" plus a positive count becomes the repeated-Z prefix
    /// followed by the count plus one.
    /// </summary>
    private static string IncrementAlphabeticSuffix(string suffix)
    {
        var value = NormalizeAlphabeticSuffix(suffix);
        if (TryParseAlphabeticRepeatedZ(value, out var wrapCount))
        {
            return $"{BuiltinAutomationNames.AlphabeticRepeatedZPrefix}{wrapCount + 1}";
        }

        var current = value[0];
        return current == 'Z'
            ? BuiltinAutomationNames.AlphabeticFirstRepeatedZ
            : ((char)(current + 1)).ToString();
    }

    /// <summary>
    /// A blank suffix, or one with no letter, yields the default. A repeated-Z form is rebuilt with
    /// the parsed count, so "z-03" keeps the count 3. Otherwise only the first letter is kept,
    /// upper-cased, so " b7 " becomes "B".
    /// </summary>
    private static string NormalizeAlphabeticSuffix(string suffix)
    {
        if (string.IsNullOrWhiteSpace(suffix))
        {
            return BuiltinAutomationNames.DefaultAlphabeticSuffix;
        }

        var value = suffix.Trim().ToUpperInvariant();
        if (TryParseAlphabeticRepeatedZ(value, out var wrapCount))
        {
            return $"{BuiltinAutomationNames.AlphabeticRepeatedZPrefix}{wrapCount}";
        }

        var first = value.FirstOrDefault(char.IsLetter);
        return first != '\0'
            ? char.ToUpperInvariant(first).ToString()
            : BuiltinAutomationNames.DefaultAlphabeticSuffix;
    }

    /// <summary>
    /// Accepts only "Z-" followed by an integer greater than zero; "Z-0" and "Z-" alone fail.
    /// </summary>
    private static bool TryParseAlphabeticRepeatedZ(string value, out int wrapCount)
    {
        wrapCount = 0;
        return value.Length > 2
               && value[0] == 'Z'
               && value[1] == '-'
               && int.TryParse(value[2..], NumberStyles.Integer, CultureInfo.InvariantCulture, out wrapCount)
               && wrapCount > 0;
    }

    /// <summary>
    /// BaseScale is read from the same scale dictionary, defaulting to 1000, and at that default
    /// the height equals the multiplier. The result is floored at 0.001.
    /// </summary>
    private static float ResolveParcelLotTextHeight(IReadOnlyDictionary<string, string> values, string key, float fallback)
    {
        var baseHeightAt1000 = ParseFloat(values, AutomationVariableNames.BaseScale, 1000f);
        var multiplier = ParseFloat(values, key, fallback);
        return MathF.Max(baseHeightAt1000 * multiplier / 1000f, 0.001f);
    }

    /// <summary>
    /// A key whose value is null is treated as missing.
    /// </summary>
    private static string ParseString(IReadOnlyDictionary<string, string> values, string key, string fallback)
    {
        return values.TryGetValue(key, out var value) && value is not null ? value : fallback;
    }

    /// <summary>
    /// A present but unparsable value gives false, not the fallback. For example, UseAreaPrefix set
    /// to "yes" turns the prefix off even though the default is true.
    /// </summary>
    private static bool ParseBool(IReadOnlyDictionary<string, string> values, string key, bool fallback = false)
    {
        return values.TryGetValue(key, out var value)
            ? bool.TryParse(value, out var parsed) && parsed
            : fallback;
    }

    /// <summary>
    /// Uses the invariant culture; an unparsable value falls back.
    /// </summary>
    private static int ParseInt(IReadOnlyDictionary<string, string> values, string key, int fallback)
    {
        return values.TryGetValue(key, out var value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Uses the invariant culture, so "." is the decimal separator whatever the user's locale;
    /// exponents are allowed.
    /// </summary>
    private static float ParseFloat(IReadOnlyDictionary<string, string> values, string key, float fallback)
    {
        return values.TryGetValue(key, out var value) && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Removes the old entities and adds the new ones as one undo step.
    /// </summary>
    private static void ReplaceEntities(CadDrawing document, IReadOnlyList<ScEntity> addedEntities, IReadOnlyList<ScEntity> removedEntities, string actionName)
    {
        if (addedEntities.Count == 0 && removedEntities.Count == 0)
        {
            return;
        }

        // The undo record is pushed before any removal or addition, with the document's entity
        // collection handed to it. Removals run before additions.
        document.PushUndo(new w.PrimaryEntityGroup(actionName, document.Entities));
        foreach (var entity in removedEntities)
        {
            document.RemoveEntity(entity);
        }

        foreach (var entity in addedEntities)
        {
            document.AddEntityInternal(entity);
        }

        // Flags the drawing as modified once, after every change is applied.
        document.MarkDirty();
    }
}
