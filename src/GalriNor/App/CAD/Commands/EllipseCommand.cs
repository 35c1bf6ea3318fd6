/*
 * Builds an ellipse from three inputs. Two clicks fix the ends of the major axis, and a third
 * click or a typed number sets the minor radius. The majorStart and majorEnd fields record
 * progress, so each input is routed by which of them is already set. The preview field tracks the
 * cursor for Draw. The geometry is derived only in TryCreatePreviewEllipse, which serves both the
 * on-canvas preview and the final TryCreate, so the preview matches what is committed.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class EllipseCommand : ICadCommand, ISnapPointProvider
{
    private readonly CadDrawing editor;
    private readonly CommandHistory prompt;
    private ScPoint? majorStart;
    private ScPoint? majorEnd;
    private ScPoint? preview;
    private bool isComplete;

    public EllipseCommand(CadDrawing editor, CommandHistory prompt)
    {
        this.editor = editor;
        this.prompt = prompt;
    }

    public string Name => StringTable.CommandEllipse();

    public CadToolKind Tool => CadToolKind.Optional;

    public bool IsComplete
    {
        get => isComplete;
        private set => isComplete = value;
    }

    /// <summary>
    /// Snaps relative to the last placed axis point, and is null until the first click.
    /// </summary>
    public ScPoint? SnapReferencePoint => majorEnd ?? majorStart;

    public void Start()
    {
        prompt.Record(StringTable.PromptEllipseAxis1());
        prompt.Record(StringTable.PromptEllipseOptions());
    }

    public bool HandleTextInput(string input)
    {
        // A typed number counts only after both axis ends exist. The method returns true even when
        // TryCreate rejects the radius, because that path re-prompts on its own.
        if (majorEnd.HasValue && CommandHistory.TryParsePositive(input, out var minorRadius))
        {
            TryCreate(minorRadius);
            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        if (!majorStart.HasValue)
        {
            majorStart = point;
            preview = point;
            prompt.Record(StringTable.PromptEllipseAxis2());
            return;
        }

        if (!majorEnd.HasValue)
        {
            // Ends closer than 0.01 would give a near-zero major axis, so the second point is
            // refused and asked for again.
            if (ScPoint.Distance(majorStart.Value, point) <= 0.01f)
            {
                prompt.Record(StringTable.PromptEllipseAxisRequired());
                prompt.Record(StringTable.PromptEllipseAxis2());
                return;
            }

            majorEnd = point;
            preview = point;
            prompt.Record(StringTable.PromptEllipseMinorRadius());
            return;
        }

        // On the third click, the minor radius is the cursor's distance to the axis segment.
        TryCreate(GetMinorRadius(point));
    }

    public void HandlePointMove(ScPoint point)
    {
        preview = point;
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool isDarkTheme)
    {
        if (!majorStart.HasValue || !preview.HasValue)
            return;

        // Until the axis is complete, only a rubber-band line from the first point to the cursor
        // is shown.
        if (!majorEnd.HasValue)
        {
            using var paint = editor.CreateCurrentPaint(isDarkTheme);
            canvas.DrawLine(viewport.WorldToScreen(majorStart.Value), viewport.WorldToScreen(preview.Value), paint);
            return;
        }

        // The preview ellipse is built and drawn here but is never added to the drawing.
        if (TryCreatePreviewEllipse(GetMinorRadius(preview.Value), out var ellipse))
            ellipse!.Draw(canvas, viewport.WorldToScreen, viewport.ZoomScale, isDarkTheme);
    }

    public void Cancel() => IsComplete = true;

    private void TryCreate(float minorRadius)
    {
        if (!TryCreatePreviewEllipse(minorRadius, out var ellipse) || ellipse is null)
        {
            prompt.Record(StringTable.PromptEllipseInvalidAxis());
            prompt.Record(StringTable.PromptEllipseMinorRadius());
            return;
        }

        editor.AddEntityWithUndo(ellipse);
        prompt.Record(StringTable.PromptEllipseCreated());
        IsComplete = true;
    }

    private bool TryCreatePreviewEllipse(float minorRadius, out ScEllipse? ellipse)
    {
        ellipse = null;
        // Radii at or below 0.01 are refused, the same threshold used for the axis length.
        if (!majorStart.HasValue || !majorEnd.HasValue || minorRadius <= 0.01f)
            return false;

        var start = majorStart.Value;
        var end = majorEnd.Value;
        // Example: ends (0,0) and (4,3) give center (2,1.5), major radius 2.5 and rotation
        // atan2(3,4), about 36.87 degrees, measured from the X axis toward the end point.
        var center = new ScPoint((start.X + end.X) / 2f, (start.Y + end.Y) / 2f, 0f);
        var majorRadius = ScPoint.Distance(start, end) / 2f;
        var rotation = MathF.Atan2(end.Y - start.Y, end.X - start.X) * 180f / MathF.PI;
        ellipse = new ScEllipse(
            center,
            majorRadius,
            minorRadius,
            rotation,
            editor.CurrentLayerName,
            editor.CurrentColorName,
            editor.CurrentLineTypeName,
            editor.CurrentLineWeight);
        return true;
    }

    /// <summary>
    /// Returns 0 when the axis is incomplete, and TryCreatePreviewEllipse then refuses that value.
    /// </summary>
    private float GetMinorRadius(ScPoint point)
    {
        if (!majorStart.HasValue || !majorEnd.HasValue)
            return 0f;

        return GeometryOps.DistanceToSegment(point, majorStart.Value, majorEnd.Value);
    }
}
