/*
 * Wraps a cloned TIN surface as a drawable, selectable drawing entity. Drawing takes triangle
 * edges from a per-entity spatial index cache and then overlays the cached contour polylines. When
 * the active rendering options allow it, a zoomed-out, unselected surface is reduced to its
 * bounding rectangle or loses its tiny edges. Every geometric transform rebuilds the vertex,
 * triangle, breakline, boundary and contour lists point by point, stamps UpdatedAt and raises the
 * geometry-changed notification; ReplaceSurface and MarkSurfaceEdited also invalidate the spatial
 * index cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Terrain;
using SkiaSharp;

namespace GalriNor.App.CAD.Entities;

/// <summary>계산된 TIN/DTM 표면을 도면 좌표계에 표시합니다.</summary>
public sealed class ScTinSurface : ScEntity
{
    public ScTinSurface(
        TinSurface surface,
        string layerName,
        string colorName,
        string lineTypeName,
        float lineWeight)
        : base(layerName, colorName, lineTypeName, lineWeight)
    {
        // The entity keeps its own copy, so later changes to the caller's surface do not reach the
        // drawing.
        Surface = surface.Clone();
    }

    public TinSurface Surface { get; private set; }

    public override void Draw(SKCanvas c, Func<ScPoint, SKPoint> mapper,
                              float scale, bool bg)
    {
        // A surface with vertices but no triangles draws nothing, not even its contours.
        if (Surface.Triangles.Count == 0) return;

        var paint = CreatePaint(bg, scale);
        paint.Color = IsSelected
            ? SKColors.DeepSkyBlue
            : new SKColor(88, 184, 171, 170);
        paint.StrokeWidth = IsSelected ? 2.25f : 1f;

        var renderingOptions = ActiveRenderingOptions;
        // A selected surface is always drawn in full, so the highlight covers every edge.
        bool shouldOptimize = renderingOptions.OptimizeTinMeshWhenZoomedOut && !IsSelected;
        var bounds = GetCachedBounds();
        // The larger side of the bounds in screen pixels; for example a 500 × 200 unit surface at
        // scale 0.1 spans 50 pixels, which is then compared with the outline-only and
        // contour-detail thresholds.
        float screenSpan = MathF.Max(bounds.Width, bounds.Height) * scale;
        if (shouldOptimize
            && screenSpan < renderingOptions.TinMeshOutlineOnlyScreenPixels)
        {
            // 멀리서는 수천 개 삼각형을 모두 그리지 않고 표면 범위만 얇은 선으로 표시합니다.
            c.DrawRect(Map(bounds, mapper), paint);
            return;
        }

        // Zero turns off the short-edge filter below, so that filter applies only in optimized
        // mode.
        float minimumEdgeScreenPixels = shouldOptimize
            ? renderingOptions.TinMeshMinimumEdgeScreenPixels
            : 0f;
        var spatialIndex = TinSurfaceSpatialIndexCache.GetSpatialIndex(this);
        // All visible edges are collected into one path and stroked with a single draw call.
        using (var path = new SKPath())
        {
            foreach (var edge in spatialIndex.Edges)
            {
                if (!edge.IsVisible)
                    continue;
                var start = mapper(edge.Edge.Start.ToScPoint());
                var end = mapper(edge.Edge.End.ToScPoint());
                if (minimumEdgeScreenPixels > 0)
                {
                    float dx = end.X - start.X;
                    float dy = end.Y - start.Y;
                    // Squared lengths avoid a square root: with a 2 pixel minimum, an edge mapped
                    // to dx = 1, dy = 1 gives 2 < 4 and is dropped.
                    if (dx * dx + dy * dy < minimumEdgeScreenPixels * minimumEdgeScreenPixels)
                        continue;
                }
                path.MoveTo(start);
                path.LineTo(end);
            }
            if (!path.IsEmpty)
                c.DrawPath(path, paint);
        }

        // Contours appear when the cache is filled and either optimization is off or the surface
        // spans at least the contour-detail threshold, so at middle zoom the mesh can show without
        // its contours.
        if (Surface.ContourCache.Count > 0
            && (!shouldOptimize || screenSpan >= renderingOptions.TinMeshContourDetailScreenPixels))
        {
            DrawContours(c, mapper);
        }
    }


    /// <summary>
    /// Reused across draws instead of allocating a paint per frame; DrawContours resets it first so
    /// no setting from an earlier draw carries over.
    /// </summary>
    private SKPaint? _contourPaint;
    private void DrawContours(SKCanvas canvas, Func<ScPoint, SKPoint> mapper)
    {
        var paint = _contourPaint ?? (_contourPaint = new SKPaint());
        paint.Reset();
        paint.IsAntialias = true;
        paint.Style = SKPaintStyle.Stroke;

        // Major contours are stroked first, so minor ones drawn after them lie on top where they
        // overlap.
        DrawContourPass(canvas, mapper, paint, major: true);
        DrawContourPass(canvas, mapper, paint, major: false);
    }

    /// <summary>
    /// 주곡선과 간격곡선을 따로 그려 굵기·색으로 구분합니다.
    /// 선 경로를 모아 한 번에 스트로크하므로 큰 지형에서도 그리기 호출이 과도하게 늘지 않습니다.
    /// </summary>
    private void DrawContourPass(SKCanvas canvas, Func<ScPoint, SKPoint> mapper,
                                 SKPaint paint, bool major)
    {
        using var path = new SKPath();
        foreach (var contour in Surface.ContourCache)
        {
            // Polylines of the other class, or with fewer than two points, are skipped because
            // they cannot form a segment.
            if (contour.IsMajor != major || contour.Points.Count < 2) continue;
            path.MoveTo(mapper(contour.Points[0].ToScPoint()));
            for (int i = 1; i < contour.Points.Count; i++)
                path.LineTo(mapper(contour.Points[i].ToScPoint()));
        }
        if (path.IsEmpty) return;

        paint.Color = major ? new SKColor(246, 189, 96, 220) : new SKColor(163, 214, 196, 180);
        paint.StrokeWidth = major ? 1.8f : 1.0f;
        canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Maps only two opposite corners and rebuilds the rectangle with min/max, so it stays
    /// normalized even when the mapper flips the Y axis.
    /// </summary>
    private static SKRect Map(
        SKRect bounds, Func<ScPoint, SKPoint> mapper)
    {
        var a = mapper(new ScPoint(bounds.Left, bounds.Top, 0));
        var b = mapper(new ScPoint(bounds.Right, bounds.Bottom, 0));
        return new SKRect(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y),
                          MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y));
    }

    public override bool HitTest(ScPoint p, float tol)
    {
        // Triangle edges are tested first through the spatial index; contour segments are checked
        // one by one only when no edge lies within tol.
        if (TinSurfaceSpatialIndexCache.GetSpatialIndex(this).TryFindNearestEdge(p, tol, true, out _)) return true;

        foreach (var contour in Surface.ContourCache)
            for (int i = 0; i < contour.Points.Count - 1; i++)
                if (DistanceToSegment(p, contour.Points[i].ToScPoint(), contour.Points[i + 1].ToScPoint()) <= tol)
                    return true;

        return false;
    }

    public override IEnumerable<ScPoint> GetPoints()
        => Surface.Vertices.Select(v => v.ToScPoint());

    public override SKRect GetBounds()
    {
        // An empty vertex list yields SKRect.Empty; triangles, breaklines and contours do not
        // contribute to the bounds.
        if (Surface.Vertices.Count == 0) return SKRect.Empty;
        float left = (float)Surface.Vertices[0].X, right = left;
        float bottom = (float)Surface.Vertices[0].Y, top = bottom;
        foreach (var vertex in Surface.Vertices.Skip(1))
        {
            left = MathF.Min(left, (float)vertex.X);
            right = MathF.Max(right, (float)vertex.X);
            bottom = MathF.Min(bottom, (float)vertex.Y);
            top = MathF.Max(top, (float)vertex.Y);
        }
        // SKRect takes left, top, right, bottom, so Top here holds the smallest Y and Bottom the
        // largest, which keeps the height positive.
        return new SKRect(left, bottom, right, top);
    }

    public override ScEntity Clone()
    {
        // The constructor clones Surface again, so the copy shares no surface data with this
        // entity.
        var copy = new ScTinSurface(Surface, LayerName, ColorName, LineTypeName, LineWeight);
        CopyStateTo(copy);
        return copy;
    }

    public override void Translate(float dx, float dy) => Translate((double)dx, (double)dy);

    public override void Translate(double dx, double dy)
    {
        Surface.Vertices = Surface.Vertices.Select(v => v.Translate(dx, dy)).ToList();
        // Triangles are rebuilt from moved vertices, and the adjacency and edge-visibility fields
        // are copied across so the topology survives the move.
        Surface.Triangles = Surface.Triangles
            .Select(t => new TinTriangle(t.VertexA.Translate(dx, dy), t.VertexB.Translate(dx, dy),
                                          t.VertexC.Translate(dx, dy))
            {
                AdjacentAB = t.AdjacentAB, AdjacentBC = t.AdjacentBC,
                AdjacentCA = t.AdjacentCA,
                IsEdgeABVisible = t.IsEdgeABVisible,
                IsEdgeBCVisible = t.IsEdgeBCVisible,
                IsEdgeCAVisible = t.IsEdgeCAVisible
            })
            .ToList();

        foreach (var breakline in Surface.Breaklines)
            breakline.Vertices = breakline.Vertices
                .Select(v => v.Translate(dx, dy)).ToList();
        foreach (var boundary in Surface.Boundaries)
            boundary.Vertices = boundary.Vertices
                .Select(v => v.Translate(dx, dy)).ToList();
        foreach (var contour in Surface.ContourCache)
            contour.Points = contour.Points.Select(v => v.Translate(dx, dy)).ToList();

        Surface.UpdatedAt = DateTimeOffset.UtcNow;
        NotifyGeometryChanged();
    }

    public override void RotateAbout(ScPoint center, float angleDeg)
        => ApplyPoints(p => Rot(p, center, angleDeg));

    public override void ScaleAbout(ScPoint center, float factor)
        => ScaleAbout(center, (double)factor);

    public override void ScaleAbout(ScPoint center, double factor)
    {
        // Unlike rotate and mirror, scaling also multiplies Z: a point at height 10 scaled by 2
        // ends at height 20 while its X and Y move away from the center.
        ApplyPoints(p => new TinPoint(
            center.PreciseX + (p.X - center.PreciseX) * factor,
            center.PreciseY + (p.Y - center.PreciseY) * factor,
            p.Z * factor));
    }

    public override void Mirror(ScPoint a, ScPoint b)
    {
        ApplyPoints(p =>
        {
            // Reflection goes through the 2-D point form and then restores the original Z.
            var m = ScEntity.ReflectPoint(p.ToScPoint(), a, b);
            return new TinPoint(m.X, m.Y, p.Z);
        });
    }

    /// <summary>
    /// Takes a clone of the given surface and drops the cached spatial index so the next draw or
    /// hit test rebuilds it from the new triangles.
    /// </summary>
    public void ReplaceSurface(TinSurface surface)
    {
        Surface = surface.Clone();
        Surface.UpdatedAt = DateTimeOffset.UtcNow;
        TinSurfaceSpatialIndexCache.Invalidate(this);
        NotifyGeometryChanged();
    }

    /// <summary>Apply coordinate, Z, expression, or face result changes to a TIN entity.</summary>
    public void MarkSurfaceEdited()
    {
        // Code that edits Surface in place must call this so the cached spatial index is dropped
        // and the change is announced.
        Surface.UpdatedAt = DateTimeOffset.UtcNow;
        TinSurfaceSpatialIndexCache.Invalidate(this);
        NotifyGeometryChanged();
    }

    /// <summary>
    /// Shared by rotate, scale and mirror; the same transform reaches every stored point, including
    /// those inside triangles, breaklines, boundaries and contours, so they stay consistent with
    /// Vertices.
    /// </summary>
    private void ApplyPoints(Func<TinPoint, TinPoint> transform)
    {
        Surface.Vertices = Surface.Vertices.Select(transform).ToList();
        Surface.Triangles = Surface.Triangles
            .Select(t => new TinTriangle(transform(t.VertexA), transform(t.VertexB), transform(t.VertexC))
            {
                AdjacentAB = t.AdjacentAB, AdjacentBC = t.AdjacentBC,
                AdjacentCA = t.AdjacentCA,
                IsEdgeABVisible = t.IsEdgeABVisible,
                IsEdgeBCVisible = t.IsEdgeBCVisible,
                IsEdgeCAVisible = t.IsEdgeCAVisible
            })
            .ToList();

        foreach (var breakline in Surface.Breaklines)
            breakline.Vertices = breakline.Vertices.Select(transform).ToList();
        foreach (var boundary in Surface.Boundaries)
            boundary.Vertices = boundary.Vertices.Select(transform).ToList();
        foreach (var contour in Surface.ContourCache)
            contour.Points = contour.Points.Select(transform).ToList();

        Surface.UpdatedAt = DateTimeOffset.UtcNow;
        NotifyGeometryChanged();
    }

    /// <summary>
    /// Rotation acts on X and Y only and keeps the original Z.
    /// </summary>
    private static TinPoint Rot(TinPoint point, ScPoint center, float angleDeg)
    {
        var rotated = point.ToScPoint().RotateAround(center, angleDeg);
        return new TinPoint(rotated.X, rotated.Y, point.Z);
    }
}
