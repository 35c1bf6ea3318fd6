/*
 * Represents an infinite construction line, or a one-sided ray, as a base point and a unit
 * direction. SetDirection is where the direction is normalized, with a fallback to +X. Rotation
 * and mirroring rebuild the direction by transforming a point one unit along it. Drawing stretches
 * the line well past the visible clip area, and hit testing combines perpendicular distance with a
 * half-plane check for rays.
 */
using System;
using SkiaSharp;
using System.Collections.Generic;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Entities;

public sealed class ScConstructionLine : ScEntity
{
    private const float BoundsHalfSize = 0.5f;
    private ScPoint basePoint;
    private float dirY;
    private readonly bool isRay;
    private float dirX = 1f;

    public ScConstructionLine(ScPoint basePoint, float dirX, float dirY, bool isRay, string layerName, string colorName, string lineTypeName, float lineWeight)
        : base(layerName, colorName, lineTypeName, lineWeight)
    {
        BasePoint = basePoint;
        SetDirection(dirX, dirY);
        this.isRay = isRay;
    }

    public ScPoint BasePoint { get => basePoint; private set => basePoint = value; }

    public float DirectionX { get => dirX; private set => dirX = value; }

    public float DirectionY { get => dirY; private set => dirY = value; }

    public bool IsRay => isRay;

    public override void Draw(SKCanvas canvas, Func<ScPoint, SKPoint> transform, float zoom, bool printing)
    {
        SKPoint start = transform(BasePoint);
        // Maps a second point one unit along the direction, so the screen direction comes from the
        // same transform as the base point.
        SKPoint temp = transform(new ScPoint(BasePoint.X + DirectionX, BasePoint.Y + DirectionY, 0f));
        
        // Normalize and multiply by large length for infinite effect
        float dx = temp.X - start.X;
        float dy = temp.Y - start.Y;
        float len = MathF.Sqrt(dx * dx + dy * dy);
        // A direction shorter than 0.001 screen units cannot be normalized, so nothing is drawn.
        if (len <= 0.001f) return;
        dx /= len;
        dy /= len;

        SKRect clipBounds = canvas.LocalClipBounds;
        // Twice the larger of clip width plus height and 1000, so both ends land outside the view.
        // An 800 by 600 clip gives 2800.
        float longLength = MathF.Max(clipBounds.Width + clipBounds.Height, 1000f) * 2f;

        // A ray starts at the base point, while a full line extends the same length backwards.
        SKPoint pStart = IsRay ? start : new SKPoint(start.X - dx * longLength, start.Y - dy * longLength);
        SKPoint pEnd = new SKPoint(start.X + dx * longLength, start.Y + dy * longLength);

        SKPaint paint = this.CreatePaint(printing, zoom);
        paint.StrokeWidth = MathF.Max(paint.StrokeWidth, 1f);
        // The dash of 10 on and 6 off is used only when the paint came back with no path effect.
        if (paint.PathEffect == null)
        {
            paint.PathEffect = SKPathEffect.CreateDash(new float[] { 10f, 6f }, 0f);
        }

        canvas.DrawLine(pStart, pEnd, paint);
    }

    public override bool HitTest(ScPoint point, float tolerance)
    {
        float testX = point.X - BasePoint.X;
        float testY = point.Y - BasePoint.Y;
        
        // The dot product with the unit direction is negative behind the base point, so a ray
        // misses there. With base (0,0), direction (1,0) and point (-5,0.1) it is -5, a miss,
        // while a full line measures distance 0.1.
        if (IsRay && (testX * DirectionX + testY * DirectionY) < -0.01f)
        {
            return false;
        }

        return DistanceToLine(point) <= tolerance;
    }

    public override IEnumerable<ScPoint> GetPoints()
    {
        yield return BasePoint;
    }

    public override SKRect GetBounds()
    {
        // With no finite extent, the bounds are a fixed 1 by 1 square around the base point.
        return new SKRect(BasePoint.X - 0.5f, BasePoint.Y - 0.5f, BasePoint.X + 0.5f, BasePoint.Y + 0.5f);
    }

    public override ScEntity Clone()
    {
        var clone = new ScConstructionLine(BasePoint, DirectionX, DirectionY, IsRay, LayerName, ColorName, LineTypeName, LineWeight);
        this.CopyStateTo(clone);
        return clone;
    }

    public override void Translate(float dx, float dy)
    {
        this.Translate((double)dx, (double)dy);
    }

    public override void Translate(double dx, double dy)
    {
        BasePoint = BasePoint.Translate(dx, dy);
        this.NotifyGeometryChanged();
    }

    public override void RotateAbout(ScPoint basePoint, float amount)
    {
        // Rotates the base and a point one unit ahead, then rebuilds the direction from their
        // difference.
        ScPoint dir = new ScPoint(BasePoint.X + DirectionX, BasePoint.Y + DirectionY, 0f);
        BasePoint = BasePoint.RotateAround(basePoint, amount);
        dir = dir.RotateAround(basePoint, amount);
        SetDirection(dir.X - BasePoint.X, dir.Y - BasePoint.Y);
        this.NotifyGeometryChanged();
    }

    public override void ScaleAbout(ScPoint point, float scale)
    {
        this.ScaleAbout(point, (double)scale);
    }

    public override void ScaleAbout(ScPoint basePoint, double scale)
    {
        // Only the base point moves, and the direction is kept.
        BasePoint = BasePoint.ScaleAround(basePoint, scale);
        this.NotifyGeometryChanged();
    }

    public override void Mirror(ScPoint point1, ScPoint point2)
    {
        // Reflects a point one unit ahead along with the base so the direction is mirrored too.
        ScPoint dir = new ScPoint(BasePoint.X + DirectionX, BasePoint.Y + DirectionY, 0f);
        BasePoint = ScEntity.ReflectPoint(BasePoint, point1, point2);
        dir = ScEntity.ReflectPoint(dir, point1, point2);
        SetDirection(dir.X - BasePoint.X, dir.Y - BasePoint.Y);
        this.NotifyGeometryChanged();
    }

    private void SetDirection(float dx, float dy)
    {
        float len = MathF.Sqrt(dx * dx + dy * dy);
        // Near-zero vectors fall back to +X. Otherwise the vector is divided by its length, so
        // (3,4) becomes (0.6,0.8).
        if (len <= 0.01f)
        {
            DirectionX = 1f;
            DirectionY = 0f;
            return;
        }
        DirectionX = dx / len;
        DirectionY = dy / len;
    }

    private float DistanceToLine(ScPoint point)
    {
        float localX = point.X - BasePoint.X;
        float localY = point.Y - BasePoint.Y;
        // Cross product to find perpendicular distance
        return MathF.Abs(localX * DirectionY - localY * DirectionX);
    }
}
