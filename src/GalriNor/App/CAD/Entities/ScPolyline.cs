/*
 * Keeps a 2D polyline as a vertex list with parallel per-segment width and bulge lists. Entry i of
 * each list belongs to the segment that starts at vertex i, and a closing segment wraps from the
 * last vertex back to vertex 0. Every mutator edits these lists and then calls
 * NotifyGeometryChanged. Bulged segments are sampled into short chords by GetArcPoints, and that
 * sampled form feeds drawing, hit testing, bounds and crossing selection alike, so the arc
 * tolerance set there governs all of them. Draw picks one of three routes: a dashed per-segment
 * pass, a single joined path when all widths match, or a per-segment stroke otherwise.
 */
using Collections;
using SkiaSharp;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Entities;

/// <summary>Native AutoCAD-style polyline with optional closure and polyline width. Arc segments use DXF bulge values.</summary>
public sealed class ScPolyline : ScEntity
{
    /// <summary>
    /// Vertices are stored without a repeated closing point; NormalizeClosure drops a last vertex
    /// that lands on the first and sets IsClosed instead.
    /// </summary>
    private readonly List<ScPoint> _vertices = [];
    /// <summary>
    /// Optional per-segment widths; an index beyond the list falls back to ConstantWidth in
    /// GetSegmentWidth, so an empty list means every segment uses the constant width.
    /// </summary>
    private readonly List<float> _segmentWidths = [];
    /// <summary>
    /// Bulge i is the DXF bulge of the segment from vertex i to the next; zero or a missing entry
    /// means a straight segment, positive sweeps toward increasing angle (counterclockwise in a
    /// y-up world) and negative the other way.
    /// </summary>
    private readonly List<float> _bulges = [];
    private bool _isClosed;
    private float _constantWidth;
    /// <summary>
    /// Below this magnitude a bulge, chord or angle counts as zero, so the segment is handled as a
    /// straight line.
    /// </summary>
    private const double Epsilon = 1e-6;
    /// <summary>
    /// Largest allowed gap, in world units, between a true arc and the chords that approximate it;
    /// see GetAdaptiveArcSegmentCount.
    /// </summary>
    private const double MaxSagitta = 0.01;
    /// <summary>
    /// Bounds on the chord count of one sampled arc, whatever its radius or angle.
    /// </summary>
    private const int MinArcSegments = 8;
    private const int MaxArcSegments = 720;

    public ScPolyline(IEnumerable<ScPoint> vertices, string layerName, string colorName = "ByLayer", string lineTypeName = "ByLayer", float lineWeight = CadLineWeight.ByLayer, bool isClosed = false, float constantWidth = 0f, IEnumerable<float>? segmentWidths = null, IEnumerable<float>? bulges = null)
        : base(layerName, colorName, lineTypeName, lineWeight)
    {
        // IsClosed is set before the vertices so NormalizeClosure can still reopen a polyline with
        // fewer than three vertices; vertices go in before bulges because SetBulges trims to the
        // vertex count.
        IsClosed = isClosed;
        ConstantWidth = MathF.Max(0f, constantWidth);
        SetVertices(vertices);
        SetSegmentWidths(segmentWidths);
        SetBulges(bulges);
    }

    public IReadOnlyList<ScPoint> Vertices => _vertices;
    public IReadOnlyList<float> SegmentWidths => _segmentWidths;
    public IReadOnlyList<float> Bulges => _bulges;
    public bool IsClosed { get => _isClosed; private set => _isClosed = value; }
    public float ConstantWidth { get => _constantWidth; private set => _constantWidth = value; }
    /// <summary>
    /// Open polylines have one segment fewer than vertices; closed ones add a segment back to
    /// vertex 0, which needs at least three vertices. Example: four vertices give 3 segments open
    /// and 4 closed; one vertex gives 0.
    /// </summary>
    public int SegmentCount => _vertices.Count < 2 ? 0 : _vertices.Count - 1 + (IsClosed && _vertices.Count > 2 ? 1 : 0);

    /// <summary>Opens or closes the polyline; the same as ApplyClosedState.</summary>
    public void SetClosed(bool isClosed) => ApplyClosedState(isClosed);

