/*
 * Exports polylines from the drawing to a JSON file chosen by the user. Start takes any polylines
 * that are already selected and exports them at once. Otherwise the command enters selection mode:
 * clicks and window picks add polylines through OnSelectionResult, and an empty Enter begins the
 * export. ExportAsync asks the host for an output path, suggesting one built from the active
 * drawing's folder and name, then passes the collected polylines to PolylineExporter and logs the
 * outcome. The _completing flag covers that asynchronous run, blocking a second export and any
 * Cancel until the finally step raises Completed.
 */
using App.Validation;
using CadImport;
using Collections;
using Geometry;
using Localization;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;
using SkiaSharp;
using System.Collections.Generic;

namespace GalriNor.App.CAD.Commands;

public sealed partial class ExportPolyJsonCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand, IAsyncCompletingCadCommand
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _commandLine;
    private readonly PolylineExporter _exportService;
    private readonly Func<string, Task<string?>> _pickOutputPathAsync;
    private readonly Func<string?> _getActiveDocumentPath;
    /// <summary>
    /// Working selection. Entries come from the pre-selection or from interactive picks, and
    /// pre-selected ones must pass PolylineExporter.IsPolyline.
    /// </summary>
    private readonly List<ScPolyline> _polylines = new();
    /// <summary>
    /// True from the start of ExportAsync until its finally block. It stops the export from
    /// starting twice and makes Cancel do nothing in the meantime.
    /// </summary>
    private bool _completing;
    private EventHandler? _completed;

    public ExportPolyJsonCommand(
        CadDrawing document,
        CommandHistory commandLine,
        Func<string, Task<string?>> pickOutputPathAsync,
        Func<string?> getActiveDocumentPath,
        PolylineExporter? exportService = null)
    {
        _document = document;
        _commandLine = commandLine;
        _pickOutputPathAsync = pickOutputPathAsync;
        _getActiveDocumentPath = getActiveDocumentPath;
        // Callers may inject an exporter; otherwise a default instance is created.
        _exportService = exportService ?? new PolylineExporter();
    }

    public event EventHandler? Completed
    {
        add => _completed += value;
        remove => _completed -= value;
    }
    public string Name => StringTable.ExportPolyJsonName();
    public CadToolKind Tool => CadToolKind.Text;
    public bool IsComplete { get; private set; }
    public bool IsSelectingObjects { get; private set; }
    public bool IsPickingObject => IsSelectingObjects;

    /// <summary>
    /// Polylines already selected are exported at once; otherwise the command waits for a
    /// selection confirmed with Enter.
    /// </summary>
    public void Start()
    {
        _commandLine.Record(StringTable.CmdStartedPrefix() + Name);
        _polylines.Clear();
        // The pre-selection is filtered to polylines, so a selection holding only other entities
        // falls through to interactive selection.
        _polylines.AddRange(_document.GetSelectedEntities().OfType<ScPolyline>().Where(PolylineExporter.IsPolyline));
        if (_polylines.Count > 0)
        {
            // The task is discarded because ExportAsync catches its own exceptions and finishes
            // the command itself.
            _ = ExportAsync();
            return;
        }

        IsSelectingObjects = true;
    }

    public bool HandleTextInput(string raw)
    {
        // While selecting, only an empty or whitespace entry (Enter) is consumed. Any other text
        // returns false so the host can treat it as ordinary input.
        if (!IsSelectingObjects || !string.IsNullOrWhiteSpace(raw)) return false;
        if (_polylines.Count == 0)
        {
            _commandLine.Record(StringTable.ExportPolyJsonNoSelection());
            FinishCommand();
            return true;
        }
        _ = ExportAsync();
        return true;
    }

    public void HandlePointInput(ScPoint document)
    {
        if (IsSelectingObjects) SelectAt(document);
    }

    public void SelectAt(ScPoint document)
    {
        var hit = _document.HitTestEntity(document);
        IReadOnlyList<ScEntity> hits = hit != null ? new SingleItemList<ScEntity>(hit) : Array.Empty<ScEntity>();
        OnSelectionResult(hits, CadSelectionResultKind.None, false);
    }

    public void SelectWindow(ScPoint a, ScPoint b, bool crossing) =>
        OnSelectionResult(_document.QueryEntitiesInBox(a, b, crossing), crossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window, false);

    public void OnSelectionResult(IReadOnlyList<ScEntity> hits, CadSelectionResultKind kind, bool crossing)
    {
        // Works on a copy. After SelectEntities has been given that copy, _polylines is rebuilt
        // from it, keeping only ScPolyline items.
        var current = _polylines.Cast<ScEntity>().ToList();
        var merged = SelectionHelpers.SelectEntities(_document, current, hits, crossing, PolylineExporter.IsPolyline);
        _polylines.Clear();
        _polylines.AddRange(current.OfType<ScPolyline>());
        _commandLine.Record(SelectionHelpers.BuildSelectionMessage(kind, merged.Count, _polylines.Count, crossing));
        _commandLine.Record(StringTable.ExportPolyJsonPolylinesSelected());
    }

    public void HandlePointMove(ScPoint document) { }
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool darkUi) { }

    public void Cancel()
    {
        // Ignored while an export is running. This path sets IsComplete without raising Completed.
        if (!_completing)
        {
            IsSelectingObjects = false;
            IsComplete = true;
        }
    }

    private async Task ExportAsync()
    {
        if (_completing) return;
        _completing = true;
        IsSelectingObjects = false;
        try
        {
            var activePath = _getActiveDocumentPath();
            var suggestedPath = GetDefaultOutputPath(activePath);
            var outputPath = await _pickOutputPathAsync(suggestedPath);
            // A null or blank path means the picker was dismissed. The finally block still
            // completes the command.
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                _commandLine.Record(StringTable.ExportPolyJsonCanceled());
                return;
            }

            var result = await _exportService.ExportPolyJsonAsync(_document, _polylines, outputPath, activePath);
            if (!result.Success)
            {
                _commandLine.Record(result.ErrorMessage ?? StringTable.ExportPolyJsonFailed());
                return;
            }

            _commandLine.Record(StringTable.PolyJsonExportStarted() + result.PolylineCount + StringTable.PolyJsonExportFinished());
            _commandLine.Record(result.OutputPath ?? outputPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // File-system and permission errors get the generic failure text; the branch below
            // adds the exception message for everything else.
            _commandLine.Record(StringTable.ExportPolyJsonFailed());
        }
        catch (Exception ex)
        {
            _commandLine.Record(StringTable.ExportPolyJsonFailedPrefix() + ex.Message);
        }
        finally
        {
            // Runs on every exit, including a dismissed picker or a failed export, so once an
            // export has begun Completed is raised.
            _completing = false;
            FinishCommand();
        }
    }

    private static string GetDefaultOutputPath(string? activePath)
    {
        // Example: an existing C:\work\site.dwg gives folder C:\work and base name site. A path
        // that is blank or missing on disk uses MyDocuments, though the base name still comes from
        // the path if it has one. GetDirectoryName returns null for a root path, which also falls
        // back to MyDocuments.
        var folder = string.IsNullOrWhiteSpace(activePath) || !File.Exists(activePath)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : Path.GetDirectoryName(activePath) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var baseName = GetDrawingBaseName(activePath);
        return Path.Combine(folder, baseName + StringTable.PolyJsonDefaultSuffix());
    }

    private static string GetDrawingBaseName(string? drawingPath)
    {
        if (string.IsNullOrWhiteSpace(drawingPath)) return StringTable.PolyJsonDefaultBaseName();
        var baseName = Path.GetFileNameWithoutExtension(drawingPath);
        // A path ending in a separator yields an empty file name, so the default base name is
        // used.
        return string.IsNullOrWhiteSpace(baseName) ? StringTable.PolyJsonDefaultBaseName() : baseName;
    }

    private void FinishCommand()
    {
        IsComplete = true;
        _completed?.Invoke(this, EventArgs.Empty);
    }
}
