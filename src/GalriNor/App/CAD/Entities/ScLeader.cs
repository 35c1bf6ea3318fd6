/*
 * Draws an open polyline with a filled arrowhead whose tip sits on the first vertex and whose base
 * lies toward the second. The vertex list is never mutated: every edit builds a new list, assigns
 * it and then calls NotifyGeometryChanged. The arrow size is kept in world units, multiplied by
 * pixelsPerUnit only when drawing, and scaled along with the geometry. Grips expose the start, the
 * start-end midpoint and the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Collections;
using SkiaSharp;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Entities;

public sealed class ScLeader : ScEntity
{
    /// <summary>
    /// Replaced wholesale on every change, so a list already handed out by Vertices or GetPoints
    /// keeps its old contents.
    /// </summary>
    private IReadOnlyList<ScPoint> vertices;

    /// <summary>
    /// Arrow length in world units. Scaled by the current view scale at render time.
    /// </summary>
    private float arrowSize;

    public ScLeader(ScPoint start, ScPoint end, float arrowSize, string layerName,
        string colorName, string lineTypeName, float lineWeight)
        : this([start, end], arrowSize, layerName, colorName, lineTypeName, lineWeight)
    {
    }

    public ScLeader(
        IEnumerable<ScPoint> vertices,
        float arrowSize,
        string layerName,
        string colorName,
        string lineTypeName,
        float lineWeight) : base(layerName, colorName, lineTypeName, lineWeight)
    {
        var vertexList = vertices.ToList();
        // Fewer than two input points become two points at the origin, so Start, End and the
        // Vertices[1] read in Draw always exist.
        if (vertexList.Count < 2) vertexList = [new ScPoint(0, 0, 0), new ScPoint(0, 0, 0)];

        Vertices = vertexList;
        // The arrow size is floored at 0.001 so it stays positive. SetArrowSize and ScaleAbout
        // apply the same floor.
        ArrowSize = MathF.Max(arrowSize, 0.001f);
    }

    public IReadOnlyList<ScPoint> Vertices
    {
        get => this.vertices;
        private set
        {
            this.vertices = value;
        }
    }

    public ScPoint Start => Vertices[0];
    public ScPoint End => Vertices[^1];

    public float ArrowSize
    {
        get => this.arrowSize;
        private set
        {
            this.arrowSize = value;
        }
    }

    public void SetStart(ScPoint point)
    {
        var list = Vertices.ToList();
        list[0] = point;
        Vertices = list;
        NotifyGeometryChanged();
    }

    public void SetEnd(ScPoint point)
    {
        var list = Vertices.ToList();
        list[^1] = point;
        Vertices = list;
        NotifyGeometryChanged();
    }

    public void SetArrowSize(float size)
    {
        ArrowSize = MathF.Max(size, 0.001f);
        NotifyGeometryChanged();
    }

    public override void Draw(SKCanvas canvas, Func<ScPoint, SKPoint> worldToScreen, float pixelsPerUnit, bool isLightBg)
    {
        SKPaint paint = CreatePaint(isLightBg, pixelsPerUnit);
        float[]? dash = null;
        if (!IsSelected &&
            TryGetDashPattern(LineTypeName, LineTypeScale, pixelsPerUnit,
                out var dash1))
            dash = dash1;

        // Only segments between consecutive vertices are drawn; no edge joins the last vertex back
        // to the first.
        for (int i = 0; i < Vertices.Count - 1; i++)
            DrawPatternedLine(canvas,
                worldToScreen(Vertices[i]),
                worldToScreen(Vertices[i + 1]),
                paint,
                dash);

        // The arrow is drawn only on the first segment, with its tip at Vertices[0].
        DrawArrow(canvas,
            worldToScreen(Vertices[0]),
            worldToScreen(Vertices[1]),
            paint,
            pixelsPerUnit);
    }

    public override bool HitTest(ScPoint p, float threshold)
    {
        for (int i = 0; i < Vertices.Count - 1; i++)
            if (DistanceToSegment(p, Vertices[i], Vertices[i + 1]) <= threshold)
                return true;
        return false;
    }

    public override IEnumerable<ScPoint> GetPoints()
    {
        return Vertices;
    }

    public override IEnumerable<CadGripPoint> GetGripPoints()
    {
        yield return new CadGripPoint(Id, this, CadGripKind.Open, 0, Start);
        // The middle grip lies halfway between Start and End only, ignoring interior vertices,
        // with Z set to 0.
        yield return new CadGripPoint(Id, this, CadGripKind.Close, 0, Midpoint);
        yield return new CadGripPoint(Id, this, CadGripKind.Save, 0, End);
    }

    public override void MoveGrip(CadGripPoint grip, ScPoint dxDy)
    {
        switch (grip.GripType)
        {
            case CadGripKind.Open:
                SetStart(dxDy);
                NotifyGeometryChanged();
                break;
            case CadGripKind.Save:
                SetEnd(dxDy);
                NotifyGeometryChanged();
                break;
            case CadGripKind.Close:
                // Here dxDy is a target position: the leader moves by its offset from the current
                // midpoint so the midpoint lands on it. A midpoint at (5,5) dragged to (7,4)
                // translates every vertex by (2,-1).
                var mdx = dxDy.PreciseX - Midpoint.PreciseX;
                var mdy = dxDy.PreciseY - Midpoint.PreciseY;
                Translate(mdx, mdy);
                break;
        }
    }

    public override SKRect GetBounds()
    {
        double b = ArrowSize;
        var points = Vertices.ToList();
        // Two corners ArrowSize away from Start keep the arrowhead inside the bounds; Start
        // (10,10) with size 2 adds (8,8) and (12,12).
        points.Add(Start.Translate(-b, -b));
        points.Add(Start.Translate(b, b));
        return GetBoundingRect(points.ToArray());
    }

    public override ScEntity Clone()
    {
        var clone = new ScLeader(Vertices, ArrowSize, LayerName, ColorName, LineTypeName, LineWeight);
        CopyStateTo(clone);
        return clone;
    }

    public override void Translate(float dx, float dy)
    {
        Translate((double)dx, (double)dy);
    }

    public override void Translate(double dx, double dy)
    {
        Vertices = [.. Vertices.Select(v => v.Translate(dx, dy))];
        NotifyGeometryChanged();
    }

    public override void RotateAbout(ScPoint basePoint, float amount)
    {
        Vertices = [.. Vertices.Select(v => v.RotateAround(basePoint, amount))];
        NotifyGeometryChanged();
    }

    public override void ScaleAbout(ScPoint basePoint, float amount)
    {
        ScaleAbout(basePoint, (double)amount);
    }

    public override void ScaleAbout(ScPoint basePoint, double factor)
    {
        Vertices = [.. Vertices.Select(v => v.ScaleAround(basePoint, factor))];
        // Abs keeps a negative factor from giving a negative size: size 2 scaled by -0.5 becomes
        // 1.
        ArrowSize = (float)Math.Max(Math.Abs(ArrowSize * factor), 0.001);
        NotifyGeometryChanged();
    }

    public override void Mirror(ScPoint mirrorStart, ScPoint mirrorEnd)
    {
        Vertices = [.. Vertices.Select(v => ReflectPoint(v, mirrorStart, mirrorEnd))];
        NotifyGeometryChanged();
    }

    private ScPoint Midpoint => new((Start.PreciseX + End.PreciseX) / 2, (Start.PreciseY + End.PreciseY) / 2, 0);

    private void DrawArrow(SKCanvas canvas, SKPoint tailPointOfArrow, SKPoint headPointOfArrow,
        SKPaint paint, float pixelsPerUnit)
    {
        float dx = headPointOfArrow.X - tailPointOfArrow.X, dy = headPointOfArrow.Y - tailPointOfArrow.Y;
        float len = MathF.Sqrt(dx * dx + dy * dy);
        // A first segment under 0.001 px on screen gets no arrow, which also avoids dividing by
        // zero when normalizing.
        if (len <= 0.001f) return;

        float nx = dx / len, ny = dy / len;
        const float px = 4f;
        // The arrow's screen length is ArrowSize times pixelsPerUnit, never below 4 px, and the
        // base half-width is 19% of it. Size 2.5 at 4 px per unit gives 10 px with a 3.8 px base;
        // at 0.5 px per unit it would be 1.25 px and is raised to 4.
        float arrowSize = MathF.Max(ArrowSize * pixelsPerUnit, px);
        float h = arrowSize * 0.19f;
        var newHead = new SKPoint(tailPointOfArrow.X + nx * arrowSize, tailPointOfArrow.Y + ny * arrowSize);
        // Unit normal to the segment; the base corners sit h to either side of the point arrowSize
        // along the segment from the tip.
        var perpVector = new SKPoint(-ny, nx);

        using var arrowPath = new SKPath();
        arrowPath.MoveTo(tailPointOfArrow);
        arrowPath.LineTo(newHead.X + perpVector.X * h, newHead.Y + perpVector.Y * h);
        arrowPath.LineTo(newHead.X - perpVector.X * h, newHead.Y - perpVector.Y * h);
        arrowPath.Close();
        // The style is switched to Fill for the triangle and restored afterwards, so the caller's
        // paint keeps its original style.
        var oldStyle = paint.Style;
        paint.Style = SKPaintStyle.Fill;
        canvas.DrawPath(arrowPath, paint);
        paint.Style = oldStyle;
    }
}
