/*
 * Trims and extends lines, polylines, circles and arcs against a set of cutting edges. For a trim,
 * the target's crossings with the cutting edges become sorted parameters along the line, the
 * nearest polyline segment or the arc, or fractions of a turn for a circle. The stretch between
 * the two crossings around the pick point is then cut away by moving an endpoint, splitting the
 * line, or turning the circle into an arc. For an extend, a TrimExtendPlan records which endpoint
 * would move and a deferred mutation, so nothing changes until its Apply delegate runs. The batch
 * methods send each candidate through the single-entity paths and count the edits that report
 * Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using Collections;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;

namespace Geometry;

public sealed class TrimExtendService
{
    /// <summary>
    /// Float tolerance for arc parameters, fractions of a turn and float projections. The same
    /// value is also compared against squared lengths, so it is not always in drawing units.
    /// </summary>
    private const float GeometryEpsilon = 0.01f;
    /// <summary>
    /// Double tolerance for line parameters, squared lengths and discriminants in the
    /// PreciseX/PreciseY paths.
    /// </summary>
    private const double PreciseGeometryEpsilon = 0.01f;

    /// <summary>
    /// Keeps entities that pass CanTrimEntity, which also excludes render-suppressed ones, and that
    /// are one of the four supported types. The result is a new list rather than a live view of
    /// drawing.Entities.
    /// </summary>
    public IReadOnlyList<ScEntity> GetVisibleEntities(CadDrawing drawing)
    {
        return drawing.Entities
            .Where(entity => CanTrimEntity(drawing, entity))
            .Where(IsSupportedTarget)
            .ToList();
    }

    /// <summary>
    /// Only trims: every branch calls a Trim method, while extending goes through
    /// ApplyTrimExtendPlan or TrimOrExtendNearest.
    /// </summary>
    public TrimExtendResult TrimOrExtendEntity(
        CadDrawing drawing,
        ScEntity sourceEntity,
        ScPoint pickPoint,
        IReadOnlyList<ScEntity> cuttingEdges,
        TrimExtendSettings settings)
    {
        if (!IsUnlockedInDrawing(drawing, sourceEntity))
        {
            return TrimExtendResult.Fail("Editable target not found.");
        }

        // The target is removed from its own cutting edges by reference, so it never counts as its
        // own boundary.
        return sourceEntity switch
        {
            ScLine line => TrimLine(drawing, line, pickPoint, cuttingEdges.Where(edge => !ReferenceEquals(edge, sourceEntity)).ToList(), settings),
            ScPolyline polyline => TrimPolyline(drawing, polyline, pickPoint, cuttingEdges.Where(edge => !ReferenceEquals(edge, sourceEntity)).ToList(), settings),
            ScCircle circle => TrimCircle(drawing, circle, pickPoint, cuttingEdges.Where(edge => !ReferenceEquals(edge, sourceEntity)).ToList(), settings),
            ScArc arc => TrimArc(drawing, arc, pickPoint, cuttingEdges.Where(edge => !ReferenceEquals(edge, sourceEntity)).ToList(), settings),
            _ => TrimExtendResult.Fail("Trim is supported for LINE, POLYLINE, CIRCLE, and ARC.")
        };
    }

    /// <summary>
    /// Builds one extend plan and applies it at once. On failure the reason from the specific
    /// builder is returned and the entity is left unchanged.
    /// </summary>
    public TrimExtendResult ApplyTrimExtendPlan(
        CadDrawing drawing,
        ScEntity sourceEntity,
        ScPoint pickPoint,
        IReadOnlyList<ScEntity> cuttingEdges,
        TrimExtendSettings settings)
    {
        if (!IsUnlockedInDrawing(drawing, sourceEntity))
        {
            return TrimExtendResult.Fail("Editable target not found.");
        }

        if (!TryBuildExtendPlan(sourceEntity, pickPoint, cuttingEdges, settings, out var plan, out var failureReason))
        {
            return TrimExtendResult.Fail(failureReason);
        }

        // Guards the nullable out value before Apply is called.
        if (plan is null)
        {
            return TrimExtendResult.Fail(failureReason);
        }

        plan.Apply();
        return TrimExtendResult.Succeed("EXTEND");
    }

    /// <summary>
    /// Builds a plan for every editable selected entity but applies only the one whose moving
    /// endpoint lies closest to the pick. Because plans are deferred, no entity is mutated while
    /// the candidates are compared. Entities that cannot be extended are skipped silently, and the
    /// method fails only when none of them yields a plan.
    /// </summary>
    public TrimExtendResult TrimOrExtendNearest(
        CadDrawing drawing,
        IReadOnlyList<ScEntity> selectedEntities,
        ScPoint pickPoint,
        IReadOnlyList<ScEntity> cuttingEdges,
        TrimExtendSettings settings)
    {
        TrimExtendPlan? bestPlan = null;
        var bestDistance = double.MaxValue;

        foreach (var entity in selectedEntities)
        {
            if (IsUnlockedInDrawing(drawing, entity)
                && TryBuildExtendPlan(entity, pickPoint, cuttingEdges, settings, out var plan, out _)
                && plan is not null)
            {
                var candidateDistance = ScPoint.PreciseDistance(pickPoint, plan.MovingEndpoint);
                // Strict less-than means that on a tie the entity earlier in selectedEntities
                // wins.
                if (candidateDistance < bestDistance)
                {
                    bestDistance = candidateDistance;
                    bestPlan = plan;
                }
            }
        }

        if (bestPlan is null)
        {
            return TrimExtendResult.Fail("Nearest selected line, arc, polyline, or circle was not extendable to a cutting edge.");
        }

        bestPlan.Apply();
        return TrimExtendResult.Succeed("EXTEND");
    }

    /// <summary>
    /// Each hit from the boundary polyline gives an entity and a pick point. These go to extend or
    /// trim according to the flag, and the return value counts only the outcomes that report
    /// Changed.
    /// </summary>
    public int TrimOrExtendPicks(
        CadDrawing drawing,
        IReadOnlyList<ScPoint> boundary,
        bool extend,
        IReadOnlyList<ScEntity> additionalCuttingEdges,
        TrimExtendSettings settings)
    {
        var result = 0;
        var builder = new PolylineBuilder();
        // The filter passed here limits the hits to entities that IsUnlockedInDrawing accepts at
        // the moment each one is checked.
        foreach (var segment in builder.FindIntersections(drawing, boundary, entity => IsUnlockedInDrawing(drawing, entity)))
        {
            var outcome = extend
                ? ApplyTrimExtendPlan(drawing, segment.Entity, segment.PickPoint, additionalCuttingEdges, settings)
                : TrimOrExtendEntity(drawing, segment.Entity, segment.PickPoint, additionalCuttingEdges, settings);
            if (outcome.Changed)
            {
                result++;
            }
        }

        return result;
    }

    public int TrimOrExtendBetween(
        CadDrawing drawing,
        ScPoint firstPoint,
        ScPoint secondPoint,
        bool extend,
        IReadOnlyList<ScEntity> additionalCuttingEdges,
        TrimExtendSettings settings)
    {
        // The candidates are copied into a list before any edits. A split or a circle-to-arc
        // conversion therefore does not change the sequence being iterated, and the new pieces are
        // never visited. A candidate removed by an earlier edit fails the Contains check on
        // re-entry and is simply not counted.
        var candidates = drawing.QueryEntitiesInBox(firstPoint, secondPoint, true)
            .Where(entity => IsUnlockedInDrawing(drawing, entity))
            .ToList();
        // The midpoint of the two corner points, e.g. (0,0) and (10,4) give (5,2). Each candidate
        // is then picked at its own point nearest to this midpoint.
        var midpoint = new ScPoint((firstPoint.PreciseX + secondPoint.PreciseX) / 2.0, (firstPoint.PreciseY + secondPoint.PreciseY) / 2.0, 0d);
        var result = 0;

        foreach (var entity in candidates)
        {
            var pick = NearestPointOn(entity, midpoint);
            var outcome = extend
                ? ApplyTrimExtendPlan(drawing, entity, pick, additionalCuttingEdges, settings)
                : TrimOrExtendEntity(drawing, entity, pick, additionalCuttingEdges, settings);
            if (outcome.Changed)
            {
                result++;
            }
        }

        return result;
    }

    /// <summary>
    /// This differs from IsUnlockedInDrawing only by also rejecting render-suppressed entities. A
    /// layer that FindLayer cannot find gives null, and null is treated as unlocked because null !=
    /// true.
    /// </summary>
    public static bool CanTrimEntity(CadDrawing drawing, ScEntity entity)
    {
        var layer = drawing.Layers.FindLayer(entity.LayerName);
        return drawing.Entities.Contains(entity)
            && drawing.IsEntityVisible(entity)
            && layer?.IsLocked != true
            && !entity.IsRenderSuppressed;
    }

    public static bool IsUnlockedInDrawing(CadDrawing drawing, ScEntity entity)
    {
        var layer = drawing.Layers.FindLayer(entity.LayerName);
        return drawing.Entities.Contains(entity)
            && drawing.IsEntityVisible(entity)
            && layer?.IsLocked != true;
    }

    /// <summary>
    /// Lists the four types that the trim dispatch in TrimOrExtendEntity can handle.
    /// </summary>
    private static bool IsSupportedTarget(ScEntity entity)
    {
        return entity is ScLine or ScPolyline or ScCircle or ScArc;
    }

    /// <summary>
    /// Intersections become parameters in (0.01, 0.99) along Start→End, and the pick chooses the
    /// interval between its neighbouring anchors. With crossings [0.3, 0.7], a pick at 0.1 selects
    /// (0, 0.3), so Start moves to the 0.3 point. A pick at 0.5 selects (0.3, 0.7) and splits the
    /// line into Start..0.3 and 0.7..End.
    /// </summary>
    private static TrimExtendResult TrimLine(
        CadDrawing drawing,
        ScLine line,
        ScPoint pickPoint,
        IReadOnlyList<ScEntity> cuttingEdges,
        TrimExtendSettings settings)
    {
        // The flag passed as infiniteBoundary is true only for TrimEdgeExtendMode.Right.
        var intersections = CollectLineIntervalIntersections(line.Start, line.End, cuttingEdges, settings.Edge == TrimEdgeExtendMode.Right);
        if (intersections.Count == 0)
        {
            // With no interior crossing, the whole entity is erased only when the settings allow
            // it.
            if (settings.EraseWhenNoCuttingEdge)
            {
                drawing.RemoveEntity(line);
                return TrimExtendResult.Succeed("TRIM ERASED");
            }

            return TrimExtendResult.Fail("Trim: No valid cutting edge.");
        }

        var pickRatio = ProjectionRatio(pickPoint, line.Start, line.End);
        if (!TrySelectInterval(intersections, pickRatio, out var lower, out var upper))
        {
            return TrimExtendResult.Fail("Trim: No valid cutting edge.");
        }

        // Lower is the 0 anchor here, so the picked piece touches Start and is cut away by moving
        // Start up to the upper crossing.
        if (lower <= PreciseGeometryEpsilon)
        {
            line.SetStart(Lerp(line.Start, line.End, upper));
            return TrimExtendResult.Succeed("TRIM");
        }

        // Interior anchors are always below 0.99, so an upper of at least 0.99 can only be the 1
        // anchor.
        if (upper >= 0.99f)
        {
            line.SetEnd(Lerp(line.Start, line.End, lower));
            return TrimExtendResult.Succeed("TRIM");
        }

        // Both clones come from the unmodified original, so every Lerp call uses the original
        // endpoints. Only the second clone has ResetIdentity called before the original is
        // replaced by the two pieces.
        var first = (ScLine)line.Clone();
        first.SetEnd(Lerp(line.Start, line.End, lower));
        var second = (ScLine)line.Clone();
        second.SetStart(Lerp(line.Start, line.End, upper));
        second.ResetIdentity();
        drawing.RemoveEntity(line);
        drawing.AddEntityInternal(first);
        drawing.AddEntityInternal(second);
        return TrimExtendResult.Succeed("TRIM INTERSECTING LINE");
    }

    /// <summary>
    /// Only the polyline segment nearest the pick is examined. A piece touching either vertex of
    /// that segment is trimmed by moving that vertex. A piece bounded by crossings on both sides
    /// fails, because the polyline is never split.
    /// </summary>
    private static TrimExtendResult TrimPolyline(
        CadDrawing drawing,
        ScPolyline polyline,
        ScPoint pickPoint,
        IReadOnlyList<ScEntity> cuttingEdges,
        TrimExtendSettings settings)
    {
        // Fails when TryNearestSegment reads no segment at all.
        if (!TryNearestSegment(polyline, pickPoint, out var segmentIndex, out var segmentStart, out var segmentEnd))
        {
            return TrimExtendResult.Fail("Nearest polyline segment is too short.");
        }

        // Crossings are measured on the chosen segment only, so crossings on other segments do not
        // bound the trim.
        var intersections = CollectLineIntervalIntersections(segmentStart, segmentEnd, cuttingEdges, settings.Edge == TrimEdgeExtendMode.Right);
        if (intersections.Count == 0)
        {
            // When the settings allow erasing, the whole polyline is removed, not just the
            // segment.
            if (settings.EraseWhenNoCuttingEdge)
            {
                drawing.RemoveEntity(polyline);
                return TrimExtendResult.Succeed("TRIM ERASED");
            }

            return TrimExtendResult.Fail("Trim: No valid cutting edge.");
        }

        var pickRatio = ProjectionRatio(pickPoint, segmentStart, segmentEnd);
        if (!TrySelectInterval(intersections, pickRatio, out var lower, out var upper))
        {
            return TrimExtendResult.Fail("Trim: No valid cutting edge.");
        }

        if (lower <= PreciseGeometryEpsilon)
        {
            // Moves the segment's start vertex, which is vertex index.
            SetPolylineVertex(polyline, segmentIndex, Lerp(segmentStart, segmentEnd, upper));
            return TrimExtendResult.Succeed("TRIM POLYLINE");
        }

        if (upper >= 0.99f)
        {
            // Moves the segment's end vertex. ShiftPolylineVertex wraps this to vertex 0 for the
            // closing segment.
            ShiftPolylineVertex(polyline, segmentIndex, Lerp(segmentStart, segmentEnd, lower));
            return TrimExtendResult.Succeed("TRIM POLYLINE");
        }

        return TrimExtendResult.Fail("Trim: No valid cutting edge.");
    }

    /// <summary>
    /// A circle needs at least two distinct crossings. The picked interval between neighbouring
    /// crossing angles is removed, and the rest becomes an arc. With crossings at 0.25 and 0.75 of
    /// a turn and a pick at 180° (0.5), the interval is (0.25, 0.75). The arc then starts at 270°
    /// with a sweep of 180°, which keeps the right half.
    /// </summary>
    private static TrimExtendResult TrimCircle(
        CadDrawing drawing,
        ScCircle circle,
        ScPoint pickPoint,
        IReadOnlyList<ScEntity> cuttingEdges,
        TrimExtendSettings settings)
    {
        var intersections = CollectFullCircleIntersections(circle.Center, circle.Radius, cuttingEdges);
        if (intersections.Count < 2)
        {
            if (settings.EraseWhenNoCuttingEdge)
            {
                drawing.RemoveEntity(circle);
                return TrimExtendResult.Succeed("TRIM ERASED");
            }

            return TrimExtendResult.Fail("Trim: No valid cutting edge.");
        }

        // Angle returns degrees in [0, 360), and dividing by 360 makes the pick comparable with
        // the crossings stored as fractions of a turn.
        var pickAngle = NormalizeAngle(Angle(circle.Center, pickPoint) / 360f);
        intersections.Sort();
        RemoveNearDuplicates(intersections);
        if (!TryArcAngleInterval(intersections, pickAngle, out var lower, out var upper))
        {
            return TrimExtendResult.Fail("Trim: No valid cutting edge.");
        }

        // The kept arc runs counterclockwise from the end of the removed interval back round to
        // its start, which is why upper becomes the start.
        var start = upper;
        var sweep = NormalizeDegrees((lower - start) * 360f);
        // A sweep within 0.1° of zero or of a full turn would leave a degenerate arc or an
        // unchanged circle, so it is rejected.
        if (sweep <= 0.1f || sweep >= 359.9f)
        {
            return TrimExtendResult.Fail("Trim: No valid cutting edge.");
        }

        // The arc carries over the layer, colour, linetype, lineweight and XData before it
        // replaces the circle in the drawing.
        var arc = new ScArc(circle.Center, circle.Radius, start * 360f, sweep, circle.LayerName, circle.ColorName, circle.LineTypeName, circle.LineWeight);
        arc.SetXData(circle.XData);
        drawing.RemoveEntity(circle);
        drawing.AddEntityInternal(arc);
        return TrimExtendResult.Succeed("TRIM INTERSECTING CIRCLE");
    }

    /// <summary>
    /// Crossings are stored as a fraction of the arc's sweep, not as raw angles. As with polylines,
    /// only a piece touching one of the arc's ends can be trimmed. For start 0° and sweep 90° with
    /// a crossing at 0.5, a pick at 0.8 shortens the sweep to 45°. A pick at 0.2 moves the start to
    /// 45° and keeps the end at 90°.
    /// </summary>
    private static TrimExtendResult TrimArc(
        CadDrawing drawing,
        ScArc arc,
        ScPoint pickPoint,
        IReadOnlyList<ScEntity> cuttingEdges,
        TrimExtendSettings settings)
    {
        var intersections = CollectFullCircleIntersections(arc.Center, arc.Radius, cuttingEdges, arc.StartAngleDegrees, arc.SweepAngleDegrees);
        if (intersections.Count == 0)
        {
            if (settings.EraseWhenNoCuttingEdge)
            {
                drawing.RemoveEntity(arc);
                return TrimExtendResult.Succeed("TRIM ERASED");
            }

            return TrimExtendResult.Fail("Trim: No valid cutting edge.");
        }

        // A pick outside the arc's angular span falls back to 0.5, the middle of the arc.
        var pickRatio = ArcRatioFromPoint(arc, pickPoint);
        if (!TrySelectInterval(intersections, pickRatio, out var lower, out var upper))
        {
            return TrimExtendResult.Fail("Trim: No valid cutting edge.");
        }

        if (lower <= GeometryEpsilon)
        {
            // The old end is captured before SetStartAngle, so the new sweep keeps the far end
            // fixed.
            var oldEnd = arc.StartAngleDegrees + arc.SweepAngleDegrees;
            var newStart = arc.StartAngleDegrees + arc.SweepAngleDegrees * upper;
            arc.SetStartAngle(newStart);
            arc.SetSweepAngle(oldEnd - newStart);
            return TrimExtendResult.Succeed("TRIM");
        }

        if (upper >= 0.99f)
        {
            arc.SetSweepAngle(arc.SweepAngleDegrees * lower);
            return TrimExtendResult.Succeed("TRIM");
        }

        return TrimExtendResult.Fail("Trim: Intersecting of two or more points.");
    }

    /// <summary>
    /// Only lines and open polylines can build a plan, and arcs and circles fail with their own
    /// message. The out values are reset first so every failing path returns a null plan and a
    /// reason.
    /// </summary>
    private static bool TryBuildExtendPlan(
        ScEntity sourceEntity,
        ScPoint pickPoint,
        IReadOnlyList<ScEntity> cuttingEdges,
        TrimExtendSettings settings,
        out TrimExtendPlan? plan,
        out string failureReason)
    {
        plan = null;
        failureReason = "Nearest selected line, arc, polyline, or circle was not extendable to a cutting edge.";
        switch (sourceEntity)
        {
            case ScLine line:
                return TryBuildLineExtendPlan(line, pickPoint, cuttingEdges.Where(edge => !ReferenceEquals(edge, sourceEntity)).ToList(), settings, out plan, out failureReason);
            case ScPolyline polyline:
                return TryBuildPolylineExtendPlan(polyline, pickPoint, cuttingEdges.Where(edge => !ReferenceEquals(edge, sourceEntity)).ToList(), settings, out plan, out failureReason);
            case ScArc:
                return FailExtendPlan("Extend is supported for selected ARC by targeting a line endpoint.", out plan, out failureReason);
            case ScCircle:
                return FailExtendPlan("Extend is supported for selected CIRCLE by targeting a line endpoint.", out plan, out failureReason);
            default:
                return FailExtendPlan("Extend is supported for LINE, ARC, POLYLINE, and CIRCLE.", out plan, out failureReason);
        }
    }

    /// <summary>
    /// The endpoint nearer the pick is the one that moves, and equal distances choose End because
    /// the comparison is strict. The plan's delegate captures the line and the target point and
    /// mutates nothing until Apply is invoked.
    /// </summary>
    private static bool TryBuildLineExtendPlan(
        ScLine line,
        ScPoint pickPoint,
        IReadOnlyList<ScEntity> cuttingEdges,
        TrimExtendSettings settings,
        out TrimExtendPlan? plan,
        out string failureReason)
    {
        plan = null;
        failureReason = "Nearest selected line, arc, polyline, or circle was not extendable to a cutting edge.";

        var startIsNearest = ScPoint.PreciseDistance(pickPoint, line.Start) < ScPoint.PreciseDistance(pickPoint, line.End);
        if (!TryFindBoundaryIntersection(line.Start, line.End, startIsNearest, cuttingEdges, settings, out var extensionPoint))
        {
            return false;
        }

        var movingEndpoint = startIsNearest ? line.Start : line.End;
        if (startIsNearest)
        {
            plan = new TrimExtendPlan(
                line,
                movingEndpoint,
                extensionPoint,
                () => line.SetStart(extensionPoint));
        }
        else
        {
            plan = new TrimExtendPlan(
                line,
                movingEndpoint,
                extensionPoint,
                () => line.SetEnd(extensionPoint));
        }

        return true;
    }

    /// <summary>
    /// Extends only the first vertex of the first segment or the last vertex of the last segment of
    /// an open polyline. A pick nearest an interior segment, or nearest the inner end of an end
    /// segment, fails with the endpoint message. The general failure message is set only after
    /// these checks pass.
    /// </summary>
    private static bool TryBuildPolylineExtendPlan(
        ScPolyline polyline,
        ScPoint pickPoint,
        IReadOnlyList<ScEntity> cuttingEdges,
        TrimExtendSettings settings,
        out TrimExtendPlan? plan,
        out string failureReason)
    {
        plan = null;
        failureReason = "Extend is supported at open polyline endpoints.";
        if (!TryNearestSegment(polyline, pickPoint, out var segmentIndex, out var segmentStart, out var segmentEnd) || polyline.IsClosed)
        {
            return false;
        }

        var startIsNearest = ScPoint.PreciseDistance(pickPoint, segmentStart) < ScPoint.PreciseDistance(pickPoint, segmentEnd);
        if (startIsNearest && segmentIndex != 0)
        {
            return false;
        }

        if (!startIsNearest && segmentIndex != polyline.SegmentCount - 1)
        {
            return false;
        }

        failureReason = "Nearest selected line, arc, polyline, or circle was not extendable to a cutting edge.";
        if (!TryFindBoundaryIntersection(segmentStart, segmentEnd, startIsNearest, cuttingEdges, settings, out var extensionPoint))
        {
            return false;
        }

        var movingEndpoint = startIsNearest ? segmentStart : segmentEnd;
        if (startIsNearest)
        {
            plan = new TrimExtendPlan(
                polyline,
                movingEndpoint,
                extensionPoint,
                () => SetPolylineVertex(polyline, segmentIndex, extensionPoint));
        }
        else
        {
            plan = new TrimExtendPlan(
                polyline,
                movingEndpoint,
                extensionPoint,
                () => ShiftPolylineVertex(polyline, segmentIndex, extensionPoint));
        }

        return true;
    }

    private static bool FailExtendPlan(string reason, out TrimExtendPlan? plan, out string failureReason)
    {
        plan = null;
        failureReason = reason;
        return false;
    }

    /// <summary>
    /// Keeps only boundary points that lie beyond the moving end on the line's extension and
    /// returns the one nearest that end. For (0,0)-(10,0) moving End, points at x=5, 15 and 30 have
    /// ratios 0.5, 1.5 and 3. The 0.5 point is skipped and (15,0) is chosen. The method returns
    /// false when nothing lies beyond, so best stays at MaxValue.
    /// </summary>
    private static bool TryFindBoundaryIntersection(
        ScPoint start,
        ScPoint end,
        bool startIsNearest,
        IReadOnlyList<ScEntity> cuttingEdges,
        TrimExtendSettings settings,
        out ScPoint extensionPoint)
    {
        extensionPoint = default;
        var best = double.MaxValue;
        foreach (var edge in cuttingEdges)
        {
            foreach (var endpoint in GetBoundaryEndpoints(start, end, edge, settings.Edge == TrimEdgeExtendMode.Right))
            {
                var ratio = ProjectionRatio(endpoint, start, end);
                if (startIsNearest)
                {
                    // A ratio below -0.01 means the point lies before Start, and a ratio above
                    // 1.01 means it lies past End. Points on the line itself or just outside it
                    // are ignored.
                    if (ratio >= -PreciseGeometryEpsilon)
                    {
                        continue;
                    }
                }
                else if (ratio <= 1.01f)
                {
                    continue;
                }

                var distance = ScPoint.PreciseDistance(startIsNearest ? start : end, endpoint);
                if (distance < best)
                {
                    best = distance;
                    extensionPoint = endpoint;
                }
            }
        }

        return best < double.MaxValue;
    }

    /// <summary>
    /// Crossings within 0.01 of either end are dropped, so an edge that touches the target's own
    /// endpoint does not count as a cut. The list is returned sorted with near-duplicates merged.
    /// </summary>
    private static List<double> CollectLineIntervalIntersections(
        ScPoint start,
        ScPoint end,
        IReadOnlyList<ScEntity> cuttingEdges,
        bool infiniteBoundary)
    {
        var intersections = new List<double>();
        foreach (var edge in cuttingEdges)
        {
            foreach (var endpoint in GetBoundaryEndpoints(start, end, edge, infiniteBoundary))
            {
                var ratio = ProjectionRatio(endpoint, start, end);
                if (ratio > PreciseGeometryEpsilon && ratio < 1d - PreciseGeometryEpsilon)
                {
                    intersections.Add(ratio);
                }
            }
        }

        intersections.Sort();
        RemoveNearDuplicates(intersections);
        return intersections;
    }

    /// <summary>
    /// Cutting edges are reduced to straight pieces, with arcs and circles approximated by chords.
    /// Crossings with curved edges are therefore accurate only to that chord approximation. The
    /// results are fractions of a full turn from the +X axis.
    /// </summary>
    private static List<float> CollectFullCircleIntersections(ScPoint center, float radius, IReadOnlyList<ScEntity> cuttingEdges)
    {
        var intersections = new List<float>();
        foreach (var entity in cuttingEdges)
        {
            foreach (var segment in GetEditableSegments(entity))
            {
                foreach (var intersection in IntersectCircleWithBoundedSegment(center, radius, segment.Start, segment.End))
                {
                    intersections.Add(NormalizeAngle(Angle(center, intersection) / 360f));
                }
            }
        }

        intersections.Sort();
        RemoveNearDuplicates(intersections);
        return intersections;
    }

    /// <summary>
    /// Same as the full-circle overload, but each crossing is converted to a parameter along the
    /// arc. Crossings outside the arc, or within the end tolerances, are dropped.
    /// </summary>
    private static List<float> CollectFullCircleIntersections(
        ScPoint center,
        float radius,
        IReadOnlyList<ScEntity> cuttingEdges,
        float startAngleDegrees,
        float sweepAngleDegrees)
    {
        var intersections = new List<float>();
        foreach (var entity in cuttingEdges)
        {
            foreach (var segment in GetEditableSegments(entity))
            {
                foreach (var intersection in IntersectCircleWithBoundedSegment(center, radius, segment.Start, segment.End))
                {
                    var angle = Angle(center, intersection);
                    if (!TryArcParameterFromAngle(angle, startAngleDegrees, sweepAngleDegrees, out var parameter)
                        || parameter <= GeometryEpsilon
                        || parameter >= 0.99f)
                    {
                        continue;
                    }

                    intersections.Add(parameter);
                }
            }
        }

        intersections.Sort();
        RemoveNearDuplicates(intersections);
        return intersections;
    }

    /// <summary>
    /// Lines and polyline segments go through GeometryOps.TryIntersectLines, and infiniteBoundary
    /// affects only those two cases. Circle and arc boundaries are intersected with the target's
    /// infinite line, and arc hits are kept only inside the arc's angular span. Other entity types
    /// yield no points.
    /// </summary>
    private static IEnumerable<ScPoint> GetBoundaryEndpoints(ScPoint start, ScPoint end, ScEntity boundary, bool infiniteBoundary)
    {
        switch (boundary)
        {
            case ScLine line:
                if (GeometryOps.TryIntersectLines(start, end, line.Start, line.End, true, infiniteBoundary, out var linePoint))
                {
                    yield return linePoint;
                }

                break;
            case ScPolyline polyline:
                for (var i = 0; i < polyline.SegmentCount; i++)
                {
                    if (polyline.TryGetSegment(i, out var segmentStart, out var segmentEnd)
                        && GeometryOps.TryIntersectLines(start, end, segmentStart, segmentEnd, true, infiniteBoundary, out var segmentPoint))
                    {
                        yield return segmentPoint;
                    }
                }

                break;
            case ScCircle circle:
                foreach (var point in IntersectLineWithCircle(start, end, circle.Center, circle.Radius))
                {
                    yield return point;
                }

                break;
            case ScArc arc:
                foreach (var point in IntersectLineWithCircle(start, end, arc.Center, arc.Radius))
                {
                    if (TryArcParameterFromAngle(Angle(arc.Center, point), arc.StartAngleDegrees, arc.SweepAngleDegrees, out _))
                    {
                        yield return point;
                    }
                }

                break;
        }
    }

    /// <summary>
    /// Produces the straight pieces used as cutting geometry for circle targets and for
    /// nearest-point searches. Circles are treated as a full 0–360° arc of chords.
    /// </summary>
    private static IEnumerable<(ScPoint Start, ScPoint End)> GetEditableSegments(ScEntity entity)
    {
        switch (entity)
        {
            case ScLine line:
                yield return (line.Start, line.End);
                break;
            case ScPolyline polyline:
                for (var i = 0; i < polyline.SegmentCount; i++)
                {
                    if (polyline.TryGetSegment(i, out var segmentStart, out var segmentEnd))
                    {
                        yield return (segmentStart, segmentEnd);
                    }
                }

                break;
            case ScArc arc:
                foreach (var chord in GetArcChords(arc.Center, arc.Radius, arc.StartAngleDegrees, arc.SweepAngleDegrees))
                {
                    yield return chord;
                }

                break;
            case ScCircle circle:
                foreach (var chord in GetArcChords(circle.Center, circle.Radius, 0f, 360f))
                {
                    yield return chord;
                }

                break;
        }
    }

    /// <summary>
    /// Chords cover roughly 10° each, clamped to between 12 and 72 pieces. A 90° sweep gives
    /// ceil(9)=9, clamped up to 12 chords of 7.5°. A full circle gives 36 chords of 10°. Each point
    /// is computed from the start angle rather than accumulated, so the last point lands exactly on
    /// start+sweep.
    /// </summary>
    private static IEnumerable<(ScPoint Start, ScPoint End)> GetArcChords(ScPoint center, float radius, float startAngleDegrees, float sweepAngleDegrees)
    {
        var count = Math.Clamp((int)MathF.Ceiling(MathF.Abs(sweepAngleDegrees) / 10f), 12, 72);
        var previous = PointOnCircle(center, radius, startAngleDegrees);
        for (var i = 1; i <= count; i++)
        {
            var next = PointOnCircle(center, radius, startAngleDegrees + sweepAngleDegrees * i / count);
            yield return (previous, next);
            previous = next;
        }
    }

    /// <summary>
    /// Solves |start + t·(end−start) − center|² = r² as a·t² + b·t + c = 0, with t left unbounded
    /// so points on the infinite line are returned. For (-10,0)-(10,0) and r=5 at the origin,
    /// a=400, b=−400, c=75 and the discriminant is 40000. This gives t=0.25 and t=0.75, the points
    /// (−5,0) and (5,0).
    /// </summary>
    private static IEnumerable<ScPoint> IntersectLineWithCircle(ScPoint start, ScPoint end, ScPoint center, float radius)
    {
        var dx = end.PreciseX - start.PreciseX;
        var dy = end.PreciseY - start.PreciseY;
        var fx = start.PreciseX - center.PreciseX;
        var fy = start.PreciseY - center.PreciseY;
        var a = dx * dx + dy * dy;
        // a is the squared length, so a segment with a squared length of at most 0.01 yields no
        // points.
        if (a <= PreciseGeometryEpsilon)
        {
            yield break;
        }

        var b = 2d * (fx * dx + fy * dy);
        var c = fx * fx + fy * fy - (double)radius * (double)radius;
        var discriminant = b * b - 4d * a * c;
        if (discriminant < -PreciseGeometryEpsilon)
        {
            yield break;
        }

        // A discriminant near zero is treated as a tangent and yields a single point.
        if (Math.Abs(discriminant) <= PreciseGeometryEpsilon)
        {
            yield return Lerp(start, end, -b / (2d * a));
            yield break;
        }

        var root = Math.Sqrt(Math.Max(0d, discriminant));
        yield return Lerp(start, end, (-b - root) / (2d * a));
        yield return Lerp(start, end, (-b + root) / (2d * a));
    }

    /// <summary>
    /// Points on the infinite line are kept only when their projection onto the segment lies in
    /// [−0.01, 1.01]. The slight overshoot keeps hits that fall at a chord joint.
    /// </summary>
    private static IEnumerable<ScPoint> IntersectCircleWithBoundedSegment(ScPoint center, float radius, ScPoint segmentStart, ScPoint segmentEnd)
    {
        foreach (var point in IntersectLineWithCircle(segmentStart, segmentEnd, center, radius))
        {
            var ratio = ProjectionRatioSingle(point, segmentStart, segmentEnd);
            if (ratio >= -GeometryEpsilon && ratio <= 1.01f)
            {
                yield return point;
            }
        }
    }

    /// <summary>
    /// Returns the readable segment nearest the pick, with ties going to the lower index. The index
    /// stays −1, and the method returns false, when no segment can be read.
    /// </summary>
    private static bool TryNearestSegment(
        ScPolyline polyline,
        ScPoint pickPoint,
        out int index,
        out ScPoint start,
        out ScPoint end)
    {
        index = -1;
        start = default;
        end = default;
        var bestDistance = double.MaxValue;
        for (var i = 0; i < polyline.SegmentCount; i++)
        {
            if (!polyline.TryGetSegment(i, out var segmentStart, out var segmentEnd))
            {
                continue;
            }

            var distance = DistanceToSegment(pickPoint, segmentStart, segmentEnd);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                index = i;
                start = segmentStart;
                end = segmentEnd;
            }
        }

        return index >= 0;
    }

    private static double DistanceToSegment(ScPoint point, ScPoint start, ScPoint end)
    {
        return ScPoint.PreciseDistance(point, GeometryOps.ClosestPointOnSegment(point, start, end));
    }

    /// <summary>
    /// The vertex at index is written, including the last vertex of a closed polyline.
    /// </summary>
    private static void SetPolylineVertex(ScPolyline polyline, int index, ScPoint point)
    {
        polyline.SetVertex(index, point);
    }

    /// <summary>
    /// Writes the end vertex of the given segment. When the index equals the last vertex index, the
    /// segment is treated as the closing one and vertex 0 is written. For example, segment 3 of a
    /// four-vertex polyline ends at vertex 0.
    /// </summary>
    private static void ShiftPolylineVertex(ScPolyline polyline, int segmentIndex, ScPoint point)
    {
        if (segmentIndex == polyline.Vertices.Count - 1)
        {
            polyline.SetVertex(0, point);
            return;
        }

        polyline.SetVertex(segmentIndex + 1, point);
    }

    /// <summary>
    /// Circles and arcs project the point radially onto the full circle, without limiting it to an
    /// arc's span. Other types use the nearest point on their segments, and a type without segments
    /// returns the input point itself.
    /// </summary>
    private static ScPoint NearestPointOn(ScEntity entity, ScPoint point)
    {
        if (entity is ScCircle circle)
        {
            return PointOnCircle(circle.Center, circle.Radius, Angle(circle.Center, point));
        }

        if (entity is ScArc arc)
        {
            return PointOnCircle(arc.Center, arc.Radius, Angle(arc.Center, point));
        }

        var best = double.MaxValue;
        var nearest = point;
        foreach (var (start, end) in GetEditableSegments(entity))
        {
            var candidate = GeometryOps.ClosestPointOnSegment(point, start, end);
            var distance = ScPoint.PreciseDistance(point, candidate);
            if (distance < best)
            {
                best = distance;
                nearest = candidate;
            }
        }

        return nearest;
    }

    /// <summary>
    /// The anchors are 0, the interior crossings and 1, and the first neighbouring pair that
    /// brackets the pick within tolerance is chosen. For crossings [0.3, 0.7] and a pick at 0.5 the
    /// anchors are [0, 0.3, 0.7, 1] and the result is (0.3, 0.7). A pick outside the line, such as
    /// −0.2 or 1.5, matches no pair and fails. A pick exactly on a crossing matches the lower
    /// interval first.
    /// </summary>
    private static bool TrySelectInterval(List<double> intervals, double pickRatio, out double lower, out double upper)
    {
        lower = 0d;
        upper = 1d;
        var anchors = new List<double> { 0d };
        anchors.AddRange(intervals.Where(value => value > PreciseGeometryEpsilon && value < 1d - PreciseGeometryEpsilon));
        anchors.Add(1d);
        anchors.Sort();
        RemoveNearDuplicates(anchors);

        for (var i = 0; i + 1 < anchors.Count; i++)
        {
            if (pickRatio >= anchors[i] - PreciseGeometryEpsilon && pickRatio <= anchors[i + 1] + PreciseGeometryEpsilon)
            {
                lower = anchors[i];
                upper = anchors[i + 1];
                return upper - lower > PreciseGeometryEpsilon;
            }
        }

        return false;
    }

    /// <summary>
    /// Float counterpart for arc parameters, where interior values must lie in (0.01, 0.99).
    /// </summary>
    private static bool TrySelectInterval(List<float> intervals, float pickRatio, out float lower, out float upper)
    {
        lower = 0f;
        upper = 1f;
        var anchors = new List<float> { 0f };
        anchors.AddRange(intervals.Where(value => value > GeometryEpsilon && value < 0.99f));
        anchors.Add(1f);
        anchors.Sort();
        RemoveNearDuplicates(anchors);

        for (var i = 0; i + 1 < anchors.Count; i++)
        {
            if (pickRatio >= anchors[i] - GeometryEpsilon && pickRatio <= anchors[i + 1] + GeometryEpsilon)
            {
                lower = anchors[i];
                upper = anchors[i + 1];
                return upper - lower > GeometryEpsilon;
            }
        }

        return false;
    }

    /// <summary>
    /// Expects sorted fractions of a turn and treats them as a cycle. The last pair wraps through
    /// zero, so the pick is inside when it is past the start or before the end. With [0.25, 0.75]
    /// and a pick at 0.9, the pair (0.75, 0.25) matches. TrimCircle then keeps an arc from 90° with
    /// a sweep of 180°.
    /// </summary>
    private static bool TryArcAngleInterval(List<float> angles, float pickAngle, out float lower, out float upper)
    {
        lower = 0f;
        upper = 0f;
        for (var i = 0; i < angles.Count; i++)
        {
            var start = angles[i];
            var end = angles[(i + 1) % angles.Count];
            var inside = end < start
                ? pickAngle >= start - GeometryEpsilon || pickAngle <= end + GeometryEpsilon
                : pickAngle >= start - GeometryEpsilon && pickAngle <= end + GeometryEpsilon;
            if (inside)
            {
                lower = start;
                upper = end;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The angle relative to the start is mapped into (−180, 180], then into [0, 360) for a
    /// positive sweep or (−360, 0] for a negative one, and divided by the sweep. For start 350°,
    /// sweep 40° and angle 10°, the relative angle is 20° and the parameter is 0.5. A zero sweep is
    /// rejected.
    /// </summary>
    private static bool TryArcParameterFromAngle(float angle, float startAngle, float sweepAngle, out float parameter)
    {
        parameter = 0f;
        if (MathF.Abs(sweepAngle) <= GeometryEpsilon)
        {
            return false;
        }

        var relative = NormalizeSignedDegrees(angle - startAngle);
        if (sweepAngle < 0f)
        {
            relative = relative > 0f ? relative - 360f : relative;
            parameter = relative / sweepAngle;
        }
        else
        {
            relative = relative < 0f ? relative + 360f : relative;
            parameter = relative / sweepAngle;
        }

        return parameter >= -GeometryEpsilon && parameter <= 1f + GeometryEpsilon;
    }

    /// <summary>
    /// A parameter within tolerance but slightly outside [0, 1] is clamped into range.
    /// </summary>
    private static float ArcRatioFromPoint(ScArc arc, ScPoint pickPoint)
    {
        return TryArcParameterFromAngle(Angle(arc.Center, pickPoint), arc.StartAngleDegrees, arc.SweepAngleDegrees, out var parameter)
            ? Math.Clamp(parameter, 0f, 1f)
            : 0.5f;
    }

    /// <summary>
    /// The ratio is not clamped, so values outside [0, 1] give points on the line's extension. Z is
    /// always 0.
    /// </summary>
    private static ScPoint Lerp(ScPoint start, ScPoint end, double ratio)
    {
        return new ScPoint(start.PreciseX + ((end.PreciseX - start.PreciseX) * ratio), start.PreciseY + ((end.PreciseY - start.PreciseY) * ratio), 0d);
    }

    /// <summary>
    /// Float projection on X/Y, returning 0 when the squared length is at most 0.01. For point
    /// (5,5) on (0,0)-(10,0) the result is 50/100 = 0.5.
    /// </summary>
    private static float ProjectionRatioSingle(ScPoint point, ScPoint start, ScPoint end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var lenSq = dx * dx + dy * dy;
        return lenSq <= GeometryEpsilon ? 0f : ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lenSq;
    }

    /// <summary>
    /// Double projection of the point onto Start→End, where 0 is Start and 1 is End. The result is
    /// unbounded.
    /// </summary>
    private static double ProjectionRatio(ScPoint point, ScPoint start, ScPoint end)
    {
        var dx = end.PreciseX - start.PreciseX;
        var dy = end.PreciseY - start.PreciseY;
        var lenSq = dx * dx + dy * dy;
        return lenSq <= PreciseGeometryEpsilon ? 0d : ((point.PreciseX - start.PreciseX) * dx + (point.PreciseY - start.PreciseY) * dy) / lenSq;
    }

    /// <summary>
    /// Angles are in degrees, counterclockwise from +X, and the result always has Z = 0.
    /// </summary>
    private static ScPoint PointOnCircle(ScPoint center, float radius, float angleDegrees)
    {
        var angle = angleDegrees * MathF.PI / 180f;
        return new ScPoint(center.X + (MathF.Cos(angle) * radius), center.Y + (MathF.Sin(angle) * radius), 0f);
    }

    private static float Angle(ScPoint start, ScPoint end)
    {
        return NormalizeDegrees(MathF.Atan2(end.Y - start.Y, end.X - start.X) * 180f / MathF.PI);
    }

    /// <summary>
    /// Wraps a fraction of a turn into [0, 1), e.g. −0.25 becomes 0.75.
    /// </summary>
    private static float NormalizeAngle(float value)
    {
        value %= 1f;
        return value < 0f ? value + 1f : value;
    }

    private static float NormalizeDegrees(float value)
    {
        value %= 360f;
        return value < 0f ? value + 360f : value;
    }

    /// <summary>
    /// Maps degrees into (−180, 180], e.g. 270 becomes −90.
    /// </summary>
    private static float NormalizeSignedDegrees(float value)
    {
        value = NormalizeDegrees(value);
        return value > 180f ? value - 360f : value;
    }

    /// <summary>
    /// Expects sorted input and scans backward, dropping the later value of each close neighbouring
    /// pair. A chain collapses onto its first value, so 0.100, 0.108 and 0.116 leave only 0.100.
    /// </summary>
    private static void RemoveNearDuplicates(List<float> values)
    {
        for (var i = values.Count - 1; i > 0; i--)
        {
            if (MathF.Abs(values[i] - values[i - 1]) <= GeometryEpsilon)
            {
                values.RemoveAt(i);
            }
        }
    }

    private static void RemoveNearDuplicates(List<double> values)
    {
        for (var i = values.Count - 1; i > 0; i--)
        {
            if (Math.Abs(values[i] - values[i - 1]) <= PreciseGeometryEpsilon)
            {
                values.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// MovingEndpoint is what TrimOrExtendNearest ranks candidates by, and Apply performs the
    /// captured mutation only when invoked.
    /// </summary>
    private sealed record TrimExtendPlan(
        ScEntity Target,
        ScPoint MovingEndpoint,
        ScPoint ExtensionPoint,
        Action Apply);
}
