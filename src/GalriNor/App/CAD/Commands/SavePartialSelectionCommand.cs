/*
 * Collects a set of entities and passes them to an asynchronous save callback supplied by the
 * caller. If the drawing already has a selection, Start saves it at once. Otherwise the command
 * enters a selection mode where clicks and windows add to a private list, and Enter saves that
 * list or cancels when it is empty. Saving and cancelling both end in CompleteCollecting, which
 * raises Completed. The _completionRequested flag stops a second save or a cancel from starting
 * while a save is in flight.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class SavePartialSelectionCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand, IAsyncCompletingCadCommand
{
    #region Fields

    private readonly CadDrawing _canvas;
    private readonly CommandHistory _cmd;
    private readonly Func<IReadOnlyList<ScEntity>, Task> _savePartialSelectionAsync;
    /// <summary>
    /// Holds the entities gathered for saving, kept apart from the drawing's own selection and
    /// handed to SelectionHelpers as the target list.
    /// </summary>
    private readonly List<ScEntity> _collectingSelection = [];
    /// <summary>
    /// True only while a save is running; it blocks re-entry and makes Cancel do nothing until the
    /// save returns.
    /// </summary>
    private bool _completionRequested;

    #endregion

    #region Constructors

    public SavePartialSelectionCommand(
        CadDrawing canvas,
        CommandHistory cmd,
        Func<IReadOnlyList<ScEntity>, Task> savePartialSelectionAsync)
    {
        _canvas = canvas;
        _cmd = cmd;
        _savePartialSelectionAsync = savePartialSelectionAsync;
    }

    #endregion

    #region Properties

    public event EventHandler? Completed;

    public string Name => StringTable.Cmd_Pick;

    public CadToolKind Tool => CadToolKind.Text;

    public bool IsComplete { get; private set; }

    public bool IsSelectingObjects { get; private set; }

    public bool IsPickingObject => IsSelectingObjects;

    #endregion

    #region Public methods

    public void Start()
    {
        _collectingSelection.Clear();
        _collectingSelection.AddRange(_canvas.GetSelectedEntities());
        if (_collectingSelection.Count > 0)
        {
            // Fire-and-forget: Start returns before the save finishes, and completion is signalled
            // later through Completed.
            _ = FinishWithCurrentSelectionAsync();
            return;
        }

        IsSelectingObjects = true;
        _cmd.Record(StringTable.Pick_SelectUntilSaveOrCancel);
    }

    public bool HandleTextInput(string rawInput)
    {
        // Only a blank Enter while selecting is consumed here; any other text is left to the
        // caller.
        if (!IsSelectingObjects || !string.IsNullOrWhiteSpace(rawInput))
            return false;

        if (_collectingSelection.Count == 0)
        {
            _cmd.Record(StringTable.Pick_CancelledNothingSelected);
            CompleteCollecting();
            return true;
        }

        _ = FinishWithCurrentSelectionAsync();
        return true;
    }

    public void HandlePointInput(ScPoint worldPt)
    {
        if (!IsSelectingObjects)
            return;

        SelectAt(worldPt);
    }

    public void SelectAt(ScPoint worldPt)
    {
        var hit = _canvas.HitTestEntity(worldPt);
        // A single click selects at most the one entity under the point and is reported as a
        // window result.
        IReadOnlyList<ScEntity> affected = hit is null ? [] : [hit];
        OnSelectionResult(affected, CadSelectionResultKind.Window, false);
    }

    public void SelectWindow(ScPoint p1, ScPoint p2, bool crossing)
    {
        var affected = _canvas.QueryEntitiesInBox(p1, p2, crossing);
        OnSelectionResult(affected, crossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window, false);
    }

    /// <summary>
    /// Applies the affected entities with the shared add/remove rules.
    /// </summary>
    public void OnSelectionResult(
        IReadOnlyList<ScEntity> affected,
        CadSelectionResultKind resultKind,
        bool isRemoving)
    {
        var actualChanged = SelectionHelpers.SelectEntities(
            _canvas,
            _collectingSelection,
            affected,
            isRemoving,
            null);

        // Reports the number of entities actually changed against the running total of the
        // collected list.
        _cmd.Record(SelectionHelpers.BuildSelectionMessage(resultKind, actualChanged.Count, _collectingSelection.Count, isRemoving));
        _cmd.Record(StringTable.Pick_ContinueSelectTwo);
    }

    public void HandlePointMove(ScPoint worldPt) { }

    public void Draw(SKCanvas c, ViewTransform vp, bool dark) { }

    public void Cancel()
    {
        if (!_completionRequested)
            CompleteCollecting();
    }

    #endregion

    #region Private methods

    private async Task FinishWithCurrentSelectionAsync()
    {
        if (_completionRequested)
            return;

        _completionRequested = true;
        IsSelectingObjects = false;

        try
        {
            // ToArray passes a snapshot, so changes to the collecting list after this point do not
            // reach the save.
            await _savePartialSelectionAsync(_collectingSelection.ToArray());
        }
        catch (Exception ex)
        {
            _cmd.Record(StringTable.FfR() + ex.Message);
        }
        finally
        {
            // Completion always runs, even if the save throws; the failure is recorded above
            // first.
            _completionRequested = false;
            CompleteCollecting();
        }
    }

    private void CompleteCollecting()
    {
        IsSelectingObjects = false;
        IsComplete = true;
        Completed?.Invoke(this, EventArgs.Empty);
    }

    #endregion
}
