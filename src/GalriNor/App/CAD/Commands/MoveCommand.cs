/*
 * Moves the selected entities by the offset between a base point and a destination point, reusing
 * the selection and point flow from ModifyTransformCommand. While the cursor moves, it previews a
 * dashed line from the base point and the targets shifted by the same offset. Both the preview and
 * the final move take their entities from GetTransformTargets, which passes a visibility and
 * layer-lock test to the collector.
 */
using System.Collections.Generic;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class MoveCommand(CadDrawing canvas, CommandHistory status) : ModifyTransformCommand(canvas, status)
{
    /// <summary>
    /// Last cursor position, used only for the preview.
    /// </summary>
    private ScPoint? secondPickPoint;
    private readonly ParcelLabelCalloutService _targetCollector = new();

    public override string Name => StringTable.Move();
    public override CadToolKind Tool => CadToolKind.Path;

    protected override bool ShouldReportPreselectedCount => false;

    protected override void PromptForSelection()
    {
        output.Record(StringTable.MoveObjectSelection());
    }

    protected override void PromptForDestination()
    {
        output.Record(StringTable.MoveBasePointPrefix() + FormatPoint(basePoint.Value));
        output.Record(StringTable.MoveDestinationPrompt());
    }

    protected override void ApplyTransform(ScPoint point)
    {
        ScPoint from = basePoint.Value;
        // The offset is taken in precise coordinates; for example, base (1, 2) and destination (4,
        // 6) give deltaX 3 and deltaY 4.
        double deltaX = point.PreciseX - from.PreciseX;
        double deltaY = point.PreciseY - from.PreciseY;

        IReadOnlyList<ScEntity> entities = GetTransformTargets();
        drawing.TranslateEntitiesPrecise(entities, deltaX, deltaY);

        output.Record($"{entities.Count}{StringTable.MovedCountSuffix()}{FormatDouble(ScPoint.PreciseDistance(from, point))}{StringTable.DeltaXLabel()}{FormatDouble(deltaX)}{StringTable.DeltaYLabel()}{FormatDouble(deltaY)}{StringTable.MessageSuffix()}");

        // Completes the command after a single move.
        FinishSelection();
    }

    protected override void PromptForBasePoint()
    {
        output.Record(StringTable.MoveBasePointPrompt());
    }

    public override void HandlePointMove(ScPoint modelPoint)
    {
        secondPickPoint = modelPoint;
    }

    public override void Draw(SKCanvas canvas, ViewTransform view, bool darkMode)
    {
        // No preview until a base point is set and the cursor has moved.
        if (basePoint == null || secondPickPoint == null)
        {
            return;
        }

        EntityDrawing.DrawDashedLine(canvas, view, basePoint.Value, secondPickPoint.Value, darkMode);

        double deltaX = secondPickPoint.Value.PreciseX - basePoint.Value.PreciseX;
        double deltaY = secondPickPoint.Value.PreciseY - basePoint.Value.PreciseY;

        EntityDrawing.DrawEntities(
            canvas,
            view,
            GetTransformTargets(),
            entity => entity.Translate(deltaX, deltaY),
            darkMode);
    }

    /// <summary>
    /// Moveの移動対象。
    /// selectedEntities はロックレイヤーも含めて保持し得るため、
    /// 移動直前に表示中かつ未ロックの対象だけへ絞る。
    /// </summary>
    private IReadOnlyList<ScEntity> GetTransformTargets()
    {
        return _targetCollector.CollectLabelEntities(drawing, selectedEntities, CanTransformEntity);
    }

    private bool CanTransformEntity(ScEntity entity)
    {
        // An entity whose layer is not found counts as unlocked, because a null IsLocked is not
        // equal to true.
        return drawing.IsEntityVisible(entity) && drawing.Layers.Find(entity.LayerName)?.IsLocked != true;
    }
}
