/*
 * Represents a filled closed polygon on the CAD canvas. It keeps its own copy of the boundary
 * vertices and fills them as an even-odd path. Any point inside the polygon or within the
 * threshold of an edge counts as a hit. Each geometry edit rewrites every vertex in place and then
 * calls NotifyGeometryChanged. The ray-cast inside test is internal static, so it can run on any
 * vertex list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Collections;
using SkiaSharp;
using GalriNor.App.CAD.Models;
using static System.Math;

namespace GalriNor.App.CAD.Entities;

public sealed class ScHatch : ScEntity
{
    /// <summary>
    /// An owned list built by ToList from the constructor's input, so a clone or the caller's
    /// collection never shares it.
    /// </summary>
    private readonly List<ScPoint> vertices;

    private string patternName;

    public ScHatch(
        IEnumerable<ScPoint> boundaryVertices,
        string layerName,
        string colorName,
        string lineTypeName,
        float lineWeight,
        string patternName = "SOLID")
        : base(layerName, colorName, lineTypeName, lineWeight)
    {
        this.vertices = boundaryVertices.ToList();
        // A null, empty or whitespace pattern name is replaced by a string-table value rather than
        // stored as given.
        PatternName = string.IsNullOrWhiteSpace(patternName) ? global::Localization.StringTable.bRU() : patternName;
    }

    public IReadOnlyList<ScPoint> BoundaryVertices => this.vertices;

    public string PatternName
    {
        get => this.patternName;
        private set
        {
            this.patternName = value;
        }
    }

    public override void Draw(SKCanvas canvas, Func<ScPoint, SKPoint> worldToScreen, float pixelsPerUnit, bool isLightBg)
    {
        // Fewer than three vertices cannot enclose an area; the early return also keeps BuildPath
        // from reading vertices[0] on an empty list.
        if (this.vertices.Count < 3) return;

        using var path = BuildPath(worldToScreen);
        using var fillPaint = new SKPaint
        {
            Color = ResolveDrawColor(isLightBg).WithAlpha(IsSelected ? (byte)150 : (byte)110),
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };
        canvas.DrawPath(path, fillPaint);

        if (IsSelected)
        {
            SKPaint selectionPaint = CreatePaint(isLightBg, pixelsPerUnit);
            selectionPaint.PathEffect = null;
            canvas.DrawPath(path, selectionPaint);
        }
    }

    public override bool HitTest(ScPoint p, float threshold)
    {
        return IsInsidePolygon(this.vertices, p) || IsNearBoundary(p, threshold);
    }

    public override float GetHitDistance(ScPoint p, float threshold)
    {
        // Points inside the fill are an exact hit at distance 0. Points outside report the nearest
        // edge distance, or infinity when beyond the threshold so they are never picked.
        if (IsInsidePolygon(this.vertices, p)) return 0f;

        float distance = GetBoundaryDistance(p);
        return distance <= threshold ? distance : float.PositiveInfinity;
    }

    public override IEnumerable<ScPoint> GetPoints()
    {
        return this.vertices;
    }

    public override SKRect GetBounds()
    {
        return this.vertices.Count == 0 ? SKRect.Empty : GetBoundingRect(this.vertices.ToArray());
    }

    public override ScEntity Clone()
    {
        var clone = new ScHatch(this.vertices, LayerName, ColorName, LineTypeName, LineWeight, PatternName);
        CopyStateTo(clone);
        return clone;
    }

    public override void Translate(float dx, float dy)
    {
        Translate((double)dx, (double)dy);
    }

    public override void Translate(double dx, double dy)
    {
        for (int i = 0; i < this.vertices.Count; i++)
            this.vertices[i] = this.vertices[i].Translate(dx, dy);

        NotifyGeometryChanged();
    }

    public override void RotateAbout(ScPoint basePoint, float amount)
    {
        for (int i = 0; i < this.vertices.Count; i++)
            this.vertices[i] = this.vertices[i].RotateAround(basePoint, amount);

        NotifyGeometryChanged();
    }

    public override void ScaleAbout(ScPoint basePoint, float amount)
    {
        ScaleAbout(basePoint, (double)amount);
    }

    public override void ScaleAbout(ScPoint basePoint, double factor)
    {
        for (int i = 0; i < this.vertices.Count; i++)
            this.vertices[i] = this.vertices[i].ScaleAround(basePoint, factor);

        NotifyGeometryChanged();
    }

    public override void Mirror(ScPoint mirrorStart, ScPoint mirrorEnd)
    {
        for (int i = 0; i < this.vertices.Count; i++)
            this.vertices[i] = ReflectPoint(this.vertices[i], mirrorStart, mirrorEnd);

        NotifyGeometryChanged();
    }

    private SKPath BuildPath(Func<ScPoint, SKPoint> worldToScreen)
    {
        // Even-odd fill leaves areas covered twice by a self-crossing boundary unfilled, the same
        // parity rule IsInsidePolygon applies.
        var path = new SKPath { FillType = SKPathFillType.EvenOdd };
        path.MoveTo(worldToScreen(this.vertices[0]));
        for (int i = 1; i < this.vertices.Count; i++)
            path.LineTo(worldToScreen(this.vertices[i]));
        path.Close();
        return path;
    }

    private bool IsNearBoundary(ScPoint p, float threshold)
    {
        return GetBoundaryDistance(p) <= threshold;
    }

    private float GetBoundaryDistance(ScPoint p)
    {
        float best = float.PositiveInfinity;
        for (int i = 0; i < this.vertices.Count; i++)
        {
            ScPoint a = this.vertices[i];
            // The modulo wraps the last index to 0 so the closing edge is measured too; with no
            // vertices the loop never runs and infinity is returned.
            ScPoint b = this.vertices[(i + 1) % this.vertices.Count];
            best = MathF.Min(best, GeometryOps.DistanceToSegment(p, a, b));
        }
        return best;
    }

    internal static bool IsInsidePolygon(IReadOnlyList<ScPoint> polygon, ScPoint p)
    {
        bool inside = false;
        // Each edge that straddles the horizontal line through p and crosses it right of p flips
        // the result. For square (0,0),(2,0),(2,2),(0,2) and p=(1,1), only the x=2 and x=0 edges
        // straddle; 1<2 flips once, 1<0 does not, giving true.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];
            // Strict > on both ends guarantees pi.Y differs from pj.Y whenever crosses is true, so
            // the division below never divides by zero.
            bool crosses = (pi.Y > p.Y) != (pj.Y > p.Y);
            if (crosses && p.X < (pi.X - pj.X) * (p.Y - pj.Y) / (pi.Y - pj.Y) + pj.X)
                inside = !inside;
        }
        return inside;
    }
}
