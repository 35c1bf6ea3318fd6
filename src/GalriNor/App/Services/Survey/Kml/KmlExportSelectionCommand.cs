/*
 * Runs the interactive step that picks entities for a KML export. Start builds the working list
 * from visible entities that are already selected. Point picks and window picks go through
 * OnSelectionResult, and blank text input finishes. Finishing or cancelling clears the selecting
 * flag, resolves SelectionTask with the chosen entities or an empty list, and then raises
 * Completed. Text and point input are ignored until Start sets IsSelectingObjects, so Start must
 * run first.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.Services.Survey.Kml;

public sealed class KmlExportSelectionCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand, IAsyncCompletingCadCommand
{
    private readonly CadDrawing engine;
    private readonly CommandHistory commandHistory;
    /// <summary>
    /// Working set of chosen entities. Start fills it, and it is passed to
    /// SelectionHelpers.SelectEntities on every pick. A copy of it becomes the SelectionTask
    /// result.
    /// </summary>
    private readonly List<ScEntity> prerequisiteSelection = [];
    /// <summary>
    /// Continuations run asynchronously so code awaiting SelectionTask does not resume inside
    /// Cancel or CompleteSelection, before the state is set or Completed fires.
    /// </summary>
    private readonly TaskCompletionSource<IReadOnlyList<ScEntity>> selectionSource =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public KmlExportSelectionCommand(CadDrawing engine, CommandHistory statusBar)
    {
        this.engine = engine;
        this.commandHistory = statusBar;
    }

    public event EventHandler? Completed;

    public string Name => StringTable.Text("Command.KmlExport.Name");

    public CadToolKind Tool => CadToolKind.Text;

    public bool IsComplete { get; private set; }

    public bool IsSelectingObjects { get; private set; }

    /// <summary>
    /// Picking mirrors selecting, so code asking for pick mode sees the same flag.
    /// </summary>
    public bool IsPickingObject => IsSelectingObjects;

    public Task<IReadOnlyList<ScEntity>> SelectionTask => selectionSource.Task;

    public void Start()
    {
        commandHistory.Record(StringTable.Text("Survey.Kml.SelectionStatus.Start"));

        // Clearing first means a repeated Start begins from the current drawing selection only.
        prerequisiteSelection.Clear();
        if (engine.Selection.SelectedEntities.Count > 0)
        {
            // Only visible entities carry over, and the Contains check drops repeats. For example,
            // a selection of [A, B, A] with B hidden gives [A].
            foreach (ScEntity entity in engine.Selection.SelectedEntities.Where(engine.IsEntityVisible))
            {
                if (!prerequisiteSelection.Contains(entity))
                {
                    prerequisiteSelection.Add(entity);
                }
            }

            // This prompt appears only if at least one visible entity survived the filter.
            if (prerequisiteSelection.Count > 0)
            {
                commandHistory.Record(
                    $"{prerequisiteSelection.Count} object(s) remain selected. Select another object to add, or type X to deselect and start with this window.");
            }
        }

        IsSelectingObjects = true;
        commandHistory.Record(StringTable.Text("Survey.Kml.SelectionStatus.MethodPrompt"));
    }

    public bool HandleTextInput(string textInput)
    {
        // Only blank or whitespace input finishes, and only while selecting. Any other text
        // returns false and is left unhandled here.
        if (!IsSelectingObjects || !string.IsNullOrWhiteSpace(textInput))
        {
            return false;
        }

        CompleteSelection();
        return true;
    }

    public void HandlePointInput(ScPoint snapPoint)
    {
        if (!IsSelectingObjects)
        {
            return;
        }

        // A click counts as a single pick at the snapped point.
        SelectAt(snapPoint);
    }

    public void HandlePointMove(ScPoint snapPoint)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool isDarkMode)
    {
    }

    public void SelectAt(ScPoint pointInput)
    {
        ScEntity? hit = engine.HitTestEntity(pointInput);
        // A miss passes an empty list, so a status message is still recorded. Picks pass
        // addToSelection as false.
        OnSelectionResult(hit is null ? Array.Empty<ScEntity>() : new SingleItemList<ScEntity>(hit), CadSelectionResultKind.Picked, addToSelection: false);
    }

    public void SelectWindow(ScPoint firstPoint, ScPoint secondPoint, bool crossingSelection)
    {
        // The crossingSelection flag chooses the Crossing or Window result kind. The box query
        // uses the same flag.
        OnSelectionResult(engine.QueryEntitiesInBox(firstPoint, secondPoint, crossingSelection), crossingSelection
            ? CadSelectionResultKind.Crossing
            : CadSelectionResultKind.Window, addToSelection: false);
    }

    public void OnSelectionResult(
        IReadOnlyList<ScEntity> selectedEntities,
        CadSelectionResultKind resultKind,
        bool addToSelection)
    {
        // The working list is passed in, and the returned list holds the newly chosen entities.
        // Its count and the working list's count both go into the status message.
        IReadOnlyList<ScEntity> newKmlEntities = SelectionHelpers.SelectEntities(
            engine,
            prerequisiteSelection,
            selectedEntities,
            addToSelection,
            null);

        commandHistory.Record(SelectionHelpers.BuildSelectionMessage(resultKind, newKmlEntities.Count, prerequisiteSelection.Count, addToSelection));
        commandHistory.Record(StringTable.Text("Survey.Kml.SelectionStatus.ContinueOrCancel"));
    }

    public void Cancel()
    {
        // Flags are set before the task resolves and Completed fires, so handlers see a finished
        // command.
        IsSelectingObjects = false;
        IsComplete = true;
        // TrySetResult is used because Cancel and CompleteSelection can both run, and the first
        // result set stays.
        selectionSource.TrySetResult(Array.Empty<ScEntity>());
        commandHistory.Record(StringTable.Text("Survey.Kml.SelectionStatus.Cancelled"));
        Completed?.Invoke(this, EventArgs.Empty);
    }

    private void CompleteSelection()
    {
        IsSelectingObjects = false;
        IsComplete = true;
        // Finishing with nothing selected is reported as a cancel and yields an empty list, the
        // same result as Cancel.
        if (prerequisiteSelection.Count == 0)
        {
            commandHistory.Record(StringTable.Text("Survey.Kml.SelectionStatus.Cancelled"));
            selectionSource.TrySetResult(Array.Empty<ScEntity>());
        }
        else
        {
            // On success, the drawing's selection is set to the chosen entities before the task
            // resolves.
            engine.Selection.SetSelectionRange(engine.Entities, prerequisiteSelection);
            commandHistory.Record($"{prerequisiteSelection.Count}{StringTable.Text("Survey.Kml.SelectionStatus.Accepted")}");
            // ToList hands out a copy, so later changes to the working list do not alter the
            // awaited result.
            selectionSource.TrySetResult(prerequisiteSelection.ToList());
        }

        // Completed fires on both branches, after the task result is set.
        Completed?.Invoke(this, EventArgs.Empty);
    }
}
