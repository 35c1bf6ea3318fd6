/*
 * Builds a 3D polyline from a list of points gathered either by clicking, where every click takes
 * the Z from the options, or by picking objects, where point-like entities supply their own
 * coordinates. A small stage machine held in _joinMode routes input: Idle moves to point input or
 * object pick, finishing with three or more points passes through a close question, and every
 * route ends in Complete or a direct polyline conversion. Both input paths share _pickedPoints,
 * which Draw and TryReadPoint also read. The result goes to PolylineTo3DService, is reported to
 * the command line and is handed to the optional callback.
 */
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.CAD.Commands;

public sealed class Create3DPolylineFromPointsCommand : TinCommandBase, IObjectPickCommand, IUsesPointInputSnapCommand, ISnapPointProvider, ICoordinateReader
{
    private readonly PolylineTo3DService _service = new();
    private readonly List<ScPoint> _pickedPoints = [];
    private readonly PolylineTo3DOptions _options;
    private readonly Action<PolylineTo3DResult>? _created;
    /// <summary>
    /// Stays Idle until the first click or typed answer, and decides InputMode, snapping and how
    /// HandlePointInput and HandleTextInput behave.
    /// </summary>
    private InputStage _joinMode = InputStage.Idle;
    /// <summary>
    /// Keeps the stage that was active before Confirm, so that answering the close question still
    /// knows whether the points came from object picks.
    /// </summary>
    private InputStage _deferredJoinMode = InputStage.PointInput;
    /// <summary>
    /// Set only while clicking points after at least one point is stored, and drawn by Draw as a
    /// rubber band from the last point.
    /// </summary>
    private ScPoint? _preview;

    public Create3DPolylineFromPointsCommand(
        CadDrawing engine,
        CommandHistory commandLine,
        PolylineTo3DOptions options,
        Action<PolylineTo3DResult>? created = null) : base(engine, commandLine, StringTable.enLTo3D, CadToolKind.Unlock)
    {
        _options = options;
        _created = created;
    }

    /// <summary>
    /// Draw mode applies only while clicking points; the Idle, ObjectPick and Confirm stages use
    /// Select.
    /// </summary>
    public override CadToolMode InputMode =>
        _joinMode == InputStage.PointInput ? CadToolMode.Draw : CadToolMode.Select;

    public bool IsPickingObject => _joinMode == InputStage.ObjectPick && !IsComplete;
    public bool UsesPointInputSnap => _joinMode == InputStage.PointInput;
    public bool AllowObjectSnap => true;
    /// <summary>
    /// Snaps relative to the last stored point, and gives null before any point exists.
    /// </summary>
    public ScPoint? SnapReferencePoint => _pickedPoints.Count > 0 ? _pickedPoints[^1] : null;

    public override void Start()
    {
        CommandLine.Record(StringTable.enLLine3DCommand1);
        CommandLine.Record(StringTable.enLLine3DCommand2);
        CommandLine.Record(StringTable.enCurrentZValue + _options.ZValue.ToString(CultureInfo.InvariantCulture));
        CommandLine.Record($"{StringTable.enCurrentTinableFlag}{_options.MakeTinable}");
        CommandLine.Record(StringTable.enTargetLayer + _options.LayerName);
        CommandLine.Record(StringTable.enJoinPrompt);
    }

    public override void HandlePointInput(ScPoint point)
    {
        // A click while Idle picks point input, and the same click is then stored as the first
        // point by the block below.
        if (_joinMode == InputStage.Idle)
            StartJoinInput();

        if (_joinMode == InputStage.PointInput)
        {
            // Keeps the clicked X and Y but replaces Z, so a click at (10, 20, 5) with ZValue 100
            // is stored as (10, 20, 100).
            var scPoint = new ScPoint(point.PreciseX, point.PreciseY, _options.ZValue);
            _pickedPoints.Add(scPoint);
            CommandLine.Record(StringTable.enPointStored
                + _pickedPoints.Count + "): (" + scPoint.PreciseX.ToString(CultureInfo.CurrentCulture)
                + ", " + scPoint.PreciseY.ToString(CultureInfo.CurrentCulture)
                + ", " + scPoint.PreciseZ.ToString(CultureInfo.CurrentCulture) + ")");
            // The prompt changes from the second point on because finishing needs at least two
            // points.
            CommandLine.Record(_pickedPoints.Count == 1
                ? StringTable.enPointNext
                : StringTable.enPointNextOrDone);
            return;
        }

        if (_joinMode == InputStage.ObjectPick)
            PickObject(point);
    }

