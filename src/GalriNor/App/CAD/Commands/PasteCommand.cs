/*
 * Pastes clipboard entities into the drawing in one of two modes chosen at construction. In
 * original-coordinate mode the entities are added as soon as Start runs. Otherwise Start asks for
 * a point, and the next pick adds the entities offset from it. Both paths go through Paste, which
 * imports missing layers from the current clipboard item, adds the entities with undo under the
 * configured description, reports the count and ends the command. The optional constructor
 * arguments let callers supply their own name, undo description and messages.
 */
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using G = CadImport;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// PASTECLIP: places the current clipboard entities offset to a picked insertion point,
/// or directly at their original coordinates.
/// </summary>
public sealed class PasteCommand : ICadCommand
{
    private readonly G.CadDrawing _document;
    private readonly G.ClipboardService _clipboardStore;
    private readonly G.CommandHistory _prompt;
    /// <summary>
    /// Fixed for the lifetime of the command; it decides whether Start pastes at once or waits for
    /// a pick.
    /// </summary>
    private readonly bool _pasteToOriginalCoordinates;
    private readonly string _commandName;
    private readonly string _pasteDescription;
    private readonly string? _startMessage;
    private readonly string _pasteCompleteMessage;
    public PasteCommand(G.CadDrawing document, G.ClipboardService clipboardStore, G.CommandHistory prompt, bool pasteToOriginalCoordinates = false, string? commandName = null, string pasteDescription = "Paste", string? startMessage = null, string? pasteCompleteMessage = null)
    {
        _document = document;
        _clipboardStore = clipboardStore;
        _prompt = prompt;
        _pasteToOriginalCoordinates = pasteToOriginalCoordinates;
        // A null name falls back to the localized name of the chosen mode, and a null completion
        // message does the same below; a blank start message is simply not printed.
        _commandName = commandName ?? (pasteToOriginalCoordinates ? StringTable.PasteOriginalCoordinatesCommand() : StringTable.PasteClipCommand());
        _pasteDescription = pasteDescription;
        _startMessage = startMessage;
        _pasteCompleteMessage = pasteCompleteMessage ?? (pasteToOriginalCoordinates ? StringTable.PromptPastedToOriginalCoordinates() : StringTable.PromptPasted());
    }

    public string Name { get { return _commandName; } }
    public CadToolKind Tool { get { return CadToolKind.Text; } }
    public bool IsComplete { get; private set; }
    public void Start()
    {
        _prompt.Record(StringTable.CommandPromptPrefix() + Name);
        if (!string.IsNullOrWhiteSpace(_startMessage))
        {
            _prompt.Record(_startMessage!);
        }

        if (!_clipboardStore.HasEntities)
        {
            _prompt.Record(StringTable.PromptNothingToPaste());
            IsComplete = true;
            return;
        }

        if (_pasteToOriginalCoordinates)
        {
            // No pick is needed in this mode, so the command finishes inside Start.
            Paste(_clipboardStore.GetEntities());
            return;
        }

        _prompt.Record(StringTable.PromptClickInsertPoint());
    }

    public bool HandleTextInput(string text)
    {
        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        // Picks are ignored here because this mode either pasted in Start or stopped there on an
        // empty clipboard.
        if (_pasteToOriginalCoordinates)
        {
            return;
        }

        // The clipboard service produces copies positioned relative to the picked point.
        Paste(_clipboardStore.GetEntitiesOffsetFrom(point));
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

    private void Paste(IReadOnlyList<ScEntity> translatedEntities)
    {
        // Layer import only runs when a clipboard item exists; the entities are added either way.
        G.DrawingSnapshot? clipboardItem = _clipboardStore.CurrentItem;
        if (clipboardItem != null)
        {
            IReadOnlyList<string> warnings = _document.ImportMissingLayers(clipboardItem);
            if (warnings.Count > 0)
            {
                _prompt.Record(StringTable.PromptClipboardWarningsPrefix() + string.Join(StringTable.ListSeparator(), warnings));
            }
        }

        IReadOnlyList<ScEntity> added = _document.AddEntitiesWithUndo(translatedEntities, _pasteDescription);
        // The count comes from the list AddEntitiesWithUndo returns, not from the input list, so
        // the message reports what was actually added.
        _prompt.Record(_pasteCompleteMessage + StringTable.MessagePastedEntityCountMiddle() + added.Count);
        IsComplete = true;
    }
}
