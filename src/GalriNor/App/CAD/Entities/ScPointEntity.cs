/*
 * A single-position CAD point entity built on the ScEntity base. Draw projects the world position
 * to the screen and draws a marker picked by the display settings' style name, with its size in
 * pixels or world units. Hit testing, bounds and the one grip all center on Position. Every move,
 * rotate, scale, mirror and grip edit replaces Position and then calls NotifyGeometryChanged.
 * Display settings are stored as the entity's own Clone of whatever is passed in.
 */
using Collections;
using SkiaSharp;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Entities;

public sealed class ScPointEntity : ScEntity
{
    /// <summary>
    /// In world units: the smallest hit distance and the half-width of the bounds box.
    /// </summary>
    private const float HitTestRadius = 0.25f;

    public ScPointEntity(
        ScPoint position,
        string layer,
        string color,
        string lineType,
        float lineWeight,
        CadPointDisplaySettings? displaySettings = null,
        double elevation = 0)
        : base(layer, color, lineType, lineWeight)
    {
        Position = position;
        Elevation = elevation;
        // A null argument falls back to default-constructed settings.
        DisplaySettings = displaySettings?.Clone() ?? new CadPointDisplaySettings();
    }

    public ScPoint Position { get; private set; }

    public double Elevation { get; private set; }

    public CadPointDisplaySettings DisplaySettings { get; private set; }

    public void MoveTo(ScPoint position)
    {
        Position = position;
        NotifyGeometryChanged();
    }

    public override void Draw(
        SKCanvas canvas,
        Func<ScPoint, SKPoint> projector,
        float pixelsPerUnit,
        bool dark)
    {
        var center = projector(Position);
        // Sizes at or below zero are clamped to 0.001 so a marker still draws. A screen-relative
        // size is used as pixels; otherwise size 0.5 at 40 pixels per unit gives 20 pixels, or 26
        // when selected.
        var sizeUnits = MathF.Max(DisplaySettings.Size, 0.001f);
        var sizePixels = DisplaySettings.IsScreenRelative ? sizeUnits : sizeUnits * pixelsPerUnit;
        if (IsSelected)
            sizePixels *= 1.30f;

        var paint = CreatePaint(dark, pixelsPerUnit);
        // Clearing the path effect keeps a line type's dashes off the marker.
        paint.StrokeWidth = IsSelected ? 2.25f : 1.75f;
        paint.PathEffect = null;

        DrawPointStyle(canvas, center, sizePixels, paint);
    }

    public override bool HitTest(ScPoint worldPoint, float tolerance)
    {
        // A tolerance below 0.25 is raised to 0.25, and the 2D distance ignores Z.
        return ScPoint.Distance(worldPoint, Position) <= MathF.Max(tolerance, HitTestRadius);
    }

    public override IEnumerable<ScPoint> GetPoints()
    {
        yield return Position;
    }

    public override IEnumerable<CadGripPoint> GetGripPoints()
    {
        // The one grip has index 0, and MoveGrip moves the point to the cursor whichever grip it
        // gets.
        yield return new CadGripPoint(Id, this, CadGripKind.Corner, 0, Position);
    }

    public override void MoveGrip(CadGripPoint grip, ScPoint worldPoint)
    {
        Position = worldPoint;
        NotifyGeometryChanged();
    }

    public override SKRect GetBounds()
    {
        // A fixed box from the float coordinates, unaffected by the drawn marker size.
        return new SKRect(
            Position.X - HitTestRadius,
            Position.Y - HitTestRadius,
            Position.X + HitTestRadius,
            Position.Y + HitTestRadius);
    }

    public override ScEntity Clone()
    {
        var clone = new ScPointEntity(
            Position,
            LayerName,
            ColorName,
            LineTypeName,
            LineWeight,
            DisplaySettings,
            Elevation);
        // Base-class state is copied after construction, since the constructor takes only layer,
        // color, line type and weight.
        CopyStateTo(clone);
        return clone;
    }

    public void ApplyDisplaySettings(CadPointDisplaySettings displaySettings)
    {
        DisplaySettings = displaySettings.Clone();
        NotifyGeometryChanged();
    }

    public override void Translate(float dx, float dy)
    {
        Translate((double)dx, (double)dy);
    }

    public override void Translate(double dx, double dy)
    {
        Position = Position.Translate(dx, dy);
        NotifyGeometryChanged();
    }

    public override void RotateAbout(ScPoint center, float angleDegrees)
    {
        Position = Position.RotateAround(center, angleDegrees);
        NotifyGeometryChanged();
    }

    public override void ScaleAbout(ScPoint center, float factor)
    {
        ScaleAbout(center, (double)factor);
    }

    public override void ScaleAbout(ScPoint center, double factor)
    {
        Position = Position.ScaleAround(center, factor);
        // Elevation scales by the same factor as the point's Z.
        Elevation *= factor;
        NotifyGeometryChanged();
    }

    public override void Mirror(ScPoint axisPoint1, ScPoint axisPoint2)
    {
        Position = ReflectPoint(Position, axisPoint1, axisPoint2);
        NotifyGeometryChanged();
    }

    private void DrawPointStyle(SKCanvas canvas, SKPoint center, float size, SKPaint paint)
    {
        // Names are trimmed and matched ignoring case; any other name falls through to the final
        // plus-with-circle marker.
        var style = DisplaySettings.StyleName.Trim();

        if (style.Equals("Dot", StringComparison.OrdinalIgnoreCase))
        {
            using var fill = paint.Clone();
            fill.Style = SKPaintStyle.Fill;
            // The radius never drops below 1.5 pixels, so small dots stay visible.
            canvas.DrawCircle(center, MathF.Max(size * 0.35f, 1.5f), fill);
            return;
        }

        if (style.Equals("Circle", StringComparison.OrdinalIgnoreCase)
            || style.Equals("Round", StringComparison.OrdinalIgnoreCase))
        {
            canvas.DrawCircle(center, size * 0.65f, paint);
            return;
        }

        if (style.Equals("Cross", StringComparison.OrdinalIgnoreCase))
        {
            // Each diagonal reaches size in both directions, so the cross spans twice the size.
            canvas.DrawLine(center.X - size, center.Y - size, center.X + size, center.Y + size, paint);
            canvas.DrawLine(center.X - size, center.Y + size, center.X + size, center.Y - size, paint);
            return;
        }

        canvas.DrawLine(center.X - size, center.Y, center.X + size, center.Y, paint);
        canvas.DrawLine(center.X, center.Y - size, center.X, center.Y + size, paint);
        canvas.DrawCircle(center, size * 0.55f, paint);
    }
}
