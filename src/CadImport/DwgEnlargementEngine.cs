/*
 * Copies the drawing content that lies inside or touches a circular or four-vertex boundary, moves
 * it so the boundary's base point lands on a target point, scales it about that point, crops it to
 * the moved boundary and adds the result back to the drawing in one batch. Enlarge drives the
 * whole path in order: selection, TransformEntity per entity, CropEntity against the transformed
 * boundary, RelabelParcels on the cropped list, then a scale label, the boundary itself and a
 * shared layer. EnlargeBoundary holds the boundary geometry that selection, cropping and
 * containment tests all share. Cropping works on parameter fractions in [0,1] along segments,
 * circles and arcs, which Distinct and Pair turn into intervals probed at their midpoints.
 */
using System.Globalization;
using Collections;
using Localization;
using SkiaSharp;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;

namespace CadImport;

/// <summary>
/// Holds no instance state and every helper is static, so one engine can serve any number of
/// Enlarge calls.
/// </summary>
public sealed class DwgEnlargementEngine
{
    public const double Tolerance = 1e-06;
    public const string ResultantLot = "ResultantLot";
    public const string MotherLot = "MotherLot";
    public const string CornoResultantLot = "Corno_ResultantLot";
    public const string CornoMotherLot = "Corno_MotherLot";
    public const string ParcelNo = "ParcelNo";
    public const string Area = "Area";
    public const string Enlargement = "Enlargement";
    public const string MyTextStyle = "MyTextStyle";

    /// <summary>
    /// Returns a failed result when the scale factor is unusable or nothing is selected. It throws
    /// InvalidOperationException when options.Boundary, or its transformed copy, is not a circle or
    /// a closed four-vertex polyline.
    /// </summary>
    public EnlargeDwgResult Enlarge(CadDrawing drawing, CadNodSidecarData sidecar, EnlargeDwgOptions options)
    {
        EnlargeBoundary boundary = EnlargeBoundary.FromEntity(options.Boundary)
            ?? throw new InvalidOperationException(StringTable.dEz());
        // With the default Method, the factor is a sidecar number (1000 when missing or
        // unparsable) divided by options.RescaleFactor, so 1000 / 200 gives 5. Any other Method
        // uses RescaleFactor directly.
        double scaleFactor = options.Method == default
            ? GetSideCarNumber(sidecar, StringTable.cp(), 1000.0) / options.RescaleFactor
            : options.RescaleFactor;

        // Rejects NaN, infinities and factors within 1e-6 of zero. A RescaleFactor of 0 on the
        // default path yields infinity and ends here, which also protects the later 1 /
        // scaleFactor.
        if (!double.IsFinite(scaleFactor) || Math.Abs(scaleFactor) <= 0.000001)
        {
            return EnlargeDwgResult.Fail(StringTable.deA());
        }

        // The polygon query works on sample points: the four corners of a rectangle, or 36 points
        // around a circle. The loop below widens its result with TouchesBoundary, so entities that
        // only cross the boundary or sit partly inside it are copied too.
        IReadOnlyList<ScPoint> samplePoints = boundary.GetSamplePoints();
        List<ScEntity> selected = drawing.QueryEntitiesInPolygon(samplePoints, true);
        foreach (ScEntity entity in drawing.Entities)
        {
            // Contains stops an entity from being added twice when both the query and
            // TouchesBoundary accept it.
            if (!selected.Contains(entity) && TouchesBoundary(entity, boundary, samplePoints))
            {
                selected.Add(entity);
            }
        }

        // An empty selection fails before anything is transformed or added, so the drawing stays
        // unchanged.
        if (selected.Count == 0)
        {
            return EnlargeDwgResult.Fail(StringTable.dea());
        }

        // The translation moves the boundary's base point (circle centre or first rectangle
        // vertex) onto the target, and TransformPoint then scales about the target. Example: base
        // (10,10), target (100,0) and factor 2 turn (12,10) into (102,0) and then (104,0).
        double deltaX = options.TargetPoint.PreciseX - boundary.BasePoint.PreciseX;
        double deltaY = options.TargetPoint.PreciseY - boundary.BasePoint.PreciseY;
        List<ScEntity> transformed = [];
        foreach (ScEntity entity in selected)
        {
            ScEntity moved = TransformEntity(entity, options.TargetPoint, deltaX, deltaY, scaleFactor);
            // Entities on the two layers matched by IsIgnoredLayer are positioned like the rest,
            // then scaled by 1 / scaleFactor about their own bounds centre so they keep their
            // source size. With factor 5, the moved copy is shrunk by 0.2 around its centre.
            if (IsIgnoredLayer(entity.LayerName))
            {
                ScPoint center = GetBoundsCenter(moved);
                moved = CloneAndTransformEntity(moved, center, 0.0, 0.0, 1.0 / scaleFactor);
            }

            transformed.Add(moved);
        }

        // The boundary gets the same transform as the content, so cropping happens in target space
        // against the enlarged outline.
        ScEntity targetBoundaryEntity = TransformEntity(options.Boundary, options.TargetPoint, deltaX, deltaY, scaleFactor);
        EnlargeBoundary targetBoundary = EnlargeBoundary.FromEntity(targetBoundaryEntity)
            ?? throw new InvalidOperationException(StringTable.deB());
        List<ScEntity> result = [];
        foreach (ScEntity entity in transformed)
        {
            // Each entity may become zero, one or several entities here. A line crossing a
            // rectangle twice, for example, yields only its middle piece.
            result.AddRange(CropEntity(entity, targetBoundary));
        }

        // Relabeling runs after cropping because CropPolyline returns open fragments. Only parcels
        // that lay wholly inside the boundary are still closed polylines, so only they qualify for
        // new vertex numbers and text repositioning.
        RelabelParcels(drawing, sidecar, result, out int removedLabels, out int addedLabels, out int repositionedLabels);
        // The scale label and the transformed boundary are appended after relabeling, so neither
        // takes part in parcel detection or label removal.
        result.Add(CreateScaleLabel(drawing, sidecar, options.ScaleLabelText, targetBoundaryEntity, options.TargetPoint));
        result.Add(targetBoundaryEntity);
        // Runs once every entity is in the list, so the cropped copies, new labels, scale label
        // and boundary all end up on the layer named by StringTable.deb().
        MoveToEnlargementLayer(drawing, result);
        // The layer built here carries the same name that MoveToEnlargementLayer and
        // CreateScaleLabel assign.
        drawing.Layers.A(new CadLayer(StringTable.deb(), StringTable.CHW(), StringTable.bHv(), 0f));
        // All results go in through one AddEntitiesWithUndo call. After that the selection is
        // reset against the updated entity list and the drawing is marked dirty.
        drawing.AddEntitiesWithUndo(result, StringTable.deC());
        drawing.Selection.ResetSelection(drawing.Entities);
        drawing.MarkDirty();
        // The count includes the scale label and the boundary. The message embeds the removed,
        // added and repositioned label counts from RelabelParcels.
        return EnlargeDwgResult.Succeed(
            result.Count,
            $"{StringTable.dec()}{removedLabels}{StringTable.deD()}{addedLabels}{StringTable.ded()}{repositionedLabels}{StringTable.deE()}");
    }

    /// <summary>
    /// Accepts exactly the shapes EnlargeBoundary.FromEntity accepts: any circle, or a closed
    /// polyline with four vertices.
    /// </summary>
    public static bool IsBoundaryEntity(ScEntity entity)
    {
        return EnlargeBoundary.FromEntity(entity) != null;
    }

    /// <summary>
    /// Lines, polylines, circles and arcs are split at the boundary. Every other type is kept whole
    /// or dropped as a unit by the bounds test in IsOutsideBoundary.
    /// </summary>
    private static IEnumerable<ScEntity> CropEntity(ScEntity entity, EnlargeBoundary boundary)
    {
        return entity switch
        {
            ScLine line => CropLine(line, boundary),
            ScPolyline polyline => CropPolyline(polyline, boundary),
            ScCircle circle => CropCircle(circle, boundary),
            ScArc arc => CropArc(arc, boundary),
            _ => IsOutsideBoundary(entity, boundary)
                ? Array.Empty<ScEntity>()
                : new SingleItemList<ScEntity>(entity)
        };
    }

