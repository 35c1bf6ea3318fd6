/*
 * Runs a two-click window zoom. The first point fixes a corner, mouse moves stretch a preview
 * rectangle drawn in Draw, and the second point passes both corners to the zoomToWindow callback
 * before the command ends. Typed options match either single letters or localized terms from
 * CadCommandTerminology and StringTable. Extents, Previous, Object, In and Out are reported
 * through showError and end the command, Window restarts corner picking, and the remaining options
 * are reported and return the command to Idle.
 */
using CadImport;
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// AutoCAD-style ZOOM command. It frames a window picked by two corners and never
/// changes entity coordinates.
/// </summary>
public sealed class ZoomCommand : ICadCommand
{
    private readonly CommandHistory history;
    private readonly Action<string> showError;
    private readonly Action<ScPoint, ScPoint> zoomToWindow;
    private ZoomStage stage;
    /// <summary>
    /// Draw renders the preview only when both corners are set. The two are cleared together on
    /// completion and on Cancel.
    /// </summary>
    private ScPoint? windowStart;
    private ScPoint? windowEnd;

    public ZoomCommand(
        CommandHistory history,
        Action<string> showError,
        Action<ScPoint, ScPoint> zoomToWindow)
    {
        this.history = history;
        this.showError = showError;
        this.zoomToWindow = zoomToWindow;
    }

    public string Name => "ZOOM";
    public CadToolKind Tool => CadToolKind.Number;
    public bool IsComplete { get; private set; }

    public void Start()
    {
        history.Record("Zoom: specify corner of window, enter a scale (nX or nXP), type C, or press Enter for Extents.");
        ResetWindow();
    }

    public bool HandleTextInput(string textInput)
    {
        var option = textInput.Trim().ToUpperInvariant();
        // While a corner is pending, any text, including a blank line, only repeats the current
        // prompt, so options cannot be entered in the middle of a window.
        if (stage is ZoomStage.AwaitingFirstCorner or ZoomStage.AwaitingSecondCorner)
        {
            Report();
            return true;
        }
        if (string.IsNullOrWhiteSpace(option))
        {
            history.Record(CadCommandTerminology.ZoomOptionNotHandled);
            ResetWindow();
            return true;
        }
        // The scale suffix check runs first, so any option ending in X or XP is treated as a scale
        // even if it also matches a term in HandleOption.
        return HandleScaleSuffix(option) || HandleOption(option);
    }

    public void HandlePointInput(ScPoint relativePoint)
    {
        var corner = relativePoint;
        // A point in Idle or AwaitingFirstCorner becomes the first corner. Both ends start out
        // equal, so the preview begins as an empty rectangle.
        if (stage is ZoomStage.Idle or ZoomStage.AwaitingFirstCorner)
        {
            windowStart = corner;
            windowEnd = corner;
            stage = ZoomStage.AwaitingSecondCorner;
            history.Record("Zoom: specify opposite corner.");
            return;
        }

        // This is reached only in AwaitingSecondCorner. If no first corner is stored, the command
        // falls back to asking for one.
        if (windowStart is not { } first)
        {
            stage = ZoomStage.AwaitingFirstCorner;
            history.Record("Zoom: enter a scale, C, or press Enter for Extents.");
            return;
        }
        var second = corner;
        // A window thinner than 0.0001 on either axis is rejected and the second corner is asked
        // for again. For example, (0,0) to (5,0.00005) fails on Y.
        if (Math.Abs(first.X - second.X) < 0.0001f || Math.Abs(first.Y - second.Y) < 0.0001f)
        {
            history.Record("Zoom window must have an area greater than zero.");
            history.Record("Zoom: specify opposite corner.");
            return;
        }

        zoomToWindow(first, second);
        windowStart = windowEnd = null;
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint point)
    {
        if (stage == ZoomStage.AwaitingSecondCorner)
        {
            // Only the moving end follows the cursor; the first corner stays fixed.
            windowEnd = point;
        }
    }

