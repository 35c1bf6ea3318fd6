/*
 * Draws a regular polygon in three steps. First the number of sides is typed, and Enter reuses the
 * last count. Then the center is picked. Finally the radius comes from a second pick, a typed
 * positive number, or Enter to reuse the last radius. BuildPolygon places the vertices on a circle
 * around the center, starting at the angle of the radius point; it serves the live preview in Draw
 * and both commit paths. The side count and last radius are static, so they carry over to later
 * polygon commands in the same process.
 */
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using G = CadImport;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Regular polygon: typed number of sides, picked center, then a picked or typed circumradius (vertices on the circle). Previews and commits a closed polyline.
/// </summary>
public sealed class PolygonCommand : ICadCommand, ISnapPointProvider
{
    /// <summary>
    /// Static, so it is shared across instances. It is set by a typed radius or by the distance of
    /// a picked radius point, and offered as the Enter default.
    /// </summary>
    private static float? _lastRadius;

    private readonly G.CadDrawing _document;
    private readonly G.CommandHistory _prompt;
    /// <summary>
    /// Static default side count, starting at 4; a valid typed count replaces it for later runs.
    /// </summary>
    private static int _sides = 4;
    /// <summary>
    /// Null until the side count is settled; having a value means the command is past the first
    /// step.
    /// </summary>
    private int? _typedSides;
    private ScPoint? _center;
    private ScPoint? _cursor;
    public PolygonCommand(G.CadDrawing document, G.CommandHistory prompt)
    {
        _document = document;
        _prompt = prompt;
    }

    public string Name { get { return StringTable.PolygonCommand(); } }
    public CadToolKind Tool { get { return CadToolKind.Phone; } }
    public bool IsComplete { get; private set; }
    /// <summary>
    /// Exposes the center as the snap reference once it is picked; it is null before that.
    /// </summary>
    public ScPoint? SnapReferencePoint { get { return _center; } }
    public void Start()
    {
        _prompt.Record(StringTable.PromptEnterNumberOfSidesForPolygon());
        _prompt.Record(StringTable.PromptNumberOfSidesLine() + _sides + StringTable.PromptEnterToAccept());
    }

    public bool HandleTextInput(string text)
    {
        string value = text.Trim();
        // First step: the side count, where blank input accepts the current default.
        if (!_typedSides.HasValue)
        {
            int sides;
            if (string.IsNullOrWhiteSpace(value))
            {
                _typedSides = _sides;
                _prompt.Record(StringTable.PromptPickCenterOfPolygon());
                return true;
            }

            // Counts outside 3 to 256, or non-integers, fall through to the error prompt and the
            // command keeps waiting for a count.
            if (int.TryParse(value, out sides) && sides >= 3 && sides <= 256)
            {
                _typedSides = sides;
                _sides = sides;
                _prompt.Record(StringTable.PromptPickCenterOfPolygon());
                return true;
            }

            _prompt.Record(StringTable.BadSidesInput_PolygonDefault4());
            return true;
        }

        if (_center.HasValue)
        {
            // The polar keyword, matched in either case, only reprints the radius prompt.
            if (value.Equals(StringTable.CommandPolar_U(), StringComparison.OrdinalIgnoreCase) || value.Equals(StringTable.CommandPolar(), StringComparison.OrdinalIgnoreCase))
            {
                PromptForPolarRadius();
                return true;
            }

            float radius;
            if (string.IsNullOrWhiteSpace(value))
            {
                // Enter with no stored radius falls through to the error prompt below.
                if (_lastRadius.HasValue)
                {
                    CommitRadius(_lastRadius.GetValueOrDefault());
                    return true;
                }
            }
            else if (float.TryParse(value, out radius) && radius > 0f)
            {
                // Remembered as the default for the next Enter before the polygon is committed.
                _lastRadius = radius;
                CommitRadius(radius);
                return true;
            }

            _prompt.Record(StringTable.PromptEnterValidPolygonRadius());
            PromptForPolarRadius();
            return true;
        }

        // Text after the side count but before a center pick is not handled here.
        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        ScPolyline? polygon;
        // A pick before the side count is settled only repeats the side-count prompts.
        if (!_typedSides.HasValue)
        {
            _prompt.Record(StringTable.PromptEnterNumberOfSidesForPolygon());
            _prompt.Record(StringTable.PromptNumberOfSidesLine() + _sides + StringTable.PromptEnterToAccept());
            return;
        }

        if (!_center.HasValue)
        {
            // The cursor starts at the center, so the preview stays empty (zero radius) until the
            // mouse moves.
            _center = point;
            _cursor = point;
            PromptForPolarRadius();
            return;
        }

        // The second pick is the radius point: its distance from the center is the circumradius,
        // and its direction sets where the first vertex sits.
        polygon = BuildPolygon(point);
        if (polygon == null)
        {
            _prompt.Record(StringTable.PromptPolygonRadiusGreaterThanZero());
            return;
        }

        _document.AddEntityWithUndo(polygon);
        // A picked radius becomes the Enter default for the next polygon.
        _lastRadius = ScPoint.Distance(_center!.Value, point);
        _prompt.Record(StringTable.PromptPolygonCreated());
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint point)
    {
        _cursor = point;
    }

