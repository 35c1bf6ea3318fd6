/*
 * Measures a parcel area in square metres, either by tracing the region around a clicked point or
 * by reading a closed polyline the user picks. Text and point input move a small state machine
 * from Idle into one of two picking modes. An invalid pick records a message, repeats the prompt
 * and stays in the same mode. Finish records the result, marks the command complete and passes the
 * unsigned area to the constructor's callback, or passes null on exit or cancel.
 */
using SkiaSharp;
using CadImport;
using Collections;
using Geometry;
using ParcelImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Parcel;
using L = GalriNor.App.Resources.Lang.LangGlobal;

namespace GalriNor.App.CAD.Commands;

public sealed class ParcelCalculatorAreaCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _drawing;
    private readonly CommandHistory _commandHistory;
    /// <summary>
    /// Receives the measured area, or null when the command ends without one; only Finish invokes
    /// it.
    /// </summary>
    private readonly Action<double?> _onDone;

    private PickState _mode = PickState.Idle;
    /// <summary>
    /// Guards Finish so the callback runs at most once, even if Cancel follows a completed
    /// measurement.
    /// </summary>
    private bool _finished;
    private bool _isComplete;
    private readonly PartitionTracer _partitioner = new();
    private readonly BearingMath _bearingMath = new();

    public ParcelCalculatorAreaCommand(CadDrawing vm, CommandHistory main, Action<double?> onDone)
    {
        _drawing = vm;
        _commandHistory = main;
        _onDone = onDone;
    }

    public string Name => L.T("_PRCARE", "Parcel area");
    public CadToolKind Tool => CadToolKind.Parcel2;
    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }
    public CadToolMode InputMode => _mode == PickState.PickingPoint ? CadToolMode.Point2 : CadToolMode.Rotate;

    /// <summary>
    /// True only while waiting for a polyline pick and before the command has finished.
    /// </summary>
    public bool IsPickingObject => _mode == PickState.PickClosedPolyline && !IsComplete;

    public void Start() => _commandHistory.Record(L.T("_PRCOPTS", "Enter an option [Add area/Entity] <Add area>:"));

    public bool HandleTextInput(string raw)
    {
        string input = raw.Trim();
        // In Idle, empty input or the Add keyword (case-insensitive) starts tracing, the Entity
        // keyword starts polyline picking, and any other text repeats the option prompt.
        if (_mode == PickState.Idle)
        {
            if (string.IsNullOrWhiteSpace(input) || input.Equals(L.T("_PRCADD", "Add"), StringComparison.OrdinalIgnoreCase))
            {
                StartAdd();
                return true;
            }

            if (input.Equals(L.T("_PRCENT", "Entity"), StringComparison.OrdinalIgnoreCase))
            {
                StartPick();
                return true;
            }

            Start();
            return true;
        }

        // Once a mode is chosen, empty input exits with a null area; any other text only repeats
        // that mode's prompt.
        if (string.IsNullOrWhiteSpace(input))
        {
            Finish(null, L.T("_PRCEXIT", "Exiting parcel area command."));
            return true;
        }

        _commandHistory.Record(_mode == PickState.PickingPoint
            ? L.T("_PRCPICK", "Pick points on drawing:")
            : L.T("_PRCSEL", "Select a closed polyline:"));
        return true;
    }

    public void HandlePointInput(ScPoint point)
    {
        // A click made before any option is chosen defaults to Add mode, so that same click is
        // traced at once.
        if (_mode == PickState.Idle)
        {
            StartAdd();
        }

        if (_mode == PickState.PickingPoint)
        {
            AddTracedArea(point);
            return;
        }

        if (_mode == PickState.PickClosedPolyline)
        {
            PickClosedPolyline(point);
        }
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform view, bool preview)
    {
    }

    public void Cancel() => Finish(null);

    private void StartAdd()
    {
        _mode = PickState.PickingPoint;
        _commandHistory.Record(L.T("_PRCPICK", "Pick points on drawing:"));
    }

    private void StartPick()
    {
        _mode = PickState.PickClosedPolyline;
        _commandHistory.Record(L.T("_PRCSEL", "Select a closed polyline:"));
    }

    private void AddTracedArea(ScPoint point)
    {
        PartitionTraceResult result = _partitioner.TracePartitionAt(_drawing, point, false);
        // A failed trace or a non-positive area keeps the command in PickingPoint mode for another
        // try.
        if (!result.Success || result.Area <= 0)
        {
            _commandHistory.Record(L.T("_PRCAINV", "Area is invalid. Try again."));
            _commandHistory.Record(L.T("_PRCPICK", "Pick points on drawing:"));
            return;
        }

        Finish(Math.Abs(result.Area), $"{L.T("_PRCAREA", "Area = ")}{result.Area.ToString(GalriNor.Infrastructure.AppCulture.NumberFormat)} m²");
    }

    private void PickClosedPolyline(ScPoint point)
    {
        ScEntity? entity = _drawing.HitTestEntity(point);
        if (entity is null)
        {
            _commandHistory.Record(L.T("_PRCNONE", "None is selected."));
            _commandHistory.Record(L.T("_PRCSEL", "Select a closed polyline:"));
            return;
        }

        if (entity is not ScPolyline polyline)
        {
            _commandHistory.Record(L.T("_PRCNOTPL", "The selected entity is not a polyline."));
            _commandHistory.Record(L.T("_PRCSEL", "Select a closed polyline:"));
            return;
        }

        // A polyline that is open or has fewer than three vertices is rejected, and the command
        // waits for another pick.
        if (!polyline.IsClosed || polyline.Vertices.Count < 3)
        {
            _commandHistory.Record(L.T("_PRCOPEN", "Polyline is open!"));
            _commandHistory.Record(L.T("_PRCSEL", "Select a closed polyline:"));
            return;
        }

        // The absolute value drops the sign, so a computed area of -100 or 100 is reported as 100.
        double area = Math.Abs(_bearingMath.ComputeSignedArea(polyline.Vertices));
        // Selects the measured polyline in the drawing before finishing.
        _drawing.Selection.SetSelection(_drawing.Entities, polyline);
        Finish(area, $"{L.T("_PRCAREA", "Area = ")}{area.ToString(GalriNor.Infrastructure.AppCulture.NumberFormat)} m²");
    }

    private void Finish(double? area, string? message = null)
    {
        if (_finished)
        {
            return;
        }

        _finished = true;
        IsComplete = true;
        // Cancel passes no message, so it ends the command without writing to the history.
        if (!string.IsNullOrWhiteSpace(message))
        {
            _commandHistory.Record(message);
        }

        _onDone(area);
    }

    private enum PickState
    {
        Idle,
        PickingPoint,
        PickClosedPolyline
    }
}
