/*
 * Models a filled ring as a center with inner and outer radii, where the inner radius never
 * exceeds the outer. It draws an even-odd filled path so the inner disk stays empty. Edits only
 * move the center or scale both radii together, and each is followed by NotifyGeometryChanged.
 */
using System;
using SkiaSharp;
using System.Collections.Generic;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Entities;

public sealed class ScDonut : ScEntity
{
    private ScPoint center;
    private float innerRadius;
    private float outerRadius;

    public ScDonut(ScPoint center, float innerRadius, float outerRadius, string layerName, string colorName, string lineTypeName, float lineWeight = CadLineWeight.ByLayer)
        : base(layerName, colorName, lineTypeName, lineWeight)
    {
        Center = center;
        // Floors inner at 0 and outer at 0.01, then swaps them if reversed. Inner 5 and outer 3
        // become 3 and 5, and inner -2 with outer 0 becomes 0 and 0.01.
        InnerRadius = MathF.Max(0f, innerRadius);
        OuterRadius = MathF.Max(outerRadius, 0.01f);
        if (InnerRadius > OuterRadius)
        {
            float temp = OuterRadius;
            OuterRadius = InnerRadius;
            InnerRadius = temp;
        }
    }

    public ScPoint Center { get => center; private set => center = value; }

    public float InnerRadius { get => innerRadius; private set => innerRadius = value; }

    public float OuterRadius { get => outerRadius; private set => outerRadius = value; }

    public override void Draw(SKCanvas canvas, Func<ScPoint, SKPoint> func, float zoom, bool printingWhiteBackground)
    {
        SKPoint center = func.Invoke(Center);
        using SKPath path = new() { FillType = SKPathFillType.EvenOdd };
        path.AddCircle(center.X, center.Y, OuterRadius * zoom);
        // Below 0.01 no hole is added, so the donut draws as a solid disk.
        if (InnerRadius > 0.01f)
        {
            path.AddCircle(center.X, center.Y, InnerRadius * zoom);
        }

        using SKPaint fillPaint = new() { Color = this.ResolveDrawColor(printingWhiteBackground).WithAlpha(IsSelected ? (byte)180 : (byte)150), IsAntialias = true, Style = SKPaintStyle.Fill };
        // The fill is translucent, at alpha 150, raised to 180 while selected.
        canvas.DrawPath(path, fillPaint);
        
        if (IsSelected)
        {
            // Selected donuts also get an outline, and clearing the path effect makes it solid
            // whatever the line type.
            SKPaint strokePaint = this.CreatePaint(printingWhiteBackground, zoom);
            strokePaint.PathEffect = null;
            canvas.DrawPath(path, strokePaint);
        }
    }

    public override bool HitTest(ScPoint point, float tolerance)
    {
        float d = ScPoint.Distance(point, Center);
        // Hits inside the ring widened by the tolerance on both sides, with the inner limit kept
        // at 0 or more. Inner 2, outer 5 and tolerance 0.5 accept distances from 1.5 to 5.5.
        return d <= OuterRadius + tolerance && d >= MathF.Max(InnerRadius - tolerance, 0f);
    }

    public override IEnumerable<ScPoint> GetPoints()
    {
        // The center plus the four quadrant points of the outer circle.
        yield return Center;
        yield return new ScPoint(Center.X + OuterRadius, Center.Y, 0f);
        yield return new ScPoint(Center.X - OuterRadius, Center.Y, 0f);
        yield return new ScPoint(Center.X, Center.Y + OuterRadius, 0f);
        yield return new ScPoint(Center.X, Center.Y - OuterRadius, 0f);
    }

    public override SKRect GetBounds()
    {
        return new SKRect(Center.X - OuterRadius, Center.Y - OuterRadius, Center.X + OuterRadius, Center.Y + OuterRadius);
    }

    public override ScEntity Clone()
    {
        var clone = new ScDonut(Center, InnerRadius, OuterRadius, LayerName, ColorName, LineTypeName, LineWeight);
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
        double absVal = Math.Abs(scale);
        // Both radii use the same absolute factor, so inner stays at or below outer even when the
        // 0.01 floor raises outer.
        InnerRadius = (float)Math.Max(InnerRadius * absVal, 0.0);
        OuterRadius = (float)Math.Max(OuterRadius * absVal, 0.01f);
        this.NotifyGeometryChanged();
    }

    public override void Mirror(ScPoint point1, ScPoint point2)
    {
        Center = ScEntity.ReflectPoint(Center, point1, point2);
        this.NotifyGeometryChanged();
    }
}
