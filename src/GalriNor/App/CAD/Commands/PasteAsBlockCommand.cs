/*
 * Pastes the clipboard as one new block instead of loose entities. Start checks the clipboard and
 * imports missing layers. It then copies each clipboard entity, shifted so the clipboard base
 * point becomes the block origin, and holds the resulting definition in _pendingDefinition. The
 * next picked point inserts that definition through a reference, and the command ends. Text input
 * is never consumed, and Cancel only marks the command complete.
 */
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using G = CadImport;

namespace GalriNor.App.CAD.Commands;

/// <summary>The BLOCKPASTE command: turns the clipboard contents into a single block reference anchored at a picked insertion point (rather than placing raw entities like PASTECLIP does).</summary>
public sealed class PasteAsBlockCommand : ICadCommand
{
    private readonly G.CadDrawing _document;
    private readonly G.ClipboardService _clipboardStore;
    private readonly G.CommandHistory _prompt;
    /// <summary>
    /// Built in Start and used by HandlePointInput; it stays null when the clipboard is empty, so a
    /// later pick just finishes the command.
    /// </summary>
    private ScBlockDefinition? _pendingDefinition;
    public PasteAsBlockCommand(G.CadDrawing document, G.ClipboardService clipboardStore, G.CommandHistory prompt)
    {
        _document = document;
        _clipboardStore = clipboardStore;
        _prompt = prompt;
    }

    public string Name { get { return StringTable.BlockPasteCommand(); } }
    public CadToolKind Tool { get { return CadToolKind.Text; } }
    public bool IsComplete { get; private set; }
    public void Start()
    {
        _prompt.Record(StringTable.PromptStartingBlockPaste());
        // Both checks are needed because CurrentItem is dereferenced below for layers, base point
        // and entities.
        if (!_clipboardStore.HasEntities || _clipboardStore.CurrentItem == null)
        {
            _prompt.Record(StringTable.PromptNothingToBlockPaste());
            IsComplete = true;
            return;
        }
        // Runs before the block is built; any warnings it returns are joined into a single prompt
        // line with the localized separator.
        IReadOnlyList<string> warnings = _document.ImportMissingLayers(_clipboardStore.CurrentItem);
        if (warnings.Count > 0)
        {
            _prompt.Record(StringTable.PromptClipboardWarningsPrefix() + string.Join(StringTable.ListSeparator(), warnings));
        }

        ScPoint anchor = _clipboardStore.CurrentItem.EffectiveBasePoint;
        // The localized clipboard name is only a seed, and the drawing returns a name that does
        // not collide with existing blocks.
        string blockName = _document.CreateUniqueBlockName(StringTable.ClipboardBlockDefinitionName());
        List<ScEntity> entities = new List<ScEntity>();
        foreach (ScEntity entity in _clipboardStore.CurrentItem.Entities)
        {
            // Each entity is cloned and its identity reset, then shifted by the negated base
            // point. With base point (10, 5), an entity at (12, 7) lands at (2, 2) in block space.
            ScEntity copy = entity.Clone();
            copy.ResetIdentity();
            copy.Translate(-anchor.X, -anchor.Y);
            entities.Add(copy);
        }

        ScBlockDefinition tempDef = new ScBlockDefinition(blockName, anchor, entities, StringTable.ClipboardBlockDescription(), StringTable.ClipboardBlockOrigin(), true, null);
        _pendingDefinition = tempDef;
        _prompt.Record(StringTable.PromptClickInsertPointForBlock() + tempDef.Name);
        _prompt.Record(StringTable.PromptClickInsertPoint());
    }

    public bool HandleTextInput(string text)
    {
        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        ScBlockDefinition? definition = _pendingDefinition;
        // This is reached only if Start ended early or was never run. The command just finishes.
        if (definition == null)
        {
            IsComplete = true;
            return;
        }
        // Unit scale and zero rotation; the picked point is where the block origin goes, and the
        // drawing's current layer, colour, line type and weight are applied.
        ScBlockReference reference = new ScBlockReference(definition, point, 1f, 0f, _document.CurrentLayerName, _document.CurrentColorName, _document.CurrentLineTypeName, _document.CurrentLineWeight);
        // Definition and reference are passed together with one undo description.
        _document.InsertBlockWithUndo(definition, reference, StringTable.Commit_BlockPaste());
        _prompt.Record(StringTable.PromptCommandComplete());
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, G.ViewTransform viewport, bool dark)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
    }
}