    public void ApplyClosedState(bool isClosed)
    {
        // Closing is refused for two or fewer vertices, so asking to close a two-point polyline
        // leaves it open.
        IsClosed = isClosed && _vertices.Count > 2;
        NotifyGeometryChanged();
    }

    public void SetConstantWidth(float width)
    {
        ConstantWidth = MathF.Max(0f, width);
        // Clearing per-segment widths makes GetSegmentWidth return the new constant width for
        // every segment.
        _segmentWidths.Clear();
        NotifyGeometryChanged();
    }

    public void SetSegmentWidths(IEnumerable<float>? widths)
    {
        _segmentWidths.Clear();
        // Negative widths are clamped to zero; the list length is not tied to the segment count,
        // and missing entries fall back to ConstantWidth.
        if (widths is not null) _segmentWidths.AddRange(widths.Select(w => MathF.Max(0f, w)));
        NotifyGeometryChanged();
    }

    public void SetBulges(IEnumerable<float>? bulges)
    {
        _bulges.Clear();
        // At most one bulge per vertex is kept, matching the largest possible segment count of a
        // closed polyline; extra values are dropped.
        if (bulges is not null) _bulges.AddRange(bulges.Take(_vertices.Count));
        NotifyGeometryChanged();
    }

    public void SetVertex(int index, ScPoint value)
    {
        // Out-of-range indices are ignored without raising a geometry change.
        if (index < 0 || index >= _vertices.Count) return;
        _vertices[index] = value;
        NotifyGeometryChanged();
    }

    public void InsertVertex(int index, ScPoint value)
    {
        if (index < 0 || index > _vertices.Count) return;
        _vertices.Insert(index, value);
        // When per-segment lists are in use, a zero entry is inserted at the same index so later
        // entries stay aligned with their starting vertex; the segment starting at the new vertex
        // is then straight with an explicit width of zero, while the preceding segment keeps its
        // old values but now ends at the new vertex.
        if (_segmentWidths.Count > 0) _segmentWidths.Insert(Math.Min(index, _segmentWidths.Count), 0f);
        if (_bulges.Count > 0) _bulges.Insert(Math.Min(index, _bulges.Count), 0f);
        // Closure is re-checked, so appending a point that lands on the first vertex folds it into
        // a closed polyline.
        NormalizeClosure();
        NotifyGeometryChanged();
    }

    public void RemoveVertex(int index)
    {
        if (index < 0 || index >= _vertices.Count) return;
        var wasClosed = IsClosed;
        _vertices.RemoveAt(index);
        // Drops the width and bulge of the segment that started at the removed vertex, keeping the
        // remaining entries aligned with their vertices.
        if (_segmentWidths.Count > index) _segmentWidths.RemoveAt(index);
        if (_bulges.Count > index) _bulges.RemoveAt(index);
        // A closed polyline stays closed while at least three vertices remain; fewer than three
        // always leaves it open. Coincident end points are not re-checked here.
        if (wasClosed && _vertices.Count > 2) IsClosed = true; else if (_vertices.Count < 3) IsClosed = false;
        NotifyGeometryChanged();
    }

    public void SetVertices(IEnumerable<ScPoint> vertices)
    {
        _vertices.Clear();
        _vertices.AddRange(vertices);
        // Normalizing after loading turns a list whose last point repeats the first into a closed
        // polyline without the duplicate.
        NormalizeClosure();
        NotifyGeometryChanged();
    }

    public bool TryGetSegment(int index, out ScPoint from, out ScPoint to)
    {
        from = default;
        to = default;
        if (index < 0 || index >= SegmentCount) return false;
        from = _vertices[index];
        // Only the closing segment of a closed polyline reaches index Count - 1, and it ends at
        // vertex 0.
        to = index == _vertices.Count - 1 ? _vertices[0] : _vertices[index + 1];
        return true;
    }

