/*
 * Lets the user draw a river centreline by clicking points, with the work driven by a state
 * machine kept in _mode. A typed option first chooses whether the curve is refitted. Only the
 * refit choice asks for a positive fit margin. After that, clicks collect points. A blank Enter
 * with at least two points moves to a confirm step, and the next click passes the points, that
 * click, the refit flag and the margin to AdjoiningParcelWorkflow.DrawRiverCentreline. Draw shows
 * the collected polyline plus a rubber band to the cursor, and the snap properties expose the last
 * collected point.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Parcel;
using SkiaSharp;
using Workflows;

namespace GalriNor.App.CAD.Commands;

public sealed class DrawRiverManualCommand : ICadCommand, IUsesPointInputSnapCommand, ISnapPointProvider
{
    /// <summary>
    /// The states run in this order. AwaitingWidth is entered only when the refit option is chosen,
    /// and the other option skips straight to AwaitingFirstPoint.
    /// </summary>
    private enum RiverDrawMode { AwaitingMode, AwaitingWidth, AwaitingFirstPoint, CollectingPoints, AwaitingConfirm }

    private readonly CadDrawing _cadDocument;
    private readonly GalriNor.App.CAD.Models.CadNodSidecarData _nodData;
    private readonly CommandHistory _commandHost;
    private readonly AdjoiningParcelWorkflow _workflowService;
    private readonly List<ScPoint> _points = new();
    private RiverDrawMode _mode = RiverDrawMode.AwaitingMode;
    private bool _refitCurve;
    /// <summary>
    /// The margin is always passed to the workflow, but it changes from 20 only when the refit
    /// branch asks for it.
    /// </summary>
    private double _fitMargin = 20d;
    private ScPoint? _preview;
    private bool _isCompleted;

    public DrawRiverManualCommand(CadDrawing cadDocument, GalriNor.App.CAD.Models.CadNodSidecarData nodData, CommandHistory commandHost, AdjoiningParcelWorkflow? workflowService = null)
    {
        _cadDocument = cadDocument;
        _nodData = nodData;
        _commandHost = commandHost;
        // A default workflow instance is created when the caller passes none.
        _workflowService = workflowService ?? new AdjoiningParcelWorkflow();
    }

    public string Name => StringTable.CB();
    public CadToolKind Tool => CadToolKind.Polyline2;
    public bool IsComplete
    {
        get => _isCompleted;
        private set => _isCompleted = value;
    }
    /// <summary>
    /// The option and width prompts use their own input modes, and every point-taking state uses
    /// Draw.
    /// </summary>
    public CadToolMode InputMode => _mode switch
    {
        RiverDrawMode.AwaitingMode => CadToolMode.Rotate,
        RiverDrawMode.AwaitingWidth => CadToolMode.Move,
        _ => CadToolMode.Draw
    };
    /// <summary>
    /// Point-input snapping is active only while points are being collected.
    /// </summary>
    public bool UsesPointInputSnap => _mode is RiverDrawMode.AwaitingFirstPoint or RiverDrawMode.CollectingPoints;
    public bool AllowObjectSnap => _mode != RiverDrawMode.AwaitingConfirm;
    /// <summary>
    /// Object snap and the snap reference are turned off at the confirm step. The reference is the
    /// last collected point, or null before the first click.
    /// </summary>
    public ScPoint? SnapReferencePoint => _mode == RiverDrawMode.AwaitingConfirm || _points.Count == 0 ? null : _points[^1];

    public void Start() => _commandHost.Record(StringTable.elw());

    public bool HandleTextInput(string input)
    {
        // After completion, text is swallowed by returning true rather than being passed on.
        if (IsComplete)
        {
            return true;
        }

        string trimmed = input.Trim();
        switch (_mode)
        {
            case RiverDrawMode.AwaitingMode:
                return HandleModeInput(trimmed);
            case RiverDrawMode.AwaitingWidth:
                return HandleMarginInput(trimmed);
            // At this step a point is expected, so typed text only repeats the prompt.
            case RiverDrawMode.AwaitingFirstPoint:
                _commandHost.Record(StringTable.elX());
                return true;
            case RiverDrawMode.CollectingPoints:
                // A blank answer finishes collection only with two or more points. With fewer
                // points, or with any non-blank text, the point prompt is repeated.
                if (string.IsNullOrWhiteSpace(trimmed) && _points.Count >= 2)
                {
                    _mode = RiverDrawMode.AwaitingConfirm;
                    // The preview is cleared so no rubber band is drawn until the cursor moves
                    // again.
                    _preview = null;
                    _commandHost.Record(StringTable.elx());
                    return true;
                }
                _commandHost.Record(StringTable.elY());
                return true;
            // Confirmation is done by a click, so text here only repeats the confirm prompt.
            case RiverDrawMode.AwaitingConfirm:
                _commandHost.Record(StringTable.elx());
                return true;
            default:
                return false;
        }
    }

    public void HandlePointInput(ScPoint point)
    {
        if (IsComplete)
        {
            return;
        }

        switch (_mode)
        {
            case RiverDrawMode.AwaitingFirstPoint:
                _points.Add(point);
                _preview = point;
                _mode = RiverDrawMode.CollectingPoints;
                _commandHost.Record(StringTable.elY());
                break;
            case RiverDrawMode.CollectingPoints:
                _points.Add(point);
                _preview = point;
                _commandHost.Record(StringTable.elY());
                break;
            case RiverDrawMode.AwaitingConfirm:
                // The workflow's message is recorded and the command completes, whatever the
                // result holds.
                DrawRiverWorkflowResult result = _workflowService.DrawRiverCentreline(_cadDocument, _nodData, _points, point, _refitCurve, _fitMargin);
                _commandHost.Record(result.Message);
                IsComplete = true;
                break;
        }
    }

    public void HandlePointMove(ScPoint point)
    {
        // The preview is updated in every state, but Draw uses it only while collecting or
        // confirming.
        _preview = point;
    }

    public void Draw(SkiaSharp.SKCanvas canvas, ViewTransform viewState, bool isOverlay)
    {
        if (_points.Count == 0)
        {
            return;
        }

        using var paint = _cadDocument.CreateCurrentPaint(isOverlay);
        paint.StrokeCap = SKStrokeCap.Round;
        paint.StrokeJoin = SKStrokeJoin.Round;
        // Consecutive points are joined, so n points give n-1 segments and a single point draws
        // nothing.
        for (int i = 0; i < _points.Count - 1; i++)
        {
            canvas.DrawLine(viewState.WorldToScreen(_points[i]), viewState.WorldToScreen(_points[i + 1]), paint);
        }

        // The rubber band is skipped when the cursor is within 1e-7 of the last point, which
        // avoids a zero-length line.
        if ((_mode == RiverDrawMode.CollectingPoints || _mode == RiverDrawMode.AwaitingConfirm) && _preview is ScPoint preview && ScPoint.PreciseDistance(_points[^1], preview) > 1e-7)
        {
            canvas.DrawLine(viewState.WorldToScreen(_points[^1]), viewState.WorldToScreen(preview), paint);
        }
    }

    public void Cancel()
    {
        // Clearing the points also makes Draw return early.
        _points.Clear();
        _preview = null;
        IsComplete = true;
    }

    private bool HandleModeInput(string input)
    {
        // Each option accepts two tokens, compared case-insensitively. Choosing refit leads to the
        // margin prompt.
        if (input.Equals(StringTable.BBq(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.iu(), StringComparison.OrdinalIgnoreCase))
        {
            _refitCurve = true;
            _mode = RiverDrawMode.AwaitingWidth;
            _commandHost.Record(StringTable.ely());
            return true;
        }

        if (input.Equals(StringTable.aHG(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.iU(), StringComparison.OrdinalIgnoreCase))
        {
            // This option leaves _fitMargin at its current value and goes directly to point
            // collection.
            _refitCurve = false;
            _mode = RiverDrawMode.AwaitingFirstPoint;
            _commandHost.Record(StringTable.elX());
            return true;
        }

        // Unrecognised text repeats the option prompt and is still consumed.
        _commandHost.Record(StringTable.elw());
        return true;
    }

    private bool HandleMarginInput(string input)
    {
        // Values that fail to parse, or are zero or negative, repeat the margin prompt and keep
        // the state unchanged.
        if (!TryParsePositiveDouble(input, out double value))
        {
            _commandHost.Record(StringTable.ely());
            return true;
        }

        _fitMargin = value;
        _mode = RiverDrawMode.AwaitingFirstPoint;
        _commandHost.Record(StringTable.elX());
        return true;
    }

    /// <summary>
    /// Parsing tries the invariant culture first and then the current culture. For example, "2,5"
    /// fails the invariant Float parse, but in a comma-decimal culture the second parse yields 2.5.
    /// "0" fails both because of the &gt; 0 check.
    /// </summary>
    private static bool TryParsePositiveDouble(string input, out double value) =>
        double.TryParse(input, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) && value > 0d
        || double.TryParse(input, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value) && value > 0d;
}
