/*
 * Adjusts the resultant lot polylines of a CAD drawing in two ways: it snaps every vertex to the
 * precision held in the sidecar data, and it moves one edge of a lot so the lot's area changes by
 * a requested amount. Both public entry points rebuild the lot set from the drawing and take an
 * undo checkpoint before changing any vertex. After that they round coordinates, refresh lot
 * records, rebuild the spatial index and mark the drawing dirty, in that order. An area change
 * runs in one of two modes, chosen by how many polylines share the edge's end vertices. The single
 * mode shifts both ends by bisection over a strip; the linked mode slides one end along its other
 * edge by bisection over the whole lot area. Shared corners are matched by distance within a small
 * tolerance, so neighbouring lots move with the target.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using CadImport;
using Localization;
using ParcelImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace App.LotAdjustment;

/// <summary>
/// Holds no state besides the calculator, so each call works on the lot set rebuilt from the
/// drawing at that moment.
/// </summary>
public sealed class ResultantLotAdjuster
{
    /// <summary>
    /// Distance within which two vertices count as the same point, used when finding shared corners
    /// and linked lots.
    /// </summary>
    private const double RedistributeLengthTolerance = 0.001;
    /// <summary>
    /// Area error, in the same squared units as the lot areas, at which both bisection searches
    /// stop early.
    /// </summary>
    private const double RedistributeAreaTolerance = 0.05;
    private readonly ResultantLotCalculator resultantLotCalculator = new();

    /// <summary>
    /// Rounds every resultant lot vertex to the sidecar precision. Returns the precision, the
    /// number of distinct polylines and how many of them changed. When nothing is off the grid, it
    /// returns without an undo checkpoint or any write to the drawing.
    /// </summary>
    public ResultantLotCoordinateRoundingResult RoundLotCoordinates(CadDrawing context, CadNodSidecarData nodData, Action<string>? log = null)
    {
        var data = resultantLotCalculator.BuildResultantLots(context);

        var decimalPlaces = GetDecimalPlaces(nodData);
        // Counts distinct instances, since several keys may point at the same polyline.
        var polylineCount = data.PolylinesByKey.Values.Distinct().Count();
        log?.Invoke(StringTable.ReGeomRecordStart());
        log?.Invoke(StringTable.ReGeomRecordApplyingRounding());
        log?.Invoke(StringTable.ReGeomRecordStart());
        log?.Invoke($"{StringTable.ReGeomRecordApplyingRoundingCoordinatesDecimalPlacesPrefix()}{decimalPlaces}{StringTable.ReGeomRecordApplyingRoundingCoordinatesDecimalPlacesSuffix()}");

        if (polylineCount == 0)
        {
            var noResultResult = new ResultantLotCoordinateRoundingResult(decimalPlaces, 0, 0);
            WriteSummary(noResultResult, log);
            return noResultResult;
        }

        // Checking first keeps a run that changes nothing from leaving an empty undo step and
        // dirtying the drawing.
        if (!HasPolylineCoordinatesRequiringRounding(data, decimalPlaces))
        {
            var unchangedResult = new ResultantLotCoordinateRoundingResult(decimalPlaces, polylineCount, 0);
            WriteSummary(unchangedResult, log);
            return unchangedResult;
        }

        // The checkpoint has to come before ApplyRounding, which moves vertices in place.
        context.RecordUndoCheckpoint();
        var modifiedCount = ApplyRounding(data, decimalPlaces);
        // Lot records are refreshed after rounding so they see the final coordinates. The spatial
        // index is rebuilt afterwards because vertex positions have changed.
        UpdateAttributes(data, nodData, StringTable.ReGeomRecordCoordinateValues());
        context.RefreshSpatialIndex();
        context.MarkDirty();

        var result = new ResultantLotCoordinateRoundingResult(decimalPlaces, polylineCount, modifiedCount);
        WriteSummary(result, log);
        return result;
    }

    /// <summary>
    /// Changes the area of the lot keyed by parcelLotNumber by adjustmentSquareMeters, moving the
    /// edge given as two 1-based vertex numbers such as "3-4". A positive value takes area away
    /// from the lot and a negative one adds it. It fails without touching the drawing if the lot or
    /// edge is missing, or if the amount is zero or not smaller in magnitude than the lot's area.
    /// </summary>
    public ResultantLotAdjustmentApplyResult ApplyAdjustment(CadDrawing context, CadNodSidecarData nodData, string parcelLotNumber, string adjustmentTargetLotNumber, double adjustmentSquareMeters, Action<string>? log = null)
    {
        var data = resultantLotCalculator.BuildResultantLots(context);
        if (!data.PolylinesByKey.TryGetValue(parcelLotNumber, out var targetPolyline))
        {
            return ResultantLotAdjustmentApplyResult.Failure(parcelLotNumber + StringTable.AdjustmentGeometryTargetLotNumberNotFoundSuffix());
        }

        if (!TryParseTargetEdge(targetPolyline, adjustmentTargetLotNumber, out var selectedEdgeStartIndex, out var selectedEdgeEndIndex))
        {
            return ResultantLotAdjustmentApplyResult.Failure(StringTable.AdjustmentGeometryTargetLotNumberNotFoundPrefix() + adjustmentTargetLotNumber + StringTable.AdjustmentGeometryTargetParcelEdgeNotFoundSuffix() + parcelLotNumber + StringTable.AdjustmentGeometryTargetEdgeMessageSuffix());
        }

        var parcelAreaSquareMeters = Math.Abs(global::Boundary.SurveyBuilder.ComputeArea(targetPolyline.Vertices));
        // Example: a 500 m² lot accepts 499 or -499 but rejects 0, 500 and -500.
        if (adjustmentSquareMeters == 0d || Math.Abs(adjustmentSquareMeters) >= parcelAreaSquareMeters)
        {
            return ResultantLotAdjustmentApplyResult.Failure(StringTable.AdjustmentGeometryTargetLotNumberNotFoundArea());
        }

        var (applyMode, anchorLotNumber) = ResolveApplyMode(targetPolyline, selectedEdgeStartIndex, selectedEdgeEndIndex, data.PolylinesByKey);
        log?.Invoke(StringTable.ReGeomRecordAdjustmentSeparator());
        log?.Invoke(StringTable.ReGeomRecordApplyingGeometryAdjustment());
        log?.Invoke(StringTable.ReGeomRecordAdjustmentSeparator());
        log?.Invoke(StringTable.ReGeomRecordTargetLotNumberPrefix() + parcelLotNumber);
        log?.Invoke(StringTable.ReGeomRecordTargetParcelEdgePrefix() + adjustmentTargetLotNumber);
        log?.Invoke(StringTable.ReGeomRecordAdjustmentAreaPrefix() + adjustmentSquareMeters.ToString());
        log?.Invoke(StringTable.ReGeomRecordAssumedApplyModePrefix() + applyMode);

        string adjustGeometryMessage;
        // Taken before either branch, so the vertex moves of the chosen mode and the rounding that
        // follows are undone together.
        context.RecordUndoCheckpoint();
        if (applyMode.Equals(StringTable.AdjustmentGeometryApplyModeSingle(), StringComparison.OrdinalIgnoreCase))
        {
            var singleResult = ApplySingleAdjustment(data, targetPolyline, selectedEdgeStartIndex, selectedEdgeEndIndex, adjustmentSquareMeters, log);
            if (!singleResult.Succeeded)
            {
                return singleResult;
            }

            adjustGeometryMessage = singleResult.Message!;
        }
        else
        {
            // Linked mode needs the anchor vertex number that ResolveApplyMode returns alongside
            // it.
            if (anchorLotNumber == null)
            {
                return ResultantLotAdjustmentApplyResult.Failure(StringTable.AdjustmentGeometryTargetParcelEdgeRequired());
            }

            var linkedEdgeResult = ApplyLinkedAdjustment(targetPolyline, selectedEdgeStartIndex, selectedEdgeEndIndex, anchorLotNumber, adjustmentSquareMeters, data.PolylinesByKey, log);
            if (!linkedEdgeResult.Succeeded)
            {
                return linkedEdgeResult;
            }

            adjustGeometryMessage = linkedEdgeResult.Message!;
        }
        // Rounding after the move snaps the new vertices, and any neighbour vertices moved with
        // them, back to the sidecar precision. modifiedCount counts only the polylines changed by
        // this rounding.
        var decimalPlaces = GetDecimalPlaces(nodData);
        var modifiedCount = ApplyRounding(data, decimalPlaces);
        UpdateAttributes(data, nodData, StringTable.ReGeomRecordGeometryAdjusted());
        context.RefreshSpatialIndex();
        context.MarkDirty();

        // Single mode has no anchor, so the summary shows the not-applicable text instead of a
        // vertex number.
        var selectedEdgeDisplay = applyMode == StringTable.AdjustmentGeometryApplyModeSingle()
            ? StringTable.AdjustmentGeometryNotApplicable()
            : StringTable.AdjustmentGeometryBothParcelEdgePrefix() + anchorLotNumber + StringTable.AdjustmentGeometryBothParcelEdgeSuffix();
        var detailMessage = adjustGeometryMessage + StringTable.ReGeomRecordAdjustGeometryAppliedPrefix() + selectedEdgeDisplay + StringTable.ReGeomRecordAdjustGeometryAppliedMiddle() + modifiedCount + StringTable.ReGeomRecordAdjustGeometryAppliedSuffix();
        return ResultantLotAdjustmentApplyResult.Success(applyMode, anchorLotNumber, detailMessage);
    }

    /// <summary>
    /// Moves both ends of the selected edge to points found by TryGetDesiredEdgeLengths. The move
    /// is carried to every lot, the target included, that has a vertex within tolerance of either
    /// old end. Reports how many polylines had at least one vertex moved.
    /// </summary>
    private static ResultantLotAdjustmentApplyResult ApplySingleAdjustment(
        ResultantLotData data,
        ScPolyline polyline,
        int startIndex,
        int endIndex,
        double adjustmentSquareMeters,
        Action<string>? log)
    {
        if (!TryGetDesiredEdgeLengths(polyline, startIndex, endIndex, adjustmentSquareMeters, out var desiredStart, out var desiredEnd))
        {
            return ResultantLotAdjustmentApplyResult.Failure(StringTable.AdjustmentGeometrySingleEdgeLengthFailed());
        }

        var startPoint = polyline.Vertices[startIndex];
        var endPoint = polyline.Vertices[endIndex];
        // Pairs each old end with a new point: distanceA scores the straight pairing and distanceB
        // the crossed one, and a tie keeps the straight one. Example: with 3.0 + 3.0 = 6.0
        // straight against 0.4 + 0.4 = 0.8 crossed, the new points are swapped.
        var distanceA = ScPoint.PreciseDistance(startPoint, desiredStart) + ScPoint.PreciseDistance(endPoint, desiredEnd);
        var distanceB = ScPoint.PreciseDistance(startPoint, desiredEnd) + ScPoint.PreciseDistance(endPoint, desiredStart);
        var newStartPoint = distanceA <= distanceB ? desiredStart : desiredEnd;
        var newEndPoint = distanceA <= distanceB ? desiredEnd : desiredStart;
        var sharedVertexMoveCount = 0;

        // Matches corners by position rather than by index, because each neighbouring lot stores
        // the same corner at its own index.
        foreach (var sharedPolyline in data.PolylinesByKey.Values.Distinct())
        {
            var moved = false;
            for (var index = 0; index < sharedPolyline.Vertices.Count; index++)
            {
                var vertex = sharedPolyline.Vertices[index];
                // Because of the else-if, a vertex close to both old ends takes the new start.
                if (AreClose(vertex, startPoint, RedistributeLengthTolerance))
                {
                    sharedPolyline.SetVertex(index, newStartPoint);
                    moved = true;
                }
                else if (AreClose(vertex, endPoint, RedistributeLengthTolerance))
                {
                    sharedPolyline.SetVertex(index, newEndPoint);
                    moved = true;
                }
            }

            if (moved)
            {
                sharedVertexMoveCount++;
            }
        }

        log?.Invoke(StringTable.AdjustmentGeometrySingleEdgeSharedVertexMovePrefix() + sharedVertexMoveCount + StringTable.ReGeomRecordAdjustGeometryAppliedSuffix());

        return ResultantLotAdjustmentApplyResult.Success(StringTable.AdjustmentGeometryApplyModeSingle(), null, StringTable.CachedText12307() + sharedVertexMoveCount + StringTable.AdjustmentGeometrySingleApplyResultSuffix());
    }

    /// <summary>
    /// Keeps the anchor end of the selected edge fixed and moves its other end so the lot's area
    /// becomes its current area minus adjustmentSquareMeters. It then copies the new position into
    /// every other lot that holds a vertex at the old position. Here adjustmentTargetLotNumber is
    /// the 1-based anchor number from ResolveApplyMode, not the edge text.
    /// </summary>
    private static ResultantLotAdjustmentApplyResult ApplyLinkedAdjustment(
        ScPolyline polyline,
        int startIndex,
        int endIndex,
        string adjustmentTargetLotNumber,
        double adjustmentSquareMeters,
        Dictionary<string, ScPolyline> polylinesByKey,
        Action<string>? log)
    {
        // Example: anchor "3" on edge 2-3 (indices 1 and 2) gives adjacentEdgeLotNumber 2, so
        // adjacentPolyline is 1, the vertex that moves. anchorPoint keeps its old position for
        // matching neighbours.
        var adjacentEdgeLotNumber = int.Parse(adjustmentTargetLotNumber, CultureInfo.InvariantCulture) - 1;
        var adjacentPolyline = adjacentEdgeLotNumber == startIndex ? endIndex : startIndex;
        var anchorPoint = polyline.Vertices[adjacentPolyline];
        // Example: a 400 m² lot with an adjustment of 30 targets 370 m², and with -30 it targets
        // 430 m².
        var remainingArea = Math.Abs(global::Boundary.SurveyBuilder.ComputeArea(polyline.Vertices)) - adjustmentSquareMeters;
        if (remainingArea <= 0d)
        {
            return ResultantLotAdjustmentApplyResult.Failure(StringTable.CachedText12309());
        }

        var adjustedPoint = CalculateLinkedSliderPointByAreaSearch(polyline, adjacentEdgeLotNumber, adjacentPolyline, remainingArea, log);
        // The search returns the default point when the sliding edge has no length, and this test
        // reads that as failure.
        if (AreClose(adjustedPoint, default, 1e-9))
        {
            return ResultantLotAdjustmentApplyResult.Failure(StringTable.CachedText12310());
        }

        // The target is updated here, and the loop below skips it by reference.
        polyline.SetVertex(adjacentPolyline, adjustedPoint);
        var linkedPolylineCount = 0;
        foreach (var linkedPolyline in polylinesByKey.Values.Distinct())
        {
            if (ReferenceEquals(linkedPolyline, polyline))
            {
                continue;
            }

            var linked = false;
            for (var index = 0; index < linkedPolyline.Vertices.Count; index++)
            {
                if (AreClose(linkedPolyline.Vertices[index], anchorPoint, RedistributeLengthTolerance))
                {
                    linkedPolyline.SetVertex(index, adjustedPoint);
                    linked = true;
                }
            }

            if (linked)
            {
                linkedPolylineCount++;
            }
        }

        // adjacentPolyline + 1 reports the moved vertex as a 1-based number.
        log?.Invoke(StringTable.CachedText12311() + (adjacentPolyline + 1) + StringTable.CachedText12312() + linkedPolylineCount + StringTable.CachedText12313());
        return ResultantLotAdjustmentApplyResult.Success(StringTable.CachedText12314(), adjustmentTargetLotNumber, StringTable.CachedText12315() + linkedPolylineCount + StringTable.CachedText12316());
    }

    /// <summary>
    /// Counts the polylines, the target included, that hold each end of the selected edge. If
    /// neither end is held by more than two, it picks single mode with no anchor. Otherwise linked
    /// mode anchors the end held by more polylines, returned 1-based, and a tie goes to the start.
    /// Example: a start held by 3 lots and an end held by 2 anchors the start, so the end is what
    /// moves.
    /// </summary>
    private static (string ApplyMode, string? AnchorLotNumber) ResolveApplyMode(ScPolyline polyline, int startIndex, int endIndex, Dictionary<string, ScPolyline> polylinesByKey)
    {
        var startPoint = polyline.Vertices[startIndex];
        var endPoint = polyline.Vertices[endIndex];
        var startSharedCount = CountPolylinesUsingPoint(startPoint, polylinesByKey);
        var endSharedCount = CountPolylinesUsingPoint(endPoint, polylinesByKey);
        if (startSharedCount <= 2 && endSharedCount <= 2)
        {
            return (StringTable.AdjustmentGeometryApplyModeSingle(), null);
        }

        if (startSharedCount > endSharedCount)
        {
            return (StringTable.CachedText12314(), (startIndex + 1).ToString(CultureInfo.InvariantCulture));
        }

        if (endSharedCount > startSharedCount)
        {
            return (StringTable.CachedText12314(), (endIndex + 1).ToString(CultureInfo.InvariantCulture));
        }

        return (StringTable.CachedText12314(), (startIndex + 1).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Counts each distinct polyline at most once, however many of its vertices lie within
    /// tolerance of the point.
    /// </summary>
    private static int CountPolylinesUsingPoint(ScPoint point, Dictionary<string, ScPolyline> polylinesByKey)
    {
        var count = 0;
        foreach (var polyline in polylinesByKey.Values.Distinct())
        {
            if (polyline.Vertices.Any(vertex => AreClose(vertex, point, RedistributeLengthTolerance)))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Uses the vertex before startIndex and the one after endIndex, wrapping around the ring, so
    /// the edge is taken to run from startIndex to endIndex in vertex order. Returns false when the
    /// requested area exceeds the quadrilateral formed by the edge and those two neighbours.
    /// Otherwise it returns the best candidate found.
    /// </summary>
    private static bool TryGetDesiredEdgeLengths(
        ScPolyline polyline,
        int startIndex,
        int endIndex,
        double adjustmentSquareMeters,
        out ScPoint desiredStart,
        out ScPoint desiredEnd)
    {
        desiredStart = default;
        desiredEnd = default;
        var vertexCount = polyline.Vertices.Count;
        // Example: with 5 vertices and edge 0-1, previousEdgeIndex is 4 and nextEdgeIndex is 2.
        var previousEdgeIndex = (startIndex - 1 + vertexCount) % vertexCount;
        var nextEdgeIndex = (endIndex + 1) % vertexCount;
        var selectedStart = polyline.Vertices[startIndex];
        var selectedEnd = polyline.Vertices[endIndex];
        var previousPoint = polyline.Vertices[previousEdgeIndex];
        var nextPoint = polyline.Vertices[nextEdgeIndex];

        // This is the strip reached at t = 1. The comparison uses the magnitude, so negative
        // adjustments face the same limit.
        var originalArea = CalculateAbsoluteArea(new[] { selectedStart, selectedEnd, nextPoint, previousPoint });
        if (Math.Abs(adjustmentSquareMeters) > originalArea)
        {
            return false;
        }

        // Bisection on t in [0,1] slides both edge ends toward their outer neighbours, or away from
        // them for a negative adjustment. It measures
        // the strip between the old and the new edge. The search assumes the strip grows with t.
        // Example: a 10 m edge whose neighbours lie 20 m away square to it gives 200 m² at t = 1,
        // so a 50 m² target settles near t = 0.25.
        var lowT = 0d;
        var highT = 1d;
        var direction = adjustmentSquareMeters < 0d ? -1d : 1d;
        var bestError = double.MaxValue;
        for (var iteration = 0; iteration < 100; iteration++)
        {
            var candidateT = (lowT + highT) / 2d;
            // Candidates are rounded to two decimals here regardless of the sidecar precision, so
            // the measured area is that of points on this grid.
            var candidateStart = RoundPoint(Interpolate(selectedStart, previousPoint, candidateT * direction), 2);
            var candidateEnd = RoundPoint(Interpolate(selectedEnd, nextPoint, candidateT * direction), 2);
            var candidateArea = CalculateAbsoluteArea(new[] { selectedStart, selectedEnd, candidateEnd, candidateStart });
            // The sign of the adjustment sets the strip's side. A positive adjustment cuts it
            // toward the neighbours; a negative one adds it beyond the selected edge.
            var error = Math.Abs(candidateArea - Math.Abs(adjustmentSquareMeters));
            // Keeps the best candidate seen, since the last midpoint need not be the closest.
            if (error < bestError)
            {
                bestError = error;
                desiredStart = candidateStart;
                desiredEnd = candidateEnd;
            }

            if (error < RedistributeAreaTolerance)
            {
                break;
            }

            // Raising lowT when the strip is too small widens the strip on the next pass.
            if (candidateArea < Math.Abs(adjustmentSquareMeters))
            {
                lowT = candidateT;
            }
            else
            {
                highT = candidateT;
            }
        }

        // bestError starts at double.MaxValue, so any finite error recorded on the first pass
        // makes this true.
        return bestError < double.MaxValue;
    }

    /// <summary>
    /// Moves the vertex at selectedVertexIndex along the line through its other neighbour, the one
    /// not within tolerance of the anchor. It bisects the signed distance t until the lot area is
    /// within tolerance of desiredArea. Returns the unmoved point if no candidate beats it, and the
    /// default point when that edge has no length.
    /// </summary>
    private static ScPoint CalculateLinkedSliderPointByAreaSearch(ScPolyline polyline, int anchorVertexIndex, int selectedVertexIndex, double desiredArea, Action<string>? log)
    {
        var anchorPoint = polyline.Vertices[anchorVertexIndex];
        var movingPoint = polyline.Vertices[selectedVertexIndex];
        var previousPoint = polyline.Vertices[(selectedVertexIndex - 1 + polyline.Vertices.Count) % polyline.Vertices.Count];
        var nextPoint = polyline.Vertices[(selectedVertexIndex + 1) % polyline.Vertices.Count];
        // If the previous neighbour is the anchor, the slide follows the edge to the next
        // neighbour; otherwise it follows the edge to the previous one.
        var adjacentPoint = AreClose(previousPoint, anchorPoint, RedistributeLengthTolerance) ? nextPoint : previousPoint;
        var deltaX = adjacentPoint.PreciseX - movingPoint.PreciseX;
        var deltaY = adjacentPoint.PreciseY - movingPoint.PreciseY;
        var edgeLength = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        if (edgeLength <= 1e-9d)
        {
            return default;
        }

        var directionX = deltaX / edgeLength;
        var directionY = deltaY / edgeLength;
        // Example: a 10 m edge gives t in [-20, 20]. The first midpoint is t = 0, the unmoved
        // vertex, and the interval halves on each pass.
        var lowT = -edgeLength * 2d;
        var highT = edgeLength * 2d;
        var bestPoint = movingPoint;
        var originalArea = Math.Abs(global::Boundary.SurveyBuilder.ComputeArea(polyline.Vertices));
        // Scoring the unmoved vertex first means a candidate is kept only if it strictly improves
        // on leaving the lot as it is.
        var bestError = Math.Abs(originalArea - desiredArea);
        for (var iteration = 0; iteration < 100; iteration++)
        {
            var t = (lowT + highT) / 2d;
            // Only X and Y move; Z is carried over unchanged.
            var candidatePoint = new ScPoint(movingPoint.PreciseX + t * directionX, movingPoint.PreciseY + t * directionY, movingPoint.PreciseZ);
            // Each candidate is measured on a copy, so the polyline stays untouched until the
            // caller sets the chosen point.
            var candidateVertices = polyline.Vertices.ToList();
            candidateVertices[selectedVertexIndex] = candidatePoint;
            var candidateArea = Math.Abs(global::Boundary.SurveyBuilder.ComputeArea(candidateVertices));
            var error = Math.Abs(candidateArea - desiredArea);
            if (error < bestError)
            {
                bestError = error;
                bestPoint = candidatePoint;
                // originalArea is reused to hold the best candidate's area, which the log below
                // reports.
                originalArea = candidateArea;
            }

            if (error < RedistributeAreaTolerance)
            {
                break;
            }

            // Positive t moves toward the adjacent point, and the search assumes this shrinks the
            // area, so an area that is too small pulls t toward the negative side.
            if (candidateArea < desiredArea)
            {
                highT = t;
            }
            else
            {
                lowT = t;
            }
        }

        log?.Invoke(StringTable.CachedText12317() + originalArea.ToString() + StringTable.CachedText12318() + desiredArea.ToString() + StringTable.CachedText12319() + bestError.ToString());
        return bestPoint;
    }

    /// <summary>
    /// Reads two integers joined by a hyphen and converts them from 1-based vertex numbers to
    /// indices, after trimming whitespace and dropping empty pieces. Example: "3 - 4" gives 2 and 3
    /// on a lot with at least four vertices, while "0-1", "3" and "a-b" fail.
    /// </summary>
    private static bool TryParseTargetEdge(ScPolyline polyline, string edgeText, out int startIndex, out int endIndex)
    {
        startIndex = -1;
        endIndex = -1;
        var parts = edgeText.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var startNumber) ||
            !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var endNumber))
        {
            return false;
        }

        startIndex = startNumber - 1;
        endIndex = endNumber - 1;
        return startIndex >= 0 && endIndex >= 0 && startIndex < polyline.Vertices.Count && endIndex < polyline.Vertices.Count;
    }

    /// <summary>
    /// Rounds vertices in place and rewrites only those that move by more than 1e-10. Returns how
    /// many distinct polylines had at least one vertex rewritten.
    /// </summary>
    private static int ApplyRounding(ResultantLotData data, int decimalPlaces)
    {
        var modifiedCount = 0;
        foreach (var polyline in data.PolylinesByKey.Values.Distinct())
        {
            var polylineModified = false;
            for (var index = 0; index < polyline.Vertices.Count; index++)
            {
                var roundedPoint = RoundPoint(polyline.Vertices[index], decimalPlaces);
                if (ScPoint.PreciseDistance(roundedPoint, polyline.Vertices[index]) > 1e-10)
                {
                    polyline.SetVertex(index, roundedPoint);
                    polylineModified = true;
                }
            }

            if (polylineModified)
            {
                modifiedCount++;
            }
        }

        return modifiedCount;
    }

    /// <summary>
    /// Uses the same rounding and 1e-10 test as ApplyRounding and stops at the first vertex that
    /// would change, so the two agree on whether any write happens.
    /// </summary>
    private static bool HasPolylineCoordinatesRequiringRounding(ResultantLotData data, int decimalPlaces)
    {
        foreach (var polyline in data.PolylinesByKey.Values.Distinct())
        {
            for (var index = 0; index < polyline.Vertices.Count; index++)
            {
                var roundedPoint = RoundPoint(polyline.Vertices[index], decimalPlaces);
                if (ScPoint.PreciseDistance(roundedPoint, polyline.Vertices[index]) > 1e-10)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Reports the processed count, modified count and precision, and writes nothing when no log is
    /// supplied.
    /// </summary>
    private static void WriteSummary(ResultantLotCoordinateRoundingResult result, Action<string>? log)
    {
        if (log == null)
        {
            return;
        }

        log(StringTable.CachedText12320());
        log($"{StringTable.CachedText12321()}{result.ProcessedCount}{StringTable.CachedText12322()}");
        log($"{StringTable.CachedText12323()}{result.ModifiedCount}{StringTable.CachedText12322()}");
        log($"{StringTable.CachedText12324()}{result.DecimalPlaces}{StringTable.ReGeomRecordApplySummaryDecimalSuffix()}");
        log(StringTable.ReGeomRecordStart());
    }

    /// <summary>
    /// For each resultant parcel, syncs the sidecar from lot info already stored on the polyline.
    /// Otherwise it creates a new record carrying roundingType and the block number. roundingType
    /// is the text the two public methods pass to say why the geometry changed.
    /// </summary>
    private static void UpdateAttributes(
        ResultantLotData data,
        CadNodSidecarData nodData,
        string roundingType)
    {
        var converter = new ParcelEntityConverter();
        foreach (var parcel in data.ResultantParcels)
        {
            if (LotInfoBuilder.TryReadLotInfo(parcel.Polyline, out _))
            {
                LotInfoBuilder.SyncSidecarLotInfo(nodData, parcel.Polyline);
                continue;
            }

            var libraryValues = new JsonObject
            {
                [StringTable.RoundingTypeKey()] = roundingType,
                [StringTable.BlockNumberKey()] = parcel.BlockNumber
            };
            // Passes the lot number and leaves the three other text fields empty.
            converter.CreateRecord(parcel.Polyline, parcel.LotNumber, string.Empty, string.Empty, string.Empty, libraryValues);
        }
    }

    /// <summary>
    /// Both public paths read the precision here, so rounding after an adjustment uses the same
    /// digits as a plain rounding run.
    /// </summary>
    private static int GetDecimalPlaces(CadNodSidecarData nodData)
    {
        return ParcelPrecision.ResolvePrecisionDigits(nodData);
    }

    /// <summary>
    /// t = 0 gives start and t = 1 gives end. A negative t goes past start, away from end, which
    /// single mode uses for negative adjustments. Z is interpolated too.
    /// </summary>
    private static ScPoint Interpolate(ScPoint start, ScPoint end, double t)
    {
        return new ScPoint(
            start.PreciseX + (end.PreciseX - start.PreciseX) * t,
            start.PreciseY + (end.PreciseY - start.PreciseY) * t,
            start.PreciseZ + (end.PreciseZ - start.PreciseZ) * t);
    }

    private static ScPoint RoundPoint(ScPoint point, int decimalPlaces)
    {
        return ParcelPrecision.RoundPoint(point, decimalPlaces);
    }

    /// <summary>
    /// Takes the magnitude, so the result does not depend on the sign ComputeArea returns.
    /// </summary>
    private static double CalculateAbsoluteArea(IReadOnlyList<ScPoint> points)
    {
        return Math.Abs(global::Boundary.SurveyBuilder.ComputeArea(points));
    }

    /// <summary>
    /// Inclusive, so a distance equal to the tolerance counts as close.
    /// </summary>
    private static bool AreClose(ScPoint point1, ScPoint point2, double tolerance)
    {
        return ScPoint.PreciseDistance(point1, point2) <= tolerance;
    }
}
