/*
 * Creates claimant name labels in a CAD drawing, either one caller-typed label beside a chosen
 * text or labels for every closed parcel polyline on the boundary or route perimeter layer. For
 * polylines, the claimant name and claim number come from prefixed XData strings, and the parcel's
 * main text is found by handle tag or by claim number. The acreage text just below is preferred as
 * the anchor when one exists. Labels are stepped perpendicular to the text rotation, 1.5 text
 * heights per line, and go in through the drawing's undo-aware add methods.
 */
using CadImport;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using System.Globalization;

namespace Geometry;

public sealed class ClaimantLabeler
{
    /// <summary>
    /// Instance used only by the polyline path to create texts; the single-label path and layer
    /// creation use LabelFactory's static members.
    /// </summary>
    private readonly LabelFactory _textAnnotationService = new();

    /// <summary>Places a single caller-typed claimant beside the anchor text, or beside its area text when one is found.</summary>
    public int PlaceClaimantLabel(
        CadDrawing document,
        ScText anchor,
        ClaimantLabelOptions options,
        CadNodSidecarData? nodData)
    {
        var text = FormatClaimant(options.ClaimantText, options.IsTitleCase);
        // Blank input returns 0 before the claimant layer is created or anything is added.
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        // With no sidecar data this always resolves to 2, the default units times the default
        // scale, so the anchor height is used only as a fallback.
        var height = ResolveCaptionHeight(nodData, anchor.Height);
        // The acreage text is looked up only when the anchor is on the parcel text layer;
        // otherwise the anchor's own insertion point is used.
        var insertion = anchor.LayerName.Equals(StringTable.ParcelTextLayer(), StringComparison.OrdinalIgnoreCase) && TryFindParcelAcreageAt(document, anchor, out var acreageText)
            ? acreageText.InsertionPoint
            : anchor.InsertionPoint;
        // A negative distance moves the label below the text in its own frame: at rotation 0 and
        // height 2 the offset is (0, -3).
        var position = OffsetPerpendicular(insertion, anchor.RotationDegrees, -1.5 * height);
        LabelFactory.EnsureLayer(document, StringTable.ClaimantLayer(), StringTable.ClaimantLayerColor(), false);

        // Uses the anchor's style by name and falls back to the drawing's current style when that
        // name is not defined.
        var entity = new ScDText(
            position,
            text,
            height,
            StringTable.ClaimantLayer(),
            StringTable.ClaimantTextColor(),
            anchor.LineTypeName,
            anchor.LineWeight,
            document.TextStyles.FindStyle(anchor.StyleName) ?? document.TextStyles.CurrentStyle);

        entity.SetTextProperties(
            anchor.StyleName,
            anchor.FontName,
            anchor.FontStyle,
            anchor.WidthFactor,
            anchor.ObliqueAngle,
            anchor.IsUpsideDown,
            anchor.IsBackwards,
            anchor.HorizontalJustification,
            anchor.VerticalJustification,
            anchor.AttachmentPoint);

        // Height and rotation are set after the anchor's text properties are copied, so the
        // resolved caption height is what the entity ends up with.
        entity.SetHeight(height);
        entity.SetRotationDegrees(anchor.RotationDegrees);
        // The XData carries only the claimant layer tag, with no parcel link, unlike labels made
        // from polylines.
        entity.SetXData(LabelFactory.BuildXData(StringTable.ClaimantLayer(), Array.Empty<CadXDataItem>()));
        document.AddEntityWithUndo(entity);
        return 1;
    }

