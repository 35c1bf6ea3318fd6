/*
 * Erases entities, either from the host's existing selection or from objects picked during the
 * command. Start first deletes whatever is already selected and finishes if that removed anything.
 * Otherwise it enters selection mode, where clicks and window or crossing boxes add to, or remove
 * from, a private picked list and mirror each change into the host selection. A blank entry then
 * erases the picked list and ends the command.
 */
using CadImport;
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class EraseCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand
{
    private readonly CadDrawing _host;
    private readonly CommandHistory _message;
    /// <summary>
    /// Distinct entities picked during this command, kept in pick order.
    /// </summary>
    private readonly List<ScEntity> _pickedEntities = [];
    private bool _isComplete;
    private bool _isSelectingObjects;

    public EraseCommand(CadDrawing host, CommandHistory message)
    {
        _host = host;
        _message = message;
    }

    public string Name => StringTable.EraseCommand;
    public CadToolKind Tool => CadToolKind.Advanced;
    public bool IsComplete { get => _isComplete; private set => _isComplete = value; }
    public bool IsSelectingObjects { get => _isSelectingObjects; private set => _isSelectingObjects = value; }
    public bool IsPickingObject => IsSelectingObjects;

    public void Start()
    {
        _message.Record(StringTable.SelectObjectsToErase);

        // Pre-selected entities take priority: if any were deleted, the command ends without
        // asking for more.
        var existingDeletedCount = _host.DeleteSelectedEntities();
        if (existingDeletedCount > 0)
        {
            _message.Record($"{existingDeletedCount}{StringTable.ErasedSelectedObjectsSuffix}");
            IsComplete = true;
            return;
        }

        IsSelectingObjects = true;
        _message.Record(StringTable.SelectObjectsOrPressEnterToEraseSelectedEntities);
    }

    public bool HandleTextInput(string input)
    {
        // Only a blank entry during selection is handled here; typed text is left to the caller.
        if (!IsSelectingObjects || !string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        CompletePickedErase();
        return true;
    }

    public void HandlePointInput(ScPoint worldPoint)
    {
        if (!IsSelectingObjects)
        {
            return;
        }

        SelectAt(worldPoint);
    }

    public void HandlePointMove(ScPoint worldPoint) { }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool dashed)
    {
    }

    public void SelectAt(ScPoint worldPoint)
    {
        var hit = _host.HitTestEntity(worldPoint);
        // A single hit is wrapped in a one-item list, so point and box picks share
        // OnSelectionResult.
        IReadOnlyList<ScEntity> hits = hit is null
            ? Array.Empty<ScEntity>()
            : new SingleItemList<ScEntity>(hit);

        OnSelectionResult(hits, CadSelectionResultKind.Picked, false);
    }

    public void SelectWindow(ScPoint firstCorner, ScPoint secondCorner, bool crossing)
    {
        var hits = _host.QueryEntitiesInBox(firstCorner, secondCorner, crossing);
        OnSelectionResult(hits, crossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window, false);
    }

    public void OnSelectionResult(
        IReadOnlyList<ScEntity> entities,
        CadSelectionResultKind resultKind,
        bool removeFromSelection)
    {
        // Removal takes the given entities out of both the picked list and the host selection. The
        // HashSet means RemoveAll does not scan the input list for each item.
        if (removeFromSelection)
        {
            var removeSet = new HashSet<ScEntity>(entities);
            _pickedEntities.RemoveAll(removeSet.Contains);
            _host.Selection.RemoveFromSelection(_host.Entities, entities);
        }
        else
        {
            foreach (var entity in entities)
            {
                // Duplicates are skipped, so the reported count stays the number of distinct
                // entities.
                if (!_pickedEntities.Contains(entity))
                {
                    _pickedEntities.Add(entity);
                }
            }

            _host.Selection.AddToSelection(_host.Entities, entities);
        }

        _message.Record($"{_pickedEntities.Count}{StringTable.SelectedObjectsCountSuffix}");
        _message.Record(StringTable.SelectObjectsOrPressEnterToEraseSelectedEntities);
    }

    public void Cancel()
    {
        // Cancel only ends the command; entities already added to the host selection stay
        // selected.
        IsComplete = true;
    }

    private void CompletePickedErase()
    {
        // A blank entry with nothing picked keeps selection mode open and re-prompts.
        if (_pickedEntities.Count == 0)
        {
            _message.Record(StringTable.NoObjectsErased);
            _message.Record(StringTable.SelectObjectsOrPressEnterToEraseSelectedEntities);
            return;
        }

        // The picked list is passed to the host selection first, because DeleteSelectedEntities
        // works from the host selection.
        _host.Selection.SetSelectionRange(_host.Entities, _pickedEntities);
        var deletedCount = _host.DeleteSelectedEntities();
        _message.Record($"{deletedCount}{StringTable.DeletedObjectsSuffix}");
        IsSelectingObjects = false;
        IsComplete = true;
    }
}