    public override bool HandleTextInput(string? value)
    {
        var text = value.Trim();
        var upper = text.ToUpperInvariant();

        // In Idle, a blank answer or the single keyword starts point input, the multi keyword
        // starts object picking, and any other text returns false so it is not handled.
        if (_joinMode == InputStage.Idle)
        {
            if (string.IsNullOrWhiteSpace(text)
                || upper == StringTable.enLSingleUpper
                || upper == StringTable.enLSingleCap)
            {
                StartJoinInput();
                return true;
            }

            if (upper == StringTable.enLMultiUpper
                || upper == StringTable.enLMultiCap)
            {
                _joinMode = InputStage.ObjectPick;
                CommandLine.Record(StringTable.enLPickJoin3DPrompt);
                return true;
            }

            return false;
        }

        if (_joinMode is InputStage.PointInput or InputStage.ObjectPick)
        {
            // Closing straight away needs three points; with fewer, this text matches nothing
            // below and the method returns false.
            if ((upper == StringTable.enCompleteUpper || upper == StringTable.enCompleteCap) && _pickedPoints.Count >= 3)
            {
                // The flag is true only for object picks, and Complete uses it to choose the
                // service call that keeps each point's Z.
                Complete(close: true, deleteSourceEntities: _joinMode == InputStage.ObjectPick);
                return true;
            }

            if (upper == StringTable.enFinishUpper || upper == StringTable.enFinishCap || string.IsNullOrWhiteSpace(text))
            {
                // With fewer than two points only a message is written; object pick ends the
                // command, while point input stays open for more clicks.
                if (_pickedPoints.Count < 2)
                {
                    CommandLine.Record(_joinMode == InputStage.ObjectPick
                        ? StringTable.enLCancelJoin3D
                        : StringTable.enLOperationCanceled);
                    if (_joinMode == InputStage.ObjectPick)
                        IsComplete = true;
                    return true;
                }

                // With three or more points a close question is asked first, and the stage is
                // saved so Confirm can restore its meaning.
                if (_pickedPoints.Count >= 3)
                {
                    _deferredJoinMode = _joinMode;
                    _joinMode = InputStage.Confirm;
                    CommandLine.Record(StringTable.enLCloseQuestion);
                    return true;
                }

                // Exactly two points always make an open polyline without asking.
                Complete(close: false, deleteSourceEntities: _joinMode == InputStage.ObjectPick);
                return true;
            }
        }

        if (_joinMode == InputStage.Confirm)
        {
            // Yes closes the polyline, while no or a blank answer completes it open; any other
            // text returns false and leaves the command waiting in Confirm.
            var closeAnswer = upper == StringTable.enYesUpper || upper == StringTable.enYesCap;
            if (upper == StringTable.enNoUpper || upper == StringTable.enNoCap || closeAnswer || string.IsNullOrWhiteSpace(text))
            {
                Complete(closeAnswer, _deferredJoinMode == InputStage.ObjectPick);
                return true;
            }
        }

        return false;
    }

    public override void HandlePointMove(ScPoint point)
    {
        _preview = _joinMode == InputStage.PointInput && _pickedPoints.Count > 0
            ? new ScPoint(point.PreciseX, point.PreciseY, _options.ZValue)
            : null;
    }

    public override void Draw(SKCanvas canvas, ViewTransform transform, bool idleState)
    {
        if (_pickedPoints.Count == 0)
            return;

        using var paint = new SKPaint { Color = SKColors.DeepSkyBlue, IsAntialias = true, StrokeWidth = 1.5f, Style = SKPaintStyle.Stroke };
        for (var i = 0; i < _pickedPoints.Count - 1; i++)
            canvas.DrawLine(transform.WorldToScreen(_pickedPoints[i]), transform.WorldToScreen(_pickedPoints[i + 1]), paint);

        if (_preview is { } preview)
            canvas.DrawLine(transform.WorldToScreen(_pickedPoints[^1]), transform.WorldToScreen(preview), paint);
    }

    /// <summary>
    /// Gives the X/Y step of the last segment, so (0,0) then (3,4) yields dx 3, dy 4 and true; it
    /// returns false with fewer than two points or when both parts are within 0.0001.
    /// </summary>
    public bool TryReadPoint(out double dx, out double dy)
    {
        dx = 0;
        dy = 0;
        if (_pickedPoints.Count < 2)
            return false;

        dx = _pickedPoints[^1].PreciseX - _pickedPoints[^2].PreciseX;
        dy = _pickedPoints[^1].PreciseY - _pickedPoints[^2].PreciseY;
        return Math.Abs(dx) > 0.0001 || Math.Abs(dy) > 0.0001;
    }

