/*
 * Four commands drive area labelling in the editor. Three of them pass the drawing, their options
 * and a clicked point, a closed polyline or a list of corners to AreaLabelService. The fourth
 * picks a line or polyline and hands it to a callback. Each command writes its prompts and results
 * to the shared CommandHistory and declines non-blank text by returning false. Blank text ends
 * most of them. The corner command instead uses blank text to submit its outline, and ends only
 * when blank text arrives with no corners.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Labels the area around each clicked point. It stays active after every click and ends only on
/// blank text or cancel.
/// </summary>
public sealed class LabelAreaManualPointCommand : ICadCommand, IUsesPointInputSnapCommand
{
    private readonly CadDrawing _editor;

    private readonly CommandHistory _prompts;

    private readonly LabelAreaOptions _options;

    /// <summary>
    /// Each command instance creates its own service object when it is constructed.
    /// </summary>
    private readonly AreaLabelService _operation = new AreaLabelService();

    public string Name => StringTable.wa();

    public CadToolKind Tool => CadToolKind.Enable;

    public bool IsComplete { get; private set; }

    public bool AcceptsRawTextInput => false;

    public CadToolMode InputMode => CadToolMode.Draw;

    public bool AllowObjectSnap => false;

    public LabelAreaManualPointCommand(CadDrawing editor, CommandHistory prompts, LabelAreaOptions options)
    {
        _editor = editor;
        _prompts = prompts;
        _options = options;
    }

    /// <summary>
    /// The start prompt is followed by End's prompt, so the first request for a point reads the
    /// same as the one shown after each label.
    /// </summary>
    public void Start()
    {
        _prompts.Record(StringTable.emG());
        End();
    }

    /// <summary>
    /// Non-blank text returns false, so this command does not consume it. Blank text ends the
    /// command and is reported as consumed.
    /// </summary>
    public bool HandleTextInput(string input)
    {
        if (!string.IsNullOrWhiteSpace(input))
        {
            return false;
        }
        IsComplete = true;
        _prompts.Record(StringTable.emg());
        return true;
    }

    public void HandlePointInput(ScPoint point)
    {
        // Echoes the clicked X and Y into the history before labelling, so the result message that
        // follows belongs to these coordinates.
        _prompts.Record($"{StringTable.emH()}{point.X.ToString()}{StringTable.iR()}{point.Y.ToString()}{StringTable.bqp()}");
        // An exception from the service is recorded with its message instead of ending the
        // command, so the user can simply click again.
        try
        {
            AreaLabelOperationResult areaLabelOperationResult = _operation.LabelAreaAtPoint(_editor, point, _options);
            _prompts.Record(areaLabelOperationResult.Message);
        }
        catch (Exception ex)
        {
            _prompts.Record(StringTable.emh() + ex.Message);
        }
        // Both the success path and the failure path reach this point, which asks for the next
        // point. IsComplete is never set here, so only blank text or Cancel finishes.
        _prompts.Record(StringTable.emI());
        End();
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform toScreen, bool isStart)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
    }

    private void End()
    {
        _prompts.Record(StringTable.emi());
    }
}

/// <summary>
/// Labels one closed polyline per click and stays in pick mode until blank text or cancel.
/// </summary>
public sealed class LabelAreaPolylineSelectionCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _editor;

    private readonly CommandHistory _prompts;

    private readonly LabelAreaOptions _options;

    private readonly AreaLabelService _operation = new AreaLabelService();

    public string Name => StringTable.wa();

    public CadToolKind Tool => CadToolKind.Enable;

    public bool IsComplete { get; private set; }

    public bool AcceptsRawTextInput => false;

    public CadToolMode InputMode => CadToolMode.Select;

    /// <summary>
    /// Reports pick mode for as long as the command has not completed.
    /// </summary>
    public bool IsPickingObject => !IsComplete;

    public LabelAreaPolylineSelectionCommand(CadDrawing editor, CommandHistory prompts, LabelAreaOptions options)
    {
        _editor = editor;
        _prompts = prompts;
        _options = options;
    }

    public void Start()
    {
        _prompts.Record(StringTable.emG());
        _prompts.Record(StringTable.emJ());
    }

    public bool HandleTextInput(string input)
    {
        if (!string.IsNullOrWhiteSpace(input))
        {
            return false;
        }
        IsComplete = true;
        _prompts.Record(StringTable.emj());
        return true;
    }

    public void HandlePointInput(ScPoint point)
    {
        // The hit test may return null when nothing lies under the click. That case gets its own
        // message below.
        ScEntity entity = _editor.HitTestEntity(point);
        // Only a polyline whose IsClosed is not false is labelled. On success a fixed table string
        // is recorded instead of the service message; on failure the service message is shown.
        if (entity is ScPolyline { IsClosed: not false } polyline)
        {
            AreaLabelOperationResult areaLabelOperationResult = _operation.LabelPolyline(_editor, polyline, _options);
            _prompts.Record(areaLabelOperationResult.Success ? StringTable.emK() : areaLabelOperationResult.Message);
        }
        else if (entity is ScPolyline)
        {
            // An open polyline gets a distinct message rather than the generic wrong-entity one.
            _prompts.Record(StringTable.dHd());
        }
        else
        {
            _prompts.Record((entity == null) ? StringTable.ciB() : StringTable.emk());
        }
        // The pick prompt is repeated after every click, whatever the outcome, because the command
        // keeps picking.
        _prompts.Record(StringTable.emJ());
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform toScreen, bool isStart)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
    }
}

/// <summary>
/// Picks one line or polyline, passes it to the callback and raises Completed. Unlike the labelling
/// commands, it ends after the first accepted pick.
/// </summary>
public sealed class LabelAreaAlignObjectPickCommand : ICadCommand, IObjectPickCommand, IAsyncCompletingCadCommand
{
    private readonly CadDrawing _editor;

    private readonly CommandHistory _prompts;

    private readonly Action<ScEntity> _completed;

    public string Name => StringTable.wa();

    public CadToolKind Tool => CadToolKind.Enable;

    public bool IsComplete { get; private set; }

    public bool AcceptsRawTextInput => false;

    public event EventHandler Completed;

    public bool IsPickingObject => !IsComplete;

    public CadToolMode InputMode => CadToolMode.Select;

    public LabelAreaAlignObjectPickCommand(CadDrawing editor, CommandHistory prompts, Action<ScEntity> completed)
    {
        _editor = editor;
        _prompts = prompts;
        _completed = completed;
    }

    public void Start()
    {
        _prompts.Record(StringTable.emL());
    }

    public bool HandleTextInput(string input)
    {
        if (!string.IsNullOrWhiteSpace(input))
        {
            return false;
        }
        // Blank text finishes with a null entity, so the callback learns that nothing was picked.
        Complete(null, StringTable.eml());
        return true;
    }

    public void HandlePointInput(ScPoint point)
    {
        // Both ScLine and ScPolyline are accepted, and the polyline may be open or closed.
        // Anything else, including an empty hit, records a message and asks again.
        ScEntity scEntity = _editor.HitTestEntity(point);
        if (scEntity is ScLine || scEntity is ScPolyline)
        {
            Complete(scEntity, StringTable.emM());
            return;
        }
        _prompts.Record((scEntity == null) ? StringTable.ciB() : StringTable.emm());
        _prompts.Record(StringTable.emL());
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform toScreen, bool isStart)
    {
    }

    public void Cancel()
    {
        // Cancel reports null to the callback, the same as a blank entry.
        Complete(null, StringTable.eml());
    }

    /// <summary>
    /// The guard makes completion happen only once, so the callback and the Completed event never
    /// fire twice, even if Cancel follows a pick.
    /// </summary>
    private void Complete(ScEntity entity, string message)
    {
        if (!IsComplete)
        {
            // The callback runs before IsComplete is set. If it throws, the command stays
            // incomplete and Completed is not raised.
            _completed(entity);
            _prompts.Record(message);
            IsComplete = true;
            this.Completed?.Invoke(this, EventArgs.Empty);
        }
    }
}

/// <summary>
/// Collects clicked corners and, on blank text, labels the polygon they outline at its centroid. It
/// shows a rubber-band preview while the corners are being picked.
/// </summary>
public sealed class LabelAreaPickCornersCommand : ICadCommand, ISnapPointProvider, IUsesPointInputSnapCommand
{
    private readonly CadDrawing _editor;

    private readonly CommandHistory _prompts;

    private readonly LabelAreaOptions _options;

    private readonly AreaLabelService _operation = new AreaLabelService();

    /// <summary>
    /// Corners are kept in click order. The list is cleared after each label attempt and on
    /// too-short input, so one command run can label several outlines in turn.
    /// </summary>
    private readonly List<ScPoint> _corners = new List<ScPoint>();

    /// <summary>
    /// The last click or cursor position, used only by the preview. It is null until a point
    /// arrives and after a reset.
    /// </summary>
    private ScPoint? _cursor;

    public string Name => StringTable.wa();

    public CadToolKind Tool => CadToolKind.Enable;

    public bool IsComplete { get; private set; }

    public bool AcceptsRawTextInput => false;

    public CadToolMode InputMode => CadToolMode.Draw;

    /// <summary>
    /// The last clicked corner serves as the snap reference. Before the first corner there is none.
    /// </summary>
    public ScPoint? SnapReferencePoint
    {
        get
        {
            if (_corners.Count <= 0)
            {
                return null;
            }
            List<ScPoint> corners = _corners;
            return corners[corners.Count - 1];
        }
    }

    public LabelAreaPickCornersCommand(CadDrawing editor, CommandHistory prompts, LabelAreaOptions options)
    {
        _editor = editor;
        _prompts = prompts;
        _options = options;
    }

    public void Start()
    {
        _prompts.Record(StringTable.emG());
        _prompts.Record(StringTable.emN());
    }

    public bool HandleTextInput(string input)
    {
        if (!string.IsNullOrWhiteSpace(input))
        {
            return false;
        }
        // Fewer than three corners cannot enclose an area. With none, blank text ends the command.
        // With one or two, the points are dropped and the user starts over. Example: two clicks
        // then Enter clears both and asks for corners again, and the command stays active.
        if (_corners.Count < 3)
        {
            _prompts.Record((_corners.Count == 0) ? StringTable.emn() : StringTable.dHF());
            if (_corners.Count == 0)
            {
                IsComplete = true;
            }
            else
            {
                _corners.Clear();
                _prompts.Record(StringTable.emO());
            }
            return true;
        }
        // The label position is the corners' centroid as computed by AreaLabelService.Centroid.
        AreaLabelOperationResult areaLabelOperationResult = _operation.LabelPointsArea(_editor, _corners, AreaLabelService.Centroid(_corners), _options);
        _prompts.Record(areaLabelOperationResult.Success ? StringTable.emo() : areaLabelOperationResult.Message);
        // The outline is reset whether labelling succeeded or failed, so a failed outline must be
        // clicked again from its first corner.
        _corners.Clear();
        _cursor = null;
        _prompts.Record(StringTable.emO());
        return true;
    }

    public void HandlePointInput(ScPoint point)
    {
        _corners.Add(point);
        _cursor = point;
        // The first click gets its own prompt. Later clicks report the running count, so the third
        // click records 3 followed by a table string.
        _prompts.Record((_corners.Count == 1) ? StringTable.emp() : $"{_corners.Count}{StringTable.emP()}");
    }

    public void HandlePointMove(ScPoint point)
    {
        _cursor = point;
    }

    public void Draw(SKCanvas canvas, ViewTransform toScreen, bool isStart)
    {
        if (_corners.Count == 0)
        {
            return;
        }
        // The preview works on a copy, so the trailing cursor point is never added to _corners.
        List<ScPoint> list = _corners.ToList();
        if (_cursor.HasValue)
        {
            ScPoint item = _cursor.GetValueOrDefault();
            // The cursor is appended only when it lies more than 1E-06 from the last corner. Right
            // after a click the cursor equals that corner, so no zero-length leg is drawn.
            if (list.Count == 0 || ScPoint.PreciseDistance(list[list.Count - 1], item) > 1E-06)
            {
                list.Add(item);
            }
        }
        // A single corner with no distinct cursor leaves nothing to connect.
        if (list.Count < 2)
        {
            return;
        }
        // The editor supplies this paint, and it is disposed in the outer finally along with
        // everything drawn with it.
        SKPaint sKPaint = _editor.CreateCurrentPaint(isStart);
        try
        {
            // Draws the open chain from each point to the next, including the leg to the cursor.
            for (int i = 0; i < list.Count - 1; i++)
            {
                canvas.DrawLine(toScreen.WorldToScreen(list[i]), toScreen.WorldToScreen(list[i + 1]), sKPaint);
            }
            // Three or more points, the cursor included, also get a closed, shaded outline.
            // Example: two corners plus the cursor show a triangle.
            if (list.Count < 3)
            {
                return;
            }
            using SKPath path = new SKPath();
            SKPoint skPoint = toScreen.WorldToScreen(list[0]);
            path.MoveTo(skPoint);
            for (int j = 1; j < list.Count; j++)
            {
                path.LineTo(toScreen.WorldToScreen(list[j]));
            }
            path.Close();
            // The fill uses the stroke colour at alpha 48 of 255. Because it is painted before the
            // outline is stroked again, the area is translucent and its edges stay visible.
            SKPaint sKPaint2 = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = sKPaint.Color.WithAlpha(48),
                IsAntialias = true
            };
            try
            {
                canvas.DrawPath(path, sKPaint2);
                canvas.DrawPath(path, sKPaint);
            }
            finally
            {
                ((IDisposable)sKPaint2)?.Dispose();
            }
        }
        finally
        {
            ((IDisposable)sKPaint)?.Dispose();
        }
    }

    /// <summary>
    /// Clears the corners and the cursor so nothing is left for Draw to render after cancelling.
    /// </summary>
    public void Cancel()
    {
        _corners.Clear();
        _cursor = null;
        IsComplete = true;
    }
}
