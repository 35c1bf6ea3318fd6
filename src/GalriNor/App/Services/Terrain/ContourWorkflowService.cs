/*
 * Turns a TIN surface into drawing contours. Generate checks the options, makes sure the four
 * contour layers exist, and can erase earlier contour polylines and labels. It then regenerates
 * the surface's contour cache and adds one polyline per cached contour, plus any elevation text
 * labels. Earlier output is recognised only through the XData written by CreateContourXData and
 * CreateLabelXData, so the application name and the first two strings there must stay in step with
 * IsContourEntity. GetLabelCandidates computes label placement lazily from each contour's own
 * points, and all new entities reach the drawing in a single undoable call at the end.
 */
using System.Globalization;
using CadImport;
using Platform;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.Services.Terrain;

public sealed class ContourWorkflowService
{
    /// <summary>
    /// Application name stamped on every contour and label XData record; IsContourEntity compares
    /// it ignoring case, so changing it stops entities from earlier runs from being found and
    /// erased.
    /// </summary>
    private const string ContourApplicationName = "SELTANO_TERRAIN";
    /// <summary>
    /// Marker written as the first XData item of both contours and labels; an entity counts as
    /// contour output only if it carries this marker and also a matching entity type string.
    /// </summary>
    private const string ContourTypeXDataKey = "SeltaNo Terrain Object";

    /// <summary>
    /// Returns counts of what was erased and added. Options are validated before anything is
    /// touched, so a bad interval or layer name throws without changing the drawing or the surface.
    /// </summary>
    public ContourWorkflowResult Generate(
        CadDrawing drawing,
        ScTinSurface surfaceEntity,
        ContourGenerationOptions options)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(surfaceEntity);
        ValidateOptions(options);

        var result = new ContourWorkflowResult();
        EnsureContourLayers(drawing, options);

        // Erasing runs before the new contours are created, so the XData filters only ever see
        // entities from earlier runs; ToList hands RemoveEntitiesWithUndo a fixed list rather than
        // a lazy query over the collection it changes.
        if (options.EraseExisting)
        {
            result.ErasedContourCount = drawing.RemoveEntitiesWithUndo(
                drawing.Entities
                    .Where(IsContourPolylineEntity)
                    .ToList(),
                "Erase Contours");
        }

        if (options.EraseExistingLabels)
        {
            result.ErasedLabelCount = drawing.RemoveEntitiesWithUndo(
                drawing.Entities
                    .Where(IsContourLabelEntity)
                    .ToList(),
                "Erase Contour Labels");
        }

        var service = new ContourGenerationService();
        // The entities below are built by reading surfaceEntity.Surface.ContourCache after
        // ReplaceSurface, so they reflect the cache as it is stored on the entity.
        surfaceEntity.Surface.ContourCache = service.GenerateContours(surfaceEntity.Surface, options);
        surfaceEntity.Surface.UpdatedAt = DateTimeOffset.UtcNow;
        surfaceEntity.ReplaceSurface(surfaceEntity.Surface);

        var addedEntities = new List<ScEntity>();
        // Contours with fewer than two points cannot form a polyline, so they are skipped
        // entirely, along with their labels and their counts.
        foreach (var contour in surfaceEntity.Surface.ContourCache.Where(c => c.Points.Count >= 2))
        {
            // Each contour becomes a flat polyline at Z = 0, and its elevation survives only in
            // the XData and the label text. Major and minor contours get the same 30 and 13 values
            // that EnsureContourLayers gives their layers.
            var polyline = new ScPolyline(
                contour.Points.Select(p => new ScPoint(p.X, p.Y, 0)),
                contour.LayerName,
                "ByLayer",
                ScLineType.Continuous.Name,
                contour.IsMajor ? 30 : 13,
                false,
                0f,
                null,
                null);
            polyline.SetXData(CreateContourXData(surfaceEntity.Surface.Name, contour));
            addedEntities.Add(polyline);
            if (contour.IsMajor)
            {
                result.MajorContourCount++;
            }
            else
            {
                result.MinorContourCount++;
            }

            // Labels are produced right after their contour's polyline, so AddedEntityCount ends
            // up equal to MajorContourCount + MinorContourCount + LabelCount.
            foreach (var label in GetLabelCandidates(contour, options))
            {
                var text = new ScDText(
                    new ScPoint(label.Position.X, label.Position.Y, 0d),
                    label.Text,
                    (float)label.TextHeight,
                    label.LayerName,
                    "ByLayer",
                    ScLineType.Continuous.Name,
                    -1f,
                    drawing.TextStyles.Get(label.TextStyleName));
                text.SetRotationDegrees((float)label.RotationDegrees);
                text.SetXData(CreateLabelXData(surfaceEntity.Surface.Name, label));
                addedEntities.Add(text);
                result.LabelCount++;
            }
        }

