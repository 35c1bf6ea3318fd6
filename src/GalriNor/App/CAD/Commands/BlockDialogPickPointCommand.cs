/*
 * Two commands that gather input for a caller and pass it back only through callbacks; neither
 * builds a block. BlockDialogPickPointCommand finishes on the first point and hands that point
 * over. BlockDialogSelectionCommand adds entities across any number of picks, windows and
 * selection results, skipping duplicates by Id and excluding block references. After each change
 * it copies the list into the drawing's selection, and it finishes only on blank text input,
 * passing a copy of the list to its callback.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class BlockDialogPickPointCommand : ICadCommand
{
    private readonly CommandHistory commandHistory;
    private readonly Action<ScPoint> completed;
    private bool complete;

    public BlockDialogPickPointCommand(CommandHistory command, Action<ScPoint> completed)
    {
        this.commandHistory = command;
        this.completed = completed;
    }

    public string Name => StringTable.BlockCommandName();

    public CadToolKind Tool => CadToolKind.Deprecated;

    public bool IsComplete
    {
        get => complete;
        private set => complete = value;
    }

    public void Start()
    {
        commandHistory.Record(StringTable.BlockpointPrompt());
    }

    /// <summary>
    /// Text is never consumed, so typed values cannot replace a clicked point.
    /// </summary>
    public bool HandleTextInput(string text)
    {
        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        // IsComplete is set before the callback runs, so the callback already sees the command as
        // finished.
        IsComplete = true;
        completed(point);
    }

    public void HandlePointMove(ScPoint cursor)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool preview)
    {
    }

    public void Cancel()
    {
        // Cancelling never calls completed, so the callback fires only for a real point.
        IsComplete = true;
    }
}

public sealed class BlockDialogSelectionCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand
{
    private readonly CadDrawing document;
    private readonly CommandHistory commandHistory;
    private readonly Action<IReadOnlyList<ScEntity>> completed;
    /// <summary>
    /// Grows across picks; unlike the form command, single picks and windows add to it and do not
    /// replace it.
    /// </summary>
    private readonly List<ScEntity> selectedEntities = [];
    private bool complete;
    private bool isSelectingObjects;

    public BlockDialogSelectionCommand(
        CadDrawing document,
        CommandHistory command,
        Action<IReadOnlyList<ScEntity>> completed)
    {
        this.document = document;
        this.commandHistory = command;
        this.completed = completed;
    }

    public string Name => StringTable.BlockCommandName();

    public CadToolKind Tool => CadToolKind.Deprecated;

    public bool IsComplete
    {
        get => complete;
        private set => complete = value;
    }

    public bool IsSelectingObjects
    {
        get => isSelectingObjects;
        private set => isSelectingObjects = value;
    }

    public bool IsPickingObject => IsSelectingObjects;

    public void Start()
    {
        // Selection starts at once because this command has no base-point stage.
        IsSelectingObjects = true;
        commandHistory.Record(StringTable.DialogSelectObjectsPrompt());
    }

    public bool HandleTextInput(string text)
    {
        var value = text.Trim();
        // Blank input completes even with zero entities, so the callback can receive an empty
        // list.
        if (string.IsNullOrWhiteSpace(value))
        {
            Complete();
            return true;
        }

        // The keyword replaces the gathered list with all visible non-block-reference entities but
        // does not complete; blank input is still needed.
        if (value.Equals(StringTable.CommandLastShort(), StringComparison.OrdinalIgnoreCase))
        {
            selectedEntities.Clear();
            selectedEntities.AddRange(document.VisibleEntities.Where(entity => entity is not ScBlockReference));
            UpdateSelection();
            commandHistory.Record($"{selectedEntities.Count}{StringTable.ObjectsSelectedSuffix()}");
            commandHistory.Record(StringTable.BlockSelectedPrompt());
            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        SelectAt(point);
    }

    public void SelectAt(ScPoint point)
    {
        var entity = document.HitTestEntity(point);
        if (entity is null || entity is ScBlockReference)
        {
            commandHistory.Record(StringTable.NoSelectableObject());
            commandHistory.Record(StringTable.DialogSelectObjectsPrompt());
            return;
        }

        // A hit adds the entity; picking the same entity again leaves the count unchanged.
        AddEntity(entity);
        commandHistory.Record($"{selectedEntities.Count}{StringTable.ObjectsSelectedSuffix()}");
        commandHistory.Record(StringTable.BlockSelectedPrompt());
    }

    public void SelectWindow(ScPoint first, ScPoint second, bool crossing)
    {
        // Each new entity triggers its own UpdateSelection call through AddEntity.
        foreach (var entity in document.SelectEntitiesInBox(first, second, crossing).Where(entity => entity is not ScBlockReference))
        {
            AddEntity(entity);
        }

        commandHistory.Record($"{(crossing ? StringTable.CrossingWindow() : StringTable.Window())}{StringTable.ObjectsSelectedSeparator()}{selectedEntities.Count}{StringTable.ObjectsSelectedSuffix()}");
        commandHistory.Record(StringTable.BlockSelectedPrompt());
    }

    public void OnSelectionResult(IReadOnlyList<ScEntity> results, CadSelectionResultKind kind, bool crossing)
    {
        var filtered = SelectionHelpers.SelectEntities(
            document,
            selectedEntities,
            results,
            crossing,
            entity => entity is not ScBlockReference);

        // The message shows the count from this result next to the running total; for example, two
        // results added to five existing entities report 2 and 7.
        commandHistory.Record(SelectionHelpers.BuildSelectionMessage(kind, filtered.Count, selectedEntities.Count, crossing));
        commandHistory.Record(StringTable.BlockSelectedPrompt());
    }

    public void HandlePointMove(ScPoint cursor)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool preview)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
    }

    private void Complete()
    {
        // Selection mode is turned off before the final sync, so further picks are no longer
        // treated as object picks.
        IsSelectingObjects = false;
        UpdateSelection();
        commandHistory.Record($"{selectedEntities.Count}{StringTable.ObjectsSelectedSuffix()}");
        IsComplete = true;
        // ToArray copies the list, so later changes cannot reach the snapshot the callback gets.
        completed(new ArrayReadOnlyList<ScEntity>(selectedEntities.ToArray()));
    }

    private void AddEntity(ScEntity entity)
    {
        // Duplicates are detected by Id with a linear scan of the current list.
        if (selectedEntities.Any(selected => selected.Id == entity.Id))
        {
            return;
        }

        selectedEntities.Add(entity);
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        // Sets the drawing's selection to exactly this list within the full entity collection.
        document.Selection.SetSelectionRange(document.Entities, selectedEntities);
    }
}
