/*
 * Copies one source entity's properties onto other entities. The first pick, either a click or a
 * selection result holding exactly one entity, fixes the source. Later clicks, windows and
 * selection results all feed ApplyToTargets, which excludes the source and copies the source's
 * properties onto the rest behind one undo checkpoint. Clicks and selection results keep the
 * command running for more targets, while a window selection ends it. Blank text ends it only
 * after a source exists.
 */
using CadImport;
using Collections;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// 將來源物件的屬性套用到選取的目標物件。
/// </summary>
public sealed class MatchPropertiesCommand : ICadCommand, IObjectSelectionCommand
{
    private readonly CadDrawing controller;
    private readonly CommandHistory _commandHistory;
    /// <summary>
    /// Null means the source is still being chosen; once set, it is never cleared while the command
    /// runs.
    /// </summary>
    private ScEntity? sourceEntity;

    /// <summary>
    /// 建立 MatchPropertiesCommand。
    /// </summary>
    public MatchPropertiesCommand(CadDrawing controller, CommandHistory cs)
    {
        this.controller = controller;
        _commandHistory = cs;
    }

    /// <summary>
    /// 取得 Name 名稱。
    /// </summary>
    public string Name => CADResources.MatchPropertiesCommandName;

    /// <summary>
    /// 取得 Tool 工具。
    /// </summary>
    public CadToolKind Tool => CadToolKind.Dark;

    /// <summary>
    /// 取得 IsComplete 是否 complete。
    /// </summary>
    public bool IsComplete { get; private set; }
    /// <summary>
    /// Always true, so selection input is routed to this command at every step.
    /// </summary>
    public bool IsSelectingObjects => true;

    /// <summary>
    /// 執行 Start 動作。
    /// </summary>
    public void Start()
    {
        _commandHistory.Record(CADResources.CommandMatchPropertiesStartPrompt);
        _commandHistory.Record(CADResources.CommandMatchPropertiesSelectSourcePrompt);
    }

    /// <summary>
    /// 執行 HandleTextInput 動作。
    /// </summary>
    public bool HandleTextInput(string text)
    {
        // Before a source exists, blank text is left unhandled (returns false) instead of ending
        // the command.
        if (sourceEntity != null && string.IsNullOrWhiteSpace(text))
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
        SelectAt(worldPoint);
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

    /// <summary>
    /// 執行 SelectAt 點選邏輯。
    /// </summary>
    public void SelectAt(ScPoint worldPoint)
    {
        var picked = controller.HitTestEntity(worldPoint);
        if (picked == null)
        {
            _commandHistory.Record(CADResources.CommandFeedbackNoObjectWithinToleranceRetry);
            // The reprompt depends on whether the source or the targets are being picked.
            _commandHistory.Record(sourceEntity == null
                ? CADResources.CommandMatchPropertiesSelectSourcePrompt
                : CADResources.CommandMatchPropertiesSelectTargetsPrompt);
            return;
        }

        if (sourceEntity == null)
        {
            sourceEntity = picked;
            _commandHistory.Record(CADResources.CommandMatchPropertiesSelectTargetsPrompt);
        }
        else
        {
            // A clicked target is wrapped as a one-item list; clicking the source again gives an
            // empty list and a "no targets" message.
            ApplyToTargets(new SingleItemList<ScEntity>(picked));
            _commandHistory.Record(CADResources.CommandMatchPropertiesSelectTargetsPrompt);
        }
    }

    /// <summary>
    /// 執行 SelectWindow 框選邏輯。
    /// </summary>
    public void SelectWindow(ScPoint windowStart, ScPoint windowEnd, bool crossing)
    {
        // A window before a source is chosen is rejected, because a window cannot supply a single
        // source.
        if (sourceEntity == null)
        {
            _commandHistory.Record(CADResources.CommandFeedbackMatchPropertiesRequireSource);
            _commandHistory.Record(CADResources.CommandMatchPropertiesSelectSourcePrompt);
            return;
        }

        // The crossing flag is passed through unchanged, and the source is dropped even if it lies
        // inside the window.
        var targets = controller.QueryEntitiesInBox(windowStart, windowEnd, crossing)
            .Where(entity => !ReferenceEquals(entity, sourceEntity));
        ApplyToTargets(targets);
        // A window ends the command even when nothing was applied.
        IsComplete = true;
    }

    /// <summary>
    /// 執行 OnSelectionResult 動作。
    /// </summary>
    public void OnSelectionResult(IReadOnlyList<ScEntity> entities, CadSelectionResultKind result, bool additiveSelection)
    {
        if (sourceEntity == null)
        {
            // Zero or several entities cannot define a source, so the prompt repeats.
            if (entities.Count != 1)
            {
                _commandHistory.Record(CADResources.CommandFeedbackSelectOneObjectOrWindow);
                _commandHistory.Record(CADResources.CommandMatchPropertiesSelectSourcePrompt);
                return;
            }

            sourceEntity = entities[0];
            // Selects the source against the current entity list.
            controller.Selection.SetSelection(controller.Entities, sourceEntity);
            _commandHistory.Record(CADResources.CommandMatchPropertiesSelectTargetsPrompt);
            return;
        }

        // The result kind and the additive flag are ignored; every entity except the source
        // becomes a target.
        ApplyToTargets(entities.Where(entity => !ReferenceEquals(entity, sourceEntity)));
        _commandHistory.Record(CADResources.CommandMatchPropertiesSelectTargetsPrompt);
    }

    private void ApplyToTargets(IEnumerable<ScEntity> targets)
    {
        // The source is filtered again so every path gets the same exclusion, and ToList makes the
        // count check and the loop use one enumeration.
        var list = targets.Where(entity => !ReferenceEquals(entity, sourceEntity)).ToList();
        if (list.Count == 0 || sourceEntity == null)
        {
            _commandHistory.Record(CADResources.CommandFeedbackNoCompatiblePropertiesTargets);
            return;
        }

        // One checkpoint for the whole batch, so a single undo reverts every target.
        controller.RecordUndoCheckpoint();
        foreach (var target in list)
        {
            target.CopyPropertiesFrom(sourceEntity);
        }

        controller.MarkDirty();
        // The applied count is formatted into the message, e.g. 3 for three targets.
        _commandHistory.Record(string.Format(CADResources.CommandFeedbackMatchPropertiesApplied,
            list.Count));
    }

}
