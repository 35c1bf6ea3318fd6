using CadImport;
using Collections;
using Geometry;
using Localization;
using ParcelImport;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Parcel;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Picks or window-selects boundary-like objects, then runs the multi-B-POLY execution service.
/// </summary>
public sealed class ScMultiBPolySelectionCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand
{
    private readonly CadDrawing _canvas;
    private readonly CommandHistory _output;
    private readonly ScMultiBPolyOptions _options;
    private readonly BoundaryPolylineBuilder _executor = new();
    private readonly List<ScEntity> _selected = [];
    private readonly Action<ScMultiBPolyExecutionResult>? _completed;
    private bool _isComplete;
    private bool _isSelecting;

    /// <summary>
    /// Creates a selector-driven multi-B-POLY command.
    /// </summary>
    public ScMultiBPolySelectionCommand(
        CadDrawing canvas,
        CommandHistory output,
        ScMultiBPolyOptions options,
        Action<ScMultiBPolyExecutionResult>? completed = null)
    {
        _canvas = canvas;
        _output = output;
        // The mode is forced to Select so the executor uses only the entities gathered here,
        // whatever mode the caller passed in.
        _options = options with { Mode = SelectionMode.Select };
        _completed = completed;
    }

    /// <summary>
    /// Gets the command name.
    /// </summary>
    public string Name => StringTable.MultiBPolyCommandName();

    /// <summary>
    /// Gets the tool marker.
    /// </summary>
    public CadToolKind Tool => CadToolKind.Parcel2;

    /// <summary>
    /// Gets a value indicating whether the command has completed.
    /// </summary>
    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }

    /// <summary>
    /// Gets a value indicating whether the command is waiting for object selection.
    /// </summary>
    public bool IsSelectingObjects
    {
        get => _isSelecting;
        private set => _isSelecting = value;
    }

    /// <summary>
    /// Gets a value indicating whether the command is waiting for an object pick.
    /// </summary>
    public bool IsPickingObject => IsSelectingObjects;

    /// <summary>
    /// Writes the selector prompt and starts object selection.
    /// </summary>
    public void Start()
    {
        // Every entity in the drawing is deselected at start.
        _canvas.Selection.ResetSelection(_canvas.Entities);
        _isSelecting = true;
        _output.Record(StringTable.SelectLinesPolylinesOrPressEnter());
    }

    /// <summary>
    /// Handles an empty Enter as the completion key.
    /// </summary>
    /// <param name="value">Submitted raw text.</param>
    /// <returns>True when input was handled.</returns>
    public bool HandleTextInput(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            Finish();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Picks the nearest supported object at the point.
    /// </summary>
    /// <param name="point">Picked point.</param>
    public void HandlePointInput(ScPoint point)
    {
        SelectAt(point);
    }

    /// <summary>
    /// Picks a supported object at the point.
    /// </summary>
    /// <param name="point">Picked point.</param>
    public void SelectAt(ScPoint point)
    {
        ScEntity? entity = _canvas.HitTestEntity(point);
        // A miss produces an empty payload, which still reports a selection count to the operator.
        IReadOnlyList<ScEntity> entities = entity is null ? [] : [entity];
        OnSelectionResult(entities, CadSelectionResultKind.Picked, false);
    }

    /// <summary>
    /// Selects supported objects inside a rectangle.
    /// </summary>
    /// <param name="start">First corner.</param>
    /// <param name="end">Opposite corner.</param>
    /// <param name="crossing">True for crossing selection.</param>
    public void SelectWindow(ScPoint start, ScPoint end, bool crossing)
    {
        IReadOnlyList<ScEntity> candidates = _canvas.QueryEntitiesInBox(start, end, crossing);
        OnSelectionResult(candidates, crossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window, false);
    }

    /// <summary>
    /// Adds one selection payload to the pending selection set.
    /// </summary>
    /// <param name="candidates">Selected candidate entities.</param>
    /// <param name="resultKind">Selection intent.</param>
    /// <param name="crossing">True for crossing selection.</param>
    public void OnSelectionResult(IReadOnlyList<ScEntity> candidates, CadSelectionResultKind resultKind, bool crossing)
    {
        // Only lines and polylines are kept. The helper merges them into the pending set and
        // returns the newly supported entities.
        IReadOnlyList<ScEntity> supported = SelectionHelpers.SelectEntities(_canvas, _selected, candidates, crossing, IsLineOrPolyline);
        _output.Record(SelectionHelpers.BuildSelectionMessage(resultKind, supported.Count, _selected.Count, crossing));
        _output.Record(StringTable.KeepSelectingOrPressEnter());
    }

    /// <summary>
    /// Stores no cursor state.
    /// </summary>
    /// <param name="point">Hover point.</param>
    public void HandlePointMove(ScPoint point)
    {
    }

    /// <summary>
    /// Draws nothing because the command has no preview graphics.
    /// </summary>
    /// <param name="canvas">Skia drawing surface.</param>
    /// <param name="viewport">CAD viewport transform.</param>
    /// <param name="dark">True when dark palette colors should be used.</param>
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool dark)
    {
    }

    /// <summary>
    /// Completes the command when Escape is pressed.
    /// </summary>
    public void Cancel()
    {
        IsSelectingObjects = false;
        IsComplete = true;
    }

    private void Finish()
    {
        IsSelectingObjects = false;
        // With nothing selected the executor is skipped, but the callback still gets a zero-count
        // result so callers always hear back.
        if (_selected.Count == 0)
        {
            ScMultiBPolyExecutionResult cancelled = new(0, 0, 0, StringTable.NoEligibleObjectsSelected());
            _output.Record(cancelled.Message);
            _completed?.Invoke(cancelled);
            IsComplete = true;
            return;
        }

        // Cancellation is not offered, so a long run cannot be stopped from this command.
        ScMultiBPolyExecutionResult result = _executor.Execute(_canvas, _options, _selected, CancellationToken.None);
        _output.Record(result.Message);
        _completed?.Invoke(result);
        IsComplete = true;
    }

    private static bool IsLineOrPolyline(ScEntity entity)
    {
        return entity is ScLine or ScPolyline;
    }
}