    public void Draw(SKCanvas canvas, G.ViewTransform viewport, bool dark)
    {
        ScPolyline? polygon;
        // Nothing to preview before a center is picked or the cursor has been seen.
        if (!_center.HasValue || !_cursor.HasValue)
        {
            return;
        }

        polygon = BuildPolygon(_cursor.Value);
        if (polygon == null)
        {
            return;
        }

        using (SKPaint paint = _document.CreateCurrentPaint(dark))
        {
            paint.StrokeCap = SKStrokeCap.Butt;
            paint.StrokeJoin = SKStrokeJoin.Miter;
            using (SKPath path = new SKPath())
            {
                // The first segment's start opens the path and each segment's end extends it;
                // Close joins the last point back to the first vertex.
                for (int i = 0; i < polygon.SegmentCount; i++)
                {
                    ScPoint vertex;
                    ScPoint next;
                    if (!polygon.TryGetSegment(i, out vertex, out next))
                    {
                        continue;
                    }

                    if (i == 0)
                    {
                        path.MoveTo(viewport.WorldToScreen(vertex));
                    }

                    path.LineTo(viewport.WorldToScreen(next));
                }

                path.Close();
                canvas.DrawPath(path, paint);
            }
        }
    }

    public void Cancel()
    {
        IsComplete = true;
    }

    private ScPolyline? BuildPolygon(ScPoint radiusPoint)
    {
        if (!_center.HasValue)
        {
            return null;
        }

        ScPoint center = _center.Value;
        if (!_typedSides.HasValue)
        {
            return null;
        }

        int sides = _typedSides.Value;
        float radius = ScPoint.Distance(center, radiusPoint);
        // Radii up to 0.001 count as zero; this also suppresses the preview while the cursor sits
        // on the center.
        if (radius <= 0.001f)
        {
            return null;
        }

        // Vertex i lies at startAngle + 2πi/sides. For example, center (0,0), radius point (0,2)
        // and 4 sides give a start angle of π/2 and vertices (0,2), (-2,0), (0,-2), (2,0).
        float startAngle = MathF.Atan2(radiusPoint.Y - center.Y, radiusPoint.X - center.X);
        List<ScPoint> vertices = new List<ScPoint>();
        for (int i = 0; i < sides; i++)
        {
            float angle = startAngle + 2f * MathF.PI * i / sides;
            vertices.Add(new ScPoint(center.X + (MathF.Cos(angle) * radius), center.Y + (MathF.Sin(angle) * radius), 0f));
        }

        // Built with the drawing's current layer, colour, line type and weight.
        return new ScPolyline(vertices, _document.CurrentLayerName, _document.CurrentColorName, _document.CurrentLineTypeName, _document.CurrentLineWeight, true);
    }

    private void CommitRadius(float radius)
    {
        if (!_center.HasValue)
        {
            _prompt.Record(StringTable.PromptPolygonCenterMissing());
            return;
        }

        ScPoint center = _center.Value;
        // A typed radius has no direction, so the radius point is placed on the +X axis. Radius 5
        // around (1,1) therefore puts the first vertex at (6,1).
        ScPoint radiusPoint = new ScPoint(center.X + radius, center.Y, 0f);
        ScPolyline? polygon = BuildPolygon(radiusPoint);
        if (polygon == null)
        {
            _prompt.Record(StringTable.PromptPolygonRadiusGreaterThanZero());
            PromptForPolarRadius();
            return;
        }

        _document.AddEntityWithUndo(polygon);
        _prompt.Record(StringTable.PromptPolygonCreatedWithRadiusPrefix() + radius.ToString());
        IsComplete = true;
    }

    private void PromptForPolarRadius()
    {
        // With a stored radius the prompt offers it as the Enter default; otherwise it asks for a
        // radius or the polar keyword.
        float radius = _lastRadius.HasValue ? _lastRadius.GetValueOrDefault() : 0f;
        _prompt.Record(_lastRadius.HasValue ? (StringTable.PromptEnterPolygonRadiusPrefix() + radius.ToString() + StringTable.PromptEnterToAccept()) : StringTable.PromptSpecifyRadiusOfPolygonOrTypeU());
    }
}
