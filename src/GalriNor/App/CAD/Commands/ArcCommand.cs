/*
 * Draws an arc through three picked points using a small state machine driven by point picks. The
 * first two picks are stored and echoed to the command history with a prompt for the next pick.
 * The third pick computes the circle through all three points, then adds the arc to the drawing
 * with undo, using the current layer and style, and records its radius and sweep. Collinear or
 * coincident picks end the command with a failure message instead.
 */
using CadImport;
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class ArcCommand : ICadCommand
{
    private readonly CadDrawing _editor;
    private readonly CommandHistory _context;
    /// <summary>
    /// The first and second picks stay null until picked, and HandlePointInput uses that to tell
    /// which pick it is handling.
    /// </summary>
    private ScPoint? _p1;
    private ScPoint? _p2;
    private bool _isComplete;

    public ArcCommand(CadDrawing editor, CommandHistory context)
    {
        _editor = editor;
        _context = context;
    }

    public string Name => StringTable.GetArcCommandName();
    public CadToolKind Tool => CadToolKind.Draw;
    public bool IsComplete => _isComplete;

    public void Start()
    {
        _context.Record(StringTable.GetArcFirstPointPrompt());
        _context.Record(StringTable.GetArcFirstPointStatus());
    }

    /// <summary>
    /// Rejects every typed string, so only point picks drive this command.
    /// </summary>
    public bool HandleTextInput(string input) => false;

    public void HandlePointInput(ScPoint p)
    {
        if (_p1 is null)
        {
            _p1 = p;
            _context.Record(StringTable.GetArcSecondPointPromptPrefix() + new CoordinateFormatter(_editor.DrawingUnits).FormatPoint(p));
            _context.Record(StringTable.GetArcSecondPointStatus());
            return;
        }

        if (_p2 is null)
        {
            _p2 = p;
            _context.Record(StringTable.GetArcThirdPointPromptPrefix() + new CoordinateFormatter(_editor.DrawingUnits).FormatPoint(p));
            _context.Record(StringTable.GetArcThirdPointStatus());
            return;
        }

        // A failed build still completes the command rather than waiting for another third point.
        if (!TryBuildArc(_p1.Value, _p2.Value, p, out var center, out var radius))
        {
            _context.Record(StringTable.GetArcCreationFailed());
            _isComplete = true;
            return;
        }

        // Atan2 converted to degrees gives angles in (-180, 180].
        var startAngle = GetAngle(center, _p1.Value);
        // Despite its name, this holds the sweep from start to end. Wrapping non-positive values
        // by 360 keeps it in (0, 360], e.g. start 350 and end 10 give 20; points picked clockwise
        // take the clockwise (negative) sweep, so the arc passes through the second point.
        var endAngle = GetAngle(center, p) - startAngle;
        if (endAngle <= 0) endAngle += 360;
        // This is the sign of the cross product (p2 - p1) × (p3 - p1), and a negative value means
        // the picks turn clockwise. For example, (0,0), (1,1), (2,0) gives 1*0 < 1*2, so a sweep
        // of 180 becomes -180.
        if ((_p2.Value.X - _p1.Value.X) * (p.Y - _p1.Value.Y) < (_p2.Value.Y - _p1.Value.Y) * (p.X - _p1.Value.X)) endAngle -= 360;

        _editor.AddEntityWithUndo(new ScArc(center, radius, startAngle, endAngle,
            _editor.CurrentLayerName, _editor.CurrentColorName, _editor.CurrentLineTypeName, _editor.CurrentLineWeight));

        var format = UnitFormatters.Create(_editor.DrawingUnits);
        _context.Record(StringTable.GetArcCreated() +
                        format.Length.FormatLength(radius) + StringTable.GetRadiusLabelJa() +
                        format.Angle.FormatAngle(endAngle));
        _isComplete = true;
    }

    public void HandlePointMove(ScPoint p)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform v, bool dark)
    {
    }

    public void Cancel() => _isComplete = true;

    private static float GetAngle(ScPoint a, ScPoint b) =>
        MathF.Atan2(b.Y - a.Y, b.X - a.X) * 180f / MathF.PI;

    /// <summary>
    /// Finds the circumcircle of the three points with the closed-form circumcenter formula and
    /// sets the center's Z to 0. For example, (0,0), (1,1), (2,0) give a denominator of -4, a
    /// center of (1,0) and a radius of 1. The caller then derives start 180 and sweep -180, which
    /// passes through (1,1).
    /// </summary>
    private static bool TryBuildArc(ScPoint p1, ScPoint p2, ScPoint p3, out ScPoint center, out float radius)
    {
        center = default;
        radius = 0;

        // This equals four times the triangle's signed area. Below 0.0001 in magnitude, the points
        // count as collinear or coincident, and no circle is built.
        var denominator = 2 * (p1.X * (p2.Y - p3.Y) + p2.X * (p3.Y - p1.Y) + p3.X * (p1.Y - p2.Y));
        if (MathF.Abs(denominator) < 0.0001f) return false;

        var x1Sq = p1.X * p1.X + p1.Y * p1.Y;
        var x2Sq = p2.X * p2.X + p2.Y * p2.Y;
        var x3Sq = p3.X * p3.X + p3.Y * p3.Y;

        center = new ScPoint(
            (x1Sq * (p2.Y - p3.Y) + x2Sq * (p3.Y - p1.Y) + x3Sq * (p1.Y - p2.Y)) / denominator,
            (x1Sq * (p3.X - p2.X) + x2Sq * (p1.X - p3.X) + x3Sq * (p2.X - p1.X)) / denominator,
            0);

        radius = ScPoint.Distance(center, p1);
        return true;
    }
}
