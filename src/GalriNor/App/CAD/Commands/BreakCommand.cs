/*
 * Breaks one entity between two picked points, moving through three steps. The first click
 * hit-tests for the target, and the next two clicks become the break points. The last click hands
 * the target and both points to EntitySplitter.SplitBetweenPoints. A non-null result replaces the
 * source behind one undo checkpoint. No preview is drawn, and the command ends after the last
 * click whether or not the split worked.
 */
using CadImport;
using Collections;
using Geometry;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// 以兩個使用者選取點切斷單一 CAD 物件。
/// </summary>
public sealed class BreakCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing controller;
    private readonly CommandHistory _commandHistory;
    /// <summary>
    /// Defaults to PickingTarget and only ever moves forward.
    /// </summary>
    private BreakStep state;
    private ScEntity? sourceEntity;
    /// <summary>
    /// Meaningful only after the PickingFirstBreak step has stored it.
    /// </summary>
    private ScPoint firstPoint;

    /// <summary>
    /// 建立 BreakCommand。
    /// </summary>
    public BreakCommand(CadDrawing controller, CommandHistory cs)
    {
        this.controller = controller;
        _commandHistory = cs;
    }

    /// <summary>
    /// 取得 Name 名稱。
    /// </summary>
    public string Name => CADResources.BreakCommandName;

    /// <summary>
    /// 取得 Tool 工具。
    /// </summary>
    public CadToolKind Tool => CadToolKind.Center;

    /// <summary>
    /// 取得 IsComplete 是否 complete。
    /// </summary>
    public bool IsComplete { get; private set; }

    /// <summary>
    /// 取得 IsPickingObject 是否 picking 物件。
    /// </summary>
    public bool IsPickingObject => state == BreakStep.PickingTarget;

    /// <summary>
    /// 取得 InputMode 輸入 mode。
    /// </summary>
    public CadToolMode InputMode => state == BreakStep.PickingTarget
        ? CadToolMode.Select
        : CadToolMode.Draw;

    /// <summary>
    /// 執行 Start 動作。
    /// </summary>
    public void Start()
    {
        _commandHistory.Record(CADResources.CommandBreakSelectEntityPrompt);
        _commandHistory.Record(CADResources.CommandReGetPoint);
    }

    /// <summary>
    /// 執行 HandleTextInput 動作。
    /// </summary>
    public bool HandleTextInput(string text)
    {
        // Blank text ends the command at any step; other text is left unhandled.
        if (string.IsNullOrWhiteSpace(text))
        {
            IsComplete = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// 執行 HandlePointInput 動作。
    /// </summary>
    public void HandlePointInput(ScPoint worldPoint)
    {
        switch (state)
        {
            case BreakStep.PickingTarget:
                // On a miss the state stays at PickingTarget, so the next click retries.
                sourceEntity = controller.HitTestEntity(worldPoint);
                if (sourceEntity == null)
                {
                    _commandHistory.Record(CADResources.CommandFeedbackNoObjectWithinToleranceRetry);
                    _commandHistory.Record(CADResources.CommandReGetPoint);
                    break;
                }

                state = BreakStep.PickingFirstBreak;
                _commandHistory.Record(CADResources.CommandBreakFirstPointPrompt);
                break;

            case BreakStep.PickingFirstBreak:
                // The first point is not checked against the entity here; the splitter receives
                // both points as given.
                firstPoint = worldPoint;
                state = BreakStep.PickingSecondBreak;
                _commandHistory.Record(CADResources.CommandBreakSecondPointPrompt);
                break;

            // Reached only in PickingSecondBreak, after a successful hit has set sourceEntity,
            // which is what the null-forgiving operator relies on.
            default:
                var pieces = EntitySplitter.SplitBetweenPoints(sourceEntity!, firstPoint, worldPoint, out var message);
                // Only null counts as failure here: the message is shown, the command ends, and
                // the drawing is left as it was.
                if (pieces == null)
                {
                    _commandHistory.Record(message);
                    IsComplete = true;
                    break;
                }

                // One checkpoint covers both the removal and the additions, so a single undo
                // restores the original entity.
                controller.RecordUndoCheckpoint();
                controller.RemoveEntity(sourceEntity!);
                foreach (var piece in pieces)
                {
                    controller.AddEntityInternal(piece);
                }

                // The selection is reset against the updated entity list, with no entity passed.
                controller.Selection.SetSelection(controller.Entities, null);
                _commandHistory.Record(message);
                IsComplete = true;
                break;
        }
    }

    /// <summary>
    /// 執行 HandlePointMove 動作。
    /// </summary>
    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    /// <summary>
    /// 執行 Draw 動作。
    /// </summary>
    public void Draw(SkiaSharp.SKCanvas canvas, ViewTransform view, bool dark)
    {
    }

    /// <summary>
    /// 執行 Cancel 動作。
    /// </summary>
    public void Cancel()
    {
        IsComplete = true;
    }

    private enum BreakStep
    {
        PickingTarget,
        PickingFirstBreak,
        PickingSecondBreak
    }
}
