/*
 * Copies the selected entities along the vector from a base point to a second point, and supplies
 * the prompts, the final transform step and a preview to ModifyTransformCommand. The last pointer
 * position is stored as the pointer moves. Draw uses it to show a dashed line from the base point
 * and the selection shifted by the same offset.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class CopyCommand : ModifyTransformCommand
{
    /// <summary>
    /// Last pointer position, used only by the preview; it stays null until the pointer first
    /// moves.
    /// </summary>
    private ScPoint? _referencePoint;
    public CopyCommand(CadDrawing dwg, CommandHistory options) : base(dwg, options)
    {
    }

    public override string Name => StringTable.Copy();
    public override CadToolKind Tool => CadToolKind.Color;

    protected override void PromptForBasePoint()
    {
        output.Record(StringTable.CommandOptionsSpecifyBasePoint());
    }

    protected override void PromptForDestination()
    {
        output.Record($"{StringTable.CommandOptionsCopy()}{FormatPoint(basePoint!.Value)}");
        output.Record(StringTable.SpecifySecondPointOrDistance());
    }

    protected override void ApplyTransform(ScPoint second)
    {
        var basePoint = this.basePoint!.Value;

        // For example, base (1, 2) and second (4, 6) give dx = 3 and dy = 4, and the reported
        // distance is 5.
        var dx = second.X - basePoint.X;
        var dy = second.Y - basePoint.Y;

        var copiedEntities = drawing.CopyAndTranslateEntities(selectedEntities, dx, dy);

        output.Record(
            $"{copiedEntities.Count}" +
            $"{StringTable.ObjectCopied()}{FormatDouble(ScPoint.Distance(basePoint, second))}" +
            $"{StringTable.ObjectCopiedByX()}{FormatDouble(dx)}" +
            $"{StringTable.ObjectCopiedByY()}{FormatDouble(dy)}" +
            StringTable.ObjectCopiedPeriod());

        FinishSelection();
    }
    public override void HandlePointMove(ScPoint point)
    {
        _referencePoint = point;
    }

    public override void Draw(SKCanvas canvas, ViewTransform view, bool fillShapes)
    {
        // Nothing is previewed until both a base point and a pointer position exist.
        if (this.basePoint is not { } basePoint || _referencePoint is not { } referencePoint)
        {
            return;
        }

        EntityDrawing.DrawDashedLine(
            canvas,
            view,
            basePoint,
            referencePoint,
            fillShapes);

        var dx = referencePoint.X - basePoint.X;
        var dy = referencePoint.Y - basePoint.Y;

        // Each selected entity is drawn through a callback that shifts it by the current pointer
        // offset.
        EntityDrawing.DrawEntities(
            canvas,
            view,
            selectedEntities,
            s => s.Translate(dx, dy),
            fillShapes);
    }
}
