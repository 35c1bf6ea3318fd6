/*
 * Gathers entities and hands them to an injected DXF export delegate. Start uses the current
 * drawing selection, if there is one, and exports at once. Otherwise it prompts, and clicks or
 * window picks extend _entities through SelectionHelpers until an empty Enter runs the export. The
 * delegate receives an array snapshot of the list, and the command completes, raising Completed,
 * after the delegate's task ends.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using SkiaSharp;
using System.Collections.Generic;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// 選択して DXF に保存: 未選択時は範囲で選択し、Enter で確定してから保存処理を実行する。
/// </summary>
public sealed class ExportSelectedToDxfSelectionCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand, IAsyncCompletingCadCommand
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _commandLine;
    private readonly Func<IReadOnlyList<ScEntity>, Task> _exportAsync;
    private readonly List<ScEntity> _entities = new();
    private bool _completing;
    private EventHandler? _completed;

    public ExportSelectedToDxfSelectionCommand(CadDrawing document, CommandHistory commandLine, Func<IReadOnlyList<ScEntity>, Task> exportAsync)
    {
        _document = document;
        _commandLine = commandLine;
        _exportAsync = exportAsync;
    }

    public event EventHandler? Completed
    {
        add => _completed += value;
        remove => _completed -= value;
    }
    public string Name => StringTable.ExportDxfSelName();
    public CadToolKind Tool => CadToolKind.Text;
    public bool IsComplete { get; private set; }
    public bool IsSelectingObjects { get; private set; }
    public bool IsPickingObject => IsSelectingObjects;

    public void Start()
    {
        _entities.Clear();
        _entities.AddRange(_document.GetSelectedEntities());
        // Any entity type qualifies here; the pre-selection is not filtered.
        if (_entities.Count > 0) { _ = ExportAsync(); return; }
        IsSelectingObjects = true;
        _commandLine.Record(StringTable.ExportDxfSelectPrompt());
    }

    public bool HandleTextInput(string raw)
    {
        // Non-empty text is left to the host; only an empty Enter confirms or ends the selection.
        if (!IsSelectingObjects || !string.IsNullOrWhiteSpace(raw)) return false;
        if (_entities.Count == 0)
        {
            _commandLine.Record(StringTable.ExportDxfNoSelection());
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
        // Passes _entities itself rather than a copy, and supplies no filter predicate.
        var merged = SelectionHelpers.SelectEntities(_document, _entities, hits, crossing, null);
        _commandLine.Record(SelectionHelpers.BuildSelectionMessage(kind, merged.Count, _entities.Count, crossing));
        _commandLine.Record(StringTable.ExportDxfObjectsSelected());
    }

    public void HandlePointMove(ScPoint document) { }
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool darkUi) { }

    public void Cancel()
    {
        // While an export is running Cancel does nothing. Otherwise it ends the command and raises
        // Completed.
        if (!_completing) FinishCommand();
    }

    private async Task ExportAsync()
    {
        if (_completing) return;
        _completing = true;
        IsSelectingObjects = false;
        // ToArray takes a snapshot so the delegate sees a fixed set. Exceptions from the delegate
        // are not caught here; finally still completes the command before the exception reaches
        // the discarded task.
        try { await _exportAsync(new ArrayReadOnlyList<ScEntity>(_entities.ToArray())); }
        finally { _completing = false; FinishCommand(); }
    }

    private void FinishCommand()
    {
        // Also clears selection mode, covering the no-selection and cancel paths that do not go
        // through ExportAsync.
        IsSelectingObjects = false;
        IsComplete = true;
        _completed?.Invoke(this, EventArgs.Empty);
    }
}
