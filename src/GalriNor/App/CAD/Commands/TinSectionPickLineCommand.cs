/*
 * Builds sections along a two-point line that the user draws. Each click adds a point with its Z
 * forced to 0. The first click prompts for the second. The second click draws the section line and
 * builds sections from both points, then completes the command. Between the two clicks, pointer
 * moves update a preview point. Draw renders that point as a rubber-band line, and TryReadPoint
 * turns it into a typed-offset delta from the last point. SnapReferencePoint exposes the last
 * placed point, also flattened, as the base for relative snapping.
 */
using CadImport;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.CAD.Commands;

public sealed class TinSectionPickLineCommand : TinSectionCommandBase, ISnapPointProvider, ICoordinateReader, IUsesPointInputSnapCommand
{
    /// <summary>
    /// Holds at most two points in practice, because the second click completes the command.
    /// </summary>
    private readonly List<TinPoint> points = new();
    private ScPoint? previewPoint;

    public TinSectionPickLineCommand(
        CadDrawing engine,
        CommandHistory commandLine,
        TinSectionDialogResult dialogResult,
        string? activeDrawingPath = null,
        GalriNor.App.CAD.Models.CadNodSidecarData? nodSidecarData = null)
        : base(engine, commandLine, StringTable.TinSectionCommandName(), dialogResult, activeDrawingPath, nodSidecarData)
    {
    }

    /// <summary>
    /// Null until the first click, so relative snapping has no base before then.
    /// </summary>
    public ScPoint? SnapReferencePoint =>
        points.Count > 0
            ? new ScPoint(points[^1].X, points[^1].Y, 0d)
            : null;

    public bool UsesPointInputSnap => true;

    public bool AllowObjectSnap => true;

    public override CadToolMode InputMode => CadToolMode.Draw;

    public override void Start()
    {
        CommandLine.Record(StringTable.PickSectionStart());
        CommandLine.Record(StringTable.Text29263());
    }

    public override void HandlePointInput(ScPoint worldPoint)
    {
        // The elevation of a snapped point is dropped, so the section line is purely in plan.
        points.Add(new TinPoint(worldPoint.PreciseX, worldPoint.PreciseY, 0d));

        if (points.Count == 1)
        {
            CommandLine.Record(StringTable.Text29264());
            return;
        }

        // Only the first two points are used, for both the drawn line and the sections.
        this.DrawSectionLine(points[0], points[1], false);
        this.BuildSections(points, StringTable.Text29265(), false);
        IsComplete = true;
    }

    public override void HandlePointMove(ScPoint worldPoint)
    {
        previewPoint = worldPoint;
    }

    public override void Draw(SKCanvas canvas, ViewTransform view, bool highlighted)
    {
        // Draws only after exactly one click and once the pointer has moved. Before the first
        // click, and after the second, nothing is previewed.
        if (points.Count != 1 || !previewPoint.HasValue)
        {
            return;
        }

        var end = previewPoint.Value;
        using var paint = new SKPaint
        {
            Color = SKColors.DeepSkyBlue,
            IsAntialias = true,
            StrokeWidth = 1.5f,
            Style = SKPaintStyle.Stroke
        };

        canvas.DrawLine(view.WorldToScreen(new ScPoint(points[0].X, points[0].Y, 0d)), view.WorldToScreen(end), paint);
    }

    public bool TryReadPoint(out double deltaX, out double deltaY)
    {
        deltaX = deltaY = 0;
        if (points.Count == 0 || !previewPoint.HasValue)
        {
            return false;
        }

        var previous = points[^1];
        deltaX = previewPoint.Value.PreciseX - previous.X;
        deltaY = previewPoint.Value.PreciseY - previous.Y;
        // Offsets within 0.0001 on both axes count as no direction. For example, a last point of
        // (10, 5) and a preview of (10.00005, 5) give deltaX 0.00005 and deltaY 0, so the method
        // returns false.
        return Math.Abs(deltaX) > 0.0001 || Math.Abs(deltaY) > 0.0001;
    }
}
