/*
 * Models a circle as a center and a radius, drawn with SkiaSharp and edited through grips and
 * transforms. Each mutator changes geometry and then calls NotifyGeometryChanged. The center grip
 * moves the circle, and the four quadrant grips resize it through SetRadius.
 */
using System;
using SkiaSharp;
using System.Collections.Generic;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Entities;

public sealed class ScCircle : ScEntity
{
    private ScPoint center;
    private float radius;

    public ScCircle(ScPoint center, float radius, string layerName, string colorName, string lineTypeName, float lineWeight = CadLineWeight.ByLayer)
        : base(layerName, colorName, lineTypeName, lineWeight)
    {
        Center = center;
        Radius = radius;
    }

    public ScPoint Center { get => center; private set => center = value; }

    public float Radius { get => radius; private set => radius = value; }

    public void SetCenter(ScPoint point)
    {
        Center = point;
        this.NotifyGeometryChanged();
    }

    public void SetRadius(float radius)
    {
        // Floors the radius at 0.001, so a zero or negative request, such as dragging a grip onto
        // the center, still leaves a circle.
        Radius = MathF.Max(radius, 0.001f);
        this.NotifyGeometryChanged();
    }

    public override void Draw(SKCanvas canvas, Func<ScPoint, SKPoint> func, float zoom, bool printingWhiteBackground)
    {
        SKPaint paint = this.CreatePaint(printingWhiteBackground, zoom);
        // The center passes through func, but the radius is only multiplied by zoom.
        canvas.DrawCircle(func.Invoke(Center), Radius * zoom, paint);
    }

    public override bool HitTest(ScPoint point, float tolerance)
    {
        // Hits only near the outline. With radius 10 and tolerance 0.5, a point 10.3 away gives
        // 0.3 and hits, while the center gives 10 and misses.
        return MathF.Abs(ScPoint.Distance(point, Center) - Radius) <= tolerance;
    }

    public override IEnumerable<ScPoint> GetPoints()
    {
        yield return Center;
    }

    public override IEnumerable<CadGripPoint> GetGripPoints()
    {
        // The Copy grip sits on the center. The other four sit on the left, right, top and bottom
        // points, all with index 0.
        yield return new CadGripPoint(Id, this, global::Collections.CadGripKind.Copy, 0, Center);
        yield return new CadGripPoint(Id, this, global::Collections.CadGripKind.Paste, 0, new ScPoint(Center.X - Radius, Center.Y, 0f));
        yield return new CadGripPoint(Id, this, global::Collections.CadGripKind.Cut, 0, new ScPoint(Center.X + Radius, Center.Y, 0f));
        yield return new CadGripPoint(Id, this, global::Collections.CadGripKind.Undo, 0, new ScPoint(Center.X, Center.Y + Radius, 0f));
        yield return new CadGripPoint(Id, this, global::Collections.CadGripKind.Redo, 0, new ScPoint(Center.X, Center.Y - Radius, 0f));
    }

    public override void MoveGrip(CadGripPoint gripPoint, ScPoint targetPoint)
    {
        // Copy moves the whole circle. Any other grip kind sets the radius to the distance from
        // the center to the target, so all four quadrant grips resize the same way.
        if (gripPoint.GripType == global::Collections.CadGripKind.Copy)
        {
            Center = targetPoint;
            this.NotifyGeometryChanged();
        }
        else
        {
            this.SetRadius(ScPoint.Distance(Center, targetPoint));
        }
    }

    public override SKRect GetBounds()
    {
        return new SKRect(Center.X - Radius, Center.Y - Radius, Center.X + Radius, Center.Y + Radius);
    }

    public override bool SelectCrossing(SKRect rect)
    {
        if (!this.OverlapsRect(rect))
        {
            return false;
        }

        // Clamping the center into the rectangle gives the rectangle's nearest point. With center
        // (0,0), radius 5 and x 3..10, y -1..1, that point is (3,0): 9 ≤ 25, so the circle is
        // selected.
        float closestX = Math.Clamp(Center.X, rect.Left, rect.Right);
        float closestY = Math.Clamp(Center.Y, rect.Top, rect.Bottom);
        float dx = Center.X - closestX;
        float dy = Center.Y - closestY;
        if ((dx * dx + dy * dy) <= Radius * Radius)
        {
            return true;
        }

        return this.SelectWithin(rect);
    }

    public override ScEntity Clone()
    {
        var clone = new ScCircle(Center, Radius, LayerName, ColorName, LineTypeName, LineWeight);
        this.CopyStateTo(clone);
        return clone;
    }

    public override void Translate(float dx, float dy)
    {
        this.Translate((double)dx, (double)dy);
    }

    public override void Translate(double dx, double dy)
    {
        Center = Center.Translate(dx, dy);
        this.NotifyGeometryChanged();
    }

    public override void RotateAbout(ScPoint basePoint, float amount)
    {
        // Rotation and mirroring only move the center, because the radius is unaffected.
        Center = Center.RotateAround(basePoint, amount);
        this.NotifyGeometryChanged();
    }

    public override void ScaleAbout(ScPoint point, float scale)
    {
        this.ScaleAbout(point, (double)scale);
    }

    public override void ScaleAbout(ScPoint basePoint, double scale)
    {
        Center = Center.ScaleAround(basePoint, scale);
        // The absolute value keeps the radius positive, so radius 4 with scale -2 gives 8. Scale 0
        // gives the 0.001 floor.
        Radius = (float)Math.Max(Math.Abs(Radius * scale), 0.001);
        this.NotifyGeometryChanged();
    }

    public override void Mirror(ScPoint point1, ScPoint point2)
    {
        Center = ScEntity.ReflectPoint(Center, point1, point2);
        this.NotifyGeometryChanged();
    }
}