    /// <summary>Renders the polyline using its visible-center path.</summary>
    public override void Draw(SKCanvas canvas, Func<ScPoint, SKPoint> toScreen, float dpiScale, bool ignoreSelectionColor)
    {
        if (_vertices.Count < 2) return;
        // Base stroke comes from the entity's colour, lineweight and selection state; segment
        // widths can only thicken it.
        var paint = CreatePaint(ignoreSelectionColor, dpiScale);
        var baseStrokeWidth = paint.StrokeWidth;
        paint.StrokeCap = SKStrokeCap.Butt;
        paint.StrokeJoin = SKStrokeJoin.Miter;

        // Dashing applies only to unselected entities whose linetype yields a pattern; selected
        // ones draw solid.
        var pattern = !IsSelected && TryGetDashPattern(LineTypeName, LineTypeScale, dpiScale, out var linePattern)
            ? linePattern
            : null;
        if (pattern is not null)
        {
            // The dashed pass strokes each straight segment or each arc chord separately at the
            // base stroke width, without polyline widths.
            for (var i = 0; i < SegmentCount; i++)
            {
                if (!TryGetSegment(i, out var from, out var to)) continue;
                var points = Math.Abs(GetBulge(i)) <= Epsilon
                    ? (IReadOnlyList<ScPoint>)[from, to]
                    : GetArcPoints(from, to, GetBulge(i));
                for (var pointIndex = 0; pointIndex < points.Count - 1; pointIndex++)
                    DrawPatternedLine(canvas, toScreen(points[pointIndex]), toScreen(points[pointIndex + 1]), paint, pattern);
            }
            return;
        }

        // When every segment shares one width, the whole polyline becomes one path so the miter
        // joins apply between segments and, for a closed polyline, at the start vertex too.
        if (TryGetUniformWidth(out var uniformWidth) && TryBuildRenderPath(toScreen, out var polylinePath))
        {
            using (polylinePath)
            {
                // Width is world width times dpiScale but never thinner than the base stroke; e.g.
                // width 2 at dpiScale 1.5 over a base of 1 gives 3, while width 0 keeps the base.
                paint.StrokeWidth = uniformWidth > 0 ? MathF.Max(baseStrokeWidth, uniformWidth * dpiScale) : baseStrokeWidth;
                canvas.DrawPath(polylinePath, paint);
            }

            return;
        }

        // Mixed widths: each segment is stroked on its own at its width, so there are no joins
        // between segments.
        for (var i = 0; i < SegmentCount; i++)
        {
            if (!TryGetSegment(i, out var from, out var to)) continue;
            var width = GetSegmentWidth(i);
            paint.StrokeWidth = width > 0 ? MathF.Max(baseStrokeWidth, width * dpiScale) : baseStrokeWidth;
            var bulge = GetBulge(i);
            if (Math.Abs(bulge) <= Epsilon)
            {
                canvas.DrawLine(toScreen(from), toScreen(to), paint);
                continue;
            }

            using var path = new SKPath();
            path.MoveTo(toScreen(from));
            // Skip(1) drops the arc's first sample, which equals from and was already used for
            // MoveTo.
            foreach (var point in GetArcPoints(from, to, bulge).Skip(1)) path.LineTo(toScreen(point));
            canvas.DrawPath(path, paint);
        }
    }

    /// <summary>Hit tests all native DXF polyline bulge segments.</summary>
    public override bool HitTest(ScPoint worldPoint, float worldTolerance)
    {
        for (var i = 0; i < SegmentCount; i++)
        {
            // Half the segment width is added to the tolerance so a click anywhere on a wide band
            // counts; e.g. width 4 with tolerance 0.5 accepts points within 2.5 of the centre
            // line.
            var hit = GetSegmentWidth(i);
            if (!TryGetSegment(i, out var from, out var to)) continue;
            var bulge = GetBulge(i);
            if (MathF.Abs(bulge) <= Epsilon)
            {
                if (DistanceToSegment(worldPoint, from, to) <= worldTolerance + hit / 2f) return true;
                continue;
            }
            // Arcs are tested against their sampled chords, so accuracy follows the MaxSagitta
            // limit.
            if (HitArc(worldPoint, GetArcPoints(from, to, bulge), worldTolerance + hit / 2f)) return true;
        }

        return false;
    }

    public override IEnumerable<ScPoint> GetPoints() => _vertices;

    public override IEnumerable<CadGripPoint> GetGripPoints()
    {
        // Only Corner grips are produced, one per vertex, with the vertex index as the grip index.
        for (var i = 0; i < _vertices.Count; i++)
            yield return new CadGripPoint(Id, this, CadGripKind.Corner, i, _vertices[i]);
    }

