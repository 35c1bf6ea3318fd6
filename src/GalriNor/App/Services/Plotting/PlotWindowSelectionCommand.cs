/*
 * Collects a plot window as two picked corners and hands it to whoever awaits SelectionTask. The
 * first point click stores both corners. Pointer moves then update the second corner, so Draw and
 * TryReadPoint can show a live rubber band. The next click either completes the task with a
 * rectangle or re-prompts when PlotGeometry.TryCreateRect rejects the pair. Cancel completes the
 * same task with null, so the awaiting caller gets a rectangle or null, whichever comes first.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using Workflows;

namespace GalriNor.App.Services.Plotting;

public sealed class PlotWindowSelectionCommand : ICadCommand, ISnapPointProvider, IUsesPointInputSnapCommand, ICoordinateReader
{
    private readonly CommandHistory commandHistory;
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting caller's continuation from running inline
    /// inside HandlePointInput or Cancel while this command is still updating its own fields.
    /// </summary>
    private readonly TaskCompletionSource<SKRect?> selectionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private ScPoint? firstCorner;
    private ScPoint? currentCorner;
    private bool isComplete;

    public PlotWindowSelectionCommand(CommandHistory commandLine)
    {
        commandHistory = commandLine;
    }

    public string Name => StringTable.eBz();

    public CadToolKind Tool => CadToolKind.Number;

    public bool IsComplete
    {
        get => isComplete;
        private set => isComplete = value;
    }

    public CadToolMode InputMode => CadToolMode.Draw;

    /// <summary>
    /// Null until the first corner is placed, so snapping has a base point only during the second
    /// pick.
    /// </summary>
    public ScPoint? SnapReferencePoint => firstCorner;

    public Task<SKRect?> SelectionTask => selectionSource.Task;

    public void Start()
    {
        commandHistory.Record(StringTable.ebA());
    }

    public bool HandleTextInput(string input)
    {
        // Blank input is consumed and only repeats the prompt for the current stage; any other
        // text returns false without changing state.
        if (string.IsNullOrWhiteSpace(input))
        {
            commandHistory.Record(firstCorner is null ? StringTable.ebA() : StringTable.eba());
            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint worldPoint)
    {
        if (firstCorner is null)
        {
            firstCorner = worldPoint;
            currentCorner = worldPoint;
            commandHistory.Record(StringTable.eba());
            return;
        }

        // A rejected corner pair keeps firstCorner, so the user only has to pick the second corner
        // again.
        if (!PlotGeometry.TryCreateRect(firstCorner.Value, worldPoint, out var rect))
        {
            commandHistory.Record(StringTable.ebB());
            commandHistory.Record(StringTable.eba());
            return;
        }

        // TrySetResult is used so a later Cancel after success does not throw; clearing the
        // corners stops Draw from painting the band.
        selectionSource.TrySetResult(rect);
        firstCorner = null;
        currentCorner = null;
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint currentWorldPoint)
    {
        if (firstCorner is not null)
        {
            currentCorner = currentWorldPoint;
        }
    }

    public bool TryReadPoint(out double dx, out double dy)
    {
        dx = 0;
        dy = 0;
        if (firstCorner is not ScPoint start || currentCorner is not ScPoint end)
        {
            return false;
        }

        dx = end.PreciseX - start.PreciseX;
        dy = end.PreciseY - start.PreciseY;
        // Reports the drag offset from the first corner, e.g. first (10, 5) and current (13, 5)
        // give dx 3, dy 0 and true; offsets within 0.0001 on both axes count as no input.
        return Math.Abs(dx) > 0.0001 || Math.Abs(dy) > 0.0001;
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool isDarkTheme)
    {
        if (firstCorner is not ScPoint start || currentCorner is not ScPoint end)
        {
            return;
        }

        var p1 = viewport.WorldToScreen(start);
        var p2 = viewport.WorldToScreen(end);
        // Min and max reorder the corners so dragging up or left still yields a rectangle with
        // positive width and height.
        var rect = new SKRect(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), Math.Max(p1.X, p2.X), Math.Max(p1.Y, p2.Y));
        using var fill = new SKPaint
        {
            Color = isDarkTheme ? new SKColor(0, 174, 160, 34) : new SKColor(0, 115, 105, 28),
            IsAntialias = false,
            Style = SKPaintStyle.Fill
        };
        using var stroke = new SKPaint
        {
            Color = isDarkTheme ? new SKColor(78, 232, 214, 220) : new SKColor(0, 115, 105, 220),
            IsAntialias = false,
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke
        };

        // The low-alpha fill leaves the drawing visible under the window, and the near-opaque 1 px
        // outline is drawn on top of it.
        canvas.DrawRect(rect, fill);
        canvas.DrawRect(rect, stroke);
    }

    public void Cancel()
    {
        firstCorner = null;
        currentCorner = null;
        // Completing with null lets the awaiting caller tell a cancelled pick from a chosen
        // window.
        selectionSource.TrySetResult(null);
        IsComplete = true;
    }
}
