/*
 * Collects entities into a pending list and turns them into a block that is inserted into the
 * drawing. Start picks the path from the fixed mode. Window mode takes every visible unlocked
 * entity at once. With no mode, an existing selection with bounded entities is used right away,
 * and otherwise interactive selection begins. Any other mode asks for one object. Picks and
 * windows feed OnSelectionResult, and an empty text input (Enter) finishes.
 * ProcessPendingSelection marks the command complete whether the block is built, refused or
 * throws.
 */
using CadImport;
using Collections;
using Geometry;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class CreateBlockFromSelectionCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand {
    private readonly CadDrawing _document;
    private readonly CommandHistory _commandHistory;
    /// <summary>
    /// Null means free multi-object selection, Window loads everything in Start, and any other
    /// value prompts for a single object.
    /// </summary>
    private readonly BlockSelectionMode? _fixedMode;
    /// <summary>
    /// Entities the block will be built from; ProcessPendingSelection hands this list to
    /// BlockBuilder.
    /// </summary>
    private readonly List<ScEntity> _pendingSelection = new();
    private bool _isComplete;
    private bool _isSelecting;

    public CreateBlockFromSelectionCommand(CadDrawing document, CommandHistory actions, BlockSelectionMode? fixedMode = null) {
        _document = document;
        _commandHistory = actions;
        _fixedMode = fixedMode;
    }

    public string Name => "Create block from selection";
    public CadToolKind Tool => CadToolKind.Deprecated;
    public bool IsComplete {
        get => _isComplete;
        private set => _isComplete = value;
    }
    public bool IsSelectingObjects {
        get => _isSelecting;
        private set => _isSelecting = value;
    }
    /// <summary>
    /// Object picking is active exactly while the command is selecting objects.
    /// </summary>
    public bool IsPickingObject => IsSelectingObjects;

    public void Start() {
        _commandHistory.Record("Block command ready");
        // Cleared so a restarted command does not carry entities over from an earlier run.
        _pendingSelection.Clear();
        if (_fixedMode == BlockSelectionMode.Window) {
            _pendingSelection.AddRange(BlockBuilder.GetVisibleUnlockedEntities(_document));
            // Mirrors the collected entities into the document selection so the user sees what
            // will go into the block.
            _document.Selection.SetSelectionRange(_document.Entities, _pendingSelection);
            _commandHistory.Record("Select endpoint for window crossing selection");
            // Goes through ProcessCollectedSelection so a drawing with nothing visible and
            // unlocked reports "No objects selected" instead of calling the builder.
            ProcessCollectedSelection();
            return;
        }

        if (_fixedMode == null) {
            // Only entities with bounds are kept; if none of the current selection qualifies, the
            // command falls back to interactive selection.
            _pendingSelection.AddRange(_document.GetSelectedEntities().Where(BlockBuilder.HasBounds));
            if (_pendingSelection.Count > 0) {
                ProcessPendingSelection();
                return;
            }
            IsSelectingObjects = true;
            _commandHistory.Record("Select objects, then press Enter, or right-click to cancel");
            return;
        }

        IsSelectingObjects = true;
        _commandHistory.Record("Select one object");
    }

    public bool HandleTextInput(string input) {
        if (!IsSelectingObjects) {
            return false;
        }

        // Enter (empty or whitespace) ends selection; other text returns false so the caller can
        // handle it.
        if (string.IsNullOrWhiteSpace(input.Trim())) {
            if (_pendingSelection.Count > 0) {
                ProcessPendingSelection();
            }
            else {
                // The wording depends on whether the command runs in free selection mode.
                _commandHistory.Record(_fixedMode == null ? "No objects selected; canceled" : "No objects selected");
                IsComplete = true;
            }
            return true;
        }
        return false;
    }

    public void HandlePointInput(ScPoint point) {
        if (IsSelectingObjects) {
            SelectAt(point);
        }
    }

    public void SelectAt(ScPoint point) {
        var picked = _document.HitTestEntity(point);
        // A miss still goes through OnSelectionResult with an empty list, so the selection message
        // and prompt are still recorded.
        OnSelectionResult(picked == null ? Array.Empty<ScEntity>() : new[] { picked }, CadSelectionResultKind.Picked, false);
    }

    public void SelectWindow(ScPoint firstCorner, ScPoint secondCorner, bool crossing) {
        // The crossing flag picks both the box query rule and the kind reported in the message.
        OnSelectionResult(_document.QueryEntitiesInBox(firstCorner, secondCorner, crossing), crossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window, false);
    }

    public void OnSelectionResult(IReadOnlyList<ScEntity> objects, CadSelectionResultKind kind, bool additive) {
        // The HasBounds filter also applies to interactively picked objects; SelectAt and
        // SelectWindow always pass additive as false.
        var resultingSelection = SelectionHelpers.SelectEntities(_document, _pendingSelection, objects, additive, BlockBuilder.HasBounds);
        _commandHistory.Record(SelectionHelpers.BuildSelectionMessage(kind, resultingSelection.Count, _pendingSelection.Count, additive));
        // Re-prompts after every pick so the user knows to keep selecting or press Enter.
        _commandHistory.Record(_fixedMode == null ? "Select objects, then press Enter, or right-click to cancel" : "Select one object");
    }

    public void HandlePointMove(ScPoint point) {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool showCursor) {
    }

    public void Cancel() => IsComplete = true;

    private void ProcessPendingSelection() {
        // The finally block completes the command in every outcome; an exception's message is
        // recorded instead of propagating.
        try {
            if (!BlockBuilder.TryCreateBlock(_document, _pendingSelection, out var block, out var blockObjects)) {
                _commandHistory.Record(_fixedMode == null ? "No objects selected; canceled" : "No objects selected");
                IsComplete = true;
                return;
            }
            BlockBuilder.InsertBlock(_document, block, blockObjects, "CadBlockCreated");
            _commandHistory.Record($"Block '{block.Name}' created from {blockObjects.Count} objects.");
        }
        catch (Exception ex) {
            _commandHistory.Record("CadBlockFailed: " + ex.Message);
        }
        finally {
            IsComplete = true;
        }
    }

    private void ProcessCollectedSelection() {
        if (_pendingSelection.Count == 0) {
            _commandHistory.Record("No objects selected");
            IsComplete = true;
            return;
        }
        ProcessPendingSelection();
    }
}
