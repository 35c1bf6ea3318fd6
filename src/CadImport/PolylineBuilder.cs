/*
 * Collects the points of a fence polyline, draws it with a line that follows the cursor from the
 * last point, and finds the drawing entities the fence crosses. Added points go into a single list
 * that the instance find methods, Draw and point removal all use, while the cursor point is only
 * kept until the point list next changes. Crossing tests turn each entity into straight segments:
 * lines and polyline segments are used directly, arcs and circles are cut into short chords, and
 * block references are searched through their flattened child entities.
 */
using Collections;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace CadImport;

public sealed class PolylineBuilder
{
    /// <summary>
    /// Upper limit on chords per arc, so a very large sweep does not make an unbounded number of
    /// segments.
    /// </summary>
    private const int MaxArcSegments = 72;

    private readonly List<ScPoint> _points = new();
    /// <summary>
    /// Null hides the line to the cursor. Every change to the point list sets it back to null, so
    /// SetRubberPoint must be called again after each change.
    /// </summary>
    private ScPoint? _cursorPosition;

    public IReadOnlyList<ScPoint> Points => _points;
    public int Count => _points.Count;
    /// <summary>
    /// A fence needs at least one segment, which takes two points.
    /// </summary>
    public bool CanComplete => _points.Count >= 2;

    public void ClearPoints()
    {
        _points.Clear();
        _cursorPosition = null;
    }

    public void AddPoint(ScPoint point)
    {
        _points.Add(point);
        _cursorPosition = null;
    }

    /// <summary>
    /// Returns false when the list is already empty.
    /// </summary>
    public bool RemoveLastPoint()
    {
        if (_points.Count == 0)
        {
            _cursorPosition = null;
            return false;
        }

        _points.RemoveAt(_points.Count - 1);
        _cursorPosition = null;
        return true;
    }

    public void SetRubberPoint(ScPoint point)
    {
        _cursorPosition = point;
    }

    public IReadOnlyList<ScEntity> FindEntities(
        CadDrawing document,
        Func<ScEntity, bool>? filter = null)
    {
        return FindEntities(document, _points, filter);
    }

    public IReadOnlyList<FenceSegmentPick> FindIntersections(
        CadDrawing document,
        Func<ScEntity, bool>? filter = null)
    {
        return FindIntersections(document, _points, filter);
    }

