/*
 * Provides two ways to label a single segment's distance, both using the style mappings of
 * SegmentDistanceLabelCommand. SelectedSegmentDistanceLabelCommand hit-tests a click, finds the
 * line or the nearest polyline segment under it and labels that. PickedSegmentDistanceLabelCommand
 * takes two clicked points and labels the span between them, then chains so that each later click
 * labels from the previous point. Both keep running after each label until a blank entry or
 * Cancel, and both pass the optional preferences through to SegmentLabeler.AddDimensionLabels.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class SelectedSegmentDistanceLabelCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _prompt;
    private readonly LabelDistanceOnlyDialogResult _options;
    private readonly IReadOnlyDictionary<string, string>? _preferences;
    private bool _isComplete;
    private readonly SegmentLabeler _action = new();

    public SelectedSegmentDistanceLabelCommand(
        CadDrawing document,
        CommandHistory prompt,
        LabelDistanceOnlyDialogResult options,
        IReadOnlyDictionary<string, string>? preferences = null)
    {
        _document = document;
        _prompt = prompt;
        _options = options;
        _preferences = preferences;
    }

    public string Name => StringTable.CommandSegmentDistanceName();

    public CadToolKind Tool => CadToolKind.Filter;

    public bool IsComplete
    {
            get => _isComplete;
        private set => _isComplete = value;
    }

    /// <summary>
    /// Stays in object-pick mode for the whole run, since each click labels one segment and then
    /// picking resumes.
    /// </summary>
    public bool IsPickingObject => !IsComplete;

    public CadToolMode InputMode => CadToolMode.Select;

    public void Start()
    {
        _prompt.Record(StringTable.Command_DistanceLabel_Start());
        _prompt.Record(StringTable.Command_DistanceLabel_SelectSegment());
    }

    /// <summary>
    /// Non-blank text is left unhandled and returns false; a blank entry ends the command.
    /// </summary>
    public bool HandleTextInput(string? rawText)
    {
        if (!string.IsNullOrWhiteSpace(rawText))
        {
            return false;
        }

        IsComplete = true;
        return true;
    }

    public void HandlePointInput(ScPoint point)
    {
        // A miss and an entity without a usable segment get different messages; both keep the
        // command waiting for the next click.
        var entity = _document.HitTestEntity(point);
        if (entity is null)
        {
            _prompt.Record(StringTable.Command_DistanceLabel_NoSegment());
            _prompt.Record(StringTable.Command_DistanceLabel_SelectSegment());
            return;
        }

        if (!TryFindNearestSegment(entity, point, out var segment))
        {
            _prompt.Record(StringTable.Command_DistanceLabel_SelectionNotSegment());
            _prompt.Record(StringTable.Command_DistanceLabel_SelectSegment());
            return;
        }

        // The count is reported even when it is zero, and the command then prompts for another
        // segment.
        var count = _action.AddDimensionLabels(
            _document,
            new[] { segment },
            SegmentDistanceLabelCommand.ToTextStyle(_options.Style),
            SegmentDistanceLabelCommand.ToPlacement(_options.Style),
            SegmentDistanceLabelCommand.StyleText(_options.Style),
            _preferences);
        _prompt.Record(count + StringTable.Command_DistanceLabel_Complete());
        _prompt.Record(StringTable.Command_DistanceLabel_SelectSegment());
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool darkMode)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
    }

    /// <summary>
    /// For a line, the whole line becomes segment 0 whatever the pick point. For a polyline, each
    /// segment that TryGetSegment yields is measured and the closest one wins; because of the
    /// '&gt;=' skip, the lowest index wins a tie. Returns false, with segment left null, for other
    /// entities, for a polyline with no segments, or when no segment could be read.
    /// </summary>
    internal static bool TryFindNearestSegment(ScEntity entity, ScPoint pickPoint, out SegmentHit segment)
    {
        segment = null!;
        if (entity is ScLine line)
        {
            segment = new SegmentHit(entity, 0, line.Start, line.End);
            return true;
        }

        if (entity is not ScPolyline polyline || polyline.SegmentCount == 0)
        {
            return false;
        }

        var best = double.PositiveInfinity;
        var bestIndex = -1;
        var bestStart = default(ScPoint);
        var bestEnd = default(ScPoint);
        for (var index = 0; index < polyline.SegmentCount; index++)
        {
            if (!polyline.TryGetSegment(index, out var start, out var end))
            {
                continue;
            }

            var distance = DistanceToSegment(pickPoint, start, end);
            if (distance >= best)
            {
                continue;
            }

            best = distance;
            bestIndex = index;
            bestStart = start;
            bestEnd = end;
        }

        if (bestIndex < 0)
        {
            return false;
        }

        segment = new SegmentHit(entity, bestIndex, bestStart, bestEnd);
        return true;
    }

    /// <summary>
    /// Returns the squared distance from the point to the nearest point on the segment, which
    /// orders candidates the same way the true distance would. The pick is projected onto the
    /// segment's line and t is clamped to [0, 1]. Example: for segment (0,0)-(10,0) and pick (5,1),
    /// t = 50/100 = 0.5, the nearest point is (5,0) and the result is 1. For pick (12,0), t = 1.2
    /// is clamped to 1, the nearest point is (10,0) and the result is 4.
    /// </summary>
    private static double DistanceToSegment(ScPoint point, ScPoint start, ScPoint end)
    {
        var dx = end.PreciseX - start.PreciseX;
        var dy = end.PreciseY - start.PreciseY;
        var denominator = (dx * dx) + (dy * dy);
        // A segment whose squared length is at most 1e-12 is treated as a point, and the squared
        // distance to its start is returned.
        if (denominator <= 0.000000000001)
        {
            var px = point.PreciseX - start.PreciseX;
            var py = point.PreciseY - start.PreciseY;
            return (px * px) + (py * py);
        }

        var t = (((point.PreciseX - start.PreciseX) * dx) + ((point.PreciseY - start.PreciseY) * dy)) / denominator;
        t = Math.Clamp(t, 0, 1);
        var x = start.PreciseX + (t * dx);
        var y = start.PreciseY + (t * dy);
        var rx = point.PreciseX - x;
        var ry = point.PreciseY - y;
        return (rx * rx) + (ry * ry);
    }
}

/// <summary>
/// Labels the spans between clicked points. The anchor is the last clicked point, and the preview
/// follows the pointer.
/// </summary>
public sealed class PickedSegmentDistanceLabelCommand : ICadCommand, IUsesPointInputSnapCommand, ISnapPointProvider, ICoordinateReader
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _prompt;
    private readonly LabelDistanceOnlyDialogResult _options;
    private readonly IReadOnlyDictionary<string, string>? _preferences;
    /// <summary>
    /// Last clicked point; it is null until the first click and after Cancel. It is also the snap
    /// reference, so snapping works relative to the previous point.
    /// </summary>
    private ScPoint? _anchor;
    private ScPoint? _preview;
    private bool _isComplete;
    private readonly SegmentLabeler _action = new();

    public PickedSegmentDistanceLabelCommand(
        CadDrawing document,
        CommandHistory prompt,
        LabelDistanceOnlyDialogResult options,
        IReadOnlyDictionary<string, string>? preferences = null)
    {
        _document = document;
        _prompt = prompt;
        _options = options;
        _preferences = preferences;
    }

    public string Name => StringTable.CommandSegmentDistanceName();

    public CadToolKind Tool => CadToolKind.Filter;

    public bool IsComplete
    {
            get => _isComplete;
        private set => _isComplete = value;
    }

    public CadToolMode InputMode => CadToolMode.Draw;

    public bool AllowObjectSnap => true;

    public ScPoint? SnapReferencePoint => _anchor;

    public void Start()
    {
        _prompt.Record(StringTable.Command_DistanceLabel_Start());
        _prompt.Record(StringTable.Command_DistanceLabel_SelectSegmentStart());
    }

    public bool HandleTextInput(string? rawText)
    {
        if (!string.IsNullOrWhiteSpace(rawText))
        {
            return false;
        }

        IsComplete = true;
        return true;
    }

    public void HandlePointInput(ScPoint point)
    {
        // The first click only sets the anchor; nothing is labeled until a second point exists.
        if (_anchor is not { } start)
        {
            _anchor = point;
            _preview = point;
            _prompt.Record(StringTable.Command_DistanceLabel_SelectSegmentEnd());
            return;
        }

        // The span is wrapped in an ScLine built from the drawing's current layer, color, line
        // type and weight, so that it can be passed as a SegmentHit at index 0.
        var segmentEntity = new ScLine(start, point, _document.CurrentLayerName, _document.CurrentColorName, _document.CurrentLineTypeName, _document.CurrentLineWeight);
        var count = _action.AddDimensionLabels(
            _document,
            new[] { new SegmentHit(segmentEntity, 0, start, point) },
            SegmentDistanceLabelCommand.ToTextStyle(_options.Style),
            SegmentDistanceLabelCommand.ToPlacement(_options.Style),
            SegmentDistanceLabelCommand.StyleText(_options.Style),
            _preferences);
        _prompt.Record(count + StringTable.Command_DistanceLabel_Complete());
        // The end point becomes the new anchor, so clicks A, B and C label A-B and then B-C.
        _anchor = point;
        _preview = point;
        _prompt.Record(StringTable.Command_DistanceLabel_SelectSegmentEnd());
    }

    public void HandlePointMove(ScPoint point)
    {
        _preview = point;
    }

    /// <summary>
    /// Draws a dashed rubber-band line from the anchor to the pointer. Its color depends on dark
    /// mode, and its width is at least 1.25.
    /// </summary>
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool darkMode)
    {
        if (_anchor is not { } start || _preview is not { } end)
        {
            return;
        }

        using var paint = _document.CreateCurrentPaint(darkMode);
        paint.Color = darkMode
            ? new SKColor(245, 180, 55)
            : new SKColor(166, 96, 0);
        paint.StrokeWidth = MathF.Max(paint.StrokeWidth, 1.25f);
        paint.PathEffect = SKPathEffect.CreateDash(new[] { 8f, 6f }, 0);
        canvas.DrawLine(viewport.WorldToScreen(start), viewport.WorldToScreen(end), paint);
    }

    public void Cancel()
    {
        _anchor = null;
        _preview = null;
        IsComplete = true;
    }

    /// <summary>
    /// Reports the offset from the anchor to the pointer. Returns false when there is no anchor or
    /// preview, or when both components are within 0.0001. Example: anchor (1,1) and preview
    /// (1.00005,3) give dx 0.00005, dy 2, and the result is true.
    /// </summary>
    public bool TryReadPoint(out double dx, out double dy)
    {
        dx = 0;
        dy = 0;
        if (_anchor is not { } start || _preview is not { } end)
        {
            return false;
        }

        dx = end.PreciseX - start.PreciseX;
        dy = end.PreciseY - start.PreciseY;
        return Math.Abs(dx) > 0.0001 || Math.Abs(dy) > 0.0001;
    }
}
