/*
 * Defines a block from drawing entities through a sequence of prompts: name, base point, entity
 * selection, then insertion mode. Start captures the current selection minus block references, and
 * if that is non-empty the selection step is skipped. The _awaiting flags and IsSelectingObjects
 * track the current step, and HandleTextInput checks them in order so name entry always comes
 * first. CompleteBlock builds the definition with BlockBuilder and inserts it with a TextFindScope
 * chosen from the mode text, then ends the command.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
namespace GalriNor.App.CAD.Commands;
public sealed class BlockCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _session;
    private readonly List<ScEntity> _selectedEntities = new();
    private string? _blockName;
    private ScPoint? _basePoint;
    private bool _isComplete;
    private bool _isSelectingObjects;
    /// <summary>
    /// The command begins at the name prompt; point input does nothing until a name is given.
    /// </summary>
    private bool _awaitingName = true;
    private bool _awaitingBasePoint;
    private bool _awaitingMode;

    public BlockCommand(CadDrawing document, CommandHistory session) { _document = document; _session = session; }

    public string Name => StringTable.auS();
    public CadToolKind Tool => CadToolKind.Deprecated;
    public bool IsComplete { get => _isComplete; private set => _isComplete = value; }
    public bool IsSelectingObjects { get => _isSelectingObjects; private set => _isSelectingObjects = value; }
    public bool IsPickingObject => IsSelectingObjects;

    public void Start()
    {
        _session.Record(StringTable.ejZ());
        _selectedEntities.Clear();
        _selectedEntities.AddRange(_document.GetSelectedEntities().Where(static entity => entity is not ScBlockReference));
        _session.Record(StringTable.ejz());
    }

    public bool HandleTextInput(string value)
    {
        var text = value.Trim();
        if (_awaitingName) {
            // A blank name re-prompts and the command stays at this step.
            if (string.IsNullOrWhiteSpace(text)) { _session.Record(StringTable.eKA()); _session.Record(StringTable.ejz()); return true; }
            _blockName = text;
            _awaitingName = false;
            _awaitingBasePoint = true;
            _session.Record(StringTable.eKa());
            return true;
        }

        if (IsSelectingObjects) {
            // The keyword match ignores case. It replaces the selection with every visible entity
            // that is not a block reference, mirrors that into the document selection and moves
            // straight to the mode prompt.
            if (text.Equals(StringTable.IW(), StringComparison.OrdinalIgnoreCase)) {
                _selectedEntities.Clear();
                _selectedEntities.AddRange(_document.VisibleEntities.Where(static entity => entity is not ScBlockReference));
                _document.Selection.SetSelectionRange(_document.Entities, _selectedEntities);
                _session.Record($"{_selectedEntities.Count}{StringTable.dAl()}");
                ConfirmSelection();
                return true;
            }

            // Blank text confirms only when something is already selected; otherwise returning
            // false leaves the input unhandled.
            if (string.IsNullOrWhiteSpace(text) && _selectedEntities.Count > 0) { ConfirmSelection(); return true; }
            return false;
        }

        // Any text at this step, blank included, finishes the command.
        if (_awaitingMode) { CompleteBlock(text); return true; }
        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        if (_awaitingBasePoint) {
            _basePoint = point;
            _awaitingBasePoint = false;
            // If the selection from Start is non-empty, entity picking is skipped and the command
            // moves directly to the mode prompt.
            if (_selectedEntities.Count > 0) {
                _session.Record($"{_selectedEntities.Count}{StringTable.dAl()}");
                ConfirmSelection();
                return;
            }

            IsSelectingObjects = true;
            _session.Record(StringTable.dAQ());
            return;
        }

        if (IsSelectingObjects) { SelectAt(point); }
    }

    public void SelectAt(ScPoint point)
    {
        var entity = _document.HitTestEntity(point);
        // A miss becomes an empty hit list, so OnSelectionResult still runs and re-prompts.
        IReadOnlyList<ScEntity> hits = entity is null ? Array.Empty<ScEntity>() : new SingleItemList<ScEntity>(entity);
        OnSelectionResult(hits, CadSelectionResultKind.Picked, false);
    }

    public void SelectWindow(ScPoint first, ScPoint second, bool crossingSelection) => OnSelectionResult(_document.QueryEntitiesInBox(first, second, crossingSelection), crossingSelection ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window, false);

    public void OnSelectionResult(IReadOnlyList<ScEntity> hits, CadSelectionResultKind kind, bool additive)
    {
        // Block references are filtered out of the new selection; the message is built from both
        // the new count and the count of the previous list.
        var nextSelection = SelectionHelpers.SelectEntities(_document, _selectedEntities, hits, additive, static entity => entity is not ScBlockReference);
        _session.Record(SelectionHelpers.BuildSelectionMessage(kind, nextSelection.Count, _selectedEntities.Count, additive));
        _session.Record(StringTable.dAQ());
    }

    public void HandlePointMove(ScPoint point) { }
    public void Draw(SKCanvas canvas, ViewTransform transform, bool dark) { }
    public void Cancel() => IsComplete = true;

    private void ConfirmSelection()
    {
        IsSelectingObjects = false;
        _awaitingMode = true;
        _session.Record(StringTable.eKB());
    }

    private void CompleteBlock(string value)
    {
        // Without a name, a base point or any entities, a message is recorded and the command ends
        // without creating anything.
        if (_blockName is null || _basePoint is not ScPoint point || _selectedEntities.Count == 0) {
            _session.Record(StringTable.eKb());
            IsComplete = true;
            return;
        }

        // Blank mode falls back to a fixed string-table value; typed text is trimmed and
        // upper-cased before it is compared with the keyword pairs.
        var mode = string.IsNullOrWhiteSpace(value) ? StringTable.eKC() : value.Trim().ToUpperInvariant();
        var definition = BlockBuilder.CreateBlockDefinition(_document, _blockName, point, _selectedEntities, StringTable.Bqh(), true, false);
        // Two keyword pairs select the All and Layer scopes; any other text, including unknown
        // keywords, falls through to the Selection scope. Every branch records the same message.
        if (mode == StringTable.aZl() || mode == StringTable.eKc()) {
            BlockBuilder.InsertBlockWithMode(_document, definition, _selectedEntities, TextFindScope.All, StringTable.eKD());
            _session.Record(StringTable.eKd() + definition.Name + StringTable.eKE());
        } else if (mode == StringTable.BBt() || mode == StringTable.BCK()) {
            BlockBuilder.InsertBlockWithMode(_document, definition, _selectedEntities, TextFindScope.Layer, StringTable.eKD());
            _session.Record(StringTable.eKd() + definition.Name + StringTable.eKE());
        } else {
            BlockBuilder.InsertBlockWithMode(_document, definition, _selectedEntities, TextFindScope.Selection, StringTable.eKD());
            _session.Record(StringTable.eKd() + definition.Name + StringTable.eKE());
        }

        IsComplete = true;
    }
}