    /// <summary>
    /// The first two tests use the sampled polygon. The switch then checks each type against the
    /// exact boundary by endpoints, vertices, crossings or a representative point.
    /// </summary>
    private static bool TouchesBoundary(ScEntity entity, EnlargeBoundary boundary, IReadOnlyList<ScPoint> samplePoints)
    {
        if (entity.SelectCrossingPolygon(samplePoints) || entity.SelectInsidePolygon(samplePoints))
        {
            return true;
        }

        // Arc crossings count only when TryPointFractionOnArc places the crossing within the arc's
        // sweep. A circle also passes when its point at angle zero lies inside the boundary.
        return entity switch
        {
            ScLine line => boundary.ContainsPoint(line.Start) ||
                           boundary.ContainsPoint(line.End) ||
                           boundary.GetSegmentParams(line.Start, line.End).Any(),
            ScPolyline polyline => polyline.Vertices.Any(boundary.ContainsPoint) ||
                                   Enumerable.Range(0, polyline.SegmentCount).Any(index =>
                                       polyline.TryGetSegment(index, out ScPoint start, out ScPoint end) &&
                                       boundary.GetSegmentParams(start, end).Any()),
            ScCircle circle => boundary.ContainsPoint(circle.Center) ||
                               CircleBoundaryCrossings(circle.Center, circle.Radius, boundary).Any() ||
                               boundary.ContainsPoint(PointOnCircle(circle.Center, circle.Radius, 0.0)),
            ScArc arc => boundary.ContainsPoint(arc.Center) ||
                         boundary.ContainsPoint(PointOnArc(arc, 0.0)) ||
                         boundary.ContainsPoint(PointOnArc(arc, 0.5)) ||
                         boundary.ContainsPoint(PointOnArc(arc, 1.0)) ||
                         CircleBoundaryCrossings(arc.Center, arc.Radius, boundary)
                             .Any(fraction => TryPointFractionOnArc(arc, fraction, out _)),
            ScText text => boundary.ContainsPoint(text.InsertionPoint),
            ScBlockReference reference => boundary.ContainsPoint(reference.InsertionPoint) ||
                                          boundary.ContainsPoint(GetBoundsCenter(reference)),
            _ => boundary.ContainsPoint(GetBoundsCenter(entity))
        };
    }

    private static IReadOnlyList<ScEntity> CropLine(ScLine line, EnlargeBoundary region)
    {
        // Intervals are fractions of the line, 0 at Start and 1 at End.
        List<(double Start, double End)> parameters = RangesInsideExclusive(line.Start, line.End, region);
        // A single interval covering the whole line needs no cut, so the same line instance is
        // returned rather than a new one.
        if (parameters.Count == 1 && parameters[0].Start <= 0.000001 && parameters[0].End >= 0.999999)
        {
            return [line];
        }

        List<ScEntity> cropped = [];
        foreach ((double start, double end) in parameters)
        {
            // Intervals of 1e-6 or less are dropped, so a touch at a single point does not leave a
            // zero-length line.
            if ((end - start) <= 0.000001)
            {
                continue;
            }

            ScLine result = new(
                InterpolatePoint(line.Start, line.End, start),
                InterpolatePoint(line.Start, line.End, end),
                line.LayerName,
                line.ColorName,
                line.LineTypeName,
                line.LineWeight);
            // The constructor takes only layer, color, line type and weight, so line type scale
            // and XData are copied separately.
            CopyComputedStyling(line, result);
            cropped.Add(result);
        }

        return cropped;
    }

    /// <summary>
    /// Clips each straight piece of every segment with RangesInsideExclusive. Consecutive inside
    /// pieces are stitched into one open polyline while they share endpoints; separate stretches
    /// become separate polylines.
    /// </summary>
    private static IReadOnlyList<ScEntity> CropPolyline(ScPolyline polyline, EnlargeBoundary region)
    {
        List<ScEntity> output = [];
        List<ScPoint> current = [];

        for (int segmentIndex = 0; segmentIndex < polyline.SegmentCount; segmentIndex++)
        {
            // Each consecutive pair of the returned segment points is clipped as a straight piece.
            IReadOnlyList<ScPoint> segmentVertices = polyline.GetSegmentPoints(segmentIndex);
            for (int pair = 0; pair < segmentVertices.Count - 1; pair++)
            {
                ScPoint start = segmentVertices[pair];
                ScPoint end = segmentVertices[pair + 1];

                foreach ((double f, double t) in RangesInsideExclusive(start, end, region))
                {
                    if ((t - f) <= 0.000001)
                    {
                        continue;
                    }

                    ScPoint fragmentStart = InterpolatePoint(start, end, f);
                    ScPoint fragmentEnd = InterpolatePoint(start, end, t);
                    // A fragment that starts where the open run ends extends that run. A gap
                    // flushes the run and starts a new one.
                    if (current.Count == 0)
                    {
                        current.Add(fragmentStart);
                    }
                    else if (!ArePointsEqual(current[^1], fragmentStart))
                    {
                        FlushPolylineFragment(polyline, current, output);
                        current = [fragmentStart];
                    }
                    current.Add(fragmentEnd);
                }

                // Once a piece ends outside the region the run is closed off, so two inside
                // stretches separated by an outside stretch never merge.
                if (current.Count > 0 && !region.ContainsPoint(end))
                {
                    FlushPolylineFragment(polyline, current, output);
                    current = [];
                }
            }
        }

        // Flushes the last run. FlushPolylineFragment ignores it when fewer than two points are
        // left.
        FlushPolylineFragment(polyline, current, output);

        // If the only fragment reproduces every vertex and returns to the first, the polyline was
        // wholly inside. The input polyline itself is then returned, still closed and with its
        // bulges and widths. Example: a closed square with 4 segments gives one 5-point fragment
        // matching vertices 0,1,2,3,0.
        if (output.Count == 1 &&
            output[0] is ScPolyline resultPolyline &&
            resultPolyline.Vertices.Count == polyline.SegmentCount + 1 &&
            resultPolyline.Vertices.Zip(polyline.Vertices.Append(polyline.Vertices[0])).All(pair => ArePointsEqual(pair.First, pair.Second)))
        {
            return [polyline];
        }
        return output;
    }

    private static IReadOnlyList<ScEntity> CropCircle(ScCircle circle, EnlargeBoundary region)
    {
        // Crossings are angles expressed as fractions of a full turn from angle zero. Adding 0 and
        // 1 makes the intervals cover the whole circle.
        List<double> cuts = [0.0, 1.0, .. CircleBoundaryCrossings(circle.Center, circle.Radius, region)];
        List<double> boundaries = Distinct(cuts);
        List<ScEntity> output = [];

        // Only 0 and 1 left means no crossing, so the whole circle is in or out, and the point at
        // angle zero decides.
        if (boundaries.Count <= 2)
        {
            return region.ContainsPoint(PointOnCircle(circle.Center, circle.Radius, 0.0))
                ? [circle]
                : [];
        }

        // An interval is kept when its midpoint is inside. Crossings 0.25 and 0.5 give intervals
        // probed at 0.125, 0.375 and 0.75. An inside stretch passing through angle zero comes out
        // as two arcs.
        foreach ((double first, double second) in Pair(boundaries))
        {
            double middle = (first + second) / 2.0;
            if (!region.ContainsPoint(PointOnCircle(circle.Center, circle.Radius, middle)))
            {
                continue;
            }

            CopyCircleArc(circle, first, second, output);
        }

        return output;
    }

    private static IReadOnlyList<ScEntity> CropArc(ScArc arc, EnlargeBoundary region)
    {
        // Crossings on the full circle are mapped to fractions of this arc's sweep. Those outside
        // the sweep lie on the part of the circle the arc does not cover and are dropped.
        List<double> cuts = [0.0, 1.0];
        foreach (double fraction in CircleBoundaryCrossings(arc.Center, arc.Radius, region))
        {
            if (TryPointFractionOnArc(arc, fraction, out double arcFraction))
            {
                cuts.Add(arcFraction);
            }
        }

        List<double> boundaries = Distinct(cuts);
        // Without a crossing inside the sweep the arc is all in or all out, decided by its
        // midpoint.
        if (boundaries.Count <= 2)
        {
            return region.ContainsPoint(PointOnArc(arc, 0.5)) ? [arc] : [];
        }

        List<ScEntity> output = [];
        foreach ((double first, double second) in Pair(boundaries))
        {
            double middle = (first + second) / 2.0;
            if (!region.ContainsPoint(PointOnArc(arc, middle)))
            {
                continue;
            }

            // The start angle moves by sweep times the interval start, and the sweep is scaled by
            // the interval length. Example: start 0 and sweep 90 with interval 0.5 to 1 give start
            // 45 and sweep 45.
            ScArc cropped = new(
                arc.Center,
                arc.Radius,
                (float)(arc.StartAngleDegrees + (arc.SweepAngleDegrees * first)),
                (float)(arc.SweepAngleDegrees * (second - first)),
                arc.LayerName,
                arc.ColorName,
                arc.LineTypeName,
                arc.LineWeight);
            CopyComputedStyling(arc, cropped);
            output.Add(cropped);
        }

        return output;
    }