    /// <summary>Moves a vertex grip or an edge grip.</summary>
    public override void MoveGrip(CadGripPoint grip, ScPoint worldPoint)
    {
        switch (grip.GripType)
        {
            case CadGripKind.Corner:
                SetVertex(grip.Index, worldPoint);
                break;

            // For a Delete-kind grip the index is read as a segment index and the whole edge is
            // shifted.
            case CadGripKind.Delete:
                MoveEdge(grip.Index, worldPoint);
                break;
        }
    }

    public override SKRect GetBounds()
    {
        if (_vertices.Count == 0) return SKRect.Empty;
        var minX = _vertices[0].X; var maxX = _vertices[0].X; var minY = _vertices[0].Y; var maxY = _vertices[0].Y;
        for (var i = 1; i < _vertices.Count; i++)
        {
            var vertex = _vertices[i];
            minX = MathF.Min(minX, vertex.X); maxX = MathF.Max(maxX, vertex.X);
            minY = MathF.Min(minY, vertex.Y); maxY = MathF.Max(maxY, vertex.Y);
        }
        // Arc samples are added because a bulge can reach past the vertex box; the result can fall
        // short of the true arc extreme by at most about MaxSagitta.
        for (var i = 0; i < SegmentCount; i++)
        {
            if (Math.Abs(GetBulge(i)) <= Epsilon) continue;
            foreach (var point in GetSegmentPoints(i))
            {
                minX = MathF.Min(minX, point.X); maxX = MathF.Max(maxX, point.X);
                minY = MathF.Min(minY, point.Y); maxY = MathF.Max(maxY, point.Y);
            }
        }
        return new SKRect(minX, minY, maxX, maxY);
    }


    /// <summary>Returns whether any rendered bulge segment or straight segment intersects the world selection rectangle.</summary>
    public override bool SelectCrossing(SKRect rect)
    {
        for (var i = 0; i < SegmentCount; i++)
        {
            // Each segment is taken in its sampled form, so an arc that bows into the rectangle is
            // caught even when its chord does not cross it.
            var points = GetSegmentPoints(i);
            for (var pointIndex = 0; pointIndex < points.Count - 1; pointIndex++)
            {
                if (SegmentIntersectsRect(points[pointIndex], points[pointIndex + 1], rect)) return true;
            }
        }

        // With no edge crossing the rectangle, the result comes from SelectWithin.
        return SelectWithin(rect);
    }

    public override ScEntity Clone()
    {
        // The constructor copies each list into the new instance's own lists, so the clone shares
        // no list with this one.
        var copy = new ScPolyline(_vertices, LayerName, ColorName, LineTypeName, LineWeight, IsClosed, ConstantWidth, _segmentWidths, _bulges);
        CopyStateTo(copy);
        return copy;
    }

    public override void Translate(float x, float y) => Translate((double)x, (double)y);

    /// <summary>Offsets every vertex in world coordinates.</summary>
    public override void Translate(double deltaX, double deltaY)
    {
        for (var i = 0; i < _vertices.Count; i++) _vertices[i] = _vertices[i].Translate(deltaX, deltaY);
        NotifyGeometryChanged();
    }

    public override void RotateAbout(ScPoint pivot, float degrees)
    {
        // A bulge is the tangent of a quarter of the included angle, which rotation and uniform
        // scaling preserve, so only vertices change here and in ScaleAbout.
        for (var i = 0; i < _vertices.Count; i++) _vertices[i] = _vertices[i].RotateAround(pivot, degrees);
        NotifyGeometryChanged();
    }

    public override void ScaleAbout(ScPoint center, float factor) => ScaleAbout(center, (double)factor);

    /// <summary>Applies a uniform double-precision scale around a world pivot.</summary>
    public override void ScaleAbout(ScPoint center, double factor)
    {
        for (var i = 0; i < _vertices.Count; i++) _vertices[i] = _vertices[i].ScaleAround(center, factor);
        NotifyGeometryChanged();
    }

    /// <summary>Mirrors every vertex across the line through two world points.</summary>
    public override void Mirror(ScPoint first, ScPoint second)
    {
        for (var i = 0; i < _vertices.Count; i++) _vertices[i] = ReflectPoint(_vertices[i], first, second);
        NotifyGeometryChanged();
    }

