/*
 * Gathers a set of closed polylines by single clicks, box selection, a select-all keyword, or
 * selection results passed in from outside. AddBoundary keeps the set unique by Id, and click, box
 * and select-all additions are mirrored into the drawing's selection. Empty text finishes by
 * summing the polylines' areas and reporting the total, and Cancel reports a canceled result.
 * Either way the outcome goes out through one callback and one Completed event, and a guard flag
 * makes that delivery happen once, so a later Cancel or Finish changes nothing. IsSelectingObjects
 * is raised on Start and dropped on finish or cancel, and IsPickingObject mirrors it.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;
using SkiaSharp;

namespace GalriNor.App.CAD.Commands;

public sealed class SubdivisionComplianceBoundaryPickCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand, IAsyncCompletingCadCommand
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _commandContext;
    /// <summary>
    /// Receives exactly one result: the totals, Empty, or Canceled.
    /// </summary>
    private readonly Action<SubdivisionBoundarySelectionResult> _onCompleted;
    /// <summary>
    /// Current picks; AddBoundary keeps them free of duplicate Ids, while OnSelectionResult
    /// replaces the contents from the helper's list.
    /// </summary>
    private readonly List<ScPolyline> _boundaries = new();
    /// <summary>
    /// Set on the first delivery, so any later Finish or Cancel returns before touching the
    /// callback.
    /// </summary>
    private bool _callbackInvoked;
    private bool _complete;
    private EventHandler? _completed;
    private bool _isSelectingObjects;

    public SubdivisionComplianceBoundaryPickCommand(
        CadDrawing document,
        CommandHistory commandContext,
        Action<SubdivisionBoundarySelectionResult> onCompleted)
    {
        _document = document;
        _commandContext = commandContext;
        _onCompleted = onCompleted;
    }

    /// <summary>
    /// Explicit accessors over the private delegate that InvokeOnce raises after the callback.
    /// </summary>
    public event EventHandler? Completed
    {
        add => _completed += value;
        remove => _completed -= value;
    }

    public string Name => StringTable.CommandSubdivisionBoundaryPick();
    public CadToolKind Tool => CadToolKind.Parcel2;
    public bool IsComplete
    {
        get => _complete;
        private set => _complete = value;
    }

    public bool IsSelectingObjects
    {
        get => _isSelectingObjects;
        private set => _isSelectingObjects = value;
    }

    public bool IsPickingObject => IsSelectingObjects;

    public void Start()
    {
        IsSelectingObjects = true;
        _commandContext.Record(StringTable.SubdivisionBoundaryPickInstruction());
        _commandContext.Record(StringTable.SubdivisionBoundaryPickActivatedPrompt());
        _commandContext.Record(StringTable.SubdivisionBoundaryPickInteraction());
    }

    public bool HandleTextInput(string text)
    {
        var normalized = text.Trim();

        if (string.IsNullOrWhiteSpace(normalized))
        {
            Finish();
            return true;
        }

        // The keyword is compared case-insensitively and takes every visible closed polyline. Open
        // polylines and hidden entities are ignored, and ones already picked are skipped by Id.
        if (normalized.Equals(StringTable.CommandInputSelectAll(), StringComparison.OrdinalIgnoreCase))
        {
            foreach (var polyline in _document.VisibleEntities
                .OfType<ScPolyline>()
                .Where(p => p.IsClosed))
            {
                AddBoundary(polyline);
            }

            SyncDocumentSelection();
            _commandContext.Record($"{_boundaries.Count} boundary pline(s).");
            _commandContext.Record(StringTable.SubdivisionBoundaryPickContinueInteraction());
            return true;
        }

        // Other text is left unhandled and the pick set is unchanged.
        return false;
    }

    public void HandlePointInput(ScPoint worldPoint)
    {
        SelectAt(worldPoint);
    }

    public void SelectAt(ScPoint worldPoint)
    {
        var entity = _document.HitTestEntity(worldPoint);
        // Clicking empty space, another entity type or an open polyline only records a message and
        // keeps the existing set.
        if (entity is not ScPolyline polyline || !polyline.IsClosed)
        {
            _commandContext.Record(StringTable.SubdivisionBoundaryPickNotPolyline());
            return;
        }

        AddBoundary(polyline);
        SyncDocumentSelection();
        _commandContext.Record($"{_boundaries.Count} boundary pline(s).");
        _commandContext.Record(StringTable.SubdivisionBoundaryPickContinueInteraction());
    }

    public void SelectWindow(ScPoint start, ScPoint end, bool isWindowSelection)
    {
        var entities = _document.SelectEntitiesInBox(start, end, isWindowSelection);
        // Only closed polylines inside the box are added. The reported count is the running total,
        // not how many this box found.
        foreach (var polyline in entities.OfType<ScPolyline>().Where(p => p.IsClosed))
            AddBoundary(polyline);
        SyncDocumentSelection();
        _commandContext.Record(
            $"{(isWindowSelection ? "Window" : "Crossing")} selected {_boundaries.Count} boundary pline(s).");
        _commandContext.Record(StringTable.SubdivisionBoundaryPickContinueInteraction());
    }

    public void OnSelectionResult(IReadOnlyList<ScEntity> entities, CadSelectionResultKind selectionKind, bool isWindowSelection)
    {
        // The helper works on a copy of the current picks, with a predicate that accepts only
        // closed polylines. _boundaries is then rebuilt from that copy, so the new set is whatever
        // polylines the list holds once the helper returns.
        var currentEntities = _boundaries.Cast<ScEntity>().ToList();
        var selectedEntities = SelectionHelpers.SelectEntities(
            _document,
            currentEntities,
            entities,
            isWindowSelection,
            entity => entity is ScPolyline { IsClosed: true });
        _boundaries.Clear();
        _boundaries.AddRange(currentEntities.OfType<ScPolyline>());
        _commandContext.Record(SelectionHelpers.BuildSelectionMessage(
            selectionKind,
            selectedEntities.Count,
            _boundaries.Count,
            isWindowSelection));
        _commandContext.Record(StringTable.SubdivisionBoundaryPickContinueInteraction());
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform mapper, bool isDark)
    {
    }

    public void Cancel()
    {
        // Cancel records nothing itself, and the result is Canceled even when boundaries were
        // picked.
        IsSelectingObjects = false;
        InvokeOnce(SubdivisionBoundarySelectionResult.Canceled);
    }

    private void Finish()
    {
        IsSelectingObjects = false;

        // Finishing with nothing picked still completes the command, but with an Empty result
        // rather than a zero total.
        if (_boundaries.Count == 0)
        {
            _commandContext.Record(StringTable.SubdivisionBoundaryPickNoSelection());
            InvokeOnce(SubdivisionBoundarySelectionResult.Empty);
            return;
        }

        // Areas are summed per polyline and shown with up to four decimals; for example, 120.5 and
        // 30.25 give "150.75".
        var totalArea = _boundaries.Sum(c => AreaCalculator.EntityArea(c));
        _commandContext.Record($"{_boundaries.Count} boundary pline(s), total area: {totalArea:0.####} m²");
        InvokeOnce(new SubdivisionBoundarySelectionResult(totalArea, _boundaries.Count, false, null));
    }

    private void InvokeOnce(SubdivisionBoundarySelectionResult result)
    {
        if (_callbackInvoked)
            return;

        _callbackInvoked = true;
        // Completion is flagged before the callback runs, so the callback already sees IsComplete
        // as true; the event fires after the callback.
        IsComplete = true;
        _onCompleted(result);
        _completed?.Invoke(this, EventArgs.Empty);
    }

    private void AddBoundary(ScPolyline polyline)
    {
        // Avoid duplicates
        if (_boundaries.Any(p => p.Id == polyline.Id))
            return;
        _boundaries.Add(polyline);
    }

    private void SyncDocumentSelection()
    {
        // Pushes the whole pick list into the drawing's selection, passing the drawing's full
        // entity list alongside it.
        _document.Selection.SetSelectionRange(_document.Entities, _boundaries);
    }
}
