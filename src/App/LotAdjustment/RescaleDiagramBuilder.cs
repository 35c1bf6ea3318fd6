/*
 * Builds a scaled copy of a drawing's ResultantLot layer around a chosen point, with an enclosing
 * circle and a caption beneath it. The center, area and plot scale come from sidecar metadata.
 * When the metadata lacks them, the center falls back to the middle of the lot's bounding box, and
 * the area and plot scale fall back to 1000 and 1. Each lot entity is cloned, moved so the center
 * lands on targetPoint, scaled about that point and put on the ResultantCadEntities layer. The
 * farthest distance any clone reaches sets the circle's radius. If the layer has no visible
 * entities, the result is a failure.
 */
using CadImport;
using GalriNor.App.Localization;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Editing;
using GalriNor.App.Services.Survey;

namespace App.LotAdjustment;

public sealed class RescaleDiagramBuilder
{
    public const string ResultantLotName = "ResultantLot";
    public const string RescaleName = "Rescale";

    public RescaleDiagramResult BuildRescaleDiagram(CadDrawing drawing, CadNodSidecarData? sidecar, ScPoint targetPoint, double scaleCoefficient)
    {
        // Only visible entities are taken, so hidden geometry on the lot layer is neither copied
        // nor counted.
        List<ScEntity> residentEntities = drawing.VisibleEntities
            .Where(entity => entity.LayerName.Equals(SurveyDiagramTemplate.ResultantLot, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (residentEntities.Count == 0) {
            return RescaleDiagramResult.Failure(AppLocalization.Current["Rescale.LayerContourEmpty"]);
        }

        IReadOnlyDictionary<string, string> metadata = SidecarStore.CollectStringValues(sidecar, SurveyDiagramTemplate.ExtraMetadataKey);
        // Both coordinates must read as finite numbers. If either is missing or fails to parse,
        // the bounds center is used for both.
        ScPoint center = TryReadDouble(metadata, SurveyDiagramTemplate.ResultantCenterXMetadata, out double cx) && TryReadDouble(metadata, SurveyDiagramTemplate.ResultantCenterYMetadata, out double cy)
            ? new ScPoint(cx, cy, 0)
            : ComputeBounds(residentEntities);

        double areaOriginal = ReadDouble(metadata, SurveyDiagramTemplate.ResultantAreaMetadata, 1000d);
        double plotScaleNorm = ReadDouble(metadata, SurveyDiagramTemplate.PlotScaleMetadata, 1d);

        // Example: an area of 1000 with a coefficient of 500 gives a factor of 2, so every clone
        // is drawn twice as large about targetPoint.
        double textFactor = areaOriginal / scaleCoefficient;
        // With the default area of 1000 and plot scale of 1, the height is 1.
        double textHeight = areaOriginal * plotScaleNorm / 1000d;
        // The floor of 0.001 keeps the circle margin and the caption height positive when the
        // computed height is zero or negative.
        double radius = Math.Max(textHeight, 0.001);

        double maxRadiusFromCenter = 0d;
        List<ScEntity> outputEntities = new();

        foreach (ScEntity entity in residentEntities) {
            ScEntity clone = entity.Clone();
            clone.ResetIdentity();
            // Translation must come before scaling: moving the source center onto targetPoint
            // first makes the scaling pivot on the diagram's own center.
            clone.Translate(targetPoint.PreciseX - center.PreciseX, targetPoint.PreciseY - center.PreciseY);
            // The value computed from the coefficient is passed as the scale factor here.
            clone.ScaleAbout(targetPoint, textFactor);
            clone.SetLayerName(SurveyDiagramTemplate.ResultantCadEntities);
            // The distance is measured after the move and the scaling, from targetPoint, so the
            // circle encloses the geometry as it is finally placed.
            maxRadiusFromCenter = Math.Max(maxRadiusFromCenter, ComputeMaxPointDistanceFrom(clone, targetPoint));
            outputEntities.Add(clone);
        }

        // The circle leaves a margin of one radius beyond the farthest point. Example: a farthest
        // distance of 12 with a radius of 1 gives a circle radius of 13.
        double outerCircleRadius = Math.Max(maxRadiusFromCenter + radius, radius);

        outputEntities.Add(new ScCircle(
            targetPoint,
            (float)outerCircleRadius,
            SurveyDiagramTemplate.ResultantCadEntities,
            SurveyDiagramTemplate.ResultantColorRgb,
            SeltaNoTemplateIds.Linetype147,
            -1f));

        // The caption sits one radius below the circle's lowest point. The coefficient is
        // formatted with the current culture.
        ScDText textEntity = new ScDText(
            new ScPoint(targetPoint.PreciseX, targetPoint.PreciseY - outerCircleRadius - radius, 0),
            AppLocalization.Current["Rescale.TextPrefix"] + scaleCoefficient.ToString(System.Globalization.CultureInfo.CurrentCulture),
            (float)radius,
            SurveyDiagramTemplate.ResultantCadEntities,
            SurveyDiagramTemplate.ResultantTextColorRgb,
            SeltaNoTemplateIds.Linetype147,
            -1f,
            drawing.TextStyles.CurrentStyle);
        // With a top-center attachment, the text hangs downward from its anchor point and is
        // centered on the circle's vertical axis.
        textEntity.SetAttachmentPoint(TextAttachmentPoint.TopCenter);
        outputEntities.Add(textEntity);

        // PlotScale receives areaOriginal, TextFactor receives plotScaleNorm, and
        // GeometryScaleFactor receives the factor that was applied to the clones.
        return new RescaleDiagramResult(
            Succeeded: true,
            Entities: outputEntities,
            Message: null,
            PlotScale: areaOriginal,
            TextFactor: plotScaleNorm,
            GeometryScaleFactor: textFactor,
            TextHeight: textHeight);
    }

    /// <summary>
    /// Returns how far the entity reaches from center. For a circle, that is the distance to its
    /// center plus its radius. For polylines and lines, it is the farthest vertex or endpoint. Any
    /// other type, text included, gives 0.
    /// </summary>
    private static double ComputeMaxPointDistanceFrom(ScEntity entity, ScPoint center)
    {
        if (entity is ScCircle circle) {
            return ScPoint.PreciseDistance(circle.Center, center) + circle.Radius;
        }

        IReadOnlyList<ScPoint> points = entity switch {
            ScPolyline polyline => polyline.Vertices,
            ScLine line => new[] { line.Start, line.End },
            _ => Array.Empty<ScPoint>()
        };
        double maxDistance = 0d;
        foreach (ScPoint point in points) {
            maxDistance = Math.Max(maxDistance, ScPoint.PreciseDistance(point, center));
        }

        return maxDistance;
    }

    /// <summary>
    /// Returns the midpoint of the axis-aligned box around every point of the entities, or the
    /// origin when there are no points. Example: x values from 2 to 10 and y values from 4 to 8
    /// give (6, 6).
    /// </summary>
    private static ScPoint ComputeBounds(IReadOnlyList<ScEntity> entities)
    {
        List<ScPoint> points = new();
        foreach (ScEntity e in entities) {
            points.AddRange(EnumeratePoints(e));
        }

        if (points.Count == 0) {
            return new ScPoint(0, 0, 0);
        }

        double minX = points.Min(p => p.PreciseX);
        double maxX = points.Max(p => p.PreciseX);
        double minY = points.Min(p => p.PreciseY);
        double maxY = points.Max(p => p.PreciseY);
        return new ScPoint((minX + maxX) * 0.5, (minY + maxY) * 0.5, 0);
    }

    /// <summary>
    /// Text adds only its insertion point to the bounds. Types not listed here add nothing.
    /// </summary>
    private static IEnumerable<ScPoint> EnumeratePoints(ScEntity entity)
    {
        switch (entity) {
            case ScPolyline pl:
                foreach (ScPoint v in pl.Vertices) {
                    yield return v;
                }
                break;
            case ScLine line:
                yield return line.Start;
                yield return line.End;
                break;
            case ScCircle circle:
                // Circle bounds are its full extent, not only the center point.
                yield return new ScPoint(circle.Center.PreciseX - circle.Radius, circle.Center.PreciseY, 0);
                yield return new ScPoint(circle.Center.PreciseX + circle.Radius, circle.Center.PreciseY, 0);
                yield return new ScPoint(circle.Center.PreciseX, circle.Center.PreciseY - circle.Radius, 0);
                yield return new ScPoint(circle.Center.PreciseX, circle.Center.PreciseY + circle.Radius, 0);
                break;
            case ScText text:
                yield return text.InsertionPoint;
                break;
        }
    }

    private static double ReadDouble(IReadOnlyDictionary<string, string> metadata, string key, double fallback)
    {
        return TryReadDouble(metadata, key, out double value) ? value : fallback;
    }

    /// <summary>
    /// Returns false when the key is absent, when the text does not parse in either culture, or
    /// when the number is NaN or infinite. Callers then use their own fallback value.
    /// </summary>
    private static bool TryReadDouble(IReadOnlyDictionary<string, string> metadata, string key, out double value)
    {
        value = 0;
        if (!metadata.TryGetValue(key, out string? raw) || !TryParseDouble(raw, out value) || !double.IsFinite(value)) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The current culture is tried first, then the invariant one. This lets "1.5" parse even when
    /// the current culture uses a decimal comma, since these styles do not allow group separators.
    /// </summary>
    private static bool TryParseDouble(string raw, out double value)
    {
        return double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value)
            || double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
    }
}
