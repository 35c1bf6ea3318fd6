/*
 * Edits the text of one picked text entity, using either a typed line or a result from a dialog
 * editor. The command first waits for a point; HandlePointInput hit-tests it and, on a text
 * entity, selects it and then either passes it to the dialog callback or waits for raw text input.
 * Typed input goes through HandleTextInput, which records an undo checkpoint before changing the
 * text. The dialog path instead clones every entity before opening the editor, and
 * ApplyEditorResult later pushes that snapshot as an undo action. Multiline entities keep their
 * line breaks through normalization, while single-line text has them flattened.
 */
using CadImport;
using CadUndoCommands;
using Collections;
using Geometry;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using System;

namespace GalriNor.App.CAD.Commands;

public sealed class TextEditCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _engine;
    private readonly CommandHistory _cmdLine;
    /// <summary>
    /// Optional callback that opens a dialog editor; when it is set, the picked entity is edited
    /// through ApplyEditorResult instead of typed input.
    /// </summary>
    private readonly Action<ScText>? _requestDialogEdit;

    private ScText? _selectedText;

    public TextEditCommand(
        CadDrawing engine, 
        CommandHistory cmdLine,
        Action<ScText>? requestDialogEdit = null)
    {
        _engine = engine;
        _cmdLine = cmdLine;
        _requestDialogEdit = requestDialogEdit;
    }

    public string Name => CadLanguageSelector.S.TextEditCommandName();
    public CadToolKind Tool => CadToolKind.Legacy;
    public bool IsComplete { get; private set; }

    public bool AcceptsRawTextInput => _selectedText != null;

    /// <summary>
    /// Multiline text maps to Extend, other text to Trim, and no selection to Select.
    /// </summary>
    public CadToolMode InputMode =>
        _selectedText is ScMText ? CadToolMode.Extend :
        _selectedText is not null ? CadToolMode.Trim :
        CadToolMode.Select;

    public bool IsPickingObject => _selectedText == null;
    private System.Collections.Generic.List<ScEntity>? _undoSnapshot;

    public void Start()
    {
        _cmdLine.Record(CadLanguageSelector.S.TextEditPromptInteractive());
        _cmdLine.Record(CadLanguageSelector.S.TextEditPromptBlockForm());
    }

    public bool HandleTextInput(string input)
    {
        if (_selectedText == null) return false;

        // Empty input ends the command without changing the text or recording an undo point.
        if (string.IsNullOrEmpty(input))
        {
            _cmdLine.Record(CadLanguageSelector.S.TextEditCancelledNoInput());
            IsComplete = true;
            return true;
        }

        _engine.RecordUndoCheckpoint();

        _selectedText.SetText(_selectedText is ScMText
            ? MTextCommand.NormalizeLineBreaksForStorage(input)
            : input.Replace("\\P", string.Empty).Replace("\r", " "));

        _engine.MarkDirty();
        _cmdLine.Record(CadLanguageSelector.S.TextEditApplied());
        IsComplete = true;
        return true;
    }

    public void HandlePointInput(ScPoint worldPoint)
    {
        var obj = _engine.HitTestEntity(worldPoint);
        // A miss or a hit on a non-text entity leaves the command picking, so the user can try
        // again.
        if (obj is not ScText txt)
        {
            _cmdLine.Record(CadLanguageSelector.S.TextEditSelectTextOrCancel());
            return;
        }

        _selectedText = txt;
        _engine.Selection.SetSelection(_engine.Entities, txt);

        if (_requestDialogEdit != null)
        {
            // Clones every entity before the dialog opens, because the editor result arrives later
            // and the undo action needs the state from before the edit.
            _undoSnapshot = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(_engine.Entities, e => e.Clone()));
            _cmdLine.Record(CadLanguageSelector.S.TextEditOpeningMultilineEditor());
            _requestDialogEdit(txt);
        }
        else if (txt is ScMText)
        {
            _cmdLine.Record(CadLanguageSelector.S.TextEditMTextSelectedHint());
        }
        else
        {
            _cmdLine.Record(CadLanguageSelector.S.TextEditSelectedTextPromptRaw());
        }
    }

    public void TryHandleTextInput(string input)
    {
        // Null becomes empty, which HandleTextInput treats as a cancel once a text has been
        // picked.
        HandleTextInput(input ?? string.Empty);
    }

    public void ApplyEditorResult(GalriNor.App.CAD.Models.MTextEditorResult? result)
    {
        if (_selectedText == null || result == null)
        {
            _cmdLine.Record(CadLanguageSelector.S.TextEditCancelledNoInput());
            IsComplete = true;
            _undoSnapshot = null;
            return;
        }

        _engine.PushUndo(new EntitiesUndoAction(
            CadLanguageSelector.S.TextEditUndoSnapshot(),
            _undoSnapshot ?? _engine.Entities,
            null));

        _selectedText.SetText(_selectedText is ScMText
            ? MTextCommand.NormalizeLineBreaksForStorage(result.Text)
            : result.Text.Replace("\\P", string.Empty).Replace("\r", " "));

        if (_selectedText is ScMText mtxt)
        {
            // A missing height, or one of zero or less, leaves the current height unchanged.
            if (result.TextHeight.HasValue && result.TextHeight.Value > 0)
                _selectedText.SetHeight(result.TextHeight.Value);
            mtxt.SetParagraphFormats(result.ParagraphFormats);
        }

        _engine.MarkDirty();
        _cmdLine.Record(CadLanguageSelector.S.TextEditApplied());
        _undoSnapshot = null;
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool isDarkMode)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
    }
}