    public int AddClaimantLabelsToPolylines(
        CadDrawing document,
        ClaimantLabelOptions options,
        CadNodSidecarData? nodData = null)
    {
        var layerToUse = (options.ParcelType == ClaimantLabelParcelType.Boundary ? StringTable.BoundaryPerimeterLayer() : StringTable.RoutePerimeterLayer());
        // Only closed polylines count as parcels; open ones on the same layer are ignored.
        var parcelPolylines = document.Entities
            .OfType<ScPolyline>()
            .Where(x =>
                x.IsClosed &&
                x.LayerName.Equals(layerToUse, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // With no parcels, nothing is added and the claimant layer is not created.
        if (parcelPolylines.Count == 0)
        {
            return 0;
        }

        LabelFactory.EnsureLayer(document, StringTable.ClaimantLayer(), StringTable.ClaimantLayerColor(), false);
        var created = new List<ScEntity>();

        foreach (var parcel in parcelPolylines)
        {
            var labelSource = GetSurveyXDataValue(parcel);
            var claimantText = FormatClaimant(labelSource, options.IsTitleCase);
            // Parcels with no usable claimant value or no matching main text are skipped without
            // error.
            if (string.IsNullOrWhiteSpace(claimantText) ||
                !TryFindNearestParcelMainText(document, parcel, out var mainText))
            {
                continue;
            }

            var anchorText = TryFindParcelAcreageAt(document, mainText, out var acreageText) ? acreageText : mainText;

            // The step comes from the main text's rotation and height even when the acreage text
            // is the anchor, so both lines share the main text's spacing.
            var (dx, dy) = OffsetPerpendicular(mainText.RotationDegrees, -1.5 * mainText.Height);
            var lines = BreakClaimantText(claimantText);

            for (var i = 0; i < lines.Count; i++)
            {
                var point = new ScPoint(
                    anchorText.InsertionPoint.PreciseX + (dx * (i + 1)),
                    anchorText.InsertionPoint.PreciseY + (dy * (i + 1)),
                    0);

                // The height is floored at 0.001 so a zero-height main text still yields a visible
                // label.
                var entity = _textAnnotationService.CreateText(
                    document,
                    point,
                    lines[i],
                    new LabelCreationOptions(
                        StringTable.ClaimantLayer(),
                        MathF.Max(mainText.Height, 0.001f),
                        StringTable.ClaimantTextColor(),
                        TextAttachmentPoint.MiddleCenter,
                        mainText.RotationDegrees,
                        null));
                // Each line gets its own XData that ties it back to the parcel's claim number,
                // layer and handle.
                entity.SetXData(GetSurveyXData(parcel));

                created.Add(entity);
            }
        }

        // All labels from the run go in through one call, under an operation name built around the
        // perimeter layer.
        document.AddEntitiesWithUndo(created, $"{StringTable.AddLabelsOperationPrefix()}{layerToUse}{StringTable.AddLabelsOperationSuffix()}");
        return created.Count;
    }

    /// <summary>
    /// Caption height is working units times scale divided by 1000: stored values 500 and 4 give 2.
    /// An infinite result or one of 0.0001 or less falls back to the supplied height, floored at
    /// 0.001.
    /// </summary>
    private static float ResolveCaptionHeight(CadNodSidecarData? nodData, float fallback)
    {
        var storedValues = nodData is null
            ? new Dictionary<string, string>()
            : SidecarStore.CollectStringValues(nodData, StringTable.CaptionStoreKey());
        var height = ReadPositiveNumber(storedValues, StringTable.WorkingUnitsKey(), 1000d);
        var feetPerWorkingUnit = ReadPositiveNumber(storedValues, StringTable.CaptionReporterScaleKey(), 2d);
        var feet = height * feetPerWorkingUnit / 1000d;
        return double.IsFinite(feet) && feet > 0.0001d ? (float)feet : MathF.Max(fallback, 0.001f);
    }

    /// <summary>
    /// Missing keys, text that does not parse in invariant culture, and NaN, infinite, zero or
    /// negative values all return the fallback.
    /// </summary>
    private static double ReadPositiveNumber(IReadOnlyDictionary<string, string> values, string key, double fallback)
    {
        if (!values.TryGetValue(key, out var rawValue) ||
            !double.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
            !double.IsFinite(value) ||
            value <= 0d)
        {
            return fallback;
        }

        return value;
    }

    /// <summary>
    /// Title case lowercases first because TextInfo.ToTitleCase leaves all-caps words as they are.
    /// Otherwise the text is uppercased.
    /// </summary>
    private static string FormatClaimant(string claimantText, bool titleCase)
    {
        var trimmed = claimantText.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return string.Empty;
        }

        return titleCase
            ? CultureInfo.CurrentCulture.TextInfo.ToTitleCase(trimmed.ToLower(CultureInfo.CurrentCulture))
            : trimmed.ToUpper(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// The first XData string that starts with one of three keys plus the separator wins, and the
    /// text after the prefix is returned. With no such prefix, the second non-blank string is
    /// returned: items "A" and "B" give "B". Fewer than two give empty.
    /// </summary>
    private static string GetSurveyXDataValue(ScEntity entity)
    {
        var values = new List<string>();
        foreach (var item in entity.XData.Items)
        {
            var value = item.StringValue;
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            foreach (var key in new[] { StringTable.ClaimantLayer(), StringTable.BoundaryIdKey(), StringTable.BoundaryPolygonNumberKey() })
            {
                var prefix = key + StringTable.XDataKeySeparator();
                if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return value[prefix.Length..].Trim();
            }

            values.Add(value.Trim());
        }

        return values.Count >= 2 ? values[1] : string.Empty;
    }

    /// <summary>
    /// Needs both the survey application name and a group code 1005 (handle) item equal to the
    /// expected value, ignoring case and surrounding spaces.
    /// </summary>
    private static bool HasSurveyXDataValue(ScEntity entity, string expected)
    {
        return entity.XData.ApplicationName.Equals(StringTable.SurveyXDataAppId(), StringComparison.OrdinalIgnoreCase) &&
               entity.XData.Items.Any(x => x.Code == 1005 &&
                                           string.Equals(x.StringValue?.Trim(), expected, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only plain spaces are split on, so runs of spaces collapse to one separator while tabs stay
    /// inside tokens.
    /// </summary>
    private static string NormalizeToken(string? value)
    {
        return string.Join(StringTable.TokenSeparator(), (value ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim();
    }

    /// <summary>
    /// Same prefix scan as GetSurveyXDataValue but with five keys. With no prefix it returns the
    /// first non-blank string that is not one of three annotation layer names or the entity's own
    /// layer.
    /// </summary>
    private static string GetLayerClaimNumber(ScEntity entity)
    {
        var candidates = new List<string>();
        foreach (var item in entity.XData.Items)
        {
            var value = item.StringValue;
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            foreach (var key in new[] { StringTable.ParcelTextLayer(), StringTable.ParcelTypeKey(), StringTable.DocumentOrderKey(), StringTable.OldParcelNumberKey(), StringTable.RoutePolygonNumberKey() })
            {
                var prefix = key + StringTable.XDataKeySeparator();
                if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return value[prefix.Length..].Trim();
            }

            candidates.Add(value.Trim());
        }

        return candidates.FirstOrDefault(x => !x.Equals(StringTable.AcreageTextLayer(), StringComparison.OrdinalIgnoreCase) &&
                                             !x.Equals(StringTable.AreaIdLayer(), StringComparison.OrdinalIgnoreCase) &&
                                             !x.Equals(StringTable.AreaNoteLayer(), StringComparison.OrdinalIgnoreCase) &&
                                             !x.Equals(entity.LayerName, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
    }

    /// <summary>
    /// Item order is fixed: claim number, layer name, parcel handle, then origin id.
    /// </summary>
    private static CadXData GetSurveyXData(ScPolyline polyline)
    {
        return new CadXData
        {
            ApplicationName = StringTable.SurveyXDataAppId(),
            Items = new List<CadXDataItem>(4)
            {
                CadXDataItem.FromString(GetLayerClaimNumber(polyline)),
                CadXDataItem.FromString(polyline.LayerName),
                CadXDataItem.FromHandle(polyline.EnsureHandle()),
                CadXDataItem.FromString(StringTable.OriginAppId())
            }
        };
    }

    /// <summary>
    /// Tries three ways in order, each taking the first parcel text in entity order. First a text
    /// tagged with this parcel's handle, then one matching the claim number whose insertion lies
    /// inside the polyline, then any text matching the claim number.
    /// </summary>
    private static bool TryFindNearestParcelMainText(
        CadDrawing document,
        ScPolyline parcel,
        out ScText mainText)
    {
        var parcelHandle = parcel.EnsureHandle();
        var candidates = document.Entities
            .OfType<ScText>()
            .Where(x => x.LayerName.Equals(StringTable.ParcelTextLayer(), StringComparison.OrdinalIgnoreCase))
            .ToList();

        ScText? tagged = candidates.FirstOrDefault(x => HasSurveyXDataValue(x, parcelHandle));
        if (tagged is not null)
        {
            mainText = tagged;
            return true;
        }

        var claimantNumber = GetLayerClaimNumber(parcel);
        if (!string.IsNullOrWhiteSpace(claimantNumber))
        {
            ScText? interior = candidates.FirstOrDefault(x => MatchesClaimant(x.TextString, claimantNumber) && PolylineMath.IsPointInside(parcel, x.InsertionPoint));
            if (interior is not null)
            {
                mainText = interior;
                return true;
            }

            ScText? text = candidates.FirstOrDefault(x => MatchesClaimant(x.TextString, claimantNumber));
            if (text is not null)
            {
                mainText = text;
                return true;
            }
        }

        // On failure the out value is null despite its non-nullable type, so callers must check
        // the return value first.
        mainText = null!;
        return false;
    }

    private static bool TryFindParcelAcreageAt(
        CadDrawing document,
        ScText mainText,
        out ScText acreageText)
    {
        var insertion = mainText.InsertionPoint;
        var searchDistance = Math.Max((double)mainText.Height, 0.001);

        // The window lies strictly below the insertion point, within two heights down and less
        // than one height either side. For a main text at (10, 20) with height 1, y must be in
        // (18, 20) and x in (9, 11). The closest candidate is taken, and null comes back when none
        // qualify.
        acreageText = document.Entities.OfType<ScText>()
            .Where(x => x.LayerName.Equals(StringTable.AcreageTextLayer(), StringComparison.OrdinalIgnoreCase))
            .Where(x => x.InsertionPoint.PreciseY < insertion.PreciseY &&
                        x.InsertionPoint.PreciseY > insertion.PreciseY - (2 * searchDistance) &&
                        Math.Abs(x.InsertionPoint.PreciseX - insertion.PreciseX) < searchDistance)
            .OrderBy(x => ScPoint.PreciseDistance(x.InsertionPoint, insertion))
            .FirstOrDefault()!;

        return acreageText is not null;
    }

    private static (double Dx, double Dy) OffsetPerpendicular(
        double rotationDegrees,
        double distance)
    {
        var distanceXy = distance;
        // Adds 90 degrees to the text rotation. At rotation 90 and distance -3 the angle is 180
        // degrees, giving dx = 3 and dy about 0.
        var perpRotation = (rotationDegrees * Math.PI / 180.0) + (Math.PI / 2.0);
        var dx = distanceXy * Math.Cos(perpRotation);
        var dy = distanceXy * Math.Sin(perpRotation);

        return (dx, dy);
    }

    private static ScPoint OffsetPerpendicular(
        ScPoint point,
        double rotationDegrees,
        double distance)
    {
        var (dx, dy) = OffsetPerpendicular(rotationDegrees, distance);
        return new ScPoint(point.PreciseX + dx, point.PreciseY + dy, 0);
    }

    /// <summary>
    /// Spaces are normalized as in NormalizeToken. Blank input gives no lines, so the parcel gets
    /// no label.
    /// </summary>
    private static IReadOnlyList<string> BreakClaimantText(string claimantText)
    {
        var normalized = string.Join(
            StringTable.TokenSeparator(),
            claimantText.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Trim();

        if (string.IsNullOrWhiteSpace(normalized))
        {
            return Array.Empty<string>();
        }

        var separatorIndex = normalized.IndexOf('&');
        // An '&' at index 0, or none at all, keeps a single line.
        if (separatorIndex <= 0)
        {
            return new[] { normalized };
        }

        var left = normalized[..separatorIndex].Trim();
        var right = normalized[(separatorIndex + 1)..].Trim();

        // A trailing '&' leaves the right side blank, so the whole text stays on one line.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return new[] { normalized };
        }

        // Splits only at the first '&': "A&B&C" gives "A" and the prefix followed by "B&C".
        return new[] { left, StringTable.AmpersandPrefix() + right };
    }

    private static bool MatchesClaimant(string textValue, string claimantNumber)
    {
        var actual = NormalizeToken(textValue);
        var expected = NormalizeToken(claimantNumber);

        // Both sides are normalized first, and the text matches either the bare claim number or
        // the claim number with the boundary prefix, ignoring case.
        return actual.Equals(StringTable.BoundaryMainTextPrefix() + expected, StringComparison.OrdinalIgnoreCase) ||
               actual.Equals(expected, StringComparison.OrdinalIgnoreCase);
    }
}
