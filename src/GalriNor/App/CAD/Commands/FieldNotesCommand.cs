/*
 * Inserts a field-notes drawing at a point the user clicks. Start prompts for the point. The first
 * point input sets _completing and starts ExecuteAsync, which asks FieldNotesDrawingBuilder to
 * build from the drawing, the sidecar data and the active document path, then logs the returned
 * messages. Its finally block marks the command complete and raises Completed. Further clicks and
 * Cancel are ignored while the build runs, and any text gets a busy notice.
 */
using App.Validation;
using CadImport;
using Collections;
using Localization;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;
using SkiaSharp;

namespace GalriNor.App.CAD.Commands;

public sealed class FieldNotesCommand : ICadCommand, IAsyncCompletingCadCommand
{
    private readonly CadDrawing _document;
    private readonly CadNodSidecarData _currentNod;
    private readonly CommandHistory _commandLine;
    private readonly FieldNotesDrawingBuilder _mutationService;
    private readonly string? _activeDocumentPath;
    private bool _completing;
    private EventHandler? _completed;
    public FieldNotesCommand(CadDrawing document, CadNodSidecarData currentNod, CommandHistory commandLine, FieldNotesDrawingBuilder mutationService, string? activeDocumentPath) { _document = document; _currentNod = currentNod; _commandLine = commandLine; _mutationService = mutationService; _activeDocumentPath = activeDocumentPath; }
    public event EventHandler? Completed { add => _completed += value; remove => _completed -= value; }
    public string Name => StringTable.FieldNotesName(); public CadToolKind Tool => CadToolKind.Text; public bool IsComplete { get; private set; }
    public void Start() { _commandLine.Record(StringTable.FieldNotesInsertionPoint()); _commandLine.Record(StringTable.FieldNotesClickInsertionPoint()); }
    /// <summary>
    /// While building, any text is consumed with a busy notice. An empty entry before a click
    /// cancels the command by setting IsComplete without raising Completed. Other text returns
    /// false for the host.
    /// </summary>
    public bool HandleTextInput(string raw) { if (_completing) { _commandLine.Record(StringTable.FieldNotesExecuting()); return true; } if (string.IsNullOrWhiteSpace(raw)) { _commandLine.Record(StringTable.FieldNotesCanceledInsufficientData()); IsComplete = true; return true; } return false; }
    public void HandlePointInput(ScPoint document) { if (_completing) return; _completing = true; _commandLine.Record(StringTable.FieldNotesInserting() + document); _ = ExecuteAsync(document); }
    /// <summary>
    /// Messages is optional and is logged before the summary Message. Both catch branches log the
    /// same prefixed text, and finally clears _completing.
    /// </summary>
    private async Task ExecuteAsync(ScPoint insertion) { try { var result = await _mutationService.BuildFieldNotesDrawingAsync(_document, _currentNod, _activeDocumentPath, insertion); if (result.Messages is not null) foreach (var m in result.Messages) _commandLine.Record(m); _commandLine.Record(result.Message); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.IO.InvalidDataException or System.Text.Json.JsonException) { _commandLine.Record(StringTable.FieldNotesFailedPrefix() + ex.Message); } catch (Exception ex) { _commandLine.Record(StringTable.FieldNotesFailedPrefix() + ex.Message); } finally { _completing = false; IsComplete = true; _completed?.Invoke(this, EventArgs.Empty); } }
    public void HandlePointMove(ScPoint document) { }
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool darkUi) { }
    /// <summary>
    /// Ignored once the build has started; ExecuteAsync then ends the command.
    /// </summary>
    public void Cancel() { if (!_completing) { IsComplete = true; } }
}