    public void Draw(SKCanvas canvas, ViewTransform view, bool useEntityColor)
    {
        if (windowStart is not { } first || windowEnd is not { } second)
        {
            return;
        }
        SkiaSharp.SKPoint a = view.WorldToScreen(first);
        SkiaSharp.SKPoint b = view.WorldToScreen(second);
        // Taking the min and max of the screen points gives a valid rectangle whichever way the
        // user drags. The conversion happens on every draw, so the preview follows the current
        // view.
        var rectangle = new SkiaSharp.SKRect(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y));
        // useEntityColor selects the brighter cyan pair. Both fill colors are mostly transparent,
        // so entities stay visible under the preview.
        using var fill = new SkiaSharp.SKPaint
        {
            Color = useEntityColor ? new SkiaSharp.SKColor(0, 174, 160, 34) : new SkiaSharp.SKColor(0, 115, 105, 28),
            IsAntialias = false,
            Style = SkiaSharp.SKPaintStyle.Fill,
        };
        using var stroke = new SkiaSharp.SKPaint
        {
            Color = useEntityColor ? new SkiaSharp.SKColor(78, 232, 214, 210) : new SkiaSharp.SKColor(0, 115, 105, 210),
            IsAntialias = false,
            StrokeWidth = 1f,
            Style = SkiaSharp.SKPaintStyle.Stroke,
        };
        canvas.DrawRect(rectangle, fill);
        canvas.DrawRect(rectangle, stroke);
    }

    public void Cancel()
    {
        windowStart = windowEnd = null;
        IsComplete = true;
    }

    private bool HandleScaleSuffix(string option)
    {
        // Both suffixes are tested because "2XP" ends in P, not X. Either way the scale is
        // reported as not handled and the prompts restart.
        if (option.EndsWith("X", StringComparison.OrdinalIgnoreCase) ||
            option.EndsWith("XP", StringComparison.OrdinalIgnoreCase))
        {
            history.Record(CadCommandTerminology.ZoomOptionNotHandled);
            ResetWindow();
            return true;
        }
        return false;
    }

    private bool HandleOption(string option)
    {
        switch (option)
        {
            case "E":
            // Each option matches either its fixed letter or its localized term, so the letter and
            // the translated word both select it.
            case var _ when option == StringTable.GetString17035():
                showError("Zoom Extents is available from View > Zoom > Extents.");
                IsComplete = true;
                return true;
            case "W":
            case var _ when option == CadCommandTerminology.realWindow:
                stage = ZoomStage.AwaitingFirstCorner;
                history.Record("Zoom: enter a scale, C, or press Enter for Extents.");
                return true;
            case "P":
            case var _ when option == CadCommandTerminology.Previous:
                showError("Zoom Previous is available from View > Zoom > Previous.");
                IsComplete = true;
                return true;
            case "O":
            case var _ when option == CadCommandTerminology.Object:
                showError("Zoom Object is available from View > Zoom > Object.");
                IsComplete = true;
                return true;
            case var _ when option == CadCommandTerminology.In:
                showError(StringTable.GetString17050());
                IsComplete = true;
                return true;
            case var _ when option == CadCommandTerminology.Out:
                showError(StringTable.GetString17054());
                IsComplete = true;
                return true;
            case "A":
            case "C":
            case "D":
            case "S":
            case var _ when option == CadCommandTerminology.All || option == CadCommandTerminology.CenterC ||
                             option == CadCommandTerminology.Dynamic || option == CadCommandTerminology.Scale:
                history.Record(CadCommandTerminology.ZoomOptionNotHandled);
                ResetWindow();
                return true;
            // Unrecognized text does not end the command. It reports the error and returns to Idle
            // with fresh prompts.
            default:
                history.Record(CadCommandTerminology.ZoomInvalidOption);
                ResetWindow();
                return true;
        }
    }

    private void ResetWindow()
    {
        stage = ZoomStage.Idle;
        history.Record(CadCommandTerminology.ZoomWindowPrompt);
        history.Record(CadCommandTerminology.ZoomOptionsPrompt);
    }

    private void Report() => history.Record(stage == ZoomStage.AwaitingFirstCorner
        ? "Zoom: enter a scale, C, or press Enter for Extents."
        : "Zoom: specify opposite corner.");

    private enum ZoomStage
    {
        Idle,
        AwaitingFirstCorner,
        AwaitingSecondCorner,
    }
}