    private void MoveEdge(int segmentIndex, ScPoint worldPoint)
    {
        if (!TryGetSegment(segmentIndex, out var from, out var to)) return;
        // The edge is shifted by the offset from its midpoint to the dragged point, with Z left
        // out of that offset. Example: edge (0,0)-(4,0) has midpoint (2,0); dragging to (2,3)
        // gives offset (0,3) and ends (0,3) and (4,3).
        var midpoint = new ScPoint((from.PreciseX + to.PreciseX) / 2.0, (from.PreciseY + to.PreciseY) / 2.0, (from.PreciseZ + to.PreciseZ) / 2.0);
        var deltaX = worldPoint.PreciseX - midpoint.PreciseX;
        var deltaY = worldPoint.PreciseY - midpoint.PreciseY;

        _vertices[segmentIndex] = from.Translate(deltaX, deltaY);
        // The closing segment's end is vertex 0, matching TryGetSegment.
        if (segmentIndex == _vertices.Count - 1) _vertices[0] = to.Translate(deltaX, deltaY);
        else _vertices[segmentIndex + 1] = to.Translate(deltaX, deltaY);

        NotifyGeometryChanged();
    }

    private void NormalizeClosure()
    {
        // Ends within 0.01 world units count as coinciding: the duplicate last vertex is removed
        // and the polyline is marked closed.
        if (_vertices.Count > 2 && ScPoint.Distance(_vertices[0], _vertices[^1]) <= 0.01f)
        {
            _vertices.RemoveAt(_vertices.Count - 1);
            IsClosed = true;
        }

        // Fewer than three vertices can never be closed, including after a duplicate has just been
        // removed.
        if (_vertices.Count < 3) IsClosed = false;
    }

    /// <summary>
    /// Out-of-range indices, including every index when no per-segment list is set, fall back to
    /// ConstantWidth; GetBulge falls back to 0, a straight segment.
    /// </summary>
    public float GetSegmentWidth(int index) => index >= 0 && index < _segmentWidths.Count ? _segmentWidths[index] : ConstantWidth;
    public float GetBulge(int index) => index < 0 || index >= _bulges.Count ? 0f : _bulges[index];

    public IReadOnlyList<ScPoint> GetSegmentPoints(int index)
    {
        if (!TryGetSegment(index, out var from, out var to)) return [];
        var bulge = GetBulge(index);
        // A straight segment yields its two ends; a bulged one yields its sampled arc, which
        // starts at from and ends exactly at to.
        return Math.Abs(bulge) <= Epsilon ? [from, to] : GetArcPoints(from, to, bulge);
    }

    private bool TryGetUniformWidth(out float width)
    {
        // Every width is compared with the first to within 1e-6; zero segments counts as uniform
        // with width 0, and TryBuildRenderPath then declines.
        width = SegmentCount > 0 ? GetSegmentWidth(0) : 0f;
        for (var i = 1; i < SegmentCount; i++)
        {
            if (MathF.Abs(GetSegmentWidth(i) - width) > 0.000001f)
            {
                return false;
            }
        }

        return true;
    }

    private bool TryBuildRenderPath(Func<ScPoint, SKPoint> toScreen, out SKPath path)
    {
        path = null!;
        if (SegmentCount <= 0)
        {
            return false;
        }

        var renderPath = new SKPath();
        var hasAnyPoint = false;

        for (var i = 0; i < SegmentCount; i++)
        {
            var points = GetSegmentPoints(i);
            if (points.Count == 0)
            {
                continue;
            }

            if (!hasAnyPoint)
            {
                // Only the very first point starts the path; each later segment begins where the
                // previous one ended, so its first point is skipped.
                renderPath.MoveTo(toScreen(points[0]));
                hasAnyPoint = true;
            }

            for (var pointIndex = 1; pointIndex < points.Count; pointIndex++)
            {
                renderPath.LineTo(toScreen(points[pointIndex]));
            }
        }

        if (!hasAnyPoint)
        {
            renderPath.Dispose();
            return false;
        }

        if (IsClosed)
        {
            // The last segment already returns to vertex 0; Close() also joins that end to the
            // start, so the corner gets a miter instead of two butt ends.
            renderPath.Close();
        }

        // Ownership of the path passes to the caller, which disposes it.
        path = renderPath;
        return true;
    }