    /// <summary>
    /// Screen-space preview: the bright colour is used in free mode and the dark one otherwise.
    /// Nothing is drawn until at least one point exists.
    /// </summary>
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool isFreeMode)
    {
        if (_points.Count == 0)
            return;

        var color = isFreeMode
            ? new SKColor(255, 220, 105)
            : new SKColor(156, 92, 0);

        using var paint = new SKPaint
        {
            Color = color,
            IsAntialias = false,
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke
        };

        for (var index = 0; index < _points.Count - 1; index++)
        {
            canvas.DrawLine(viewport.WorldToScreen(_points[index]), viewport.WorldToScreen(_points[index + 1]), paint);
        }

        if (_cursorPosition.HasValue)
        {
            var cursor = _cursorPosition.Value;
            var last = _points[^1];

            // The line to the cursor is skipped when the cursor is within 0.01 of the last point
            // on both axes, so a line of zero length is not drawn.
            if (Math.Abs(cursor.PreciseX - last.PreciseX) > 0.01f
                || Math.Abs(cursor.PreciseY - last.PreciseY) > 0.01f)
            {
                canvas.DrawLine(viewport.WorldToScreen(last), viewport.WorldToScreen(cursor), paint);
            }
        }

        using var pointPaint = new SKPaint
        {
            Color = color,
            IsAntialias = false,
            StrokeWidth = 1f,
            Style = SKPaintStyle.Fill
        };

        foreach (var point in _points)
        {
            var screen = viewport.WorldToScreen(point);
            // Draws a 4x4 pixel square centred on each point.
            canvas.DrawRect(screen.X - 2, screen.Y - 2, 4, 4, pointPaint);
        }
    }

    public IReadOnlyList<ScEntity> FindEntities(
        CadDrawing document,
        IReadOnlyList<ScPoint> points,
        Func<ScEntity, bool>? filter = null)
    {
        // A fence with fewer than two points has no segments, so it returns an empty result
        // without querying the drawing.
        if (points.Count < 2)
            return Array.Empty<ScEntity>();

        var candidates = document.QueryEntitiesNearPolyline(points);
        if (filter != null)
            return candidates.Where(filter).ToList();

        return candidates.ToList();
    }

    /// <summary>
    /// Returns at most one pick per candidate for each fence segment, taken from the first crossing
    /// found. Picks are ordered by segment index and then by candidate order, so an entity crossed
    /// by three segments gives three picks.
    /// </summary>
    public IReadOnlyList<FenceSegmentPick> FindIntersections(
        CadDrawing document,
        IReadOnlyList<ScPoint> points,
        Func<ScEntity, bool>? filter = null)
    {
        if (points.Count < 2)
            return Array.Empty<FenceSegmentPick>();

        var intersections = new List<FenceSegmentPick>();
        var candidates = FindEntities(document, points, filter);

        for (var segmentIndex = 0; segmentIndex + 1 < points.Count; segmentIndex++)
        {
            var a = points[segmentIndex];
            var b = points[segmentIndex + 1];

            foreach (var entity in candidates)
            {
                if (TryIntersectEntity(entity, a, b, out var point))
                {
                    intersections.Add(new FenceSegmentPick(entity, point, segmentIndex));
                }
            }
        }

        return intersections;
    }

    /// <summary>
    /// For a block reference, returns the first crossing found in a child entity that is not
    /// render-suppressed. That child may itself be a block reference, because the method calls
    /// itself. Entity types that EnumerateLines does not handle yield no segments, so they never
    /// match.
    /// </summary>
    private static bool TryIntersectEntity(ScEntity entity, ScPoint a, ScPoint b, out ScPoint point)
    {
        if (entity is ScBlockReference blockReference)
        {
            foreach (var nestedEntity in blockReference.GetFlattenedEntities())
            {
                if (!nestedEntity.IsRenderSuppressed
                    && TryIntersectEntity(nestedEntity, a, b, out point))
                {
                    return true;
                }
            }

            point = default;
            return false;
        }

        foreach (var (lineA, lineB) in EnumerateLines(entity))
        {
            if (GeometryOps.TryGetSegmentIntersection(a, b, lineA, lineB, out point))
                return true;
        }

        point = default;
        return false;
    }

    private static IEnumerable<(ScPoint A, ScPoint B)> EnumerateLines(ScEntity entity)
    {
        switch (entity)
        {
            case ScLine line:
                yield return (line.Start, line.End);
                break;

            case ScPolyline polyline:
                // TryGetSegment can fail for an index, and that segment is then skipped.
                for (var index = 0; index < polyline.SegmentCount; index++)
                {
                    if (polyline.TryGetSegment(index, out var a, out var b))
                        yield return (a, b);
                }
                break;

            case ScArc arc:
                foreach (var segment in EnumerateApproximatedArc(arc.Center, arc.Radius, arc.StartAngleDegrees, arc.SweepAngleDegrees))
                {
                    yield return segment;
                }
                break;

            case ScCircle circle:
                foreach (var segment in EnumerateApproximatedArc(circle.Center, circle.Radius, 0f, 360f))
                {
                    yield return segment;
                }
                break;
        }
    }

    private static IEnumerable<(ScPoint A, ScPoint B)> EnumerateApproximatedArc(
        ScPoint center,
        float radius,
        float startDegrees,
        float sweepDegrees)
    {
        // Uses about one chord per 10 degrees, kept between 12 and 72. A 90° sweep gives
        // ceil(9)=9, which is raised to 12. A full circle gives 36, and 1000° is capped at 72. A
        // negative sweep gives the same count, but the steps run in the other direction.
        var segments = Math.Clamp((int)MathF.Ceiling(MathF.Abs(sweepDegrees) / 10f), 12, MaxArcSegments);
        var previous = ProjectPoint(center, radius, startDegrees);

        for (var index = 1; index <= segments; index++)
        {
            // Angles step from start to start+sweep, and the last chord ends exactly at the end
            // angle.
            var angle = startDegrees + sweepDegrees * index / segments;
            var next = ProjectPoint(center, radius, angle);
            yield return (previous, next);
            previous = next;
        }
    }

    private static ScPoint ProjectPoint(ScPoint center, float radius, float angleDegrees)
    {
        // Converts degrees to radians and measures from the +X axis. The Z value of the centre is
        // kept for every point.
        var radians = angleDegrees * Math.PI / 180.0;
        return new ScPoint(
            center.PreciseX + Math.Cos(radians) * radius,
            center.PreciseY + Math.Sin(radians) * radius,
            center.PreciseZ);
    }
}