    /// <summary>
    /// Splits a segment at every boundary crossing and keeps the sub-intervals whose midpoint the
    /// region contains. Example: crossings at 0.25 and 0.75 give [0, 0.25, 0.75, 1]; midpoints
    /// 0.125, 0.5 and 0.875 are probed, and only (0.25, 0.75) is inside.
    /// </summary>
    private static List<(double Start, double End)> RangesInsideExclusive(
        ScPoint start,
        ScPoint end,
        EnlargeBoundary region)
    {
        List<double> boundaries =
        [
            0.0,
            1.0,
            ..region.GetSegmentParams(start, end)
        ];

        // Sorting, clamping and merging near-equal values keeps a crossing at an endpoint from
        // creating an empty interval.
        List<double> uniqueBoundaries = Distinct(boundaries);
        List<(double Start, double End)> inside = [];

        foreach ((double f, double t) in Pair(uniqueBoundaries))
        {
            if ((t - f) <= 0.000001)
            {
                continue;
            }

            ScPoint probe = InterpolatePoint(start, end, (f + t) / 2.0);
            if (region.ContainsPoint(probe))
            {
                inside.Add((f, t));
            }
        }

        return inside;
    }

    /// <summary>
    /// Turns a run of points into an open polyline with the source polyline's layer and style,
    /// after dropping consecutive duplicates. Runs that collapse to fewer than two distinct points
    /// produce nothing.
    /// </summary>
    private static void FlushPolylineFragment(
        ScPolyline original,
        List<ScPoint> fragmentPoints,
        List<ScEntity> output)
    {
        if (fragmentPoints.Count < 2)
        {
            return;
        }

        List<ScPoint> uniquePoints = [];
        foreach (ScPoint point in fragmentPoints)
        {
            if (uniquePoints.Count == 0 || !ArePointsEqual(uniquePoints[^1], point))
            {
                uniquePoints.Add(point);
            }
        }

        if (uniquePoints.Count < 2)
        {
            return;
        }

        // The false argument makes the fragment open. Segment widths and bulges are passed as
        // null, while ConstantWidth is kept.
        ScPolyline fragment = new(
            uniquePoints,
            original.LayerName,
            original.ColorName,
            original.LineTypeName,
            original.LineWeight,
            false,
            original.ConstantWidth,
            null,
            null);
        CopyComputedStyling(original, fragment);
        output.Add(fragment);
    }

    /// <summary>
    /// Converts an interval of turn fractions into degrees. An interval covering almost the full
    /// turn keeps the circle itself; otherwise 0.25 to 0.5, for example, gives an arc with start 90
    /// and sweep 90.
    /// </summary>
    private static void CopyCircleArc(
        ScCircle circle,
        double fractionStart,
        double fractionEnd,
        List<ScEntity> output)
    {
        // The 359.999999 cutoff matches the 1e-6 tolerance used elsewhere once it is multiplied by
        // 360.
        double sweep = (fractionEnd - fractionStart) * 360.0;
        if (sweep >= 359.999999)
        {
            output.Add(circle);
            return;
        }

        ScArc arc = new(
            circle.Center,
            circle.Radius,
            (float)(fractionStart * 360.0),
            (float)sweep,
            circle.LayerName,
            circle.ColorName,
            circle.LineTypeName,
            circle.LineWeight);
        CopyComputedStyling(circle, arc);
        output.Add(arc);
    }

    /// <summary>
    /// Yields each point where the circle meets the boundary, as a turn fraction in [0,1) measured
    /// around origin. For a rectangle each edge is tested separately, so a corner crossing can
    /// appear twice; callers merge such repeats through Distinct.
    /// </summary>
    private static IEnumerable<double> CircleBoundaryCrossings(ScPoint origin, double radius, EnlargeBoundary boundary)
    {
        if (boundary.Kind == BoundaryKind.Circle)
        {
            foreach (ScPoint point in CircleCircleIntersections(origin, radius, boundary.Center, boundary.Radius))
            {
                yield return NormalizeZeroToOne(AngleBetween(origin, point));
            }

            yield break;
        }

        IReadOnlyList<ScPoint> vertices = boundary.RectangleVertices;
        for (int i = 0; i < vertices.Count; i++)
        {
            ScPoint edgeStart = vertices[i];
            ScPoint edgeEnd = vertices[(i + 1) % vertices.Count];

            foreach (double fraction in CircleSegmentIntersections(origin, radius, edgeStart, edgeEnd))
            {
                yield return NormalizeZeroToOne(AngleBetween(origin, InterpolatePoint(edgeStart, edgeEnd, fraction)));
            }
        }
    }

    /// <summary>
    /// Maps an angle on the full circle to a fraction along the arc's sweep, in either sweep
    /// direction. Start 350, sweep 40 and contact 10 give delta 20 and fraction 0.5. Start 10,
    /// sweep -40 and contact 350 give delta -20 and also 0.5.
    /// </summary>
    private static bool TryPointFractionOnArc(ScArc arc, double contactFraction, out double arcFraction)
    {
        double contactAngle = contactFraction * 360.0;
        double startAngle = NormalizeAngleDegrees(arc.StartAngleDegrees);
        double sweep = arc.SweepAngleDegrees;
        // A zero sweep has no span to map onto and would divide by zero.
        if (Math.Abs(sweep) <= 0.000001)
        {
            arcFraction = 0.0;
            return false;
        }

        double delta = sweep > 0.0
            ? NormalizeAngleDegrees(contactAngle - startAngle)
            : -NormalizeAngleDegrees(startAngle - contactAngle);
        arcFraction = delta / sweep;

        // The tolerance lets crossings at the arc ends count, and they are clamped to exactly 0 or
        // 1.
        if (arcFraction >= -0.000001 && arcFraction <= 1.000001)
        {
            arcFraction = Math.Clamp(arcFraction, 0.0, 1.0);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Intersects two circles. along is the distance from the first centre to the chord midpoint,
    /// and height is half the chord. Yields nothing for concentric, separate or nested circles, one
    /// point when they touch, otherwise two.
    /// </summary>
    private static IEnumerable<ScPoint> CircleCircleIntersections(
        ScPoint firstCenter,
        double firstRadius,
        ScPoint secondCenter,
        double secondRadius)
    {
        double deltaX = secondCenter.PreciseX - firstCenter.PreciseX;
        double deltaY = secondCenter.PreciseY - firstCenter.PreciseY;
        double distance = Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));

        if (distance <= 0.000001 ||
            distance > firstRadius + secondRadius + 0.000001 ||
            distance < Math.Abs(firstRadius - secondRadius) - 0.000001)
        {
            yield break;
        }

        // Example: radii 5 and 5 with centres 6 apart give along 3, heightSquared 16 and height 4.
        double along = ((firstRadius * firstRadius) - (secondRadius * secondRadius) + (distance * distance)) / (2.0 * distance);
        double heightSquared = (firstRadius * firstRadius) - (along * along);
        if (heightSquared < -0.000001)
        {
            yield break;
        }

        double height = Math.Sqrt(Math.Max(0.0, heightSquared));
        double middleX = firstCenter.PreciseX + (along * deltaX / distance);
        double middleY = firstCenter.PreciseY + (along * deltaY / distance);
        // The unit perpendicular to the centre line, scaled by height, gives the offset from the
        // chord midpoint to each crossing.
        double offsetX = -deltaY * height / distance;
        double offsetY = deltaX * height / distance;

        yield return new ScPoint(middleX + offsetX, middleY + offsetY, 0.0);

        if (height > 0.000001)
        {
            yield return new ScPoint(middleX - offsetX, middleY - offsetY, 0.0);
        }
    }

