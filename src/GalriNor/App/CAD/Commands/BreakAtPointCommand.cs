/*
 * Splits one entity at a picked point. The first click hit-tests for the source entity, and the
 * second passes it with the point to EntitySplitter.SplitAtPoint. Apply then replaces the source
 * with the pieces behind one undo checkpoint. The splitter's message is reported whether or not
 * the split worked.
 */
using CadImport;
using Collections;
using Geometry;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Splits one supported object at one picked point.
/// </summary>
public sealed class BreakAtPointCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing controller;
    private readonly CommandHistory _commandHistory;
    /// <summary>
    /// Null means the command is still picking, so this field doubles as the step state.
    /// </summary>
    private ScEntity? sourceEntity;

    public BreakAtPointCommand(CadDrawing controller, CommandHistory cs)
    {
        this.controller = controller;
        _commandHistory = cs;
    }

    public string Name => CADResources.BreakAtPointCommandName;
    public CadToolKind Tool => CadToolKind.Middle;
    public bool IsComplete { get; private set; }
    public bool IsPickingObject => sourceEntity == null;
    public CadToolMode InputMode => sourceEntity == null ? CadToolMode.Select : CadToolMode.Draw;

    public void Start()
    {
        _commandHistory.Record(CADResources.CommandBreakAtPointSelectEntityPrompt);
        _commandHistory.Record(CADResources.CommandReGetPoint);
    }

    public bool HandleTextInput(string text)
    {
        // Blank text ends the command; any other text is left unhandled.
        if (string.IsNullOrWhiteSpace(text))
        {
            IsComplete = true;
            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint worldPoint)
    {
        if (sourceEntity == null)
        {
            // On a miss the field stays null, so the next click retries the pick.
            sourceEntity = controller.HitTestEntity(worldPoint);
            if (sourceEntity == null)
            {
                _commandHistory.Record(CADResources.CommandFeedbackNoObjectWithinToleranceRetry);
                _commandHistory.Record(CADResources.CommandReGetPoint);
                return;
            }

            _commandHistory.Record(CADResources.CommandBreakAtPointMapPointPrompt);
            return;
        }

        var pieces = EntitySplitter.SplitAtPoint(sourceEntity, worldPoint, out var error);
        Apply(pieces, error);
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    public void Draw(SkiaSharp.SKCanvas canvas, ViewTransform view, bool dark)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
    }

    private void Apply(IReadOnlyList<ScEntity>? pieces, string message)
    {
        // A null or empty result ends the command without changing the drawing.
        if (pieces == null || pieces.Count == 0 || sourceEntity == null)
        {
            _commandHistory.Record(message);
            IsComplete = true;
            return;
        }

        // The checkpoint comes before the removal and the additions, so undo can return to the
        // unsplit state.
        controller.RecordUndoCheckpoint();
        controller.RemoveEntity(sourceEntity);
        foreach (var piece in pieces)
        {
            controller.AddEntityInternal(piece);
        }

        // The selection is reset against the updated entity list, with no entity passed.
        controller.Selection.SetSelection(controller.Entities, null);
        _commandHistory.Record(message);
        IsComplete = true;
    }
}
