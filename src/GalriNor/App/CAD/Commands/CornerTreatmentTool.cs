using CadImport;
using Geometry;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Counts of a batch corner treatment: the line pairs that meet at a shared end, and the corners
/// that were filleted or chamfered.
/// </summary>
public sealed record CornerTreatmentBatchResult(int CandidatePairs, int AppliedCount);

/// <summary>
/// Drawing edits of the corner treatment command: fillets and chamfers between two picked lines or
/// polyline segments, arcs turned into polylines, and the batch treatment of every corner where two
/// lines meet. Curved output is written as straight segments: the parameter value is either the
/// number of segments or the length of one segment.
/// </summary>
public sealed class CornerTreatmentTool
{
    private const float EndpointTolerance = 0.01f;
    private const int MaxArcSegments = 720;

    private readonly CadDrawing _document;

    public CornerTreatmentTool(CadDrawing document)
    {
        _document = document;
    }

    /// <summary>
    /// Entities on the layer that the command can treat: arcs and polylines with a curved segment
    /// in arc mode, lines and polylines otherwise.
    /// </summary>
    public IReadOnlyList<ScEntity> FindCandidateEntities(string layerName, bool arcMode)
    {
        return _document.Entities
            .Where(entity => entity.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase))
            .Where(entity => arcMode
                ? entity is ScArc || entity is ScPolyline polyline && HasCurvedSegment(polyline)
                : entity is ScLine or ScPolyline)
            .ToList();
    }

    /// <summary>
    /// A polyline through the arc's sampled points, in the arc's style. The arc itself is left to
    /// the caller.
    /// </summary>
    public ScPolyline ArcToPolyline(ScArc arc, double parameterValue, bool useSegments)
    {
        IReadOnlyList<ScPoint> points = SampleArc(arc.Center, arc.Radius, arc.StartAngleDegrees * Math.PI / 180.0, arc.SweepAngleDegrees * Math.PI / 180.0, parameterValue, useSegments);
        var polyline = new ScPolyline(points, arc.LayerName, arc.ColorName, arc.LineTypeName, arc.LineWeight);
        polyline.SetLineTypeScale(arc.LineTypeScale);
        return polyline;
    }

    /// <summary>
    /// Replaces every arc by a polyline and straightens the curved segments of every polyline.
    /// Returns the number of entities changed.
    /// </summary>
    public int ConvertArcsToSegments(IReadOnlyList<ScEntity> entities, double parameterValue, bool useSegments)
    {
        int count = 0;
        foreach (ScEntity entity in entities.ToList())
        {
            if (entity is ScArc arc)
            {
                _document.AddEntityInternal(ArcToPolyline(arc, parameterValue, useSegments));
                _document.RemoveEntity(arc);
                count++;
            }
            else if (entity is ScPolyline polyline && HasCurvedSegment(polyline))
            {
                List<ScPoint> points = new();
                for (int index = 0; index < polyline.SegmentCount; index++)
                {
                    IReadOnlyList<ScPoint> segment = SampleSegment(polyline, index, parameterValue, useSegments);
                    // Each segment starts where the previous one ended, so only its first segment
                    // contributes the start point.
                    for (int i = points.Count == 0 ? 0 : 1; i < segment.Count; i++)
                    {
                        points.Add(segment[i]);
                    }
                }

                bool closed = polyline.IsClosed;
                // A closed polyline's last sample repeats vertex 0; closure draws that segment.
                if (closed && points.Count > 1)
                {
                    points.RemoveAt(points.Count - 1);
                }

                polyline.SetBulges(null);
                polyline.SetVertices(points);
                polyline.SetClosed(closed);
                count++;
            }
        }

        if (count > 0)
        {
            _document.Selection.ResetSelection(_document.Entities);
            _document.MarkDirty();
        }

        return count;
    }

    /// <summary>
    /// Lines are kept; each polyline is replaced by one line per straight segment and per sampled
    /// piece of a curved segment. Returns every line of the selection.
    /// </summary>
    public IReadOnlyList<ScLine> ExplodePolylinesToLines(IReadOnlyList<ScEntity> entities, double parameterValue, bool useSegments)
    {
        List<ScLine> lines = new();
        bool changed = false;
        foreach (ScEntity entity in entities.ToList())
        {
            if (entity is ScLine line)
            {
                lines.Add(line);
                continue;
            }

            if (entity is not ScPolyline polyline)
            {
                continue;
            }

            for (int index = 0; index < polyline.SegmentCount; index++)
            {
                IReadOnlyList<ScPoint> segment = SampleSegment(polyline, index, parameterValue, useSegments);
                for (int i = 1; i < segment.Count; i++)
                {
                    if (ScPoint.Distance(segment[i - 1], segment[i]) <= EndpointTolerance)
                    {
                        continue;
                    }

                    var piece = new ScLine(segment[i - 1], segment[i], polyline.LayerName, polyline.ColorName, polyline.LineTypeName, polyline.LineWeight);
                    piece.SetLineTypeScale(polyline.LineTypeScale);
                    _document.AddEntityInternal(piece);
                    lines.Add(piece);
                }
            }

            _document.RemoveEntity(polyline);
            changed = true;
        }

        if (changed)
        {
            _document.Selection.ResetSelection(_document.Entities);
            _document.MarkDirty();
        }

        return lines;
    }

    /// <summary>
    /// Treats every corner where two of the lines share an end: a chamfer of the chamfer distance in
    /// chamfer mode, otherwise a fillet of the fillet radius. A line's end is used by one corner
    /// only; once trimmed it no longer meets the other lines there.
    /// </summary>
    public CornerTreatmentBatchResult ApplyCornerTreatments(IReadOnlyList<ScLine> lines, CornerTreatmentOptions options)
    {
        List<(ScLine First, ScLine Second)> pairs = new();
        for (int i = 0; i < lines.Count; i++)
        {
            for (int j = i + 1; j < lines.Count; j++)
            {
                if (TryFindSharedEnd(lines[i], lines[j], out _, out _, out _))
                {
                    pairs.Add((lines[i], lines[j]));
                }
            }
        }

        int applied = 0;
        foreach ((ScLine first, ScLine second) in pairs)
        {
            // Checked again, because an earlier corner may have trimmed one of the ends.
            if (!TryFindSharedEnd(first, second, out _, out ScPoint firstFar, out ScPoint secondFar))
            {
                continue;
            }

            if (options.IsChamferMode)
            {
                float distance = (float)options.ChamferDistance;
                if (!ChamferCalculator.TryChamfer(first, second, firstFar, secondFar, distance, distance, false, false, out ChamferGeometryResult chamfer, out _))
                {
                    continue;
                }

                ChamferCalculator.TrimLineToPoint(first, chamfer.Corner, chamfer.FirstUx, chamfer.FirstUy, chamfer.FirstPoint);
                ChamferCalculator.TrimLineToPoint(second, chamfer.Corner, chamfer.SecondUx, chamfer.SecondUy, chamfer.SecondPoint);
                if (chamfer.ChamferLine != null)
                {
                    _document.AddEntityInternal(chamfer.ChamferLine);
                }
            }
            else
            {
                if (!FilletGeometry.TryComputeFillet(first, second, firstFar, secondFar, (float)options.FilletRadius, false, false, out FilletGeometryResult fillet, out _))
                {
                    continue;
                }

                FilletGeometry.TrimLineToSide(first, fillet.Corner, fillet.FirstUx, fillet.FirstUy, fillet.FirstTangent);
                FilletGeometry.TrimLineToSide(second, fillet.Corner, fillet.SecondUx, fillet.SecondUy, fillet.SecondTangent);
                if (fillet.Arc != null)
                {
                    _document.AddEntityInternal(CreateArcPolyline(fillet.Arc, fillet.FirstTangent, fillet.SecondTangent, options.ParameterValue, options.UseSegments));
                }
            }

            applied++;
        }

        if (applied > 0)
        {
            _document.Selection.ResetSelection(_document.Entities);
            _document.MarkDirty();
        }

        return new CornerTreatmentBatchResult(pairs.Count, applied);
    }

    /// <summary>
    /// Fillets the corner between the two picked lines or polyline segments on the picked sides and
    /// trims both to the tangent points. Adjacent segments of one polyline get the arc as vertices;
    /// otherwise the arc is added as a polyline. The preserve flags let a line stay as it is when
    /// it is too short to reach its tangent point.
    /// </summary>
    public bool ApplyFilletCorner(ScEntity first, ScEntity second, ScPoint firstPick, ScPoint secondPick, double radius, double parameterValue, bool useSegments, bool preserveFirstUnused, bool preserveSecondUnused, out string feedback)
    {
        if (!TryCreateSegments(first, second, firstPick, secondPick, out FilletSegment? firstSegment, out FilletSegment? secondSegment, out feedback))
        {
            return false;
        }

        if (!FilletGeometry.TryComputeFillet(firstSegment!.WorkingLine, secondSegment!.WorkingLine, firstPick, secondPick, (float)radius, preserveFirstUnused, preserveSecondUnused, out FilletGeometryResult geometry, out string error))
        {
            feedback = error;
            return false;
        }

        FilletGeometry.TrimLineToSide(firstSegment.WorkingLine, geometry.Corner, geometry.FirstUx, geometry.FirstUy, geometry.FirstTangent);
        FilletGeometry.TrimLineToSide(secondSegment.WorkingLine, geometry.Corner, geometry.SecondUx, geometry.SecondUy, geometry.SecondTangent);

        if (geometry.Arc is null)
        {
            ApplyToSources(firstSegment, secondSegment);
            feedback = StringTable.ZeroRadiusSharpCorner();
        }
        else if (firstSegment.TryFindAdjacency(secondSegment, out FilletSegment earlier, out FilletSegment later, out _)
                 && firstSegment.ReplaceJoinVertices(secondSegment, OrientArc(SampleArc(geometry.Arc, parameterValue, useSegments), earlier.WorkingLine.End, later.WorkingLine.Start)))
        {
            feedback = StringTable.FilletReplacedCorner();
        }
        else
        {
            ApplyToSources(firstSegment, secondSegment);
            _document.AddEntityInternal(CreateArcPolyline(geometry.Arc, geometry.FirstTangent, geometry.SecondTangent, parameterValue, useSegments));
            feedback = StringTable.FilletArcCreated();
        }

        _document.Selection.ResetSelection(_document.Entities);
        _document.MarkDirty();
        return true;
    }

    /// <summary>
    /// Chamfers the corner between the two picked lines or polyline segments, the same distance on
    /// both, and trims both to the chamfer ends. Adjacent segments of one polyline are joined
    /// through the chamfer; otherwise the chamfer line is added.
    /// </summary>
    public bool ApplyChamferCorner(ScEntity first, ScEntity second, ScPoint firstPick, ScPoint secondPick, double distance, bool allowExtend, out string feedback)
    {
        if (!TryCreateSegments(first, second, firstPick, secondPick, out FilletSegment? firstSegment, out FilletSegment? secondSegment, out feedback))
        {
            return false;
        }

        if (!ChamferCalculator.TryChamfer(firstSegment!.WorkingLine, secondSegment!.WorkingLine, firstPick, secondPick, (float)distance, (float)distance, allowExtend, allowExtend, out ChamferGeometryResult geometry, out string error))
        {
            feedback = error;
            return false;
        }

        ChamferCalculator.TrimLineToPoint(firstSegment.WorkingLine, geometry.Corner, geometry.FirstUx, geometry.FirstUy, geometry.FirstPoint);
        ChamferCalculator.TrimLineToPoint(secondSegment.WorkingLine, geometry.Corner, geometry.SecondUx, geometry.SecondUy, geometry.SecondPoint);

        if (firstSegment.TryJoin(secondSegment))
        {
            feedback = geometry.ChamferLine == null ? StringTable.ChamferNotJoined() : StringTable.ChamferJoined();
        }
        else
        {
            firstSegment.ApplyToSource();
            secondSegment.ApplyToSource();
            if (geometry.ChamferLine != null)
            {
                _document.AddEntityInternal(geometry.ChamferLine);
                feedback = StringTable.ChamferLineAdded();
            }
            else
            {
                feedback = StringTable.ChamferNotJoined();
            }
        }

        _document.Selection.ResetSelection(_document.Entities);
        _document.MarkDirty();
        return true;
    }

    /// <summary>
    /// The segments under the two pick points; they must belong to the picked entities and differ.
    /// </summary>
    private bool TryCreateSegments(ScEntity first, ScEntity second, ScPoint firstPick, ScPoint secondPick, out FilletSegment? firstSegment, out FilletSegment? secondSegment, out string feedback)
    {
        firstSegment = FilletSegment.Create(_document, firstPick);
        secondSegment = FilletSegment.Create(_document, secondPick);
        feedback = string.Empty;
        if (firstSegment is null || !ReferenceEquals(firstSegment.SourceEntity, first)
            || secondSegment is null || !ReferenceEquals(secondSegment.SourceEntity, second))
        {
            feedback = StringTable.NoObjectFound();
            return false;
        }

        if (secondSegment.IsSameSegment(firstSegment))
        {
            feedback = StringTable.PickDifferentObject();
            return false;
        }

        return true;
    }

    private static void ApplyToSources(FilletSegment first, FilletSegment second)
    {
        // Adjacent segments of one polyline share the corner vertex, which is replaced by both
        // trimmed ends; other segments are written back one by one.
        if (first.TryJoin(second))
        {
            return;
        }

        first.ApplyToSource();
        second.ApplyToSource();
    }

    private static ScPolyline CreateArcPolyline(ScArc arc, ScPoint startPoint, ScPoint endPoint, double parameterValue, bool useSegments)
    {
        IReadOnlyList<ScPoint> points = OrientArc(SampleArc(arc, parameterValue, useSegments), startPoint, endPoint);
        return new ScPolyline(points, arc.LayerName, arc.ColorName, arc.LineTypeName, arc.LineWeight);
    }

    private static IReadOnlyList<ScPoint> SampleArc(ScArc arc, double parameterValue, bool useSegments)
        => SampleArc(arc.Center, arc.Radius, arc.StartAngleDegrees * Math.PI / 180.0, arc.SweepAngleDegrees * Math.PI / 180.0, parameterValue, useSegments);

    /// <summary>
    /// Reverses the samples when that fits the given ends better, then puts the exact ends in
    /// place, so the path joins the trimmed lines without a gap.
    /// </summary>
    private static IReadOnlyList<ScPoint> OrientArc(IReadOnlyList<ScPoint> samples, ScPoint startPoint, ScPoint endPoint)
    {
        List<ScPoint> points = samples.ToList();
        if (ScPoint.Distance(points[0], startPoint) + ScPoint.Distance(points[^1], endPoint)
            > ScPoint.Distance(points[0], endPoint) + ScPoint.Distance(points[^1], startPoint))
        {
            points.Reverse();
        }

        points[0] = startPoint;
        points[^1] = endPoint;
        return points;
    }

    /// <summary>
    /// The points of one polyline segment: its two ends when straight, the sampled arc when curved.
    /// </summary>
    private static IReadOnlyList<ScPoint> SampleSegment(ScPolyline polyline, int index, double parameterValue, bool useSegments)
    {
        if (!polyline.TryGetSegment(index, out ScPoint from, out ScPoint to))
        {
            return Array.Empty<ScPoint>();
        }

        double bulge = polyline.GetBulge(index);
        double dx = to.PreciseX - from.PreciseX;
        double dy = to.PreciseY - from.PreciseY;
        double chord = Math.Sqrt(dx * dx + dy * dy);
        if (Math.Abs(bulge) <= 1e-6 || chord <= 1e-9)
        {
            return new[] { from, to };
        }

        // The bulge is the tangent of a quarter of the included angle. The centre lies off the
        // chord's midpoint, on its left for a counter-clockwise arc under half a turn.
        double sweep = 4.0 * Math.Atan(bulge);
        double offset = chord / 2.0 / Math.Tan(sweep / 2.0);
        double centerX = (from.PreciseX + to.PreciseX) / 2.0 - dy / chord * offset;
        double centerY = (from.PreciseY + to.PreciseY) / 2.0 + dx / chord * offset;
        double radius = Math.Sqrt((from.PreciseX - centerX) * (from.PreciseX - centerX) + (from.PreciseY - centerY) * (from.PreciseY - centerY));
        double start = Math.Atan2(from.PreciseY - centerY, from.PreciseX - centerX);

        List<ScPoint> points = SampleArc(new ScPoint(centerX, centerY, 0.0), radius, start, sweep, parameterValue, useSegments).ToList();
        points[0] = from;
        points[^1] = to;
        return points;
    }

    /// <summary>
    /// Points along an arc: the parameter value is the number of segments, or the greatest length
    /// of one segment.
    /// </summary>
    private static IReadOnlyList<ScPoint> SampleArc(ScPoint center, double radius, double startRadians, double sweepRadians, double parameterValue, bool useSegments)
    {
        double length = Math.Abs(radius * sweepRadians);
        double segments = useSegments ? Math.Round(parameterValue) : Math.Ceiling(length / parameterValue);
        int count = double.IsFinite(segments) ? (int)Math.Clamp(segments, 1, MaxArcSegments) : 1;

        List<ScPoint> points = new(count + 1);
        for (int index = 0; index <= count; index++)
        {
            double angle = startRadians + sweepRadians * index / count;
            points.Add(new ScPoint(center.PreciseX + Math.Cos(angle) * radius, center.PreciseY + Math.Sin(angle) * radius, 0.0));
        }

        return points;
    }

    /// <summary>
    /// Two lines meet when an end of one lies on an end of the other; the far ends tell the picked
    /// sides. Parallel lines make no corner.
    /// </summary>
    private static bool TryFindSharedEnd(ScLine first, ScLine second, out ScPoint corner, out ScPoint firstFar, out ScPoint secondFar)
    {
        corner = default;
        firstFar = default;
        secondFar = default;
        foreach ((ScPoint firstEnd, ScPoint firstOther) in new[] { (first.Start, first.End), (first.End, first.Start) })
        {
            foreach ((ScPoint secondEnd, ScPoint secondOther) in new[] { (second.Start, second.End), (second.End, second.Start) })
            {
                if (ScPoint.Distance(firstEnd, secondEnd) > EndpointTolerance)
                {
                    continue;
                }

                double ax = firstOther.PreciseX - firstEnd.PreciseX;
                double ay = firstOther.PreciseY - firstEnd.PreciseY;
                double bx = secondOther.PreciseX - secondEnd.PreciseX;
                double by = secondOther.PreciseY - secondEnd.PreciseY;
                double lengths = Math.Sqrt(ax * ax + ay * ay) * Math.Sqrt(bx * bx + by * by);
                if (lengths <= 1e-9 || Math.Abs(ax * by - ay * bx) / lengths <= 1e-6)
                {
                    return false;
                }

                corner = firstEnd;
                firstFar = firstOther;
                secondFar = secondOther;
                return true;
            }
        }

        return false;
    }

    private static bool HasCurvedSegment(ScPolyline polyline)
    {
        for (int index = 0; index < polyline.SegmentCount; index++)
        {
            if (Math.Abs(polyline.GetBulge(index)) > 1e-6f)
            {
                return true;
            }
        }

        return false;
    }
}
