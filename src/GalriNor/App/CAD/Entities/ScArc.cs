/*
 * Holds a circular arc as a center, a radius, a start angle and a signed sweep in degrees, with
 * angles measured from +X toward +Y as PointAtAngle computes them. Edits arrive through setters,
 * grip drags, and translate, rotate, scale and mirror operations; each one updates the stored
 * fields and then calls NotifyGeometryChanged. Dragging an end grip recomputes the radius and the
 * angles from the dragged point. NormalizeSweep keeps the resulting sweep within ±180° and at
 * least 0.1° in magnitude.
 */
using System;
using System.Collections.Generic;
using Collections;
using SkiaSharp;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Entities
{
    /// <summary>AutoCAD ARC karşılığı: merkez, yarıçap ve derece olarak başlangıç/gidiş açısı.</summary>
    public sealed class ScArc : ScEntity
    {
        public ScArc(ScPoint center, float radius, float startAngleDegrees, float sweepAngleDegrees,
            string layerName, string colorName, string lineTypeName, float lineWeight)
            : base(layerName, colorName, lineTypeName, lineWeight)
        {
            // Values are stored as given here; the 0.001 radius floor used by SetRadius and the
            // grip drags is not applied.
            Center = center;
            Radius = radius;
            StartAngleDegrees = startAngleDegrees;
            SweepAngleDegrees = sweepAngleDegrees;
        }

        public ScPoint Center { get; private set; }

        public float Radius { get; private set; }

        public float StartAngleDegrees { get; private set; }

        public float SweepAngleDegrees { get; private set; }

        public void SetCenter(ScPoint center)
        {
            Center = center;
            NotifyGeometryChanged();
        }

        public void SetRadius(float radius)
        {
            // The radius is kept at 0.001 or more, so zero or negative input yields 0.001.
            Radius = MathF.Max(radius, 0.001f);
            NotifyGeometryChanged();
        }

        public void SetStartAngle(float degrees)
        {
            StartAngleDegrees = degrees;
            NotifyGeometryChanged();
        }

        public void SetSweepAngle(float degrees)
        {
            SweepAngleDegrees = degrees;
            NotifyGeometryChanged();
        }

        public override void Draw(SKCanvas canvas, Func<ScPoint, SKPoint> worldToScreen, float pixelsPerUnit, bool isSelected)
        {
            var center = worldToScreen(Center);
            var radiusPixels = Radius * pixelsPerUnit;
            // The oval is the full circle's bounding square in pixels around the screen center;
            // DrawArc draws only the span given by the angles.
            var oval = new SKRect(
                center.X - radiusPixels,
                center.Y - radiusPixels,
                center.X + radiusPixels,
                center.Y + radiusPixels);
            var paint = CreatePaint(isSelected, pixelsPerUnit);
            // Start and sweep are negated before drawing to turn the stored angles into the
            // SKCanvas angle convention. Passing false for useCenter draws an open arc without
            // radii to the center.
            canvas.DrawArc(oval, -StartAngleDegrees, -SweepAngleDegrees, false, paint);
        }

        /// <summary>
        /// Only the distance from the circle is tested, within tolerance on either side of the
        /// radius; the start and sweep angles are not consulted.
        /// </summary>
        public override bool HitTest(ScPoint point, float tolerance) =>
            MathF.Abs(ScPoint.Distance(point, Center) - Radius) <= tolerance;

        public override IEnumerable<ScPoint> GetPoints()
        {
            // The center is the only point reported.
            yield return Center;
        }

        public override IEnumerable<CadGripPoint> GetGripPoints()
        {
            // Grips come in this order: Open at the start angle, Find at mid-sweep, Save at the
            // end angle and Copy at the center. MoveGrip dispatches on these kinds.
            yield return new CadGripPoint(Id, this, CadGripKind.Open, 0, PointAtAngle(StartAngleDegrees));
            yield return new CadGripPoint(Id, this, CadGripKind.Find, 0, PointAtAngle(StartAngleDegrees + SweepAngleDegrees / 2f));
            yield return new CadGripPoint(Id, this, CadGripKind.Save, 0, PointAtAngle(StartAngleDegrees + SweepAngleDegrees));
            yield return new CadGripPoint(Id, this, CadGripKind.Copy, 0, Center);
        }

        public override void MoveGrip(CadGripPoint grip, ScPoint worldPoint)
        {
            // Kinds other than these four leave the arc unchanged. Copy moves the center and keeps
            // the radius and angles. Find changes only the radius, setting it to the distance from
            // the center, and keeps both angles.
            switch (grip.GripType)
            {
                case CadGripKind.Copy:
                    Center = worldPoint;
                    NotifyGeometryChanged();
                    break;
                case CadGripKind.Open:
                    SetStartPoint(worldPoint);
                    break;
                case CadGripKind.Save:
                    SetEndPoint(worldPoint);
                    break;
                case CadGripKind.Find:
                    SetRadius(ScPoint.Distance(Center, worldPoint));
                    break;
            }
        }

        public override SKRect GetBounds() =>
            new(Center.X - Radius, Center.Y - Radius, Center.X + Radius, Center.Y + Radius);

        public override ScEntity Clone()
        {
            var arc = new ScArc(Center, Radius, StartAngleDegrees, SweepAngleDegrees, LayerName, ColorName, LineTypeName, LineWeight);
            CopyStateTo(arc);
            return arc;
        }

        /// <summary>
        /// Forwards to the double overload; dy widens to double implicitly.
        /// </summary>
        public override void Translate(float dx, float dy) => Translate((double)dx, dy);

        public override void Translate(double dx, double dy)
        {
            Center = Center.Translate(dx, dy);
            NotifyGeometryChanged();
        }

        public override void RotateAbout(ScPoint basePoint, float angleDegrees)
        {
            Center = Center.RotateAround(basePoint, angleDegrees);
            // Rotation keeps the span, so only the start angle shifts. It is not wrapped and can
            // grow outside 0–360.
            StartAngleDegrees += angleDegrees;
            NotifyGeometryChanged();
        }

        public override void ScaleAbout(ScPoint basePoint, float factor) => ScaleAbout(basePoint, (double)factor);

        public override void ScaleAbout(ScPoint basePoint, double factor)
        {
            Center = Center.ScaleAround(basePoint, factor);
            // The absolute value keeps the radius positive for negative factors, which leave the
            // angles unchanged. The floor matches SetRadius.
            Radius = (float)Math.Max(Math.Abs(Radius * factor), 0.001);
            NotifyGeometryChanged();
        }

        public override void Mirror(ScPoint startWorldPoint, ScPoint endWorldPoint)
        {
            Center = ScEntity.ReflectPoint(Center, startWorldPoint, endWorldPoint);
            var lineAngle = MathF.Atan2(endWorldPoint.Y - startWorldPoint.Y, endWorldPoint.X - startWorldPoint.X) * 180f / MathF.PI;
            // Reflecting a direction θ across a line at angle α gives 2α − θ, and the sweep
            // reverses direction. Example: across the X axis (α = 0), start 30 with sweep 60
            // becomes start −30 with sweep −60, so the span 30..90 becomes −30..−90.
            StartAngleDegrees = 2f * lineAngle - StartAngleDegrees;
            SweepAngleDegrees = -SweepAngleDegrees;
            NotifyGeometryChanged();
        }

        private ScPoint PointAtAngle(float degrees)
        {
            var radians = degrees * MathF.PI / 180f;
            // The point is built from float coordinates with MathF, so grip positions carry single
            // precision, and Z is 0.
            return new ScPoint(Center.X + MathF.Cos(radians) * Radius, Center.Y + MathF.Sin(radians) * Radius, 0f);
        }

        private void SetStartPoint(ScPoint worldPoint)
        {
            // The end angle is captured before anything changes, so the end stays fixed while the
            // start and radius follow the drag. Example: start 0 and sweep 90, dragged to 30°,
            // gives sweep NormalizeSweep(60) = 60, which still ends at 90.
            var currentEnd = StartAngleDegrees + SweepAngleDegrees;
            var pointAngle = AngleOf(worldPoint);
            Radius = MathF.Max(ScPoint.Distance(Center, worldPoint), 0.001f);
            StartAngleDegrees = pointAngle;
            SweepAngleDegrees = NormalizeSweep(currentEnd - pointAngle, SweepAngleDegrees);
            NotifyGeometryChanged();
        }

        private void SetEndPoint(ScPoint worldPoint)
        {
            var pointAngle = AngleOf(worldPoint);
            Radius = MathF.Max(ScPoint.Distance(Center, worldPoint), 0.001f);
            // The start stays fixed and the sweep reaches the dragged angle. Example: start 0 and
            // sweep 270, dragged to the point at 270° (Atan2 gives −90), yields sweep −90.
            SweepAngleDegrees = NormalizeSweep(pointAngle - StartAngleDegrees, SweepAngleDegrees);
            NotifyGeometryChanged();
        }

        private float AngleOf(ScPoint worldPoint) =>
            MathF.Atan2(worldPoint.Y - Center.Y, worldPoint.X - Center.X) * 180f / MathF.PI;

        // AutoCAD çekimi sırasında hedef açı verilemediğinde mevcut yönü ve 180° sınırlamasını korur.
        private static float NormalizeSweep(float degrees, float previous)
        {
            // Wraps the sweep into −180..180; for example, 270 becomes −90 and −200 becomes 160. A
            // sweep below 0.1° in magnitude becomes ±0.1° with the sign of the previous sweep, so
            // the arc never shrinks to zero span.
            while (degrees > 180f)
                degrees -= 360f;
            while (degrees < -180f)
                degrees += 360f;
            if (MathF.Abs(degrees) < 0.1f)
                return previous >= 0 ? 0.1f : -0.1f;
            return degrees;
        }
    }
}