    private static bool HitArc(ScPoint point, IReadOnlyList<ScPoint> arc, float tolerance)
    {
        for (var i = 0; i < arc.Count - 1; i++) if (DistanceToSegment(point, arc[i], arc[i + 1]) <= tolerance) return true;
        return false;
    }

    private static IReadOnlyList<ScPoint> GetArcPoints(ScPoint from, ScPoint to, float bulge)
    {
        // A DXF bulge b equals tan(θ/4) for included angle θ, so θ = 4·atan(b). The centre lies on
        // the chord's perpendicular bisector at signed distance chord / (2·tan(θ/2)) from the
        // midpoint, the value held in radius.
        var dx = to.PreciseX - from.PreciseX;
        var dy = to.PreciseY - from.PreciseY;
        var chord = Math.Sqrt(dx * dx + dy * dy);
        if (chord <= Epsilon) return [from, to];

        // Example: bulge 1 gives θ = π, a half circle; tan(π/2) is huge, so the offset is near
        // zero, the centre sits at the chord midpoint and arcRadius is half the chord.
        var theta = 4.0 * Math.Atan(bulge);
        var bulgeFactor = Math.Tan(theta / 2.0);
        if (Math.Abs(bulgeFactor) <= Epsilon) return [from, to];

        var midpointX = (from.PreciseX + to.PreciseX) / 2.0;
        var midpointY = (from.PreciseY + to.PreciseY) / 2.0;
        // Unit normal to the left of from→to; for θ below π the offset is positive and the centre
        // is on the left, while for θ above π (bulge beyond 1) it flips to the right.
        var normalX = -dy / chord;
        var normalY = dx / chord;
        var radius = chord / (2.0 * bulgeFactor);
        var center = new ScPoint(midpointX + normalX * radius, midpointY + normalY * radius, 0d);
        // The true radius is measured from the computed centre rather than taken from the offset.
        var arcRadius = ScPoint.PreciseDistance(center, from);
        var startAngle = Math.Atan2(from.PreciseY - center.PreciseY, from.PreciseX - center.PreciseX);
        var segments = GetAdaptiveArcSegmentCount(Math.Abs(theta), arcRadius);
        var points = new List<ScPoint>(segments + 1) { from };
        for (var index = 1; index <= segments; index++)
        {
            // The final sample is to itself, so the arc ends exactly on the next vertex despite
            // rounding; interior samples get Z 0.
            if (index == segments) points.Add(to);
            else
            {
                var angle = startAngle + theta * index / segments;
                points.Add(new ScPoint(
                    center.PreciseX + Math.Cos(angle) * arcRadius,
                    center.PreciseY + Math.Sin(angle) * arcRadius,
                    0d));
            }
        }

        return points;
    }

    private static int GetAdaptiveArcSegmentCount(double arcAngleRadians, double arcRadius)
    {
        // A degenerate angle or radius returns the minimum count.
        if (arcAngleRadians <= Epsilon || arcRadius <= Epsilon) return MinArcSegments;
        // A chord step φ on radius r leaves a gap r·(1 − cos(φ/2)); solving for a gap of
        // MaxSagitta gives φ = 2·acos(1 − MaxSagitta/r). Radii at or below MaxSagitta use 5°
        // instead.
        var maxSagittaFromRadius = arcRadius > MaxSagitta
            ? 2.0 * Math.Acos(Math.Clamp(1.0 - MaxSagitta / arcRadius, -1.0, 1.0))
            : Math.PI / 36.0;
        // The step is held between 0.25° and 5°. Example: r = 100 gives φ ≈ 0.0283 rad, so a half
        // circle needs ceil(π / 0.0283) = 112 chords.
        var maxAngleStep = Math.Min(Math.PI / 36.0, Math.Max(maxSagittaFromRadius, Math.PI / 720.0));
        // The chord count always stays within 8 to 720.
        return Math.Clamp((int)Math.Ceiling(arcAngleRadians / maxAngleStep), MinArcSegments, MaxArcSegments);
    }
}