    /// <summary>
    /// Solves the squared distance from lineStart + t(lineEnd - lineStart) to the centre equal to
    /// radius squared. Yields the roots t that fall on the segment, clamped to [0,1].
    /// </summary>
    private static IEnumerable<double> CircleSegmentIntersections(
        ScPoint circleCenter,
        double radius,
        ScPoint lineStart,
        ScPoint lineEnd)
    {
        double deltaX = lineEnd.PreciseX - lineStart.PreciseX;
        double deltaY = lineEnd.PreciseY - lineStart.PreciseY;
        double startDeltaX = lineStart.PreciseX - circleCenter.PreciseX;
        double startDeltaY = lineStart.PreciseY - circleCenter.PreciseY;
        double quadraticA = (deltaX * deltaX) + (deltaY * deltaY);

        // A segment whose squared length is at most 1e-6 is treated as a point and yields nothing.
        if (quadraticA <= 0.000001)
        {
            yield break;
        }

        double quadraticB = 2.0 * ((startDeltaX * deltaX) + (startDeltaY * deltaY));
        double quadraticC = (startDeltaX * startDeltaX) + (startDeltaY * startDeltaY) - (radius * radius);
        double determinant = (quadraticB * quadraticB) - (4.0 * quadraticA * quadraticC);

        if (determinant < -0.000001)
        {
            yield break;
        }

        double root = Math.Sqrt(Math.Max(0.0, determinant));
        // Example: unit circle at the origin and segment (-2,0) to (2,0) give A 16, B -16, C 3,
        // determinant 64, and roots 0.25 and 0.75.
        double first = (-quadraticB - root) / (2.0 * quadraticA);
        double second = (-quadraticB + root) / (2.0 * quadraticA);

        if (first >= -0.000001 && first <= 1.000001)
        {
            yield return Math.Clamp(first, 0.0, 1.0);
        }

        // The second root is skipped when it equals the first, so a tangent touch is reported
        // once.
        if (Math.Abs(second - first) > 0.000001 && second >= -0.000001 && second <= 1.000001)
        {
            yield return Math.Clamp(second, 0.0, 1.0);
        }
    }

    /// <summary>
    /// Intersects two segments with cross products and yields the crossing as a fraction along the
    /// first segment when it lies on both. Parallel or collinear segments yield nothing.
    /// </summary>
    private static IEnumerable<double> SegmentIntersections(
        ScPoint lineStart,
        ScPoint lineEnd,
        ScPoint edgeStart,
        ScPoint edgeEnd)
    {
        double deltaX = lineEnd.PreciseX - lineStart.PreciseX;
        double deltaY = lineEnd.PreciseY - lineStart.PreciseY;
        double edgeDeltaX = edgeEnd.PreciseX - edgeStart.PreciseX;
        double edgeDeltaY = edgeEnd.PreciseY - edgeStart.PreciseY;
        double denominator = Cross(deltaX, deltaY, edgeDeltaX, edgeDeltaY);

        if (Math.Abs(denominator) <= 0.000001)
        {
            yield break;
        }

        double startDeltaX = edgeStart.PreciseX - lineStart.PreciseX;
        double startDeltaY = edgeStart.PreciseY - lineStart.PreciseY;
        // Example: line (0,0) to (2,0) and edge (1,-1) to (1,1) give denominator 4, lineFraction
        // 2/4 = 0.5 and edgeFraction 0.5.
        double lineFraction = Cross(startDeltaX, startDeltaY, edgeDeltaX, edgeDeltaY) / denominator;
        double edgeFraction = Cross(startDeltaX, startDeltaY, deltaX, deltaY) / denominator;

        if (lineFraction >= -0.000001 && lineFraction <= 1.000001 && edgeFraction >= -0.000001 && edgeFraction <= 1.000001)
        {
            yield return Math.Clamp(lineFraction, 0.0, 1.0);
        }
    }

    /// <summary>
    /// Used for the selected entities and the boundary. The size-restoring pass for ignored layers
    /// calls CloneAndTransformEntity directly.
    /// </summary>
    private static ScEntity TransformEntity(
        ScEntity entity,
        ScPoint targetPoint,
        double deltaX,
        double deltaY,
        double scaleFactor)
    {
        ScEntity transformed = CloneAndTransformEntity(entity, targetPoint, deltaX, deltaY, scaleFactor);
        transformed.ResetIdentity();
        return transformed;
    }

    private static ScEntity CloneAndTransformEntity(
        ScEntity entity,
        ScPoint targetPoint,
        double deltaX,
        double deltaY,
        double scaleFactor)
    {
        // Builds a new entity of the same type with transformed geometry. Points go through
        // TransformPoint; radii, widths and text sizes use the absolute factor. Block reference
        // scales use the signed factor, and arc angles and block rotation are kept unchanged.
        return entity switch
        {
            ScLine line => CopyComputedStyling(line, new ScLine(
                TransformPoint(line.Start, targetPoint, deltaX, deltaY, scaleFactor),
                TransformPoint(line.End, targetPoint, deltaX, deltaY, scaleFactor),
                line.LayerName,
                line.ColorName,
                line.LineTypeName,
                line.LineWeight)),
            ScPolyline polyline => CopyComputedStyling(polyline, new ScPolyline(
                polyline.Vertices.Select(point => TransformPoint(point, targetPoint, deltaX, deltaY, scaleFactor)),
                polyline.LayerName,
                polyline.ColorName,
                polyline.LineTypeName,
                polyline.LineWeight,
                polyline.IsClosed,
                (float)(polyline.ConstantWidth * Math.Abs(scaleFactor)),
                polyline.SegmentWidths.Select(width => (float)(width * Math.Abs(scaleFactor))),
                polyline.Bulges)),
            ScCircle circle => CopyComputedStyling(circle, new ScCircle(
                TransformPoint(circle.Center, targetPoint, deltaX, deltaY, scaleFactor),
                (float)(circle.Radius * Math.Abs(scaleFactor)),
                circle.LayerName,
                circle.ColorName,
                circle.LineTypeName,
                circle.LineWeight)),
            ScArc arc => CopyComputedStyling(arc, new ScArc(
                TransformPoint(arc.Center, targetPoint, deltaX, deltaY, scaleFactor),
                (float)(arc.Radius * Math.Abs(scaleFactor)),
                arc.StartAngleDegrees,
                arc.SweepAngleDegrees,
                arc.LayerName,
                arc.ColorName,
                arc.LineTypeName,
                arc.LineWeight)),
            ScDText text => ScaleText(text, targetPoint, deltaX, deltaY, scaleFactor),
            ScMText text => ScaleText(text, targetPoint, deltaX, deltaY, scaleFactor),
            ScBlockReference reference => CopyComputedStyling(reference, new ScBlockReference(
                reference.Definition,
                TransformPoint(reference.InsertionPoint, targetPoint, deltaX, deltaY, scaleFactor),
                (float)(reference.ScaleX * scaleFactor),
                (float)(reference.ScaleY * scaleFactor),
                reference.RotationDegrees,
                reference.LayerName,
                reference.ColorName,
                reference.LineTypeName,
                reference.LineWeight,
                reference.Attributes)),
            _ => ScaleGenericEntity(entity, targetPoint, deltaX, deltaY, scaleFactor)
        };
    }

    private static ScText ScaleText(
        ScDText text,
        ScPoint targetPoint,
        double deltaX,
        double deltaY,
        double scaleFactor)
    {
        // The text is cloned and then updated, so any property not set here carries over from the
        // source.
        ScDText cloned = (ScDText)text.Clone();
        cloned.SetInsertionPoint(TransformPoint(text.InsertionPoint, targetPoint, deltaX, deltaY, scaleFactor));
        cloned.SetHeight((float)(text.Height * Math.Abs(scaleFactor)));
        cloned.GetTextSpaceBounds();
        return cloned;
    }

    private static ScText ScaleText(
        ScMText text,
        ScPoint targetPoint,
        double deltaX,
        double deltaY,
        double scaleFactor)
    {
        ScMText cloned = (ScMText)text.Clone();
        ((ScText)cloned).SetInsertionPoint(TransformPoint(text.InsertionPoint, targetPoint, deltaX, deltaY, scaleFactor));
        ((ScText)cloned).SetHeight((float)(text.Height * Math.Abs(scaleFactor)));
        // MText also scales its wrap width by the absolute factor, alongside the height.
        cloned.SetWidth((float)(text.Width * Math.Abs(scaleFactor)));
        cloned.GetTextSpaceBounds();
        return cloned;
    }

    /// <summary>
    /// Entities not listed above are translated and then passed to ScaleAbout with the scale
    /// factor as its argument.
    /// </summary>
    private static ScEntity ScaleGenericEntity(
        ScEntity entity,
        ScPoint targetPoint,
        double deltaX,
        double deltaY,
        double scaleFactor)
    {
        ScEntity cloned = entity.Clone();
        cloned.ResetIdentity();
        cloned.Translate(deltaX, deltaY);
        cloned.ScaleAbout(targetPoint, (float)scaleFactor);
        return cloned;
    }

    /// <summary>
    /// Translation comes first so the scaling is about the target point, where the base point now
    /// sits. The base point itself therefore stays exactly on the target.
    /// </summary>
    private static ScPoint TransformPoint(
        ScPoint point,
        ScPoint targetPoint,
        double deltaX,
        double deltaY,
        double scaleFactor)
    {
        return point
            .Translate(deltaX, deltaY)
            .ScaleAround(targetPoint, scaleFactor)
            ;
    }

