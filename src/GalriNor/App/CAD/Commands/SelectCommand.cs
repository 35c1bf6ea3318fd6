/*
 * Keeps the user in a standing selection mode that edits the drawing's own selection directly.
 * Point picks and windows become affected-entity lists passed to OnSelectionResult. That method
 * adds or removes them, prints a summary and shows the options prompt again. The command never
 * completes on its own and ignores text and cancel.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class SelectCommand : ICadCommand, IObjectSelectionCommand
{
    #region Fields

    private readonly CadDrawing _canvas;
    private readonly CommandHistory _cmd;

    #endregion

    #region Constructors

    public SelectCommand(CadDrawing canvas, CommandHistory cmd)
    {
        _canvas = canvas;
        _cmd = cmd;
    }

    #endregion

    #region ICadCommand

    public string Name => StringTable.Cmd_Select;

    public CadToolKind Tool => CadToolKind.Text;

    public bool IsComplete => false;

    /// <summary>Always true for the select tool.</summary>
    public bool IsSelectingObjects => true;

    public void Start()
    {
        _cmd.Record(StringTable.Select_PickOrWindow);
        WritePrompt();
    }

    public bool HandleTextInput(string rawInput) => false;

    public void HandlePointInput(ScPoint worldPt) => SelectAt(worldPt);

    public void HandlePointMove(ScPoint worldPt) { }

    public void Draw(SKCanvas c, ViewTransform vp, bool dark) { }

    /// <summary>
    /// Cancel has nothing to undo because selection changes go straight to the canvas.
    /// </summary>
    public void Cancel() { }

    #endregion

    #region IObjectSelectionCommand

    public void SelectAt(ScPoint worldPt)
    {
        var hit = _canvas.HitTestEntity(worldPt);
        // A click affects at most the one entity hit and is reported as a window result.
        IReadOnlyList<ScEntity> affected = hit is not null ? [hit] : [];
        OnSelectionResult(affected, CadSelectionResultKind.Window, isRemoving: false);
    }

    public void SelectWindow(ScPoint p1, ScPoint p2, bool crossing)
    {
        var affected = _canvas.QueryEntitiesInBox(p1, p2, crossing);
        OnSelectionResult(affected, crossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window, isRemoving: false);
    }

    public void OnSelectionResult(IReadOnlyList<ScEntity> affected, CadSelectionResultKind resultKind, bool isRemoving)
    {
        if (isRemoving)
            _canvas.Selection.RemoveFromSelection(_canvas.Entities, affected);
        else
            _canvas.Selection.AddToSelection(_canvas.Entities, affected);

        // The count passed is the size of the affected list, not the number whose selection state
        // changed, alongside the new selection total.
        _cmd.Record(SelectionHelpers.BuildSelectionMessage(resultKind, affected.Count, _canvas.Selection.SelectedEntities.Count, isRemoving));
        WritePrompt();
    }

    private void WritePrompt()
    {
        _cmd.Record(StringTable.Select_Options);
    }

    #endregion
}