        // All new polylines and texts go in through one call labelled Generate Contours. When
        // nothing was added, the drawing is still marked dirty, because the surface's contour
        // cache and UpdatedAt changed either way.
        if (addedEntities.Count > 0)
        {
            drawing.AddEntitiesWithUndo(addedEntities, "Generate Contours");
        }
        else
        {
            drawing.MarkDirty();
        }

        result.AddedEntityCount = addedEntities.Count;
        return result;
    }

    /// <summary>
    /// Delegates to the TIN name check, so contour layer names follow the same rule as surface
    /// names; ValidateOptions applies it to all four layer names.
    /// </summary>
    public static bool IsValidLayerName(string layerName)
    {
        return TinSurfaceService.IsValidTinName(layerName);
    }

    private static bool IsContourPolylineEntity(ScEntity entity)
    {
        return entity is ScPolyline && IsContourEntity(entity, "TerrainContour");
    }

    private static bool IsContourLabelEntity(ScEntity entity)
    {
        return entity is ScText && IsContourEntity(entity, "TerrainContourLabel");
    }

    /// <summary>
    /// All three must hold: the application name matches, some item equals the ContourTypeXDataKey
    /// marker, and some item equals the given entity type string. Comparisons ignore case, and null
    /// string values never match. Example: a polyline carrying the marker and "SeltaNo Entity
    /// Type=TerrainContourLabel" fails IsContourPolylineEntity.
    /// </summary>
    private static bool IsContourEntity(ScEntity entity, string entityType)
    {
        return entity.XData.ApplicationName.Equals(ContourApplicationName, StringComparison.OrdinalIgnoreCase) &&
               entity.XData.Items.Any(i => i.StringValue?.Equals(ContourTypeXDataKey, StringComparison.OrdinalIgnoreCase) == true) &&
               entity.XData.Items.Any(i => i.StringValue?.Equals(
                   "SeltaNo Entity Type=" + entityType,
                   StringComparison.OrdinalIgnoreCase) == true);
    }

    /// <summary>
    /// Throws InvalidOperationException on the first broken rule. Example: minor 1 with major 5
    /// passes, minor 5 with major 5 fails the third check, and minor 0 fails the first.
    /// </summary>
    private static void ValidateOptions(ContourGenerationOptions options)
    {
        if (options.MinorInterval <= 0d)
        {
            throw new InvalidOperationException("Minor contour interval must be greater than zero.");
        }

        if (options.MajorInterval <= 0d)
        {
            throw new InvalidOperationException("Major contour interval must be greater than zero.");
        }

        if (options.MinorInterval >= options.MajorInterval)
        {
            throw new InvalidOperationException("Minor contour interval must be smaller than the major contour interval.");
        }

        foreach (var layerName in new[]
                 {
                     options.MinorLayerName,
                     options.MajorLayerName,
                     options.MinorLabelLayerName,
                     options.MajorLabelLayerName
                 })
        {
            if (!IsValidLayerName(layerName))
            {
                throw new InvalidOperationException($"Contour layer '{layerName}' is not a known contour layer.");
            }
        }
    }

    /// <summary>
    /// Runs on every Generate call and adds all four layers. The contour layers take their ACI
    /// colours from the options, while both label layers use ACI index 7.
    /// </summary>
    private static void EnsureContourLayers(CadDrawing drawing, ContourGenerationOptions options)
    {
        drawing.Layers.Add(new CadLayer(options.MinorLayerName, LayerStandards.ColorAciToName((int)options.MinorColorIndex), ScLineType.Continuous.Name, 13f));
        drawing.Layers.Add(new CadLayer(options.MajorLayerName, LayerStandards.ColorAciToName((int)options.MajorColorIndex), ScLineType.Continuous.Name, 30f));
        drawing.Layers.Add(new CadLayer(options.MinorLabelLayerName, LayerStandards.ColorAciToName(7), ScLineType.Continuous.Name, -1f));
        drawing.Layers.Add(new CadLayer(options.MajorLabelLayerName, LayerStandards.ColorAciToName(7), ScLineType.Continuous.Name, -1f));
    }

    /// <summary>
    /// Lazy iterator, so nothing is computed until Generate enumerates it. Major and minor contours
    /// each read their own option set. Outside labels sit beyond the line ends, and inside labels
    /// sit at fixed distances along the line.
    /// </summary>
    private static IEnumerable<TinContourLabel> GetLabelCandidates(TinContour contour, ContourGenerationOptions options)
    {
        if (!options.IncludeLabels || contour.Points.Count < 2)
        {
            yield break;
        }

        var isMajor = contour.IsMajor;
        if (!(isMajor ? options.LabelMajorContours : options.LabelMinorContours))
        {
            yield break;
        }

        var labelOutside = isMajor ? options.LabelMajorOutside : options.LabelMinorOutside;
        var labelInside = isMajor ? options.LabelMajorInside : options.LabelMinorInside;
        var bothEnds = isMajor ? options.LabelMajorBothEnds : options.LabelMinorBothEnds;
        var interval = isMajor ? options.MajorLabelInterval : options.MinorLabelInterval;
        var labelLayer = isMajor ? options.MajorLabelLayerName : options.MinorLabelLayerName;
        // Invariant culture with up to eight decimals and trailing zeros dropped: 12.5 gives
        // "12.5" and 100 gives "100".
        var text = contour.Elevation.ToString("0.########", CultureInfo.InvariantCulture);

        // When outside labels are on, the last end is always labelled, and the first end only when
        // bothEnds is set. Each end uses its neighbouring point to find an outward direction.
        if (labelOutside)
        {
            if (bothEnds)
            {
                yield return CreateLabel(contour, 0, 1, text, labelLayer, options);
            }

            yield return CreateLabel(contour, contour.Points.Count - 1, contour.Points.Count - 2, text, labelLayer, options);
        }

        // Distances run interval, 2·interval, and so on, strictly below the total length, so no
        // inside label lands on the very end. Example: length 25 with interval 10 gives labels at
        // 10 and 20; length 8 with interval 10 gives none.
        if (labelInside && interval > 0d)
        {
            var totalLength = PolylineLength(contour.Points);
            for (var distance = interval; distance < totalLength; distance += interval)
            {
                if (TryInterpolateAtDistance(contour.Points, distance, out var point, out var rotation))
                {
                    yield return CreateLabel(contour, point, rotation, text, labelLayer, options);
                }
            }
        }
    }

    /// <summary>
    /// The direction from neighbour to endpoint, in degrees, points away from the line, and the
    /// label is placed three text heights further along it. Example: endpoint (10,0), neighbour
    /// (0,0) and height 2.5 give rotation 0° and position (17.5,0). For the first end, neighbour
    /// index 1 makes the label extend past the start.
    /// </summary>
    private static TinContourLabel CreateLabel(
        TinContour contour,
        int endpointIndex,
        int neighborIndex,
        string text,
        string layerName,
        ContourGenerationOptions options)
    {
        var endpoint = contour.Points[endpointIndex];
        var neighbor = contour.Points[neighborIndex];
        var direction = endpoint.X - neighbor.X;
        var rotation = Math.Atan2(endpoint.Y - neighbor.Y, direction) * 180d / Math.PI;
        return CreateLabel(contour, PointAlongBearing(endpoint, rotation, options.LabelTextHeight * 3d), rotation, text, layerName, options);
    }

    private static TinContourLabel CreateLabel(
        TinContour contour,
        TinPoint point,
        double rotation,
        string text,
        string layerName,
        ContourGenerationOptions options)
    {
        return new TinContourLabel
        {
            Elevation = contour.Elevation,
            IsMajor = contour.IsMajor,
            LayerName = layerName,
            Text = text,
            TextStyleName = options.LabelTextStyle,
            TextHeight = options.LabelTextHeight,
            Position = point,
            RotationDegrees = rotation
        };
    }

    /// <summary>
    /// Moves a point by distance along a bearing in degrees, measured counterclockwise from +X; Z
    /// is kept.
    /// </summary>
    private static TinPoint PointAlongBearing(TinPoint point, double degrees, double distance)
    {
        var radians = degrees * Math.PI / 180d;
        return new TinPoint(
            point.X + Math.Cos(radians) * distance,
            point.Y + Math.Sin(radians) * distance,
            point.Z);
    }

    /// <summary>
    /// Length in XY only, so Z is ignored; zero or one point gives 0.
    /// </summary>
    private static double PolylineLength(IReadOnlyList<TinPoint> points)
    {
        var total = 0d;
        for (var i = 0; i < points.Count - 1; i++)
        {
            var dx = points[i + 1].X - points[i].X;
            var dy = points[i + 1].Y - points[i].Y;
            total += Math.Sqrt(dx * dx + dy * dy);
        }

        return total;
    }

    /// <summary>
    /// Walks the segments, adding up length until one contains the target distance, then
    /// interpolates linearly within it. Example: (0,0),(10,0),(10,10) at distance 15: the first
    /// segment brings traversed to 10, the second reaches 20 ≥ 15, so t = 0.5, the point is (10,5)
    /// and rotation is 90°. Returns false when the distance is past the total length.
    /// </summary>
    private static bool TryInterpolateAtDistance(
        IReadOnlyList<TinPoint> points,
        double distance,
        out TinPoint point,
        out double rotation)
    {
        var traversed = 0d;
        for (var i = 0; i < points.Count - 1; i++)
        {
            var a = points[i];
            var b = points[i + 1];
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // Segments of length 1e-9 or less are skipped, so t is never computed by dividing by
            // (near) zero.
            if (length <= 1e-9)
            {
                continue;
            }

            if (traversed + length >= distance)
            {
                var t = (distance - traversed) / length;
                // Z is copied from the segment start rather than interpolated.
                point = new TinPoint(a.X + dx * t, a.Y + dy * t, a.Z);
                rotation = Math.Atan2(dy, dx) * 180d / Math.PI;
                return true;
            }

            traversed += length;
        }

        point = default;
        rotation = 0d;
        return false;
    }

    /// <summary>
    /// Five string items; the first two are what IsContourPolylineEntity matches. The elevation
    /// uses invariant culture, so the stored text does not depend on locale.
    /// </summary>
    private static CadXData CreateContourXData(string surfaceName, TinContour contour)
    {
        return new CadXData
        {
            ApplicationName = ContourApplicationName,
            Items =
            [
                CadXDataItem.FromString(ContourTypeXDataKey),
                CadXDataItem.FromString("SeltaNo Entity Type=TerrainContour"),
                CadXDataItem.FromString("SeltaNo Surface Name=" + surfaceName),
                CadXDataItem.FromString("SeltaNo Contour Elevation=" + contour.Elevation.ToString(CultureInfo.InvariantCulture)),
                CadXDataItem.FromString("SeltaNo Contour Type=" + (contour.IsMajor ? "Major" : "Minor"))
            ]
        };
    }

    /// <summary>
    /// Same layout as the contour record but with the label entity type, so erasing contours and
    /// erasing labels stay independent.
    /// </summary>
    private static CadXData CreateLabelXData(string surfaceName, TinContourLabel label)
    {
        return new CadXData
        {
            ApplicationName = ContourApplicationName,
            Items =
            [
                CadXDataItem.FromString(ContourTypeXDataKey),
                CadXDataItem.FromString("SeltaNo Entity Type=TerrainContourLabel"),
                CadXDataItem.FromString("SeltaNo Surface Name=" + surfaceName),
                CadXDataItem.FromString("SeltaNo Contour Elevation=" + label.Elevation.ToString(CultureInfo.InvariantCulture)),
                CadXDataItem.FromString("SeltaNo Contour Type=" + (label.IsMajor ? "Major" : "Minor"))
            ]
        };
    }

}
