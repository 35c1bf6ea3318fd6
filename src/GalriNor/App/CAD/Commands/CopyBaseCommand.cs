/*
 * Copies a set of entities to the clipboard relative to a base point the user picks. Start takes
 * the drawing's current selection. If that selection is empty, the command enters selection mode,
 * where picks, windows and the All keyword update the list through SelectionHelpers and an empty
 * text entry ends selection. Once the list has entities, a first clipboard load runs without a
 * base point and uncommitted, and then the base point prompt appears. The next point input reloads
 * with that point, commits, reports the count and completes the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class CopyBaseCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand
{
    private readonly CadDrawing _dwg;
    private readonly ClipboardService _clipboardService;
    private readonly CommandHistory _commandHistory;
    /// <summary>
    /// Called at each clipboard load, so the source file name and path are read when the copy
    /// happens, not at construction.
    /// </summary>
    private readonly Func<(string SourceFileName, string SourceDrawingPath)> _getSourceContext;
    /// <summary>
    /// Set only by ShowBasePointPrompt; until then a point input outside selection mode is ignored.
    /// </summary>
    private bool _awaitingBasePoint;

    public CopyBaseCommand(
        CadDrawing dwg,
        ClipboardService actions,
        CommandHistory options,
        Func<(string SourceFileName, string SourceDrawingPath)> getSourceContext)
    {
        _dwg = dwg;
        _clipboardService = actions;
        _commandHistory = options;
        _getSourceContext = getSourceContext;
    }

    public string Name => StringTable.CopyBase();

    public CadToolKind Tool => CadToolKind.Text;

    public bool IsComplete { get; private set; }

    public bool IsSelectingObjects { get; private set; }

    public bool IsPickingObject => IsSelectingObjects;

    private readonly List<ScEntity> _copyBaseEntities = new();

    public void Start()
    {
        _commandHistory.Record(StringTable.CommandOptionsCopyBase());

        _copyBaseEntities.Clear();
        // Entities already selected in the drawing become the copy set, which skips selection mode
        // whenever there are any.
        _copyBaseEntities.AddRange(_dwg.GetSelectedEntities());

        if (_copyBaseEntities.Count == 0)
        {
            IsSelectingObjects = true;
            ShowObjectSelectionPrompt();
            return;
        }

        CopyToClipboard(basePoint: null, commit: false);
        ShowBasePointPrompt();
    }

    public bool HandleTextInput(string? text)
    {
        // Outside selection mode, text is declined by returning false, as is any text other than
        // an empty entry or the All keyword.
        if (!IsSelectingObjects)
        {
            return false;
        }

        // An empty or whitespace-only entry ends selection; the text is consumed even when
        // selection has to continue.
        if (string.IsNullOrWhiteSpace(text))
        {
            FinishObjectSelection();
            return true;
        }

        if (text.Trim().Equals(StringTable.SelectionAll(), StringComparison.OrdinalIgnoreCase))
        {
            // The All keyword takes every visible entity and reports it with the All result kind.
            OnSelectionResult(_dwg.VisibleEntities.ToList(), CadSelectionResultKind.All, false);
            return true;
        }

        return false;
    }


    public void HandlePointInput(ScPoint p)
    {
        if (IsSelectingObjects)
        {
            SelectAt(p);
            return;
        }

        if (!_awaitingBasePoint)
        {
            return;
        }

        var copiedCount = CopyToClipboard(basePoint: p, commit: true);

        // A zero count from LoadEntities reports that nothing was copied; otherwise the count is
        // appended to the message. The command completes in both cases.
        _commandHistory.Record(copiedCount != 0
            ? $"{StringTable.CopyToBaseSet()}{copiedCount}"
            : StringTable.NothingCopied());

        IsComplete = true;
    }

    public void SelectAt(ScPoint p)
    {
        var hit = _dwg.HitTestEntity(p);
        IReadOnlyList<ScEntity> picked = hit is not null ? [hit] : [];

        OnSelectionResult(picked, CadSelectionResultKind.Picked, false);
    }

    public void SelectWindow(ScPoint first, ScPoint second, bool crossing)
    {
        OnSelectionResult(_dwg.QueryEntitiesInBox(first, second, crossing),
            crossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window, false);
    }

    public void OnSelectionResult(IReadOnlyList<ScEntity> selected, CadSelectionResultKind kind,
        bool remove)
    {
        // The current copy list and the remove flag are passed on so SelectionHelpers can update
        // the list. The message is then built from the returned count and the copy list's count.
        var selectedEntities = SelectionHelpers.SelectEntities(_dwg, _copyBaseEntities, selected, remove, null);

        _commandHistory.Record(SelectionHelpers.BuildSelectionMessage(kind, selectedEntities.Count, _copyBaseEntities.Count, remove));

        ShowObjectSelectionPrompt();
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(
        SKCanvas canvas,
        ViewTransform view,
        bool fillShapes
    )
    {
    }

    public void Cancel()
    {
        IsComplete = true;
    }

    private void ShowBasePointPrompt()
    {
        _awaitingBasePoint = true;
        _commandHistory.Record(StringTable.CommandOptionsSpecifyBasePoint());
    }

    private void FinishObjectSelection()
    {
        // With nothing selected, the command stays in selection mode and prompts again instead of
        // moving on to the base point.
        if (_copyBaseEntities.Count == 0)
        {
            _commandHistory.Record(StringTable.NoObjectIsSelected());

            ShowObjectSelectionPrompt();
            return;
        }

        IsSelectingObjects = false;

        // This makes the same uncommitted load without a base point that Start makes when a
        // selection already exists, and it happens before the prompt.
        CopyToClipboard(basePoint: null, commit: false);
        ShowBasePointPrompt();
    }

    private void ShowObjectSelectionPrompt()
    {
        _commandHistory.Record(StringTable.CommandOptionsSelectObjectWindow());
    }

    private int CopyToClipboard(ScPoint? basePoint, bool commit)
    {
        var (sourceFileName, sourceDrawingPath) = _getSourceContext();

        return _clipboardService.LoadEntities(_copyBaseEntities, _dwg.Layers.Layers, sourceFileName, sourceDrawingPath, basePoint, commit);
    }
}