    /// <summary>
    /// Generic, so switch arms can return the concrete new entity while line type scale and XData
    /// are copied from the source.
    /// </summary>
    private static T CopyComputedStyling<T>(ScEntity source, T destination)
        where T : ScEntity
    {
        destination.SetLineTypeScale(source.LineTypeScale);
        destination.SetXData(source.XData);
        return destination;
    }

    /// <summary>
    /// Compares against two layer names from StringTable, ignoring case.
    /// </summary>
    private static bool IsIgnoredLayer(string layerName)
    {
        return layerName.Equals(StringTable.bhL(), StringComparison.OrdinalIgnoreCase) ||
               layerName.Equals(StringTable.aIR(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Centre of the cached bounds, with Z set to 0 like every point built in this class.
    /// </summary>
    private static ScPoint GetBoundsCenter(ScEntity entity)
    {
        SKRect bounds = entity.GetCachedBounds();
        return new ScPoint((bounds.Left + bounds.Right) / 2.0, (bounds.Top + bounds.Bottom) / 2.0, 0.0);
    }

    /// <summary>
    /// Numbers the vertices of closed parcel polylines on two parcel layers, replacing existing
    /// number labels with new ones near each vertex, then repositions other parcel texts. The out
    /// counts start at zero, so the early return reports nothing done.
    /// </summary>
    private static void RelabelParcels(
        CadDrawing drawing,
        CadNodSidecarData sidecar,
        List<ScEntity> entities,
        out int removedLabels,
        out int addedLabels,
        out int repositionedLabels)
    {
        removedLabels = 0;
        addedLabels = 0;
        repositionedLabels = 0;

        // A parcel must be a closed polyline with at least three vertices on one of the two parcel
        // layers.
        List<ScPolyline> parcels = entities
            .OfType<ScPolyline>()
            .Where(polyline => polyline.IsClosed &&
                               polyline.Vertices.Count >= 3 &&
                               (IsOnLayer(polyline, StringTable.jF()) || IsOnLayer(polyline, StringTable.jG())))
            .ToList();
        if (parcels.Count == 0)
        {
            return;
        }

        // Existing labels are removed only for a layer that has a parcel in this result, so the
        // other label layer is left alone.
        bool hasFirstLayerParcels = parcels.Any(polyline => IsOnLayer(polyline, StringTable.jF()));
        bool hasSecondLayerParcels = parcels.Any(polyline => IsOnLayer(polyline, StringTable.jG()));
        // The label height is the median text height on the first of the four listed layers that
        // has any text. It falls back to the current text style height.
        double textHeight = GetMedianTextHeight(
            entities,
            new ArrayReadOnlyList<string>(new[] { StringTable.Cgj(), StringTable.CgJ(), StringTable.Wz(), StringTable.hT() }),
            drawing.TextStyles.CurrentStyle.Height);

        // Iterating backwards keeps RemoveAt from shifting entries that have not been checked yet.
        for (int i = entities.Count - 1; i >= 0; i--)
        {
            if (entities[i] is ScText text)
            {
                bool firstLayerLabel = hasFirstLayerParcels && IsOnLayer(text, StringTable.Cgj());
                bool secondLayerLabel = hasSecondLayerParcels && IsOnLayer(text, StringTable.CgJ());
                if (firstLayerLabel | secondLayerLabel)
                {
                    entities.RemoveAt(i);
                    removedLabels++;
                }
            }
        }

        // Keeps one occupied list per label layer, built on first use from the texts left after
        // removal. New labels are added to it, so later labels keep clear of earlier ones.
        Dictionary<string, List<ScPoint>> occupiedByLayer = new(StringComparer.OrdinalIgnoreCase);
        foreach (ScPolyline parcel in parcels)
        {
            string labelLayer = IsOnLayer(parcel, StringTable.jF()) ? StringTable.Cgj() : StringTable.CgJ();
            if (!occupiedByLayer.TryGetValue(labelLayer, out List<ScPoint>? occupied))
            {
                occupied = entities
                    .OfType<ScText>()
                    .Where(text => text.LayerName.Equals(labelLayer, StringComparison.OrdinalIgnoreCase))
                    .Select(text => text.InsertionPoint)
                    .ToList();
                occupiedByLayer[labelLayer] = occupied;
            }

            ScPoint centroid = GetPolygonCentroid(parcel);
            // Labels are numbered 1 to n in GetVertexOrder order, and each is placed inside the
            // parcel by FindLabelPosition.
            List<int> vertexOrder = GetVertexOrder(parcel);
            for (int i = 0; i < vertexOrder.Count; i++)
            {
                ScPoint position = FindLabelPosition(parcel, vertexOrder[i], centroid, textHeight, occupied, true);
                // The color depends on the parcel layer. The style falls back to the current style
                // when the call for StringTable.bTL() returns null.
                ScDText label = new(
                    position,
                    (i + 1).ToString(CultureInfo.InvariantCulture),
                    (float)textHeight,
                    labelLayer,
                    IsOnLayer(parcel, StringTable.jF()) ? StringTable.bhF() : StringTable.bhe(),
                    StringTable.bHv(),
                    -1f,
                    drawing.TextStyles.A(StringTable.bTL()) ?? drawing.TextStyles.CurrentStyle);
                // MiddleCenter puts the text's centre on the chosen position.
                label.SetAttachmentPoint(TextAttachmentPoint.MiddleCenter);
                entities.Add(label);
                occupied.Add(position);
                addedLabels++;
            }
        }

        repositionedLabels = RepositionParcelTexts(parcels, entities);
    }

    /// <summary>
    /// Only parcels on the first parcel layer act as owners. Texts on two other layers are assigned
    /// to an owning parcel and stacked at its anchor, one layer above and the other below. Returns
    /// how many texts were moved.
    /// </summary>
    private static int RepositionParcelTexts(List<ScPolyline> parcels, List<ScEntity> entities)
    {
        List<ScPolyline> candidates = parcels.Where(polyline => IsOnLayer(polyline, StringTable.jF())).ToList();
        if (candidates.Count == 0)
        {
            return 0;
        }

        // Anchors are computed once per parcel and reused for ownership and placement.
        Dictionary<ScPolyline, ScPoint> anchors = candidates.ToDictionary(polyline => polyline, GetAnchorPoint);
        Dictionary<ScPolyline, List<ScText>> upperTexts = new();
        Dictionary<ScPolyline, List<ScText>> lowerTexts = new();

        foreach (ScText text in entities
                     .OfType<ScText>()
                     .Where(text => IsOnLayer(text, StringTable.Wz()) || IsOnLayer(text, StringTable.hT())))
        {
            ScPolyline? owner = FindOwningParcel(candidates, anchors, text.InsertionPoint);
            if (owner != null)
            {
                Dictionary<ScPolyline, List<ScText>> target = IsOnLayer(text, StringTable.Wz()) ? upperTexts : lowerTexts;
                if (!target.TryGetValue(owner, out List<ScText>? texts))
                {
                    texts = new List<ScText>();
                    target[owner] = texts;
                }

                texts.Add(text);
            }
        }

        // Spacing is 1.5 times the median height of those texts (2 when there are none), with a
        // minimum of 0.04. Heights of 0.5 give a spacing of 0.75.
        double spacing = Math.Max(
            GetMedianTextHeight(entities, new ArrayReadOnlyList<string>(new[] { StringTable.hT(), StringTable.Wz() }), 2.0) * 1.5,
            0.04);
        int moved = 0;

        foreach (ScPolyline parcel in candidates)
        {
            ScPoint anchor = anchors[parcel];
            List<ScText> above = upperTexts.TryGetValue(parcel, out List<ScText>? foundAbove) ? foundAbove : new List<ScText>();
            List<ScText> below = lowerTexts.TryGetValue(parcel, out List<ScText>? foundBelow) ? foundBelow : new List<ScText>();
            bool hasAbove = above.Count > 0;
            bool hasBelow = below.Count > 0;

            // With both groups present, the stacks split around the anchor at half a spacing;
            // alone, the first text sits on the anchor. Spacing 1 with both groups puts above
            // texts at +0.5, +1.5 and below texts at -0.5, -1.5. Above texts alone go to 0, +1,
            // +2.
            for (int i = 0; i < above.Count; i++)
            {
                ScPoint position = hasBelow
                    ? new ScPoint(anchor.PreciseX, anchor.PreciseY + (spacing * 0.5) + (i * spacing), 0.0)
                    : i > 0
                        ? new ScPoint(anchor.PreciseX, anchor.PreciseY + (i * spacing), 0.0)
                        : anchor;
                PlaceText(above[i], position);
                moved++;
            }

            for (int i = 0; i < below.Count; i++)
            {
                ScPoint position = hasAbove
                    ? new ScPoint(anchor.PreciseX, anchor.PreciseY - (spacing * 0.5) - (i * spacing), 0.0)
                    : i > 0
                        ? new ScPoint(anchor.PreciseX, anchor.PreciseY - (i * spacing), 0.0)
                        : anchor;
                PlaceText(below[i], position);
                moved++;
            }
        }

        return moved;
    }

    /// <summary>
    /// Prefers the smallest-area parcel containing the point, so the innermost of nested parcels
    /// wins. Otherwise it picks the parcel with the nearest anchor. Since anchors holds every
    /// candidate, null comes back only for an empty list.
    /// </summary>
    private static ScPolyline? FindOwningParcel(
        List<ScPolyline> parcels,
        Dictionary<ScPolyline, ScPoint> anchors,
        ScPoint point)
    {
        ScPolyline? best = null;
        double bestArea = double.MaxValue;
        foreach (ScPolyline parcel in parcels)
        {
            if (IsPointInsidePolyline(point, parcel))
            {
                double area = Math.Abs(GetSignedArea(parcel));
                if (area < bestArea)
                {
                    bestArea = area;
                    best = parcel;
                }
            }
        }

        if (best != null)
        {
            return best;
        }

        return anchors
            .OrderBy(pair => ScPoint.PreciseDistance(pair.Value, point))
            .Select(pair => pair.Key)
            .FirstOrDefault();
    }

    /// <summary>
    /// Changes the text entity in place rather than making a copy.
    /// </summary>
    private static void PlaceText(ScText text, ScPoint position)
    {
        text.SetInsertionPoint(position);
        text.SetAttachmentPoint(TextAttachmentPoint.MiddleCenter);
    }

    /// <summary>
    /// Height is a sidecar number (default 1000) times a second sidecar number (default 2), divided
    /// by 1000, with a minimum of 0.001. Example: 500 and 2.5 give 1.25.
    /// </summary>
    private static ScDText CreateScaleLabel(
        CadDrawing drawing,
        CadNodSidecarData sidecar,
        string text,
        ScEntity boundary,
        ScPoint targetPoint)
    {
        double scale = GetSideCarNumber(sidecar, StringTable.cp(), 1000.0);
        double paperHeight = GetSideCarNumber(sidecar, StringTable.bnv(), 2.0);
        double height = Math.Max(scale * paperHeight / 1000.0, 0.001);
        ScPoint position;
        // A circle's label sits below its centre by the radius plus two text heights.
        if (boundary is ScCircle circle)
        {
            position = new ScPoint(targetPoint.PreciseX, targetPoint.PreciseY - circle.Radius - (2.0 * height), 0.0);
        }
        else
        {
            // Other boundaries get the label at the horizontal centre of their bounds, two text
            // heights below bounds.Top.
            SKRect bounds = boundary.GetCachedBounds();
            position = new ScPoint((bounds.Left + bounds.Right) / 2.0, bounds.Top - (2.0 * height), 0.0);
        }

        ScDText label = new(
            position,
            text,
            (float)height,
            StringTable.deb(),
            StringTable.bHx(),
            StringTable.bHv(),
            -1f,
            drawing.TextStyles.CurrentStyle);
        label.SetAttachmentPoint(TextAttachmentPoint.Center);
        return label;
    }

    /// <summary>
    /// Returns the median of the positive finite heights on the first listed layer that has any.
    /// With an even count the upper middle is taken, so 1, 2, 3, 4 gives 3. A non-positive fallback
    /// becomes 2, and the result is at least 0.001.
    /// </summary>
    private static double GetMedianTextHeight(IEnumerable<ScEntity> entities, IReadOnlyList<string> layerNames, double fallback)
    {
        foreach (string layerName in layerNames)
        {
            List<double> heights = entities
                .OfType<ScText>()
                .Where(text => text.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase))
                .Select(text => (double)text.Height)
                .Where(height => double.IsFinite(height) && height > 0.0)
                .Order()
                .ToList();
            if (heights.Count != 0)
            {
                return heights[heights.Count / 2];
            }
        }

        return Math.Max(fallback > 0.0 ? fallback : 2.0, 0.001);
    }

    /// <summary>
    /// Color and line type values matched by IsInheritedValue are first replaced with the source
    /// layer's values, so the entity keeps its look after the move. When the layer call returns
    /// null, the entity's own value stays.
    /// </summary>
    private static void MoveToEnlargementLayer(CadDrawing drawing, IEnumerable<ScEntity> entities)
    {
        foreach (ScEntity entity in entities)
        {
            string layerName = entity.LayerName;
            CadLayer? layer = drawing.Layers.A(layerName);
            string colorName = !IsInheritedValue(entity.ColorName)
                ? entity.ColorName
                : layer?.ColorName ?? entity.ColorName;
            string lineTypeName = !IsInheritedValue(entity.LineTypeName)
                ? entity.LineTypeName
                : layer?.LineTypeName ?? entity.LineTypeName;
            entity.SetProperties(StringTable.deb(), colorName, lineTypeName, entity.LineWeight);
        }
    }

    /// <summary>
    /// True for either of two marker values from StringTable, ignoring case.
    /// </summary>
    private static bool IsInheritedValue(string value)
    {
        return value.Equals(StringTable.bHx(), StringComparison.OrdinalIgnoreCase) ||
               value.Equals(StringTable.bHY(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For a circle, the test checks the nearest point of the bounds against the radius. For a rectangle,
    /// it checks bounds overlap.
    /// </summary>
    private static bool IsOutsideBoundary(ScEntity entity, EnlargeBoundary boundary)
    {
        SKRect bounds = entity.GetCachedBounds();
        if (boundary.Kind == BoundaryKind.Circle)
        {
            // Clamping the boundary centre into the bounds gives the point of the bounds nearest
            // to it.
            ScPoint closest = new(
                Math.Max(bounds.Left, Math.Min(boundary.Center.PreciseX, bounds.Right)),
                Math.Max(bounds.Top, Math.Min(boundary.Center.PreciseY, bounds.Bottom)),
                0.0);
            return ScPoint.PreciseDistance(closest, boundary.Center) > boundary.Radius + 0.000001;
        }

        SKRect area = boundary.Bounds;
        return bounds.Right < area.Left || bounds.Left > area.Right || bounds.Bottom < area.Top || bounds.Top > area.Bottom;
    }

    /// <summary>
    /// The centroid of a concave parcel can fall outside it. A grid search then supplies an
    /// interior point, and the centroid is only the last resort.
    /// </summary>
    private static ScPoint GetAnchorPoint(ScPolyline polyline)
    {
        ScPoint centroid = GetPolygonCentroid(polyline);
        if (IsPointInsidePolyline(centroid, polyline))
        {
            return centroid;
        }

        return FindInteriorPoint(polyline, 10) ?? centroid;
    }

    /// <summary>
    /// Computes shoelace area and centroid over the closed vertex loop. A square
    /// (0,0),(2,0),(2,2),(0,2) gives area 4 and centroid (1,1). Fewer than three vertices, or an
    /// area near zero, fall back to the bounds centre.
    /// </summary>
    private static ScPoint GetPolygonCentroid(ScPolyline polyline)
    {
        double area = 0.0;
        double sumX = 0.0;
        double sumY = 0.0;
        IReadOnlyList<ScPoint> vertices = polyline.Vertices;
        if (vertices.Count < 3)
        {
            return GetBoundsCenter(polyline);
        }

        for (int i = 0; i < vertices.Count; i++)
        {
            ScPoint current = vertices[i];
            ScPoint next = vertices[(i + 1) % vertices.Count];
            double cross = (current.PreciseX * next.PreciseY) - (next.PreciseX * current.PreciseY);
            area += cross;
            sumX += (current.PreciseX + next.PreciseX) * cross;
            sumY += (current.PreciseY + next.PreciseY) * cross;
        }

        area *= 0.5;
        if (Math.Abs(area) < 1e-10)
        {
            return GetBoundsCenter(polyline);
        }

        return new ScPoint(sumX / (6.0 * area), sumY / (6.0 * area), 0.0);
    }

    /// <summary>
    /// Tests the bounds centre, then square rings of grid points moving outward, checking only each
    /// ring's outer cells. With 10 divisions the step is a tenth of the width and height, and ring
    /// 5 reaches the bounds edges. Returns null when no tested point is inside.
    /// </summary>
    private static ScPoint? FindInteriorPoint(ScPolyline polyline, int divisions)
    {
        SKRect bounds = polyline.GetCachedBounds();
        ScPoint center = new((bounds.Left + bounds.Right) / 2.0, (bounds.Top + bounds.Bottom) / 2.0, 0.0);
        if (IsPointInsidePolyline(center, polyline))
        {
            return center;
        }

        double stepX = (bounds.Right - bounds.Left) / divisions;
        double stepY = (bounds.Bottom - bounds.Top) / divisions;
        for (int ring = 1; ring <= divisions / 2; ring++)
        {
            for (int column = -ring; column <= ring; column++)
            {
                for (int row = -ring; row <= ring; row++)
                {
                    if (Math.Abs(column) == ring || Math.Abs(row) == ring)
                    {
                        ScPoint candidate = new(center.PreciseX + (column * stepX), center.PreciseY + (row * stepY), 0.0);
                        if (IsPointInsidePolyline(candidate, polyline))
                        {
                            return candidate;
                        }
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Starts at vertex 0 either way. Positive signed area reverses the rest, so both windings are
    /// numbered in the same rotational direction; four vertices with positive area give 0, 3, 2, 1.
    /// </summary>
    private static List<int> GetVertexOrder(ScPolyline polyline)
    {
        int count = polyline.Vertices.Count;
        List<int> order = new(count);
        if (GetSignedArea(polyline) > 0.0)
        {
            order.Add(0);
            for (int i = count - 1; i >= 1; i--)
            {
                order.Add(i);
            }
        }
        else
        {
            for (int i = 0; i < count; i++)
            {
                order.Add(i);
            }
        }

        return order;
    }

    /// <summary>
    /// Searches outward from a vertex along several directions for the first point that is on the
    /// requested side of the parcel and at least clearance away from every occupied point. Falls
    /// back to the bisector at the minimum offset when no point qualifies.
    /// </summary>
    private static ScPoint FindLabelPosition(
        ScPolyline parcel,
        int vertexIndex,
        ScPoint centroid,
        double textHeight,
        List<ScPoint> occupied,
        bool inside)
    {
        ScPoint vertex = parcel.Vertices[vertexIndex];
        int previousIndex = (vertexIndex - 1 + parcel.Vertices.Count) % parcel.Vertices.Count;
        int nextIndex = (vertexIndex + 1) % parcel.Vertices.Count;
        ScPoint previous = parcel.Vertices[previousIndex];
        ScPoint next = parcel.Vertices[nextIndex];
        // The normals built with this sign point into the parcel for either winding. A near-zero
        // area is treated as negative.
        double orientation = Math.Abs(GetSignedArea(parcel)) < 1e-09 ? -1.0 : Math.Sign(GetSignedArea(parcel));
        (double X, double Y) incoming = GetEdgeNormal(previous, vertex, orientation);
        (double X, double Y) outgoing = GetEdgeNormal(vertex, next, orientation);
        if (!inside)
        {
            incoming = (-incoming.X, -incoming.Y);
            outgoing = (-outgoing.X, -outgoing.Y);
        }

        (double X, double Y) bisector = NormalizeVector((incoming.X + outgoing.X, incoming.Y + outgoing.Y));
        // Opposite normals cancel, as at a spike that doubles back. The longer normal is then
        // used, which is the non-degenerate one when an edge has zero length.
        if (VectorLength(bisector) <= 0.000001)
        {
            bisector = VectorLength(incoming) > VectorLength(outgoing) ? incoming : outgoing;
        }

        // Example for text height 1: the minimum of 1.15 is raised to 1.2 × 1.6 = 1.92, the step
        // is 0.4, the maximum 15.36 and the clearance 0.9.
        double minimumOffset = Math.Max(textHeight * 1.15, 0.01);
        double preferredOffset = Math.Max(textHeight * 1.6, 0.05);
        minimumOffset = Math.Max(minimumOffset, preferredOffset * 1.2);
        double step = Math.Max(textHeight * 0.4, 0.015);
        double maximumOffset = Math.Max(textHeight * 8.0, minimumOffset * 8.0);
        double clearance = textHeight * 0.9;

        // Directions are tried in this order: bisector, each edge normal, toward the centroid,
        // then away from it. Zero-length directions are skipped.
        List<(double X, double Y)> directions =
        [
            bisector,
            incoming,
            outgoing,
            NormalizeVector((centroid.PreciseX - vertex.PreciseX, centroid.PreciseY - vertex.PreciseY)),
            NormalizeVector((-(centroid.PreciseX - vertex.PreciseX), -(centroid.PreciseY - vertex.PreciseY)))
        ];

        foreach ((double directionX, double directionY) in directions.Where(direction => VectorLength(direction) > 0.000001))
        {
            for (double offset = minimumOffset; offset <= maximumOffset; offset += step)
            {
                ScPoint candidate = new(vertex.PreciseX + (directionX * offset), vertex.PreciseY + (directionY * offset), 0.0);
                if (IsPointInsidePolyline(candidate, parcel) == inside &&
                    occupied.All(point => ScPoint.PreciseDistance(point, candidate) >= clearance))
                {
                    return candidate;
                }
            }
        }

        return new ScPoint(vertex.PreciseX + (bisector.X * minimumOffset), vertex.PreciseY + (bisector.Y * minimumOffset), 0.0);
    }

    /// <summary>
    /// Unit normal of the edge, on the left of its direction for positive orientation and on the
    /// right otherwise.
    /// </summary>
    private static (double X, double Y) GetEdgeNormal(ScPoint start, ScPoint end, double orientation)
    {
        double deltaX = end.PreciseX - start.PreciseX;
        double deltaY = end.PreciseY - start.PreciseY;
        return NormalizeVector(orientation > 0.0 ? (-deltaY, deltaX) : (deltaY, -deltaX));
    }

    /// <summary>
    /// Half the shoelace sum, positive for counterclockwise vertex order in Y-up coordinates.
    /// </summary>
    private static double GetSignedArea(ScPolyline polyline)
    {
        double sum = 0.0;
        IReadOnlyList<ScPoint> vertices = polyline.Vertices;
        for (int i = 0; i < vertices.Count; i++)
        {
            ScPoint current = vertices[i];
            ScPoint next = vertices[(i + 1) % vertices.Count];
            sum += (current.PreciseX * next.PreciseY) - (next.PreciseX * current.PreciseY);
        }

        return 0.5 * sum;
    }

    /// <summary>
    /// Points within 1e-6 of any segment count as inside before the polygon test, so outline points
    /// are treated as inside.
    /// </summary>
    private static bool IsPointInsidePolyline(ScPoint point, ScPolyline polyline)
    {
        for (int index = 0; index < polyline.SegmentCount; index++)
        {
            if (polyline.TryGetSegment(index, out ScPoint start, out ScPoint end) &&
                DistanceToSegment(point, start, end) <= 0.000001)
            {
                return true;
            }
        }

        return Intersections.IsPointInPolygon(point, polyline.Vertices);
    }

    /// <summary>
    /// Projects onto the segment with the fraction clamped to [0,1]. Segments with squared length
    /// at most 1e-6 measure to start instead.
    /// </summary>
    private static double DistanceToSegment(ScPoint point, ScPoint start, ScPoint end)
    {
        double deltaX = end.PreciseX - start.PreciseX;
        double deltaY = end.PreciseY - start.PreciseY;
        double lengthSquared = (deltaX * deltaX) + (deltaY * deltaY);

        if (lengthSquared <= 0.000001)
        {
            return ScPoint.PreciseDistance(point, start);
        }

        double fraction = (((point.PreciseX - start.PreciseX) * deltaX) + ((point.PreciseY - start.PreciseY) * deltaY)) / lengthSquared;
        fraction = Math.Clamp(fraction, 0.0, 1.0);
        ScPoint closest = new(
            start.PreciseX + (deltaX * fraction),
            start.PreciseY + (deltaY * fraction),
            0.0);
        return ScPoint.PreciseDistance(point, closest);
    }

    /// <summary>
    /// Reads from the sidecar's string values under a fixed section. A missing key, or a value that
    /// does not parse as an invariant-culture float, returns fallback. NumberStyles.Float accepts
    /// exponents such as 1e3 but not thousands separators.
    /// </summary>
    private static double GetSideCarNumber(CadNodSidecarData sidecar, string key, double fallback)
    {
        if (!SidecarStore.CollectStringValues(sidecar, StringTable.pl()).TryGetValue(key, out string? raw) ||
            !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
        {
            return fallback;
        }

        return value;
    }

    private static bool IsOnLayer(
        ScEntity entity,
        string layerName)
    {
        return entity.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops NaN and infinities, clamps to [0,1], sorts, and keeps a value only when it is more
    /// than 1e-6 above the last one kept. Example: 0, 1, 0.5, 0.5000001, 1.2 gives 0, 0.5, 1.
    /// </summary>
    private static List<double> Distinct(IEnumerable<double> values)
    {
        return values
            .Where(double.IsFinite)
            .Select(value => Math.Clamp(value, 0.0, 1.0))
            .Order()
            .Aggregate(new List<double>(), (all, current) =>
            {
                if (all.Count == 0 || Math.Abs(all[^1] - current) > 0.000001)
                {
                    all.Add(current);
                }

                return all;
            });
    }

    /// <summary>
    /// Yields consecutive pairs; fewer than two values give none.
    /// </summary>
    private static IEnumerable<(double Start, double End)> Pair(IReadOnlyList<double> values)
    {
        for (int i = 0; i < values.Count - 1; i++)
        {
            yield return (values[i], values[i + 1]);
        }
    }

    private static ScPoint InterpolatePoint(ScPoint start, ScPoint end, double fraction)
    {
        return new ScPoint(
            start.PreciseX + ((end.PreciseX - start.PreciseX) * fraction),
            start.PreciseY + ((end.PreciseY - start.PreciseY) * fraction),
            0.0);
    }

    /// <summary>
    /// Takes a fraction of a full turn, counterclockwise from the +X axis, so 0.25 is the top of
    /// the circle in Y-up coordinates.
    /// </summary>
    private static ScPoint PointOnCircle(ScPoint center, double radius, double fraction)
    {
        double angle = NormalizeZeroToOne(fraction) * Math.PI * 2.0;
        return new ScPoint(
            center.PreciseX + (Math.Cos(angle) * radius),
            center.PreciseY + (Math.Sin(angle) * radius),
            0.0);
    }

    /// <summary>
    /// Takes a fraction of the arc's sweep: 0 at the start angle, 1 at start plus sweep, with no
    /// normalization.
    /// </summary>
    private static ScPoint PointOnArc(ScArc arc, double fraction)
    {
        double angle = ((arc.StartAngleDegrees + (arc.SweepAngleDegrees * fraction)) * Math.PI) / 180.0;
        return new ScPoint(
            arc.Center.PreciseX + (Math.Cos(angle) * arc.Radius),
            arc.Center.PreciseY + (Math.Sin(angle) * arc.Radius),
            0.0);
    }

    /// <summary>
    /// The result lies in [-0.5, 0.5]; callers pass it through NormalizeZeroToOne.
    /// </summary>
    private static double AngleBetween(ScPoint center, ScPoint point)
    {
        return Math.Atan2(point.PreciseY - center.PreciseY, point.PreciseX - center.PreciseX) / (Math.PI * 2.0);
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so negative results are shifted up: -0.25 becomes 0.75.
    /// </summary>
    private static double NormalizeZeroToOne(double value)
    {
        double normalized = value % 1.0;
        return normalized < 0.0 ? normalized + 1.0 : normalized;
    }

    /// <summary>
    /// Same shift in degrees, so -20 becomes 340.
    /// </summary>
    private static double NormalizeAngleDegrees(double angle)
    {
        double normalized = angle % 360.0;
        return normalized < 0.0 ? normalized + 360.0 : normalized;
    }

    /// <summary>
    /// Compares each axis separately within 1e-6.
    /// </summary>
    private static bool ArePointsEqual(ScPoint first, ScPoint second)
    {
        return Math.Abs(first.PreciseX - second.PreciseX) <= 0.000001 && Math.Abs(first.PreciseY - second.PreciseY) <= 0.000001;
    }

    /// <summary>
    /// Returns the Z component of the 2D cross product.
    /// </summary>
    private static double Cross(double ax, double ay, double bx, double by)
    {
        return (ax * by) - (ay * bx);
    }

    private static double VectorLength((double X, double Y) vector)
    {
        return Math.Sqrt((vector.X * vector.X) + (vector.Y * vector.Y));
    }

    /// <summary>
    /// Vectors shorter than 1e-6 become (0,0), which callers filter out or replace.
    /// </summary>
    private static (double X, double Y) NormalizeVector((double X, double Y) vector)
    {
        double length = VectorLength(vector);
        return length <= 0.000001 ? (0.0, 0.0) : (vector.X / length, vector.Y / length);
    }

    /// <summary>
    /// Immutable boundary description shared by selection, cropping and containment tests. A circle
    /// keeps centre and radius; a rectangle keeps its four vertices in their given order with
    /// Radius 0.
    /// </summary>
    private sealed class EnlargeBoundary
    {
        private EnlargeBoundary(ScCircle circle)
        {
            Kind = BoundaryKind.Circle;
            Entity = circle;
            Center = circle.Center;
            Radius = circle.Radius;
            BasePoint = circle.Center;
            RectangleVertices = Array.Empty<ScPoint>();
            Bounds = circle.GetCachedBounds();
        }

        private EnlargeBoundary(ScPolyline rectangle)
        {
            Kind = BoundaryKind.Rectangle;
            Entity = rectangle;
            List<ScPoint> points = [];
            // Take(4) limits the corner list to the four vertices FromEntity required.
            points.AddRange(rectangle.Vertices.Take(4));
            RectangleVertices = new ListReadOnlyWrapper<ScPoint>(points);
            // The first vertex is the anchor that Enlarge moves onto the target point.
            BasePoint = RectangleVertices[0];
            Center = GetBoundsCenter(rectangle);
            Radius = 0.0;
            Bounds = rectangle.GetCachedBounds();
        }

        public BoundaryKind Kind { get; }

        public ScEntity Entity { get; }

        public ScPoint Center { get; }

        public double Radius { get; }

        public ScPoint BasePoint { get; }

        public IReadOnlyList<ScPoint> RectangleVertices { get; }

        public SKRect Bounds { get; }

        /// <summary>
        /// Accepts any closed four-vertex polyline, and the edges between its vertices are treated
        /// as straight. Returns null for any other entity.
        /// </summary>
        public static EnlargeBoundary? FromEntity(ScEntity entity)
        {
            return entity switch
            {
                ScCircle circle => new EnlargeBoundary(circle),
                ScPolyline polyline when polyline.IsClosed && polyline.Vertices is { Count: 4 } => new EnlargeBoundary(polyline),
                _ => null
            };
        }

        /// <summary>
        /// 36 points at 10-degree steps approximate the circle for the polygon-based selection.
        /// </summary>
        public IReadOnlyList<ScPoint> GetSamplePoints()
        {
            if (Kind == BoundaryKind.Rectangle)
            {
                return RectangleVertices;
            }

            List<ScPoint> points = new(36);
            for (int i = 0; i < 36; i++)
            {
                points.Add(PointOnCircle(Center, Radius, i / 36.0));
            }

            return points;
        }

        /// <summary>
        /// Inclusive with a 1e-6 tolerance, so points on the outline count as inside.
        /// </summary>
        public bool ContainsPoint(ScPoint point)
        {
            return Kind == BoundaryKind.Circle
                ? ScPoint.PreciseDistance(point, Center) <= Radius + 0.000001
                : IsClosedPoint(point, RectangleVertices);
        }

        /// <summary>
        /// Returns fractions along start to end where the segment meets the outline. For a
        /// rectangle they come from each of the four edges, unsorted and possibly repeated at
        /// corners.
        /// </summary>
        public IEnumerable<double> GetSegmentParams(ScPoint start, ScPoint end)
        {
            if (Kind == BoundaryKind.Circle)
            {
                return CircleSegmentIntersections(Center, Radius, start, end);
            }

            List<double> values = [];
            for (int i = 0; i < RectangleVertices.Count; i++)
            {
                ScPoint edgeStart = RectangleVertices[i];
                ScPoint edgeEnd = RectangleVertices[(i + 1) % RectangleVertices.Count];
                values.AddRange(SegmentIntersections(start, end, edgeStart, edgeEnd));
            }

            return values;
        }

        /// <summary>
        /// Points on an edge count as inside before the polygon test.
        /// </summary>
        private static bool IsClosedPoint(ScPoint point, IReadOnlyList<ScPoint> vertices)
        {
            for (int i = 0; i < vertices.Count; i++)
            {
                if (DistanceToSegment(point, vertices[i], vertices[(i + 1) % vertices.Count]) <= 0.000001)
                {
                    return true;
                }
            }

            return Intersections.IsPointInPolygon(point, vertices);
        }
    }

    /// <summary>
    /// Decides which EnlargeBoundary fields hold meaningful geometry for a given boundary.
    /// </summary>
    private enum BoundaryKind
    {
        Circle,
        Rectangle
    }
}
