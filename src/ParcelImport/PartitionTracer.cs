/*
 * Finds the closed outline around a clicked point in a drawing, then solves for straight or offset
 * cut lines that split that outline into a piece of a requested area. Tracing compares the
 * smallest closed polyline containing the click with a segment-based boundary from
 * BoundaryDetector and keeps the smaller one. It rotates the vertex list to start at the vertex
 * nearest the click, and that first vertex later serves as the origin for choosing the cut side.
 * The split solvers search a perimeter distance or a rotation angle, and every probe goes through
 * SplitAlongDirection. The offset solvers shift a run of adjacent edges sideways and bisect the
 * shift until the strip area matches, collecting StringTable-built log lines throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Services.Parcel;

namespace ParcelImport
{
    /// <summary>
    /// Keeps no per-call state beyond two helper instances, so one tracer can serve repeated traces
    /// and solves. All geometry reads PreciseX and PreciseY only, and every point the class creates
    /// has Z set to 0.
    /// </summary>
    public sealed class PartitionTracer
    {
        public const double DefaultAreaTolerance = 0.1;

        /// <summary>
        /// Used only through ComputeSignedArea, and every caller takes Math.Abs of its result, so
        /// the winding direction of a boundary never changes a reported area.
        /// </summary>
        private readonly BearingMath bearingMath = new BearingMath();
        /// <summary>
        /// Only TracePartitionAt uses this, to collect visible segments and search them for an
        /// enclosing boundary around the click.
        /// </summary>
        private readonly BoundaryDetector boundaryDetector = new BoundaryDetector();

        /// <summary>
        /// 문서의 닫힌 폴리라인 또는 폐곡선 후보에서 클릭 위치를 둘러싼 외곽선을 찾아
        /// 해당 폴리라인을 분할선 원본으로 반환합니다.
        /// </summary>
        public PartitionTraceResult TracePartitionAt(CadDrawing drawing, ScPoint clickPoint, bool refineWithLineEnds = false)
        {
            // Deferred query that drops hidden entities through drawing.IsEntityVisible; it is
            // enumerated only inside TraceContainingPolyline.
            var visibleEntities = drawing.Entities.Where(drawing.IsEntityVisible);
            // The polyline-based result is computed first because it is both the fallback when
            // detection fails and the area the detected boundary must beat.
            PartitionTraceResult entityResult = this.TraceContainingPolyline(visibleEntities, clickPoint);
            // The drawing's BoundaryGapTolerance is cast to double and passed as the detection
            // options, so the same gap setting later also governs RefineWithLineEndpoints.
            var request = boundaryDetector.CollectVisibleSegments(drawing, new BoundaryDetectionOptions((double)drawing.BoundaryGapTolerance), default);
            BoundaryDetectionResult detected = boundaryDetector.FindBoundaryAt(request, clickPoint, default);
            PartitionTraceResult result = entityResult;
            // A detected boundary needs at least three vertices to form a polygon; otherwise the
            // polyline result stands unchanged, even when it is itself a failure.
            if (detected.Success && detected.Vertices.Count >= 3)
            {
                // Rotating the detected vertices so the one nearest the click comes first makes
                // boundary[0] the origin used by the solvers; vertices A,B,C,D with C nearest
                // become C,D,A,B.
                int closestIndex = this.FindClosestVertexIndex(detected.Vertices, clickPoint);
                IReadOnlyList<ScPoint> boundary = RotateToStart(detected.Vertices, closestIndex);
                double area = Math.Abs(this.bearingMath.ComputeSignedArea(boundary));
                double perimeter = Perimeter(boundary);
                // A detected boundary with area at most 0.001 is treated as degenerate: the
                // polyline result is returned if it succeeded, otherwise a failure with a
                // StringTable message. Either return also skips the line-end refinement below.
                if (area <= .001)
                {
                    if (!entityResult.Success)
                    {
                        return PartitionTraceResult.Failure(StringTable.cNy());
                    }
                    return entityResult;
                }
                // The detected boundary wins when no containing polyline was found or when it is
                // smaller by more than 0.001. A detected area of 99.5 beats a polyline area of
                // 100, but 99.9995 does not, so near ties keep the real polyline entity as the
                // source.
                if (!entityResult.Success || area < entityResult.Area - .001)
                {
                    // The detected boundary has no source entity, so a new closed polyline is
                    // built from the rotated vertices, and the index of the nearest vertex is kept
                    // for the result.
                    var polyline = new ScPolyline(boundary, StringTable.HH(), StringTable.bHx(), StringTable.bHv(), -1, true, 0, null, null);
                    result = new PartitionTraceResult(true, string.Empty, polyline, boundary, closestIndex, area, perimeter);
                }
            }
            // Refinement runs only on a successful result and only when the caller asks for it,
            // and it applies to whichever of the two results was chosen.
            if (result.Success && refineWithLineEnds)
            {
                result = RefineWithLineEndpoints(drawing, result);
            }
            return result;
        }

        /// <summary>
        /// 둘러싼 도형으로 잡힌 외곽선이 실제 연결선과 만나는 위치에서 끊기지 않도록,
        /// 외곽선 꼭짓점에 선 원본이 닿는 점을 보강합니다.
        /// </summary>
        private PartitionTraceResult RefineWithLineEndpoints(CadDrawing drawing, PartitionTraceResult trace)
        {
            // Adds vertices to the boundary wherever a visible line or polyline segment touches or
            // crosses one of its edges. The outline keeps its shape but gains split points.
            IReadOnlyList<ScPoint> boundary = trace.Boundary;
            if (boundary.Count < 3)
            {
                return trace;
            }

            // The gap tolerance is floored at 0.001, so a zero or negative drawing setting still
            // lets a line endpoint lying on an edge be matched.
            double tolerance = Math.Max((double)drawing.BoundaryGapTolerance, .001);
            // Each visible ScLine contributes one segment, and each visible ScPolyline contributes
            // every segment that TryGetSegment returns; other entity types add nothing.
            var segments = new List<(ScPoint Start, ScPoint End)>();
            foreach (ScEntity entity in drawing.Entities.Where(drawing.IsEntityVisible))
            {
                if (entity is ScLine line)
                {
                    segments.Add((line.Start, line.End));
                    continue;
                }

                if (entity is not ScPolyline polyline)
                {
                    continue;
                }

                for (int segmentIndex = 0; segmentIndex < polyline.SegmentCount; segmentIndex++)
                {
                    if (polyline.TryGetSegment(segmentIndex, out ScPoint segmentStart, out ScPoint segmentEnd))
                    {
                        segments.Add((segmentStart, segmentEnd));
                    }
                }
            }

            var refined = new List<ScPoint>();
            // Visits every edge in order, including the closing edge from the last vertex back to
            // the first through the modulo.
            for (int index = 0; index < boundary.Count; index++)
            {
                ScPoint edgeStart = boundary[index];
                ScPoint edgeEnd = boundary[(index + 1) % boundary.Count];
                // A point within 0.01 of any point already collected is skipped. A hit that lands
                // on a vertex, or that several lines produce, is therefore kept only once.
                if (!ContainsNear(refined, edgeStart, .01))
                {
                    refined.Add(edgeStart);
                }

                var hits = new List<ScPoint>();
                foreach (var segment in segments)
                {
                    if (TryProjectSegmentOntoEdge(edgeStart, edgeEnd, segment.Start, segment.End, .001, tolerance, out ScPoint hit))
                    {
                        hits.Add(hit);
                    }
                }

                // Hits are sorted by distance from the edge start so that inserted points follow
                // boundary order; on an edge of length 10, hits at 7 and 2 are added as 2 then 7.
                hits.Sort((left, right) => Distance(edgeStart, left).CompareTo(Distance(edgeStart, right)));
                foreach (ScPoint hit in hits)
                {
                    if (!ContainsNear(refined, hit, .01))
                    {
                        refined.Add(hit);
                    }
                }
            }

            // If no new point survived the deduplication, the count does not exceed the original
            // and the original trace is returned untouched, keeping its source polyline and
            // closest index.
            if (refined.Count <= boundary.Count || refined.Count < 3)
            {
                return trace;
            }

            var refinedPolyline = new ScPolyline(refined, StringTable.HH(), StringTable.bHx(), StringTable.bHv(), -1, true, 0, null, null);
            // Area and perimeter are carried over from the original trace. ClosestVertexIndex
            // becomes 0 because the refined list begins with the original boundary[0], the vertex
            // nearest the click.
            return trace with
            {
                SourcePolyline = refinedPolyline,
                Boundary = refined,
                ClosestVertexIndex = 0
            };
        }

        /// <summary>
        /// Linear scan over all collected points, so refining a boundary costs time quadratic in
        /// the number of refined points.
        /// </summary>
        private static bool ContainsNear(List<ScPoint> points, ScPoint point, double tolerance)
        {
            foreach (ScPoint existing in points)
            {
                if (Distance(existing, point) <= tolerance)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a point on the edge where the segment either touches it with exactly one
        /// endpoint or crosses it. A segment that lies along the edge, stays on one side of it, or
        /// crosses its line beyond the ends returns false.
        /// </summary>
        private static bool TryProjectSegmentOntoEdge(ScPoint edgeStart, ScPoint edgeEnd, ScPoint segmentStart, ScPoint segmentEnd, double lengthTolerance, double gapTolerance, out ScPoint point)
        {
            point = default;
            double dx = edgeEnd.PreciseX - edgeStart.PreciseX;
            double dy = edgeEnd.PreciseY - edgeStart.PreciseY;
            double edgeLength = Math.Sqrt(dx * dx + dy * dy);
            // An edge no longer than lengthTolerance is skipped, which avoids dividing by a
            // near-zero length below.
            if (edgeLength <= lengthTolerance)
            {
                return false;
            }

            // Signed perpendicular distance of each segment endpoint from the edge's infinite
            // line: the cross product of (point − edgeStart) with the edge vector, divided by the
            // edge length. Edge (0,0)-(10,0) and point (3,2) give (3·0 − 2·10)/10 = −2.
            double startOffset = ((segmentStart.PreciseX - edgeStart.PreciseX) * dy - (segmentStart.PreciseY - edgeStart.PreciseY) * dx) / edgeLength;
            double endOffset = ((segmentEnd.PreciseX - edgeStart.PreciseX) * dy - (segmentEnd.PreciseY - edgeStart.PreciseY) * dx) / edgeLength;
            bool startOnEdge = Math.Abs(startOffset) <= gapTolerance;
            bool endOnEdge = Math.Abs(endOffset) <= gapTolerance;
            // With both endpoints within the gap of the line, the segment runs along the edge and
            // adds no split point.
            if (startOnEdge && endOnEdge)
            {
                return false;
            }

            // With exactly one endpoint touching, that endpoint is projected with t = dot/length²,
            // clamped to [0,1]. For endpoint (12, 0.0005) on edge (0,0)-(10,0), t = 1.2 clamps to
            // 1, the projection is (10,0), and the 2-unit gap rejects it.
            if (startOnEdge || endOnEdge)
            {
                ScPoint touching = startOnEdge ? segmentStart : segmentEnd;
                double parameter = ((touching.PreciseX - edgeStart.PreciseX) * dx + (touching.PreciseY - edgeStart.PreciseY) * dy) / (edgeLength * edgeLength);
                parameter = Math.Clamp(parameter, 0, 1);
                var projected = new ScPoint(edgeStart.PreciseX + dx * parameter, edgeStart.PreciseY + dy * parameter, 0);
                if (Distance(touching, projected) > gapTolerance)
                {
                    return false;
                }

                point = projected;
                return true;
            }

            // Offsets of the same sign put both endpoints on one side of the edge's line, so the
            // segment cannot cross it.
            if (startOffset * endOffset >= 0)
            {
                return false;
            }

            // Linear interpolation to where the offset reaches zero, ratio = s/(s − e). Offsets 2
            // and −6 give ratio 0.25, a quarter of the way from the segment start.
            double ratio = startOffset / (startOffset - endOffset);
            double crossX = segmentStart.PreciseX + (segmentEnd.PreciseX - segmentStart.PreciseX) * ratio;
            double crossY = segmentStart.PreciseY + (segmentEnd.PreciseY - segmentStart.PreciseY) * ratio;
            var crossing = new ScPoint(crossX, crossY, 0);
            double toStart = Distance(crossing, edgeStart);
            double toEnd = Distance(crossing, edgeEnd);
            // The crossing lies on the edge's infinite line. It is on the edge itself only when
            // its distances to both edge ends add up to the edge length within lengthTolerance.
            if (Math.Abs((toStart + toEnd) - edgeLength) >= lengthTolerance)
            {
                return false;
            }

            point = crossing;
            return true;
        }

        /// <summary>
        /// Runs the same containment search as TracePartitionAt over caller-supplied entities, with
        /// no visibility filter, no detected boundary and no refinement.
        /// </summary>
        public PartitionTraceResult TraceEntities(IEnumerable<ScEntity> entities, ScPoint clickPoint)
        {
            return this.TraceContainingPolyline(entities, clickPoint);
        }

        public PartitionTraceResult TraceClosedPolyline(ScPolyline polyline, ScPoint clickPoint)
        {
            // Open polylines and those with fewer than three vertices fail with a StringTable
            // message. No check is made that the click lies inside; the click only picks the
            // starting vertex.
            if (!polyline.IsClosed || polyline.Vertices.Count < 3)
            {
                return PartitionTraceResult.Failure(StringTable.cNZ());
            }

            int closestIndex = this.FindClosestVertexIndex(polyline.Vertices, clickPoint);
            IReadOnlyList<ScPoint> boundary = RotateToStart(polyline.Vertices, closestIndex);
            double area = Math.Abs(this.bearingMath.ComputeSignedArea(boundary));
            double perimeter = Perimeter(boundary);
            // The result keeps the caller's polyline as its source, while Boundary is the rotated
            // copy.
            return new PartitionTraceResult(true, string.Empty, polyline, boundary, closestIndex, area, perimeter);
        }

        private PartitionTraceResult TraceContainingPolyline(IEnumerable<ScEntity> entities, ScPoint clickPoint)
        {
            // Candidates are closed polylines with at least three vertices that contain the click
            // or lie within 0.001 of it, ordered by absolute area. With nested parcels the
            // innermost, smallest one comes first.
            var candidates = entities.OfType<ScPolyline>()
                .Where(polyline => polyline.IsClosed && polyline.Vertices.Count >= 3 && IsInsideOrNear(polyline.Vertices, clickPoint, .001))
                .OrderBy(polyline => Math.Abs(this.bearingMath.ComputeSignedArea(polyline.Vertices)))
                .ToList();
            if (candidates.Count == 0)
            {
                return PartitionTraceResult.Failure(StringTable.cNz());
            }

            // candidates[0] has the smallest area; OrderBy is stable, so polylines of equal area
            // keep their entity order.
            ScPolyline containing = candidates[0];
            int closestIndex = this.FindClosestVertexIndex(containing.Vertices, clickPoint);
            IReadOnlyList<ScPoint> boundary = RotateToStart(containing.Vertices, closestIndex);
            double area = Math.Abs(this.bearingMath.ComputeSignedArea(boundary));
            double perimeter = Perimeter(boundary);
            return new PartitionTraceResult(true, string.Empty, containing, boundary, closestIndex, area, perimeter);
        }

        /// <summary>
        /// 클릭한 위치에 가장 가까운 폐곡선 꼭짓점의 인덱스를 반환합니다.
        /// </summary>
        public int FindClosestVertexIndex(IReadOnlyList<ScPoint> vertices, ScPoint point)
        {
            // Returns −1 for an empty list. The strict comparison keeps the earliest vertex on a
            // tie, and squared distances suffice because only their order matters.
            int closestIndex = -1;
            double closestDistance = double.MaxValue;
            for (int index = 0; index < vertices.Count; index++)
            {
                double distance = SquaredDistance(vertices[index], point);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closestIndex = index;
                }
            }

            return closestIndex;
        }

        /// <summary>
        /// 선택한 닫힌 외곽선 경계에서 지정 면적을 떼어낼 수 있는 직선 위치를 해석합니다.
        /// </summary>
        public PartitionSubdivisionSolveResult SolveSplitThroughVertex(IReadOnlyList<ScPoint> boundary, ScPoint cutSidePoint, ScPoint lineStart, ScPoint lineEnd, double targetArea)
        {
            // Keeps the cut line parallel to lineStart→lineEnd and slides it around the boundary.
            // A perimeter distance picks an anchor point, and the line through it splits the
            // polygon. Bisection, sampling and golden-section search then run in sequence, each
            // starting from the previous best distance.
            var log = new List<string>();
            log.Add(StringTable.cnA());
            // Validation fails for fewer than three points, a total area of at most 0.001, a
            // non-positive target, or a target at or above the total area.
            if (!this.ValidateTargetArea(boundary, targetArea, out string error, out double totalArea))
            {
                return PartitionSubdivisionSolveResult.Failure(error, log);
            }

            // A zero-length guide normalizes to (0,0), whose length of 0 fails here before any
            // search runs.
            ScPoint direction = Normalize(Subtract(lineEnd, lineStart));
            if (Length(direction) <= 0)
            {
                return PartitionSubdivisionSolveResult.Failure(StringTable.cna(), log);
            }

            // The origin is the first boundary vertex, which after tracing is the vertex nearest
            // the click. SplitAlongDirection falls back on it to pick the cut side when
            // cutSidePoint does not decide.
            ScPoint origin = boundary[0];
            log.Add(StringTable.cnB() + origin.X.ToString() + StringTable.iR() + origin.Y.ToString() + StringTable.Bbb());
            log.Add(StringTable.cnb() + targetArea.ToString());
            log.Add(StringTable.cnC());
            // The 0.1 written here is the same error at which bisection stops early.
            log.Add(StringTable.cnc() + targetArea.ToString() + StringTable.cnD() + .1.ToString() + StringTable.cnd() + Perimeter(boundary).ToString());
            // Each stage takes the distance from the previous one, which may be null, and later
            // stages replace it only with a distance whose area error is smaller.
            double? distance = this.SolveByBisection(boundary, direction, targetArea, origin, cutSidePoint, log);
            distance = this.RefineBySampling(boundary, direction, targetArea, origin, cutSidePoint, distance, log);
            distance = this.RefineByGoldenSection(boundary, direction, targetArea, origin, cutSidePoint, distance, log);
            if (!distance.HasValue)
            {
                log.Add(StringTable.cnE());
                return PartitionSubdivisionSolveResult.Failure(StringTable.cne(), log);
            }

            // The final distance becomes an anchor again, and the split is repeated with logging
            // on so that the log records the chosen crossings and areas.
            ScPoint anchor = PointAtDistance(boundary, distance.Value);
            PartitionSplitResult split = this.SplitAlongDirection(boundary, anchor, direction, origin, cutSidePoint, targetArea, log, true);
            if (!split.Success)
            {
                return PartitionSubdivisionSolveResult.Failure(split.Message, log);
            }

            double areaError = Math.Abs(split.CutArea - targetArea);
            // The accepted error is the larger of 0.1 and 10% of the target: a target of 500
            // allows 50, and a target of 0.5 allows 0.1.
            if (areaError > Math.Max(.1, targetArea * .1))
            {
                log.Add(StringTable.cnF() + areaError.ToString());
                return PartitionSubdivisionSolveResult.Failure(StringTable.cnf(), log);
            }

            log.Add(StringTable.cnG());
            log.Add(StringTable.cng() + split.LineStart.X.ToString() + StringTable.iR() + split.LineStart.Y.ToString() + StringTable.cnH() + split.LineEnd.X.ToString() + StringTable.iR() + split.LineEnd.Y.ToString() + StringTable.Bbb());
            log.Add(StringTable.cnh() + split.CutArea.ToString() + StringTable.cnI());
            log.Add(StringTable.cni() + split.RemainderArea.ToString() + StringTable.cnI());
            log.Add(StringTable.cnJ() + targetArea.ToString() + StringTable.cnI());
            log.Add(StringTable.cnj() + areaError.ToString() + StringTable.cnI());
            // Both pieces are returned as new closed polylines built from the split's cut and
            // remainder polygons, together with the area error and the boundary's total area.
            return new PartitionSubdivisionSolveResult(true, StringTable.cnK(), log, split.LineStart, split.LineEnd, new ScPolyline(split.CutPolygon, StringTable.jF(), StringTable.bHx(), StringTable.bHv(), -1, true, 0, null, null), new ScPolyline(split.RemainderPolygon, StringTable.jF(), StringTable.bHx(), StringTable.bHv(), -1, true, 0, null, null), split.CutArea, split.RemainderArea, areaError, totalArea);
        }

        /// <summary>
        /// 기준점을 지나는 분할선의 방향을 돌려 가며, 떼어낸 면적이 요청값에 가장 가까운 방향을 찾습니다.
        /// </summary>
        public PartitionSubdivisionSolveResult SolveSplitByAngleSweep(IReadOnlyList<ScPoint> boundary, ScPoint cutSidePoint, ScPoint pivot, ScPoint directionPoint, double targetArea)
        {
            // The cut line always passes through pivot, and only its angle varies. It is scored by
            // how close the cut area comes to the target.
            var log = new List<string>();
            log.Add(StringTable.cnk());
            if (!this.ValidateTargetArea(boundary, targetArea, out string error, out double totalArea))
            {
                return PartitionSubdivisionSolveResult.Failure(error, log);
            }

            // A pivot and directionPoint closer than 0.001 (squared distance 1e-6) are rejected.
            if (SquaredDistance(pivot, directionPoint) <= 1e-06)
            {
                return PartitionSubdivisionSolveResult.Failure(StringTable.cnL(), log);
            }

            ScPoint origin = boundary[0];
            log.Add(StringTable.cnl() + pivot.X.ToString() + StringTable.iR() + pivot.Y.ToString() + StringTable.Bbb());
            log.Add(StringTable.cnM());
            // bestSplit starts as a failure, so that if no angle meets the boundary at exactly two
            // points, the check after the sweep reports failure.
            double bestAngle = 0;
            double bestError = double.MaxValue;
            PartitionSplitResult bestSplit = PartitionSplitResult.Failure(StringTable.cne());

            // Coarse sweep around the full circle in 0.5° steps. Opposite angles describe the same
            // line, so each line is tried twice, with logging off for every probe.
            for (int step = 0; step < 720; step++)
            {
                double angle = 2 * Math.PI * step / 720.0;
                var direction = new ScPoint(Math.Cos(angle), Math.Sin(angle), 0);
                PartitionSplitResult split = this.SplitAlongDirection(boundary, pivot, direction, origin, cutSidePoint, targetArea, log, false);
                if (split.Success)
                {
                    double error2 = Math.Abs(split.CutArea - targetArea);
                    if (error2 < bestError)
                    {
                        bestError = error2;
                        bestAngle = angle;
                        bestSplit = split;
                    }
                }
            }

            // Four refinement passes around the best angle, each with 41 probes across ±span. The
            // span falls from π/12 through π/144 and π/1728 to π/20736, so probe spacing shrinks
            // from 0.75° to about 0.0004°. The passes run only if the sweep found a valid split.
            for (int pass = 0; pass < 4 && bestSplit.Success; pass++)
            {
                double span = Math.PI / Math.Pow(12, pass + 1);
                for (int offset = -20; offset <= 20; offset++)
                {
                    double angle = bestAngle + span * offset / 20.0;
                    var direction = new ScPoint(Math.Cos(angle), Math.Sin(angle), 0);
                    PartitionSplitResult split = this.SplitAlongDirection(boundary, pivot, direction, origin, cutSidePoint, targetArea, log, false);
                    if (split.Success)
                    {
                        double error2 = Math.Abs(split.CutArea - targetArea);
                        if (error2 < bestError)
                        {
                            bestError = error2;
                            bestAngle = angle;
                            bestSplit = split;
                        }
                    }
                }
            }

            if (!bestSplit.Success)
            {
                return PartitionSubdivisionSolveResult.Failure(StringTable.cne(), log);
            }

            // Uses the same acceptance rule as the other solvers: the error must not exceed the
            // larger of 0.1 and 10% of the target.
            if (bestError > Math.Max(.1, targetArea * .1))
            {
                log.Add(StringTable.cnF() + bestError.ToString());
                return PartitionSubdivisionSolveResult.Failure(StringTable.cnm(), log);
            }

            log.Add(StringTable.cnG());
            // The winning angle is logged in degrees, converted from the radians used in the
            // sweep.
            log.Add(StringTable.cnN() + (bestAngle * 180 / Math.PI).ToString() + StringTable.cnn());
            log.Add(StringTable.cng() + bestSplit.LineStart.X.ToString() + StringTable.iR() + bestSplit.LineStart.Y.ToString() + StringTable.cnH() + bestSplit.LineEnd.X.ToString() + StringTable.iR() + bestSplit.LineEnd.Y.ToString() + StringTable.Bbb());
            log.Add(StringTable.cnh() + bestSplit.CutArea.ToString() + StringTable.cnI());
            log.Add(StringTable.cni() + bestSplit.RemainderArea.ToString() + StringTable.cnI());
            log.Add(StringTable.cnJ() + targetArea.ToString() + StringTable.cnI());
            log.Add(StringTable.cnj() + bestError.ToString() + StringTable.cnI());
            return new PartitionSubdivisionSolveResult(true, StringTable.cnO(), log, bestSplit.LineStart, bestSplit.LineEnd, new ScPolyline(bestSplit.CutPolygon, StringTable.jF(), StringTable.bHx(), StringTable.bHv(), -1, true, 0, null, null), new ScPolyline(bestSplit.RemainderPolygon, StringTable.jF(), StringTable.bHx(), StringTable.bHv(), -1, true, 0, null, null), bestSplit.CutArea, bestSplit.RemainderArea, bestError, totalArea);
        }

        /// <summary>
        /// 안내선에 수직인 분할선을 외곽선을 따라 옮겨 가며 지정 면적을 떼어낼 위치를 해석합니다.
        /// </summary>
        public PartitionSubdivisionSolveResult SolveSplitAlongPolyline(IReadOnlyList<ScPoint> boundary, ScPoint cutSidePoint, IReadOnlyList<ScPoint> guideLine, double targetArea)
        {
            // The cut line is perpendicular to whichever guide segment lies nearest the anchor, so
            // along a bent guide the cut direction changes as the anchor moves. The search is
            // sampling only, with no bisection stage.
            var log = new List<string>();
            log.Add(StringTable.cno());
            if (!this.ValidateTargetArea(boundary, targetArea, out string error, out double totalArea))
            {
                return PartitionSubdivisionSolveResult.Failure(error, log);
            }

            // A guide line needs at least two points to form a segment.
            if (guideLine.Count < 2)
            {
                return PartitionSubdivisionSolveResult.Failure(StringTable.cnP(), log);
            }

            ScPoint origin = boundary[0];
            log.Add(StringTable.cnB() + origin.X.ToString() + StringTable.iR() + origin.Y.ToString() + StringTable.Bbb());
            log.Add(StringTable.cnb() + targetArea.ToString());
            log.Add(StringTable.cnp());
            log.Add(StringTable.cnc() + targetArea.ToString() + StringTable.cnD() + .1.ToString() + StringTable.cnd() + Perimeter(boundary).ToString());
            // Guide sampling replaces the three-stage search used by SolveSplitThroughVertex
            // because the cut direction is not fixed here.
            double? distance = this.SolveAlongGuide(boundary, guideLine, targetArea, origin, cutSidePoint, log);
            if (!distance.HasValue)
            {
                log.Add(StringTable.cnQ());
                return PartitionSubdivisionSolveResult.Failure(StringTable.cne(), log);
            }

            ScPoint anchor = PointAtDistance(boundary, distance.Value);
            // The frame is recomputed at the final anchor to get the same normal the search used,
            // and to log tangent, normal and their dot product, which is 0 up to rounding for
            // perpendicular unit vectors.
            if (!this.TryGetNearestEdgeFrame(anchor, guideLine, out ScPoint tangent, out ScPoint normal, out double dot))
            {
                return PartitionSubdivisionSolveResult.Failure(StringTable.cnq(), log);
            }

            log.Add(StringTable.cnR() + tangent.X.ToString() + StringTable.iR() + tangent.Y.ToString() + StringTable.Bbb());
            log.Add(StringTable.cnr() + normal.X.ToString() + StringTable.iR() + normal.Y.ToString() + StringTable.Bbb());
            log.Add(StringTable.cnS() + dot.ToString());
            // The guide's normal is the cut direction, so the split line crosses the guide at a
            // right angle.
            PartitionSplitResult split = this.SplitAlongDirection(boundary, anchor, normal, origin, cutSidePoint, targetArea, log, true);
            if (!split.Success)
            {
                return PartitionSubdivisionSolveResult.Failure(split.Message, log);
            }

            double areaError = Math.Abs(split.CutArea - targetArea);
            if (areaError > Math.Max(.1, targetArea * .1))
            {
                log.Add(StringTable.cnF() + areaError.ToString());
                return PartitionSubdivisionSolveResult.Failure(StringTable.cns(), log);
            }

            log.Add(StringTable.cnG());
            log.Add(StringTable.cng() + split.LineStart.X.ToString() + StringTable.iR() + split.LineStart.Y.ToString() + StringTable.cnH() + split.LineEnd.X.ToString() + StringTable.iR() + split.LineEnd.Y.ToString() + StringTable.Bbb());
            log.Add(StringTable.cnh() + split.CutArea.ToString() + StringTable.cnI());
            log.Add(StringTable.cni() + split.RemainderArea.ToString() + StringTable.cnI());
            log.Add(StringTable.cnJ() + targetArea.ToString() + StringTable.cnI());
            log.Add(StringTable.cnj() + areaError.ToString() + StringTable.cnI());
            return new PartitionSubdivisionSolveResult(true, StringTable.cnT(), log, split.LineStart, split.LineEnd, new ScPolyline(split.CutPolygon, StringTable.jF(), StringTable.bHx(), StringTable.bHv(), -1, true, 0, null, null), new ScPolyline(split.RemainderPolygon, StringTable.jF(), StringTable.bHx(), StringTable.bHv(), -1, true, 0, null, null), split.CutArea, split.RemainderArea, areaError, totalArea);
        }

        /// <summary>
        /// Builds a line parallel to lineStart→lineEnd, shifted by throughPoint's signed
        /// perpendicular distance from it, and splits the boundary along that line. targetArea only
        /// matters for the final area-based tie-break in SplitAlongDirection.
        /// </summary>
        public bool TrySplitPerpendicularAt(IReadOnlyList<ScPoint> boundary, ScPoint cutSidePoint, ScPoint lineStart, ScPoint lineEnd, ScPoint throughPoint, double targetArea, out LineSplit split)
        {
            split = default;
            if (boundary.Count < 3)
            {
                return false;
            }

            ScPoint direction = Normalize(Subtract(lineEnd, lineStart));
            if (Length(direction) <= 0)
            {
                return false;
            }

            // The normal is the direction rotated clockwise by 90°: direction (1,0) gives (0,−1).
            ScPoint normal = Normalize(new ScPoint(direction.PreciseY, -direction.PreciseX, 0));
            ScPoint toThrough = Subtract(throughPoint, lineStart);
            // The offset is throughPoint's projection onto the normal. With lineStart (0,0),
            // direction (1,0) and throughPoint (4,3), the normal is (0,−1), the offset −3 and the
            // anchor (0,3), so the split line is y = 3 and passes through throughPoint.
            double offset = toThrough.PreciseX * normal.PreciseX + toThrough.PreciseY * normal.PreciseY;
            ScPoint anchor = Add(lineStart, Scale(normal, offset));
            // boundary[0] serves as the origin for side selection, and a throwaway log keeps this
            // call silent.
            PartitionSplitResult result = this.SplitAlongDirection(boundary, anchor, direction, boundary[0], cutSidePoint, targetArea, new List<string>(), false);
            if (!result.Success)
            {
                return false;
            }

            split = new LineSplit(result.LineStart, result.LineEnd, result.CutArea, result.RemainderArea);
            return true;
        }

        /// <summary>
        /// Casts a ray from start through `through` and returns the segment from start to the first
        /// boundary crossing beyond start. The areas in the LineSplit are set to 0.
        /// </summary>
        public bool TryExtendToBoundary(IReadOnlyList<ScPoint> boundary, ScPoint start, ScPoint through, out LineSplit split)
        {
            split = default;
            if (boundary.Count < 3 || SquaredDistance(start, through) <= 1e-06)
            {
                return false;
            }

            ScPoint direction = Normalize(Subtract(through, start));
            // The ray is twice the boundary's bounding-box diagonal long (at least 1), enough to
            // leave the polygon from any start inside that box.
            double reach = Math.Max(Extent(boundary) * 2, 1);
            ScPoint far = Add(start, Scale(direction, reach));
            // The lower bound of 1e-6 drops a hit at start itself, so a start on the boundary
            // reaches the opposite side; the upper bound of 1.000001 keeps hits at the far end.
            // After sorting, hits[0] is the nearest crossing.
            List<PartitionCandidate> hits = this.FindIntersections(boundary, start, far)
                .Where(hit => hit.LineParameter > 1e-06 && hit.LineParameter <= 1.000001)
                .OrderBy(hit => hit.LineParameter)
                .ToList();
            if (hits.Count == 0)
            {
                return false;
            }

            split = new LineSplit(start, hits[0].Point, 0, 0);
            return true;
        }

        /// <summary>
        /// Bisects the perimeter distance as if the cut area grew with it: an area below the target
        /// moves low up, and an area above it moves high down. It runs at most 50 iterations.
        /// </summary>
        private double? SolveByBisection(IReadOnlyList<ScPoint> boundary, ScPoint direction, double targetArea, ScPoint origin, ScPoint cutSidePoint, List<string> log)
        {
            log.Add(StringTable.cnt());
            // The search starts at 1% of the perimeter, capped at 1: a perimeter of 40 gives low
            // 0.4, and a perimeter of 400 gives low 1.
            double low = Math.Min(1, Perimeter(boundary) * .01);
            double high = Perimeter(boundary);
            double? best = null;
            double bestError = double.MaxValue;
            int failures = 0;
            for (int iteration = 0; iteration < 50; iteration++)
            {
                double middle = (low + high) / 2;
                double area = this.EvaluateCutArea(boundary, direction, origin, cutSidePoint, targetArea, middle);
                // A failed split returns −1, and like a zero area it moves low up as though the
                // area were too small. More than 10 consecutive failures abort the loop; any valid
                // area resets the count.
                if (area <= 0)
                {
                    failures++;
                    if (failures > 10)
                    {
                        log.Add(StringTable.cnU());
                        break;
                    }

                    low = middle;
                }
                else
                {
                    failures = 0;
                    double error = Math.Abs(area - targetArea);
                    if (error < bestError)
                    {
                        bestError = error;
                        best = middle;
                    }

                    // Returns as soon as the area is within 0.1 of the target, skipping the
                    // remaining iterations.
                    if (error < .1)
                    {
                        log.Add(StringTable.cnu() + (iteration + 1) + StringTable.cnV() + error.ToString());
                        return middle;
                    }

                    if (area < targetArea)
                    {
                        low = middle;
                    }
                    else
                    {
                        high = middle;
                    }
                }
            }

            // After the loop the best distance seen is returned, and it stays null if no probe
            // split successfully.
            log.Add(StringTable.cnv() + bestError.ToString() + StringTable.cnW());
            return best;
        }

        /// <summary>
        /// Scans 199 evenly spaced distances (perimeter × k/200 for k = 1..199), then zooms in four
        /// times around the best one. Each zoom samples 41 points within ±step and then divides
        /// step by 10.
        /// </summary>
        private double? RefineBySampling(IReadOnlyList<ScPoint> boundary, ScPoint direction, double targetArea, ScPoint origin, ScPoint cutSidePoint, double? initial, List<string> log)
        {
            log.Add(StringTable.cnw());
            double perimeter = Perimeter(boundary);
            // With a null initial distance, best starts at 0 and bestError at MaxValue, so the
            // first valid sample replaces them.
            double best = initial.GetValueOrDefault();
            double bestError = initial.HasValue
                ? Math.Abs(this.EvaluateCutArea(boundary, direction, origin, cutSidePoint, targetArea, initial.Value) - targetArea)
                : double.MaxValue;
            int validSamples = 0;
            for (int sample = 1; sample < 200; sample++)
            {
                double distance = perimeter * sample / 200.0;
                double area = this.EvaluateCutArea(boundary, direction, origin, cutSidePoint, targetArea, distance);
                if (area <= 0)
                {
                    continue;
                }

                validSamples++;
                double error = Math.Abs(area - targetArea);
                if (error < bestError)
                {
                    bestError = error;
                    best = distance;
                }
            }

            log.Add(StringTable.cnX() + validSamples + StringTable.cnx());
            // Zoom windows shrink tenfold each pass: a perimeter of 200 gives step 1, so the
            // windows are ±1, ±0.1, ±0.01 and ±0.001 around the current best, clamped to [0,
            // perimeter].
            double step = perimeter / 200.0;
            for (int pass = 0; pass < 4; pass++)
            {
                double from = Math.Max(0, best - step);
                double to = Math.Min(perimeter, best + step);
                for (int sample = 0; sample <= 40; sample++)
                {
                    double distance = from + (to - from) * sample / 40.0;
                    double area = this.EvaluateCutArea(boundary, direction, origin, cutSidePoint, targetArea, distance);
                    if (area <= 0)
                    {
                        continue;
                    }

                    double error = Math.Abs(area - targetArea);
                    if (error < bestError)
                    {
                        bestError = error;
                        best = distance;
                    }
                }

                step /= 10;
            }

            log.Add(StringTable.cnY() + bestError.ToString() + StringTable.cnW());
            // bestError stays at MaxValue only when the initial distance was null and no sample
            // split successfully; null then reports failure to the next stage.
            if (!(bestError < double.MaxValue))
            {
                return null;
            }

            return best;
        }

        /// <summary>
        /// Golden-section search over [low, perimeter] on the area error, running 60 iterations and
        /// keeping the best probe seen. A probe whose split fails counts as infinite error.
        /// </summary>
        private double? RefineByGoldenSection(IReadOnlyList<ScPoint> boundary, ScPoint direction, double targetArea, ScPoint origin, ScPoint cutSidePoint, double? initial, List<string> log)
        {
            log.Add(StringTable.cny());
            double perimeter = Perimeter(boundary);
            double low = Math.Min(1, perimeter * .01);
            double high = perimeter;
            double best = initial.GetValueOrDefault(low);
            double bestError = initial.HasValue
                ? Math.Abs(this.EvaluateCutArea(boundary, direction, origin, cutSidePoint, targetArea, initial.Value) - targetArea)
                : double.MaxValue;
            // fraction = 2 − φ ≈ 0.382, so the two probes sit at 38.2% and 61.8% of the current
            // interval.
            double goldenRatio = (1 + Math.Sqrt(5)) / 2;
            double fraction = 2 - goldenRatio;
            // The interval shrinks by a factor of φ each iteration, so after 60 iterations it is
            // about 3e−13 of its starting width.
            for (int iteration = 0; iteration < 60; iteration++)
            {
                double left = low + fraction * (high - low);
                double right = high - fraction * (high - low);
                double leftArea = this.EvaluateCutArea(boundary, direction, origin, cutSidePoint, targetArea, left);
                double rightArea = this.EvaluateCutArea(boundary, direction, origin, cutSidePoint, targetArea, right);
                double leftError = leftArea > 0 ? Math.Abs(leftArea - targetArea) : double.MaxValue;
                double rightError = rightArea > 0 ? Math.Abs(rightArea - targetArea) : double.MaxValue;
                if (leftError < bestError)
                {
                    bestError = leftError;
                    best = left;
                }

                if (rightError < bestError)
                {
                    bestError = rightError;
                    best = right;
                }

                // Keeps the side with the smaller error: when the left probe is better, the part
                // beyond the right probe is dropped; otherwise the part before the left probe is
                // dropped.
                if (leftError < rightError)
                {
                    high = right;
                }
                else
                {
                    low = left;
                }
            }

            log.Add(StringTable.cnZ() + bestError.ToString() + StringTable.cnW());
            if (!(bestError < double.MaxValue))
            {
                return null;
            }

            return best;
        }

        /// <summary>
        /// Turns a perimeter distance into an anchor and returns the cut piece's area. It returns
        /// −1 when the line through the anchor does not meet the boundary at exactly two points,
        /// and callers treat any value of 0 or below as invalid.
        /// </summary>
        private double EvaluateCutArea(IReadOnlyList<ScPoint> boundary, ScPoint direction, ScPoint origin, ScPoint cutSidePoint, double targetArea, double distance)
        {
            ScPoint anchor = PointAtDistance(boundary, distance);
            PartitionSplitResult split = this.SplitAlongDirection(boundary, anchor, direction, origin, cutSidePoint, targetArea, new List<string>(), false);
            if (!split.Success)
            {
                return -1;
            }

            return split.CutArea;
        }

        /// <summary>
        /// Follows the same sample-then-zoom pattern as RefineBySampling with finer settings: 239
        /// coarse samples at perimeter/240, then five zoom passes of 61 samples each, dividing step
        /// by 8 after every pass.
        /// </summary>
        private double? SolveAlongGuide(IReadOnlyList<ScPoint> boundary, IReadOnlyList<ScPoint> guideLine, double targetArea, ScPoint origin, ScPoint cutSidePoint, List<string> log)
        {
            log.Add(StringTable.cnz());
            double perimeter = Perimeter(boundary);
            double best = 0;
            double bestError = double.MaxValue;
            int validSamples = 0;
            for (int sample = 1; sample < 240; sample++)
            {
                double distance = perimeter * sample / 240.0;
                double area = this.EvaluateGuideCutArea(boundary, guideLine, origin, cutSidePoint, targetArea, distance);
                if (area <= 0)
                {
                    continue;
                }

                validSamples++;
                double error = Math.Abs(area - targetArea);
                if (error < bestError)
                {
                    bestError = error;
                    best = distance;
                }
            }

            log.Add(StringTable.cOA() + validSamples + StringTable.cOa());
            // With no valid coarse sample there is no distance to zoom around, so the search
            // returns null at once.
            if (validSamples == 0)
            {
                return null;
            }

            double step = perimeter / 240.0;
            for (int pass = 0; pass < 5; pass++)
            {
                double from = Math.Max(0, best - step);
                double to = Math.Min(perimeter, best + step);
                for (int sample = 0; sample <= 60; sample++)
                {
                    double distance = from + (to - from) * sample / 60.0;
                    double area = this.EvaluateGuideCutArea(boundary, guideLine, origin, cutSidePoint, targetArea, distance);
                    if (area <= 0)
                    {
                        continue;
                    }

                    double error = Math.Abs(area - targetArea);
                    if (error < bestError)
                    {
                        bestError = error;
                        best = distance;
                    }
                }

                step /= 8;
            }

            log.Add(StringTable.cOB() + bestError.ToString() + StringTable.cnW());
            if (!(bestError < double.MaxValue))
            {
                return null;
            }

            return best;
        }

        /// <summary>
        /// Like EvaluateCutArea, except that the cut direction is the guide normal at the anchor.
        /// It returns −1 when the guide has no usable segment or the split fails.
        /// </summary>
        private double EvaluateGuideCutArea(IReadOnlyList<ScPoint> boundary, IReadOnlyList<ScPoint> guideLine, ScPoint origin, ScPoint cutSidePoint, double targetArea, double distance)
        {
            ScPoint anchor = PointAtDistance(boundary, distance);
            if (!this.TryGetNearestEdgeFrame(anchor, guideLine, out _, out ScPoint normal, out _))
            {
                return -1;
            }

            PartitionSplitResult split = this.SplitAlongDirection(boundary, anchor, normal, origin, cutSidePoint, targetArea, new List<string>(), false);
            if (!split.Success)
            {
                return -1;
            }

            return split.CutArea;
        }

        /// <summary>
        /// Finds the guide segment nearest to point and returns its unit tangent and a unit normal
        /// turned toward point. dot reports tangent·normal for logging.
        /// </summary>
        public bool TryGetNearestEdgeFrame(ScPoint point, IReadOnlyList<ScPoint> guideLine, out ScPoint tangent, out ScPoint normal, out double dot)
        {
            tangent = default;
            normal = default;
            dot = 0;
            if (guideLine.Count < 2)
            {
                return false;
            }

            double bestDistance = double.MaxValue;
            ScPoint nearest = default;
            ScPoint bestTangent = default;
            for (int index = 0; index < guideLine.Count - 1; index++)
            {
                ScPoint segmentStart = guideLine[index];
                ScPoint segmentEnd = guideLine[index + 1];
                ScPoint direction = Normalize(Subtract(segmentEnd, segmentStart));
                // Zero-length guide segments normalize to (0,0) and are skipped.
                if (Length(direction) <= 0)
                {
                    continue;
                }

                ScPoint closest = ClosestPointOnSegment(point, segmentStart, segmentEnd);
                double distance = SquaredDistance(point, closest);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    nearest = closest;
                    bestTangent = direction;
                }
            }

            // If every segment was degenerate, bestTangent keeps its default, which has zero
            // length, and the method fails.
            if (Length(bestTangent) <= 0)
            {
                return false;
            }

            tangent = bestTangent;
            // The normal is the tangent rotated counter-clockwise by 90°: tangent (1,0) gives
            // (0,1).
            normal = Normalize(new ScPoint(-bestTangent.PreciseY, bestTangent.PreciseX, 0));
            ScPoint toPoint = Subtract(point, nearest);
            // A negative cross product puts the point clockwise of the tangent, so the normal is
            // flipped toward it. Tangent (1,0) with the point at (5,−2) and nearest point (5,0)
            // gives cross −2 and normal (0,−1). A point exactly on the guide keeps the
            // counter-clockwise normal.
            if (bestTangent.PreciseX * toPoint.PreciseY - bestTangent.PreciseY * toPoint.PreciseX < 0)
            {
                normal = Scale(normal, -1);
            }

            dot = tangent.PreciseX * normal.PreciseX + tangent.PreciseY * normal.PreciseY;
            return true;
        }

        /// <summary>
        /// Splits along the infinite line through lineStart and lineEnd, anchored at their
        /// midpoint, so the returned endpoints are the boundary crossings rather than the inputs. A
        /// targetArea of 0 makes the last tie-break favour the smaller piece.
        /// </summary>
        public bool TrySplitAcrossLine(IReadOnlyList<ScPoint> boundary, ScPoint lineStart, ScPoint lineEnd, ScPoint cutSidePoint, out LineSplit split)
        {
            split = default;
            if (boundary.Count < 3 || SquaredDistance(lineStart, lineEnd) <= 1e-06)
            {
                return false;
            }

            var middle = new ScPoint((lineStart.PreciseX + lineEnd.PreciseX) / 2, (lineStart.PreciseY + lineEnd.PreciseY) / 2, 0);
            ScPoint direction = Normalize(Subtract(lineEnd, lineStart));
            PartitionSplitResult result = this.SplitAlongDirection(boundary, middle, direction, boundary[0], cutSidePoint, 0, new List<string>(), false);
            if (!result.Success)
            {
                return false;
            }

            split = new LineSplit(result.LineStart, result.LineEnd, result.CutArea, result.RemainderArea);
            return true;
        }

        /// <summary>
        /// Edge i runs from boundary[i] to boundary[i+1], wrapping at the end. A tie keeps the
        /// lower index, and fewer than two points give −1.
        /// </summary>
        public int FindNearestEdgeIndex(IReadOnlyList<ScPoint> boundary, ScPoint point)
        {
            if (boundary.Count < 2)
            {
                return -1;
            }

            int nearestIndex = -1;
            double nearestDistance = double.MaxValue;
            for (int index = 0; index < boundary.Count; index++)
            {
                double distance = DistanceToSegment(point, boundary[index], boundary[(index + 1) % boundary.Count]);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestIndex = index;
                }
            }

            return nearestIndex;
        }

        /// <summary>
        /// Grows a contiguous run of edge indices around the closed boundary, accepting an edge
        /// only if it directly precedes the first or follows the last. With four vertices and run
        /// [2,3], edge 1 is inserted at the front, edge 0 is appended because 3+1 wraps to 0, and 2
        /// or 3 are refused.
        /// </summary>
        public bool TryAppendAdjacentEdge(List<int> edges, int edgeIndex, int vertexCount)
        {
            if (edgeIndex < 0 || vertexCount <= 0)
            {
                return false;
            }

            // The first edge starts the run without any adjacency check.
            if (edges.Count == 0)
            {
                edges.Add(edgeIndex);
                return true;
            }

            int firstEdge = edges[0];
            int lastEdge = edges[edges.Count - 1];
            if (edgeIndex == Wrap(firstEdge - 1, vertexCount))
            {
                edges.Insert(0, edgeIndex);
                return true;
            }

            if (edgeIndex == Wrap(lastEdge + 1, vertexCount))
            {
                edges.Add(edgeIndex);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the vertex path that the edge run covers: the start vertex of each edge, plus the
        /// end vertex of the last edge. Near-duplicates are merged afterwards. Edges [1,2] on a
        /// square A,B,C,D give B,C,D.
        /// </summary>
        public IReadOnlyList<ScPoint> GetEdgeChain(IReadOnlyList<ScPoint> boundary, IReadOnlyList<int> edges)
        {
            if (boundary.Count < 2 || edges.Count == 0)
            {
                return Array.Empty<ScPoint>();
            }

            var chain = new List<ScPoint>();
            foreach (int edge in edges)
            {
                chain.Add(boundary[Wrap(edge, boundary.Count)]);
            }

            int lastEdge = Wrap(edges[edges.Count - 1], boundary.Count);
            chain.Add(boundary[(lastEdge + 1) % boundary.Count]);
            return RemoveDuplicateVertices(chain);
        }

        /// <summary>
        /// Uses the reference point's distance from the chain as the offset, so the offset line
        /// passes at that distance; a point on the chain falls back to 0.1. A failed strip
        /// measurement is reported as area 0 rather than as failure.
        /// </summary>
        public bool TryComputeOffset(IReadOnlyList<ScPoint> boundary, IReadOnlyList<int> edges, ScPoint referencePoint, out StripOffset offset)
        {
            offset = default;
            IReadOnlyList<ScPoint> chain = this.GetEdgeChain(boundary, edges);
            if (chain.Count < 2)
            {
                return false;
            }

            double distance = DistanceToPolyline(referencePoint, chain);
            if (distance <= 0)
            {
                distance = .1;
            }

            if (!this.TryBuildOffsetLine(boundary, edges, referencePoint, distance, out IReadOnlyList<ScPoint> offsetLine, out _, out _))
            {
                return false;
            }

            if (!TryComputeStripArea(chain, offsetLine, out double stripArea))
            {
                stripArea = 0;
            }

            offset = new StripOffset(chain, offsetLine, distance, stripArea);
            return true;
        }

        /// <summary>
        /// Builds the offset line at exactly the given distance with no area target; passing 0 as
        /// the target leaves the target gap at 0.
        /// </summary>
        public PartitionOffsetSolveResult SolveOffsetArea(IReadOnlyList<ScPoint> boundary, IReadOnlyList<int> edges, ScPoint referencePoint, double offsetDistance)
        {
            var log = new List<string>();
            log.Add(StringTable.cOb());
            log.Add(StringTable.cOC());
            log.Add(StringTable.cOc());
            return this.BuildOffsetResult(boundary, edges, referencePoint, offsetDistance, 0, log);
        }

        /// <summary>
        /// Searches for the offset distance whose strip area matches targetArea, then rebuilds and
        /// reports the result at that distance. The target must be positive and below the
        /// boundary's total area.
        /// </summary>
        public PartitionOffsetSolveResult SolveOffsetWithTolerance(IReadOnlyList<ScPoint> boundary, IReadOnlyList<int> edges, ScPoint referencePoint, double initialOffset, double targetArea)
        {
            var log = new List<string>();
            log.Add(StringTable.cOD());
            log.Add(StringTable.cOC());
            log.Add(StringTable.cOd());
            log.Add(StringTable.cOE() + targetArea.ToString() + StringTable.bQk());
            double totalArea = Math.Abs(this.bearingMath.ComputeSignedArea(boundary));
            log.Add(StringTable.cOe() + totalArea.ToString() + StringTable.bQk());
            if (targetArea <= 0)
            {
                return PartitionOffsetSolveResult.Failure(StringTable.cOF(), log);
            }

            if (targetArea >= totalArea)
            {
                return PartitionOffsetSolveResult.Failure(StringTable.cOf() + targetArea.ToString() + StringTable.cOG() + totalArea.ToString() + StringTable.bKp(), log);
            }

            if (!this.SolveOffsetDistance(boundary, edges, referencePoint, initialOffset, targetArea, log, out double offset, out double achievedArea))
            {
                return PartitionOffsetSolveResult.Failure(StringTable.cOg(), log);
            }

            log.Add(StringTable.cOH() + offset.ToString() + StringTable.cOh() + targetArea.ToString() + StringTable.cOI() + achievedArea.ToString() + StringTable.cOi());
            return this.BuildOffsetResult(boundary, edges, referencePoint, offset, targetArea, log);
        }

        /// <summary>
        /// Shared by both offset solves. It checks the inputs, builds the chain and the offset
        /// line, and measures the strip between them. The remainder is the total area minus the
        /// strip, floored at 0.
        /// </summary>
        private PartitionOffsetSolveResult BuildOffsetResult(IReadOnlyList<ScPoint> boundary, IReadOnlyList<int> edges, ScPoint referencePoint, double offset, double targetArea, List<string> log)
        {
            double totalArea = Math.Abs(this.bearingMath.ComputeSignedArea(boundary));
            log.Add(StringTable.cOe() + totalArea.ToString() + StringTable.bQk());
            log.Add(StringTable.cOJ() + offset.ToString());
            if (boundary.Count < 3 || totalArea <= .001)
            {
                return PartitionOffsetSolveResult.Failure(StringTable.cOj(), log);
            }

            if (edges.Count == 0)
            {
                return PartitionOffsetSolveResult.Failure(StringTable.cOK(), log);
            }

            if (offset <= 0)
            {
                return PartitionOffsetSolveResult.Failure(StringTable.cLP(), log);
            }

            IReadOnlyList<ScPoint> chain = this.GetEdgeChain(boundary, edges);
            if (chain.Count < 2)
            {
                return PartitionOffsetSolveResult.Failure(StringTable.cOk(), log);
            }

            if (!this.TryBuildOffsetLine(boundary, edges, referencePoint, offset, out IReadOnlyList<ScPoint> offsetLine, out double signedOffset, out string error))
            {
                return PartitionOffsetSolveResult.Failure(error, log);
            }

            if (!TryComputeStripArea(chain, offsetLine, out double stripArea))
            {
                return PartitionOffsetSolveResult.Failure(StringTable.cOL(), log);
            }

            double remainderArea = Math.Max(0, totalArea - stripArea);
            // The target gap is computed only when a target was given; otherwise it is 0 and is
            // not logged.
            double targetGap = targetArea > 0 ? Math.Abs(stripArea - targetArea) : 0;
            log.Add(StringTable.cOl() + referencePoint.X.ToString() + StringTable.iR() + referencePoint.Y.ToString() + StringTable.Bbb());
            log.Add(StringTable.cOM() + signedOffset.ToString());
            log.Add(StringTable.cOm() + stripArea.ToString() + StringTable.bQk());
            log.Add(StringTable.cni() + remainderArea.ToString() + StringTable.bQk());
            if (targetArea > 0)
            {
                log.Add(StringTable.cON() + targetGap.ToString() + StringTable.bQk());
            }

            log.Add(StringTable.cOn() + offsetLine.Count);
            // Returns offset as the requested magnitude and signedOffset with the chosen side
            // applied, along with the chain used for the strip.
            return new PartitionOffsetSolveResult(true, StringTable.cOO(), log, new ScPolyline(offsetLine, StringTable.cNn(), StringTable.bHx(), StringTable.bHv(), -1, false, 0, null, null), chain, offset, signedOffset, stripArea, remainderArea, totalArea, targetGap);
        }

        /// <summary>
        /// Works in two phases. It doubles the offset from max(0.01, initialOffset) until the strip
        /// area reaches the target or a size limit is hit, then bisects between the last two
        /// offsets. Both phases treat the strip area as growing with the offset.
        /// </summary>
        private bool SolveOffsetDistance(IReadOnlyList<ScPoint> boundary, IReadOnlyList<int> edges, ScPoint referencePoint, double initialOffset, double targetArea, List<string> log, out double offset, out double achievedArea)
        {
            offset = 0;
            achievedArea = 0;
            // The tolerance is 0.01 or one millionth of the target, whichever is larger: a target
            // of 50,000 gives 0.05.
            double tolerance = Math.Max(.01, targetArea * .000001);
            double low = 0;
            double high = Math.Max(.01, initialOffset);
            double bestOffset = 0;
            double bestArea = 0;
            // If even the first offset cannot be built or measured, the whole search fails.
            if (!this.TryMeasureOffsetArea(boundary, edges, referencePoint, high, out double area))
            {
                return false;
            }

            bestOffset = high;
            bestArea = area;
            // The limit is the largest of 100 times the boundary diagonal, 100 times the chain
            // length, 1000, and 1024 times the initial offset.
            double limit = SearchLimit(boundary, this.GetEdgeChain(boundary, edges), initialOffset);
            // Each doubling moves low up to the previous high. Starting at 2 with a target reached
            // between offsets 8 and 16, the probes are 2, 4, 8 and 16, leaving [8,16] for
            // bisection. At most 30 doublings run.
            for (int attempt = 0; area < targetArea - tolerance && high < limit && attempt < 30; attempt++)
            {
                low = high;
                high = Math.Min(high * 2, limit);
                if (!this.TryMeasureOffsetArea(boundary, edges, referencePoint, high, out area))
                {
                    return false;
                }

                if (Math.Abs(area - targetArea) < Math.Abs(bestArea - targetArea))
                {
                    bestOffset = high;
                    bestArea = area;
                }
            }

            log.Add(StringTable.cOo() + high.ToString() + StringTable.cOP() + area.ToString() + StringTable.cOp() + limit.ToString() + StringTable.aRH());
            // An area still below the target at the limit means the target cannot be reached along
            // these edges.
            if (area < targetArea - tolerance)
            {
                return false;
            }

            for (int iteration = 0; iteration < 60; iteration++)
            {
                double middle = (low + high) * .5;
                if (middle <= 0)
                {
                    break;
                }

                if (!this.TryMeasureOffsetArea(boundary, edges, referencePoint, middle, out double middleArea))
                {
                    return false;
                }

                if (Math.Abs(middleArea - targetArea) < Math.Abs(bestArea - targetArea))
                {
                    bestOffset = middle;
                    bestArea = middleArea;
                }

                // Bisection keeps the target between the bounds, moving low up when the midpoint
                // area falls short and high down otherwise.
                if (middleArea < targetArea)
                {
                    low = middle;
                }
                else
                {
                    high = middle;
                }

                // Stops early once the best area is within tolerance and the bracket is narrower
                // than one millionth of the best offset (at least 1e-6).
                if (Math.Abs(bestArea - targetArea) <= tolerance && Math.Abs(high - low) <= Math.Max(.000001, bestOffset * .000001))
                {
                    break;
                }
            }

            // The result is the best offset seen in either phase, which is not necessarily the
            // last midpoint.
            offset = bestOffset;
            achievedArea = bestArea;
            return offset > 0;
        }

        /// <summary>
        /// Builds the offset line for one probe and returns the area between it and the chain. A
        /// construction failure fails the whole offset search.
        /// </summary>
        private bool TryMeasureOffsetArea(IReadOnlyList<ScPoint> boundary, IReadOnlyList<int> edges, ScPoint referencePoint, double offset, out double area)
        {
            area = 0;
            IReadOnlyList<ScPoint> chain = this.GetEdgeChain(boundary, edges);
            if (chain.Count < 2 || !this.TryBuildOffsetLine(boundary, edges, referencePoint, offset, out IReadOnlyList<ScPoint> offsetLine, out _, out _))
            {
                return false;
            }

            return TryComputeStripArea(chain, offsetLine, out area);
        }

        /// <summary>
        /// Works out which side of the chain the reference point lies on, shifts each chain edge by
        /// that signed distance, joins the shifted edges, and moves the ends onto the boundary.
        /// </summary>
        private bool TryBuildOffsetLine(IReadOnlyList<ScPoint> boundary, IReadOnlyList<int> edges, ScPoint referencePoint, double offset, out IReadOnlyList<ScPoint> offsetLine, out double signedOffset, out string error)
        {
            offsetLine = Array.Empty<ScPoint>();
            signedOffset = 0;
            error = string.Empty;
            if (boundary.Count < 3 || edges.Count == 0)
            {
                error = StringTable.cOQ();
                return false;
            }

            IReadOnlyList<ScPoint> chain = this.GetEdgeChain(boundary, edges);
            if (chain.Count < 2)
            {
                error = StringTable.cOk();
                return false;
            }

            signedOffset = SignedOffset(chain, referencePoint, offset);
            if (!this.TryOffsetEdges(boundary, edges, signedOffset, out offsetLine))
            {
                error = StringTable.cOq();
                return false;
            }

            // Consecutive points within 0.001 are merged, for instance when a joined corner
            // coincides with a moved end.
            offsetLine = RemoveConsecutiveDuplicates(offsetLine);
            if (offsetLine.Count < 2)
            {
                error = StringTable.cOq();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shifts each edge to its left by offset, or to its right when offset is negative.
        /// Consecutive shifted edges are joined at their line intersections. The ends come from
        /// intersecting the first and last shifted edges with the boundary edges just before and
        /// after the run.
        /// </summary>
        private bool TryOffsetEdges(IReadOnlyList<ScPoint> boundary, IReadOnlyList<int> edges, double offset, out IReadOnlyList<ScPoint> offsetLine)
        {
            offsetLine = Array.Empty<ScPoint>();
            var offsetSegments = new List<(ScPoint Start, ScPoint End)>();
            foreach (int edge in edges)
            {
                int index = Wrap(edge, boundary.Count);
                ScPoint edgeStart = boundary[index];
                ScPoint edgeEnd = boundary[(index + 1) % boundary.Count];
                // A zero-length edge cannot be offset, and it fails the whole line.
                if (!TryOffsetSegment(edgeStart, edgeEnd, offset, out ScPoint shiftedStart, out ScPoint shiftedEnd))
                {
                    return false;
                }

                offsetSegments.Add((shiftedStart, shiftedEnd));
            }

            if (offsetSegments.Count == 0)
            {
                return false;
            }

            // previousIndex and nextIndex are the boundary edges adjoining the run; for a run
            // covering the whole boundary they are the run's own last and first edges.
            int previousIndex = Wrap(edges[0] - 1, boundary.Count);
            int nextIndex = Wrap(edges[edges.Count - 1] + 1, boundary.Count);
            ScPoint previousStart = boundary[previousIndex];
            ScPoint previousEnd = boundary[(previousIndex + 1) % boundary.Count];
            ScPoint nextStart = boundary[nextIndex];
            ScPoint nextEnd = boundary[(nextIndex + 1) % boundary.Count];
            // The start is where the first shifted edge meets the line of the preceding boundary
            // edge, so the offset line begins on that neighbour. Parallel lines fail.
            if (!TryIntersectLines(previousStart, previousEnd, offsetSegments[0].Start, offsetSegments[0].End, out ScPoint firstPoint))
            {
                return false;
            }

            var points = new List<ScPoint> { firstPoint };
            for (int index = 0; index < offsetSegments.Count - 1; index++)
            {
                // Parallel consecutive shifted edges, which come from collinear chain edges, have
                // no intersection, so the end of the earlier shifted edge becomes the corner.
                if (!TryIntersectLines(offsetSegments[index].Start, offsetSegments[index].End, offsetSegments[index + 1].Start, offsetSegments[index + 1].End, out ScPoint corner))
                {
                    corner = offsetSegments[index].End;
                }

                points.Add(corner);
            }

            if (!TryIntersectLines(offsetSegments[offsetSegments.Count - 1].Start, offsetSegments[offsetSegments.Count - 1].End, nextStart, nextEnd, out ScPoint lastPoint))
            {
                return false;
            }

            points.Add(lastPoint);
            // The end points found above are then moved onto the neighbouring edges or, failing
            // that, onto the nearest boundary crossing.
            ClampEndsToBoundary(points, boundary, edges);
            offsetLine = points;
            return true;
        }

        /// <summary>
        /// Each end is first extended forward onto its adjoining neighbour edge. If that misses the
        /// edge segment, the nearest crossing of the end's line with any boundary edge is used; if
        /// both fail, the end stays where it is.
        /// </summary>
        private static void ClampEndsToBoundary(List<ScPoint> line, IReadOnlyList<ScPoint> boundary, IReadOnlyList<int> edges)
        {
            if (line.Count < 2 || boundary.Count < 3 || edges.Count == 0)
            {
                return;
            }

            int previousEdge = Wrap(edges[0] - 1, boundary.Count);
            int nextEdge = Wrap(edges[edges.Count - 1] + 1, boundary.Count);
            // The || runs the general search only when the neighbour-edge attempt fails, and both
            // calls write to the same out variable.
            if (TryExtendEndToEdge(line, boundary, previousEdge, true, out ScPoint start) || TryExtendEndToBoundary(line, boundary, true, out start))
            {
                line[0] = start;
            }

            if (TryExtendEndToEdge(line, boundary, nextEdge, false, out ScPoint end) || TryExtendEndToBoundary(line, boundary, false, out end))
            {
                line[line.Count - 1] = end;
            }
        }

        /// <summary>
        /// The probe line spans reach on both sides of the end, so a crossing behind the end also
        /// counts. The crossing nearest the end wins, which can pull an overshooting end back onto
        /// the boundary.
        /// </summary>
        private static bool TryExtendEndToBoundary(IReadOnlyList<ScPoint> line, IReadOnlyList<ScPoint> boundary, bool atStart, out ScPoint point)
        {
            point = default;
            if (line.Count < 2 || boundary.Count < 2)
            {
                return false;
            }

            ScPoint end = atStart ? line[0] : line[line.Count - 1];
            ScPoint inner = atStart ? line[1] : line[line.Count - 2];
            // outward points from the neighbouring line point to the end point. Coincident points
            // give a zero vector and fail.
            ScPoint outward = Normalize(Subtract(end, inner));
            if (Length(outward) <= 0)
            {
                return false;
            }

            double reach = Math.Max(1, Extent(boundary) * 2);
            ScPoint rayStart = Subtract(end, Scale(outward, reach));
            ScPoint rayEnd = Add(end, Scale(outward, reach));
            double bestDistance = double.MaxValue;
            var best = default(ScPoint);
            bool found = false;
            for (int index = 0; index < boundary.Count; index++)
            {
                ScPoint edgeStart = boundary[index];
                ScPoint edgeEnd = boundary[(index + 1) % boundary.Count];
                // Parameters in [0,1] with 1e-6 slack cover the whole span from rayStart to
                // rayEnd.
                if (TryIntersectLineWithSegment(rayStart, rayEnd, edgeStart, edgeEnd, out ScPoint hit, out double lineParameter, out _) && lineParameter >= -.000001 && lineParameter <= 1.000001)
                {
                    double distance = Distance(end, hit);
                    if (distance < bestDistance)
                    {
                        best = hit;
                        bestDistance = distance;
                        found = true;
                    }
                }
            }

            if (!found)
            {
                return false;
            }

            point = best;
            return true;
        }

        /// <summary>
        /// Looks only forward: parameters in [0,1] on end→end+outward·reach accept hits at or
        /// beyond the end, never behind it.
        /// </summary>
        private static bool TryExtendEndToEdge(IReadOnlyList<ScPoint> line, IReadOnlyList<ScPoint> boundary, int edgeIndex, bool atStart, out ScPoint point)
        {
            point = default;
            if (line.Count < 2 || boundary.Count < 2)
            {
                return false;
            }

            int index = Wrap(edgeIndex, boundary.Count);
            ScPoint end = atStart ? line[0] : line[line.Count - 1];
            ScPoint inner = atStart ? line[1] : line[line.Count - 2];
            ScPoint outward = Normalize(Subtract(end, inner));
            if (Length(outward) <= 0)
            {
                return false;
            }

            double reach = Math.Max(1, Extent(boundary) * 2);
            ScPoint rayEnd = Add(end, Scale(outward, reach));
            ScPoint edgeStart = boundary[index];
            ScPoint edgeEnd = boundary[(index + 1) % boundary.Count];
            if (!TryIntersectLineWithSegment(end, rayEnd, edgeStart, edgeEnd, out ScPoint hit, out double lineParameter, out _))
            {
                return false;
            }

            if (lineParameter < -.000001 || lineParameter > 1.000001)
            {
                return false;
            }

            point = hit;
            return true;
        }

        /// <summary>
        /// Builds a closed polygon from the first offset point, the chain forwards, the last offset
        /// point, and then the inner offset points backwards, and takes its shoelace area. Chain
        /// (0,0)-(10,0) with offset line (0,2)-(10,2) gives (0,2),(0,0),(10,0),(10,2) and area 20.
        /// </summary>
        private static bool TryComputeStripArea(IReadOnlyList<ScPoint> chain, IReadOnlyList<ScPoint> offsetLine, out double area)
        {
            area = 0;
            if (chain.Count < 2 || offsetLine.Count < 2)
            {
                return false;
            }

            var polygon = new List<ScPoint>();
            AppendDistinct(polygon, offsetLine[0]);
            foreach (ScPoint point in chain)
            {
                AppendDistinct(polygon, point);
            }

            AppendDistinct(polygon, offsetLine[offsetLine.Count - 1]);
            for (int index = offsetLine.Count - 2; index >= 1; index--)
            {
                AppendDistinct(polygon, offsetLine[index]);
            }

            if (polygon.Count < 3)
            {
                return false;
            }

            area = Math.Abs(ShoelaceArea(polygon));
            // An area of 1e-6 or less counts as failure.
            return area > .000001;
        }

        /// <summary>
        /// Returns +|offset| when the reference point lies left of the nearest chain edge or on its
        /// line, and −|offset| when it lies right, matching TryOffsetSegment's leftward shift.
        /// Direction (1,0), reference (5,3) and nearest point (5,0) give cross 3, so the edge
        /// shifts toward y = 3.
        /// </summary>
        private static double SignedOffset(IReadOnlyList<ScPoint> chain, ScPoint referencePoint, double offset)
        {
            double magnitude = Math.Abs(offset);
            if (magnitude <= 0 || !TryFindNearestEdge(chain, referencePoint, out ScPoint direction, out ScPoint nearest))
            {
                return magnitude;
            }

            ScPoint toReference = Subtract(referencePoint, nearest);
            double cross = direction.PreciseX * toReference.PreciseY - direction.PreciseY * toReference.PreciseX;
            if (Math.Abs(cross) <= .000000001)
            {
                return magnitude;
            }

            return cross >= 0 ? magnitude : -magnitude;
        }

        /// <summary>
        /// Scans the open segments of the point list with no closing edge. direction defaults to
        /// (1,0) and is replaced by the nearest segment's unit direction.
        /// </summary>
        private static bool TryFindNearestEdge(IReadOnlyList<ScPoint> points, ScPoint referencePoint, out ScPoint direction, out ScPoint nearest)
        {
            direction = new ScPoint(1f, 0f, 0f);
            nearest = default;
            if (points.Count < 2)
            {
                return false;
            }

            double bestDistance = double.MaxValue;
            bool found = false;
            for (int index = 0; index < points.Count - 1; index++)
            {
                ScPoint segmentStart = points[index];
                ScPoint segmentEnd = points[index + 1];
                ScPoint closest = ClosestPointOnSegment(referencePoint, segmentStart, segmentEnd);
                double distance = SquaredDistance(closest, referencePoint);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    nearest = closest;
                    direction = Normalize(Subtract(segmentEnd, segmentStart));
                    found = true;
                }
            }

            return found;
        }

        private static bool TryOffsetSegment(ScPoint start, ScPoint end, double offset, out ScPoint shiftedStart, out ScPoint shiftedEnd)
        {
            shiftedStart = default;
            shiftedEnd = default;
            ScPoint direction = Normalize(Subtract(end, start));
            if (Length(direction) <= 0)
            {
                return false;
            }

            // The shift vector is the left unit normal (−dy, dx) times offset, and both endpoints
            // move by it.
            ScPoint shift = Scale(new ScPoint(-direction.PreciseY, direction.PreciseX, 0), offset);
            shiftedStart = Add(start, shift);
            shiftedEnd = Add(end, shift);
            return true;
        }

        /// <summary>
        /// Intersects two infinite lines, not segments, using the parameter along the first. First
        /// (0,0)-(1,0) and second (2,−1)-(2,1) give denominator 2, parameter 2 and point (2,0).
        /// Near-parallel lines, with |cross| at most 1e−10, fail.
        /// </summary>
        private static bool TryIntersectLines(ScPoint firstStart, ScPoint firstEnd, ScPoint secondStart, ScPoint secondEnd, out ScPoint intersection)
        {
            intersection = default;
            double firstDx = firstEnd.PreciseX - firstStart.PreciseX;
            double firstDy = firstEnd.PreciseY - firstStart.PreciseY;
            double secondDx = secondEnd.PreciseX - secondStart.PreciseX;
            double secondDy = secondEnd.PreciseY - secondStart.PreciseY;
            double denominator = firstDx * secondDy - firstDy * secondDx;
            if (Math.Abs(denominator) <= .0000000001)
            {
                return false;
            }

            double offsetX = secondStart.PreciseX - firstStart.PreciseX;
            double offsetY = secondStart.PreciseY - firstStart.PreciseY;
            double parameter = (offsetX * secondDy - offsetY * secondDx) / denominator;
            intersection = new ScPoint(firstStart.PreciseX + parameter * firstDx, firstStart.PreciseY + parameter * firstDy, 0);
            return true;
        }

        /// <summary>
        /// Returns the smallest distance to any open segment. Fewer than two points give 0, which
        /// TryComputeOffset replaces with 0.1.
        /// </summary>
        private static double DistanceToPolyline(ScPoint point, IReadOnlyList<ScPoint> polyline)
        {
            double nearest = double.MaxValue;
            for (int index = 0; index < polyline.Count - 1; index++)
            {
                nearest = Math.Min(nearest, DistanceToSegment(point, polyline[index], polyline[index + 1]));
            }

            return nearest == double.MaxValue ? 0 : nearest;
        }

        /// <summary>
        /// 외곽선과 직선을 기준으로 충분히 큰 탐색 범위를 계산합니다.
        /// </summary>
        private static double SearchLimit(IReadOnlyList<ScPoint> boundary, IReadOnlyList<ScPoint> chain, double offset)
        {
            // Extent 30, chain length 20 and offset 5 give max(3000, 2000, 1000, 5120) = 5120.
            double extent = Extent(boundary);
            double chainLength = 0;
            for (int index = 0; index < chain.Count - 1; index++)
            {
                chainLength += Distance(chain[index], chain[index + 1]);
            }

            return Math.Max(Math.Max(extent * 100, chainLength * 100), Math.Max(1000, offset * 1024));
        }

        /// <summary>
        /// 외곽선 점 묶음을 기반으로 도형 규모를 계산합니다.
        /// </summary>
        private static double Extent(IReadOnlyList<ScPoint> points)
        {
            // Returns the bounding-box diagonal, at least 1. Points spanning 3 by 4 give 5, an
            // empty list gives 1, and a tiny shape also gives 1.
            if (points.Count == 0)
            {
                return 1.0;
            }

            double minX = points.Min(point => point.PreciseX);
            double minY = points.Min(point => point.PreciseY);
            double maxX = points.Max(point => point.PreciseX);
            double maxY = points.Max(point => point.PreciseY);
            double width = maxX - minX;
            double height = maxY - minY;
            return Math.Max(1.0, Math.Sqrt((width * width) + (height * height)));
        }

        /// <summary>
        /// 음수이거나 큰 정점 인덱스를 다각형 범위 안으로 순환시켜 정규화합니다.
        /// </summary>
        private static int Wrap(int index, int count)
        {
            // C#'s % keeps the sign of the dividend, so −1 % 5 is −1 and becomes 4. A count of 0
            // throws DivideByZeroException.
            int wrapped = index % count;
            return wrapped >= 0 ? wrapped : wrapped + count;
        }

        /// <summary>
        /// 허용 오차 내에서 같은 꼭짓점을 하나로 정리해 연속 점열을 만듭니다.
        /// </summary>
        private static IReadOnlyList<ScPoint> RemoveConsecutiveDuplicates(IReadOnlyList<ScPoint> points)
        {
            // Unlike RemoveDuplicateVertices, this keeps a last point that matches the first,
            // because the offset line is open.
            var result = new List<ScPoint>();
            foreach (ScPoint point in points)
            {
                if (result.Count == 0 || Distance(result[result.Count - 1], point) > .001)
                {
                    result.Add(point);
                }
            }

            return result;
        }

        /// <summary>
        /// Drops a point within 0.001 of the last one appended, so shared chain and offset
        /// endpoints do not create zero-length polygon edges.
        /// </summary>
        private static void AppendDistinct(List<ScPoint> points, ScPoint point)
        {
            if (points.Count == 0 || Distance(points[points.Count - 1], point) > .001)
            {
                points.Add(point);
            }
        }

        /// <summary>
        /// 다각형을 순서대로 순회하며 신발끈 공식으로 부호 있는 면적을 계산합니다.
        /// </summary>
        private static double ShoelaceArea(IReadOnlyList<ScPoint> polygon)
        {
            if (polygon.Count == 0)
            {
                return 0;
            }

            // Coordinates are taken relative to the first vertex to limit floating-point loss with
            // large coordinate values; the shift does not change the area. The result is positive
            // for counter-clockwise order.
            double baseX = polygon[0].PreciseX;
            double baseY = polygon[0].PreciseY;
            double sum = 0;
            for (int index = 0; index < polygon.Count; index++)
            {
                ScPoint current = polygon[index];
                ScPoint next = polygon[(index + 1) % polygon.Count];
                sum += ((current.PreciseX - baseX) * (next.PreciseY - baseY)) - ((next.PreciseX - baseX) * (current.PreciseY - baseY));
            }

            return sum * .5;
        }

        /// <summary>
        /// 분리선으로 나뉜 두 조각의 면적과 경계 정보를 계산해 지정 면적에 가까운
        /// 분할 결과를 선택합니다.
        /// </summary>
        private PartitionSplitResult SplitAlongDirection(IReadOnlyList<ScPoint> boundary, ScPoint anchor, ScPoint direction, ScPoint origin, ScPoint cutSidePoint, double targetArea, List<string> log, bool writeLog = true)
        {
            // Draws a long line through anchor, requires exactly two boundary crossings, traces
            // the two pieces between them, and decides which piece is the cut.
            ScPoint unit = Normalize(direction);
            // A half-length of twice the perimeter ensures the line spans the whole polygon from
            // any anchor on or inside it.
            double reach = Math.Max(Perimeter(boundary) * 2, 1);
            ScPoint lineStart = Add(anchor, Scale(unit, -reach));
            ScPoint lineEnd = Add(anchor, Scale(unit, reach));
            List<PartitionCandidate> hits = this.FindIntersections(boundary, lineStart, lineEnd);
            // Concave outlines crossed four or more times, single touches and misses all fail
            // here. FindIntersections merges hits within 1e-6, so passing exactly through a vertex
            // counts once.
            if (hits.Count != 2)
            {
                if (writeLog)
                {
                    log.Add(StringTable.cOR() + hits.Count + StringTable.aRH());
                }

                return PartitionSplitResult.Failure(StringTable.cOr());
            }

            PartitionCandidate first = hits[0];
            PartitionCandidate second = hits[1];
            if (writeLog)
            {
                log.Add(StringTable.cOS() + first.Point.X.ToString() + StringTable.iR() + first.Point.Y.ToString() + StringTable.cOs() + second.Point.X.ToString() + StringTable.iR() + second.Point.Y.ToString() + StringTable.bKp());
            }

            // first→second follows the boundary forward from the first hit, and second→first
            // follows it forward from the second hit, so the two pieces together cover the
            // boundary and share the cut line as a side.
            IReadOnlyList<ScPoint> firstPiece = RemoveDuplicateVertices(TraceBetween(boundary, first, second));
            IReadOnlyList<ScPoint> secondPiece = RemoveDuplicateVertices(TraceBetween(boundary, second, first));
            if (firstPiece.Count < 3 || secondPiece.Count < 3)
            {
                return PartitionSplitResult.Failure(StringTable.cOT());
            }

            double firstArea = Math.Abs(this.bearingMath.ComputeSignedArea(firstPiece));
            double secondArea = Math.Abs(this.bearingMath.ComputeSignedArea(secondPiece));
            double totalArea = Math.Abs(this.bearingMath.ComputeSignedArea(boundary));
            // cutSidePoint is tested with tolerance 0.001 and origin with a looser 1. A point near
            // the cut line is near both pieces and so decides nothing.
            bool firstHasCutPoint = IsInsideOrNear(firstPiece, cutSidePoint, .001);
            bool secondHasCutPoint = IsInsideOrNear(secondPiece, cutSidePoint, .001);
            bool firstHasOrigin = IsInsideOrNear(firstPiece, origin, 1);
            bool secondHasOrigin = IsInsideOrNear(secondPiece, origin, 1);
            IReadOnlyList<ScPoint> cutPiece;
            IReadOnlyList<ScPoint> remainderPiece;
            double cutArea;
            double remainderArea;
            string reason;
            // Tests run in order: cutSidePoint decides if it lies in exactly one piece, otherwise
            // origin decides, otherwise the piece whose area is closer to targetArea becomes the
            // cut, with the first piece winning a tie.
            if (firstHasCutPoint && !secondHasCutPoint)
            {
                cutPiece = firstPiece;
                remainderPiece = secondPiece;
                cutArea = firstArea;
                remainderArea = secondArea;
                reason = StringTable.cOt();
            }
            else if (secondHasCutPoint && !firstHasCutPoint)
            {
                cutPiece = secondPiece;
                remainderPiece = firstPiece;
                cutArea = secondArea;
                remainderArea = firstArea;
                reason = StringTable.cOU();
            }
            else if (firstHasOrigin && !secondHasOrigin)
            {
                cutPiece = firstPiece;
                remainderPiece = secondPiece;
                cutArea = firstArea;
                remainderArea = secondArea;
                reason = StringTable.cOu();
            }
            else if (secondHasOrigin && !firstHasOrigin)
            {
                cutPiece = secondPiece;
                remainderPiece = firstPiece;
                cutArea = secondArea;
                remainderArea = firstArea;
                reason = StringTable.cOV();
            }
            else if (Math.Abs(firstArea - targetArea) <= Math.Abs(secondArea - targetArea))
            {
                cutPiece = firstPiece;
                remainderPiece = secondPiece;
                cutArea = firstArea;
                remainderArea = secondArea;
                reason = StringTable.cOv();
            }
            else
            {
                cutPiece = secondPiece;
                remainderPiece = firstPiece;
                cutArea = secondArea;
                remainderArea = firstArea;
                reason = StringTable.cOv();
            }

            if (writeLog)
            {
                log.Add(StringTable.cOW() + totalArea.ToString() + StringTable.cnI());
                log.Add(StringTable.cOw() + firstArea.ToString() + StringTable.cOX() + secondArea.ToString() + StringTable.cOx() + (firstArea + secondArea).ToString());
                log.Add(StringTable.cOY() + cutArea.ToString() + StringTable.cnI());
                log.Add(StringTable.cOy() + remainderArea.ToString() + StringTable.cnI());
                log.Add(StringTable.cOZ() + reason + StringTable.aRH());
            }

            // LineStart and LineEnd are the two boundary crossings, ordered by their position
            // along the unit direction.
            return new PartitionSplitResult(true, string.Empty, first.Point, second.Point, cutPiece, remainderPiece, cutArea, remainderArea);
        }

        /// <summary>
        /// 외곽선 변마다 직선을 검사해 선과 만나는 교차점을 구합니다.
        /// </summary>
        private List<PartitionCandidate> FindIntersections(IReadOnlyList<ScPoint> boundary, ScPoint lineStart, ScPoint lineEnd)
        {
            // Collects the crossings of the infinite line through lineStart and lineEnd with each
            // edge. A hit within 1e-6 of an earlier one is dropped, so a line through a shared
            // vertex counts once. Results are sorted by position along the line.
            var hits = new List<PartitionCandidate>();
            for (int index = 0; index < boundary.Count; index++)
            {
                ScPoint edgeStart = boundary[index];
                ScPoint edgeEnd = boundary[(index + 1) % boundary.Count];
                if (TryIntersectLineWithSegment(lineStart, lineEnd, edgeStart, edgeEnd, out ScPoint point, out double lineParameter, out double segmentParameter)
                    && !hits.Any(hit => Distance(hit.Point, point) <= .000001))
                {
                    hits.Add(new PartitionCandidate(point, index, lineParameter, segmentParameter));
                }
            }

            return hits.OrderBy(hit => hit.LineParameter).ToList();
        }

        /// <summary>
        /// 선과 선분이 만나는 점과 각각의 매개변수를 계산합니다.
        /// </summary>
        private static bool TryIntersectLineWithSegment(ScPoint lineStart, ScPoint lineEnd, ScPoint segmentStart, ScPoint segmentEnd, out ScPoint point, out double lineParameter, out double segmentParameter)
        {
            // The line parameter is unbounded, while the segment parameter must lie in [0,1] with
            // 1e-6 slack. Line (0,0)-(10,0) and segment (4,−1)-(4,1) give denominator 20,
            // lineParameter 0.4, segmentParameter 0.5 and point (4,0). Near-parallel inputs, with
            // |cross| at most 1e−9, fail.
            point = default;
            lineParameter = 0;
            segmentParameter = 0;
            double lineDx = lineEnd.PreciseX - lineStart.PreciseX;
            double lineDy = lineEnd.PreciseY - lineStart.PreciseY;
            double segmentDx = segmentEnd.PreciseX - segmentStart.PreciseX;
            double segmentDy = segmentEnd.PreciseY - segmentStart.PreciseY;
            double denominator = lineDx * segmentDy - lineDy * segmentDx;
            if (Math.Abs(denominator) <= .000000001)
            {
                return false;
            }

            double offsetX = segmentStart.PreciseX - lineStart.PreciseX;
            double offsetY = segmentStart.PreciseY - lineStart.PreciseY;
            lineParameter = (offsetX * segmentDy - offsetY * segmentDx) / denominator;
            segmentParameter = (offsetX * lineDy - offsetY * lineDx) / denominator;
            if (segmentParameter < -.000001 || segmentParameter > 1.000001)
            {
                return false;
            }

            point = new ScPoint(lineStart.PreciseX + lineParameter * lineDx, lineStart.PreciseY + lineParameter * lineDy, 0);
            return true;
        }

        /// <summary>
        /// 교차점으로 나뉜 외곽선 구간과 분리선을 결합해 한쪽 조각의 폐곡선을 만듭니다.
        /// </summary>
        private static IReadOnlyList<ScPoint> TraceBetween(IReadOnlyList<ScPoint> boundary, PartitionCandidate from, PartitionCandidate to)
        {
            // Starts at the from hit, walks the boundary vertices after from's edge up to and
            // including the start vertex of to's edge, and ends at the to hit. On square A,B,C,D
            // with from on edge 0 and to on edge 2, the piece is from, B, C, to.
            var piece = new List<ScPoint> { from.Point };
            int index = (from.SegmentIndex + 1) % boundary.Count;
            int stop = (to.SegmentIndex + 1) % boundary.Count;
            // guard caps the walk at count+2 steps. Two hits on the same edge stop the walk
            // immediately, leaving only two points, which SplitAlongDirection rejects.
            int guard = boundary.Count + 2;
            while (index != stop && guard-- > 0)
            {
                piece.Add(boundary[index]);
                index = (index + 1) % boundary.Count;
            }

            piece.Add(to.Point);
            return piece;
        }

        /// <summary>
        /// 분할할 면적이 0보다 크고 전체 면적보다 작도록 도형과 면적을 검증합니다.
        /// </summary>
        private bool ValidateTargetArea(IReadOnlyList<ScPoint> boundary, double targetArea, out string error, out double totalArea)
        {
            // totalArea is set even on failure, so the caller can use it in its messages.
            totalArea = Math.Abs(this.bearingMath.ComputeSignedArea(boundary));
            if (boundary.Count < 3 || totalArea <= .001)
            {
                error = StringTable.cOz();
                return false;
            }

            if (targetArea <= 0)
            {
                error = StringTable.cLT();
                return false;
            }

            if (targetArea >= totalArea)
            {
                error = StringTable.coA() + targetArea.ToString() + StringTable.coa() + totalArea.ToString() + StringTable.bKp();
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// 주어진 도형의 무게중심을 계산합니다. 면적이 0에 가까우면 점들의 평균을 사용합니다.
        /// </summary>
        public ScPoint ComputeCentroid(IReadOnlyList<ScPoint> polygon)
        {
            // Polygon centroid from cx = Σ(xi+xi+1)·cross/(6A); the sign of A cancels, so winding
            // does not matter. The unit square (0,0),(1,0),(1,1),(0,1) gives A = 1 and centroid
            // (0.5,0.5). An empty list makes Average throw.
            double area = 0;
            double sumX = 0;
            double sumY = 0;
            for (int index = 0; index < polygon.Count; index++)
            {
                ScPoint current = polygon[index];
                ScPoint next = polygon[(index + 1) % polygon.Count];
                double cross = (current.PreciseX * next.PreciseY) - (next.PreciseX * current.PreciseY);
                area += cross;
                sumX += (current.PreciseX + next.PreciseX) * cross;
                sumY += (current.PreciseY + next.PreciseY) * cross;
            }

            area *= .5;
            if (Math.Abs(area) <= .000000001)
            {
                return new ScPoint(polygon.Average(point => point.PreciseX), polygon.Average(point => point.PreciseY), 0d);
            }

            return new ScPoint(sumX / (6 * area), sumY / (6 * area), 0d);
        }

        /// <summary>
        /// Always returns a new list. A negative start, such as −1 from FindClosestVertexIndex on
        /// an empty list, is treated as 0.
        /// </summary>
        private static IReadOnlyList<ScPoint> RotateToStart(IReadOnlyList<ScPoint> points, int startIndex)
        {
            if (startIndex <= 0)
            {
                return [.. points.ToArray()];
            }

            return [.. points.Skip(startIndex), .. points.Take(startIndex)];
        }

        /// <summary>
        /// Merges consecutive points within 0.001 and drops a last point that repeats the first,
        /// because the polygon closes implicitly.
        /// </summary>
        private static IReadOnlyList<ScPoint> RemoveDuplicateVertices(IReadOnlyList<ScPoint> points)
        {
            var result = new List<ScPoint>();
            foreach (ScPoint point in points)
            {
                if (result.Count == 0 || Distance(result[result.Count - 1], point) > .001)
                {
                    result.Add(point);
                }
            }

            if (result.Count > 1 && Distance(result[0], result[result.Count - 1]) <= .001)
            {
                result.RemoveAt(result.Count - 1);
            }

            return result;
        }

        /// <summary>
        /// Walks the edges from vertex 0, including the closing edge, with the distance clamped to
        /// [0, perimeter]. On a square of side 10, distance 25 passes edges 0 and 1 and lands 5
        /// along edge 2. Both 0 and the full perimeter map to vertex 0.
        /// </summary>
        private static ScPoint PointAtDistance(IReadOnlyList<ScPoint> polygon, double distance)
        {
            double perimeter = Perimeter(polygon);
            double remaining = Math.Clamp(distance, 0, perimeter);
            for (int index = 0; index < polygon.Count; index++)
            {
                ScPoint current = polygon[index];
                ScPoint next = polygon[(index + 1) % polygon.Count];
                double edgeLength = Distance(current, next);
                if (remaining <= edgeLength || index == polygon.Count - 1)
                {
                    // A zero-length edge gives ratio 0 instead of dividing by zero, returning its
                    // start vertex.
                    double ratio = edgeLength <= 0 ? 0 : remaining / edgeLength;
                    return new ScPoint(current.PreciseX + ((next.PreciseX - current.PreciseX) * ratio), current.PreciseY + ((next.PreciseY - current.PreciseY) * ratio), 0);
                }

                remaining -= edgeLength;
            }

            return polygon[0];
        }

        /// <summary>
        /// A degenerate segment, with squared length at most 1e-9, returns its start; otherwise the
        /// projection parameter is clamped so the result stays on the segment.
        /// </summary>
        private static ScPoint ClosestPointOnSegment(ScPoint point, ScPoint segmentStart, ScPoint segmentEnd)
        {
            double dx = segmentEnd.PreciseX - segmentStart.PreciseX;
            double dy = segmentEnd.PreciseY - segmentStart.PreciseY;
            double lengthSquared = (dx * dx) + (dy * dy);
            if (lengthSquared <= .000000001)
            {
                return segmentStart;
            }

            double parameter = (((point.PreciseX - segmentStart.PreciseX) * dx) + ((point.PreciseY - segmentStart.PreciseY) * dy)) / lengthSquared;
            parameter = Math.Clamp(parameter, 0, 1);
            return new ScPoint(segmentStart.PreciseX + (parameter * dx), segmentStart.PreciseY + (parameter * dy), 0);
        }

        /// <summary>
        /// Includes the closing edge from the last vertex back to the first, which PointAtDistance
        /// and the sampling ranges rely on.
        /// </summary>
        private static double Perimeter(IReadOnlyList<ScPoint> polygon)
        {
            double perimeter = 0;
            for (int index = 0; index < polygon.Count; index++)
            {
                perimeter += Distance(polygon[index], polygon[(index + 1) % polygon.Count]);
            }

            return perimeter;
        }

        /// <summary>
        /// First accepts a point within tolerance of any edge, including the closing one, then
        /// applies the even-odd ray test toward +X. For square (0,0),(10,0),(10,10),(0,10), point
        /// (5,5) crosses only the edge at x = 10, so it is inside.
        /// </summary>
        private static bool IsInsideOrNear(IReadOnlyList<ScPoint> polygon, ScPoint point, double tolerance)
        {
            for (int index = 0; index < polygon.Count; index++)
            {
                if (DistanceToSegment(point, polygon[index], polygon[(index + 1) % polygon.Count]) <= tolerance)
                {
                    return true;
                }
            }

            bool inside = false;
            int current = 0;
            int previous = polygon.Count - 1;
            while (current < polygon.Count)
            {
                ScPoint currentPoint = polygon[current];
                ScPoint previousPoint = polygon[previous];
                // An edge counts only when it straddles the point's Y, with the half-open
                // comparison counting a vertex at that Y once, and when its X at that Y lies to
                // the right of the point.
                if (currentPoint.PreciseY > point.PreciseY != previousPoint.PreciseY > point.PreciseY && point.PreciseX < (((previousPoint.PreciseX - currentPoint.PreciseX) * (point.PreciseY - currentPoint.PreciseY)) / (previousPoint.PreciseY - currentPoint.PreciseY == 0 ? double.Epsilon : previousPoint.PreciseY - currentPoint.PreciseY)) + currentPoint.PreciseX)
                {
                    inside = !inside;
                }

                previous = current++;
            }

            return inside;
        }

        /// <summary>
        /// Uses the same clamped projection as ClosestPointOnSegment and returns the distance to
        /// the projected point.
        /// </summary>
        private static double DistanceToSegment(ScPoint point, ScPoint segmentStart, ScPoint segmentEnd)
        {
            double dx = segmentEnd.PreciseX - segmentStart.PreciseX;
            double dy = segmentEnd.PreciseY - segmentStart.PreciseY;
            double lengthSquared = (dx * dx) + (dy * dy);
            if (lengthSquared <= .000000001)
            {
                return Distance(point, segmentStart);
            }

            double parameter = (((point.PreciseX - segmentStart.PreciseX) * dx) + ((point.PreciseY - segmentStart.PreciseY) * dy)) / lengthSquared;
            parameter = Math.Clamp(parameter, 0, 1);
            return Distance(point, new ScPoint(segmentStart.PreciseX + (parameter * dx), segmentStart.PreciseY + (parameter * dy), 0));
        }

        private static double Distance(ScPoint first, ScPoint second)
        {
            double dx = second.PreciseX - first.PreciseX;
            double dy = second.PreciseY - first.PreciseY;
            return Math.Sqrt((dx * dx) + (dy * dy));
        }

        private static double SquaredDistance(ScPoint first, ScPoint second)
        {
            double dx = second.PreciseX - first.PreciseX;
            double dy = second.PreciseY - first.PreciseY;
            return (dx * dx) + (dy * dy);
        }

        private static ScPoint Subtract(ScPoint first, ScPoint second)
        {
            return new ScPoint(first.PreciseX - second.PreciseX, first.PreciseY - second.PreciseY, 0);
        }

        private static ScPoint Add(ScPoint first, ScPoint second)
        {
            return new ScPoint(first.PreciseX + second.PreciseX, first.PreciseY + second.PreciseY, 0);
        }

        private static ScPoint Scale(ScPoint vector, double factor)
        {
            return new ScPoint(vector.PreciseX * factor, vector.PreciseY * factor, 0);
        }

        private static double Length(ScPoint vector)
        {
            return Math.Sqrt((vector.PreciseX * vector.PreciseX) + (vector.PreciseY * vector.PreciseY));
        }

        /// <summary>
        /// A vector of length 1e-9 or less becomes (0,0,0); callers detect that through Length ≤ 0.
        /// </summary>
        private static ScPoint Normalize(ScPoint vector)
        {
            double length = Length(vector);
            if (!(length <= .000000001))
            {
                return new ScPoint(vector.PreciseX / length, vector.PreciseY / length, 0);
            }

            return new ScPoint(0f, 0f, 0f);
        }

        /// <summary>
        /// Records one crossing with the index of the boundary edge it lies on. SegmentIndex drives
        /// TraceBetween, and LineParameter orders the hits along the line.
        /// </summary>
        private sealed record PartitionCandidate(ScPoint Point, int SegmentIndex, double LineParameter, double SegmentParameter);
    }
}
