/*
 * Finds polyline segments on the selected entity's layer whose length, arcs included through the
 * bulge, is at most a limit, and puts a circle marker at each segment's midpoint on a dedicated
 * marker layer. MarkShortSegments gathers the polylines and calls FindShortSegments. Before
 * changing anything it pushes one full undo snapshot, then creates the marker layer if it is
 * absent and adds the circles. The result reports the layer, the polyline count, the short
 * segments and whether the layer was created.
 */
using Avalonia.Media;
using CadImport;
using CadUndoCommands;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.Services;

namespace Platform;

public sealed class ShortSegmentMarker
{
    /// <summary>
    /// Bulges or chord lengths within this tolerance are treated as straight or degenerate.
    /// </summary>
    private const double BulgeEpsilon = 1e-6;

    public MarkShortSegmentsResult MarkShortSegments(CadDrawing document, ScEntity selectedEntity, ShortSegmentMarkerOptions options)
    {
        // The selected entity only supplies the layer name; polylines match it ignoring case.
        string layerName = selectedEntity.LayerName;
        var polylines = document.Entities
            .OfType<ScPolyline>()
            .Where(p => p.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (polylines.Count == 0)
        {
            // With no polylines on the layer, it returns before touching the document, even if the
            // marker layer is missing.
            return new MarkShortSegmentsResult(layerName, 0, 0, Array.Empty<ShortSegmentInfo>(), false);
        }

        var shortSegments = FindShortSegments(polylines, options.MaximumSegmentLength);
        bool markerLayerExists = document.Layers.FindLayer(StringTable.bin()) is not null;

        // The snapshot is pushed only when something will change, either markers to add or a layer
        // to create, and before ImportLayer so that undo restores the layer list without the
        // marker layer.
        if (shortSegments.Count > 0 || !(markerLayerExists))
        {
            document.PushUndo(new FullCadUndoAction(StringTable.biO(), document.Entities, document.Layers.Layers, document.CurrentLayerName, null));
        }

        bool createdLayer = false;
        if (!markerLayerExists)
        {
            document.Layers.ImportLayer(new CadLayer(StringTable.bin(), StringTable.bhe(), StringTable.bHv(), 0f));
            createdLayer = true;
            // Creating the layer alone marks the document dirty, even when no markers follow.
            document.MarkDirty();
        }

        foreach (var info in shortSegments)
        {
            var marker = new ScCircle(
                info.MidPoint,
                (float)options.MarkerRadius,
                StringTable.bin(),
                StringTable.bhe(),
                StringTable.bHv(),
                -1f);

            // Markers are circles on the marker layer, so a later run does not pick them up as
            // polylines.
            document.AddEntityInternal(marker);
        }

        if (shortSegments.Count > 0)
        {
            document.Selection.SetSelectionRange(document.Entities, document.Entities);
            document.MarkDirty();
        }

        return new MarkShortSegmentsResult(layerName, polylines.Count, shortSegments.Count, shortSegments, createdLayer);
    }

    public IReadOnlyList<ShortSegmentInfo> FindShortSegments(IEnumerable<ScPolyline> polylines, double maximumLength)
    {
        var results = new List<ShortSegmentInfo>();
        foreach (var polyline in polylines)
        {
            for (int segmentIndex = 0; segmentIndex < polyline.SegmentCount; segmentIndex++)
            {
                if (!polyline.TryGetSegment(segmentIndex, out var from, out var to))
                {
                    continue;
                }

                double segmentLength = PolylineLengthCalculator.BulgeSegmentLength(from, to, polyline.GetBulge(segmentIndex));
                // Written as a negated comparison so a NaN length is skipped, and the 1e-9 slack
                // keeps a segment that sits exactly at the limit after rounding.
                if (!(segmentLength <= maximumLength + 1e-9))
                    continue;

                var midpoint = GetSegmentArcMidpoint(from, to, polyline.GetBulge(segmentIndex), segmentLength);
                results.Add(new ShortSegmentInfo(polyline, segmentIndex, segmentLength, midpoint));
            }
        }

        return results;
    }

    private static ScPoint GetSegmentArcMidpoint(ScPoint from, ScPoint to, float bulge, double segmentLength)
    {
        // A zero-length or effectively straight segment uses the plain chord midpoint.
        if (segmentLength <= 1e-9 || Math.Abs(bulge) <= BulgeEpsilon)
            return new ScPoint((from.PreciseX + to.PreciseX) * 0.5, (from.PreciseY + to.PreciseY) * 0.5, 0);

        double dx = to.PreciseX - from.PreciseX;
        double dy = to.PreciseY - from.PreciseY;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // Coincident endpoints with a bulge have no defined arc, so the start point is used.
        if (length <= BulgeEpsilon)
            return from;

        // Bulge is the tangent of a quarter of the included angle, so this yields the signed
        // sweep; a bulge of 1 gives π, a semicircle.
        double theta = 4.0 * Math.Atan(bulge);
        double tanHalfTheta = Math.Tan(theta * 0.5);
        // Guards the division by tan(theta/2) below.
        if (Math.Abs(tanHalfTheta) <= BulgeEpsilon)
            return new ScPoint((from.PreciseX + to.PreciseX) * 0.5, (from.PreciseY + to.PreciseY) * 0.5, 0);

        double midX = (from.PreciseX + to.PreciseX) * 0.5;
        double midY = (from.PreciseY + to.PreciseY) * 0.5;

        // Perpendicular direction (normalized), choose left-hand perpendicular
        double px = -dy / length;
        double py = dx / length;

        // Distance from midpoint to center (signed): d = (l/2) / tan(theta/2)
        double d = (length * 0.5) / tanHalfTheta;
        double centerX = midX + px * d;
        double centerY = midY + py * d;

        // Radius of the circle
        double radius = Math.Sqrt((from.PreciseX - centerX) * (from.PreciseX - centerX) + (from.PreciseY - centerY) * (from.PreciseY - centerY));

        // Angle from center to start point
        double startAngle = Math.Atan2(from.PreciseY - centerY, from.PreciseX - centerX);
        // The arc midpoint is at half the sweep angle from the start
        double arcMidAngle = startAngle + theta * 0.5;

        // For from (0,0), to (2,0) and bulge 1: theta is π, d is about 0, the center is (1,0), the
        // radius is 1, the start angle is π, the mid angle is 3π/2 and the marker lands at (1,−1).
        return new ScPoint(
            centerX + Math.Cos(arcMidAngle) * radius,
            centerY + Math.Sin(arcMidAngle) * radius,
            0);
    }
}