    private void StartJoinInput()
    {
        _joinMode = InputStage.PointInput;
        CommandLine.Record(StringTable.enLPick3DPointPrompt);
        CommandLine.Record(StringTable.enClickPrecisePoints);
    }

    private void PickObject(ScPoint hit)
    {
        var entity = Engine.HitTestEntity(hit);
        if (entity == null)
        {
            CommandLine.Record(StringTable.enNoEntityPicked);
            CommandLine.Record(StringTable.enLPickJoin3DPrompt);
            return;
        }

        // A picked polyline is converted on its own and ends the command, so any points stored
        // earlier are not used.
        if (entity is ScPolyline polyline)
        {
            try
            {
                var result = _service.CreateFromPolyline(Engine, polyline, _options);
                Report(result);
                _created?.Invoke(result);
            }
            catch (Exception ex)
            {
                CommandLine.Record(StringTable.enError3DError + ex.Message);
            }

            // The command ends even when the service throws; the exception message is only
            // recorded.
            IsComplete = true;
            return;
        }

        if (TryGetPointLikeObject(entity, out var point))
        {
            _pickedPoints.Add(point);
            CommandLine.Record(StringTable.enPointStored
                + _pickedPoints.Count + "): ("
                + point.PreciseX.ToString(CultureInfo.CurrentCulture) + ", "
                + point.PreciseY.ToString(CultureInfo.CurrentCulture) + ", "
                + point.PreciseZ.ToString(CultureInfo.CurrentCulture) + ")");
            CommandLine.Record(StringTable.enLPickJoin3DPrompt);
            return;
        }

        CommandLine.Record(StringTable.enLJoinSourceNoPointLine);
        CommandLine.Record(StringTable.enLPickJoin3DPrompt);
    }

    /// <summary>
    /// Checks are made in order: survey points and point entities keep their own elevation, while
    /// circle centres and block insertion points take ZValue.
    /// </summary>
    private bool TryGetPointLikeObject(ScEntity entity, out ScPoint point)
    {
        if (TinSurfaceService.TryGetSurveyPoint(entity, out var surveyPoint) && surveyPoint != null)
        {
            point = new ScPoint(surveyPoint.Easting, surveyPoint.Northing, surveyPoint.Elevation);
            return true;
        }

        if (entity is ScPointEntity pointEntity)
        {
            point = new ScPoint(pointEntity.Position.PreciseX, pointEntity.Position.PreciseY, pointEntity.Elevation);
            return true;
        }

        if (entity is ScCircle circle)
        {
            point = new ScPoint(circle.Center.PreciseX, circle.Center.PreciseY, _options.ZValue);
            return true;
        }

        if (entity is ScBlockReference block)
        {
            point = new ScPoint(block.InsertionPoint.PreciseX, block.InsertionPoint.PreciseY, _options.ZValue);
            return true;
        }

        point = default;
        return false;
    }

    /// <summary>
    /// Marks the command complete whether or not the service succeeds, so a failure cannot leave
    /// the command half-finished and waiting for input.
    /// </summary>
    private void Complete(bool close, bool deleteSourceEntities)
    {
        try
        {
            var result = deleteSourceEntities
                ? _service.CreateFromPointsKeepingZ(Engine, _pickedPoints, _options, close)
                : _service.CreateFromPoints(Engine, _pickedPoints, _options, close);
            Report(result);
            _created?.Invoke(result);
        }
        catch (Exception ex)
        {
            CommandLine.Record(StringTable.enError3DError + ex.Message);
        }

        IsComplete = true;
    }

    private void Report(PolylineTo3DResult result)
    {
        CommandLine.Record(StringTable.enLight3DPolylineDone);
        CommandLine.Record($"{result.PointCount}{StringTable.enLProcessedCoordinate}");
        CommandLine.Record(StringTable.enOutputLayer + result.LayerName + StringTable.enLLendOnLayer);
        CommandLine.Record($"{StringTable.enCurrentTinableFlag}{(result.Tinable ? StringTable.enYesText : StringTable.enNoText)}");
    }

    private enum InputStage
    {
        Idle,
        PointInput,
        ObjectPick,
        Confirm
    }
}
