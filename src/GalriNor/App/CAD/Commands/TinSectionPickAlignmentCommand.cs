/*
 * Lets the user choose a section entity as the alignment and saves its points to the sidecar,
 * without building any sections or drawings. A miss records the reason and re-prompts. A hit
 * stores the points and reports the entity type and polyline length, then completes the command.
 */
using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.CAD.Commands;

public sealed class TinSectionPickAlignmentCommand : TinSectionCommandBase, IObjectPickCommand
{
    public TinSectionPickAlignmentCommand(
        CadDrawing engine,
        CommandHistory commandLine,
        TinSectionDialogResult dialogResult,
        string? activeDrawingPath = null,
        GalriNor.App.CAD.Models.CadNodSidecarData? nodSidecarData = null)
        : base(engine, commandLine, StringTable.TinSectionCommandName(), dialogResult, activeDrawingPath, nodSidecarData)
    {
    }

    public bool IsPickingObject => !IsComplete;

    public override void Start()
    {
        CommandLine.Record(StringTable.PickSectionStart());
        CommandLine.Record(StringTable.Text29269());
    }

    public override void HandlePointInput(ScPoint worldPoint)
    {
        var entity = Engine.HitTestEntity(worldPoint);
        if (!IsSectionEntity(entity))
        {
            CommandLine.Record(entity == null
                ? StringTable.NoObjectSelected()
                : StringTable.Text29270());
            CommandLine.Record(StringTable.Text29269());
            return;
        }

        var selectedEntity = entity!;
        var points = GetSectionPoints(selectedEntity);
        // The length is computed from the same points that get stored, and it is used only in the
        // message.
        var length = CrossSectionService.ComputePolylineLength(points);
        // The entity's type name is saved alongside the points. Apart from the messages, this
        // stored data is the command's only output.
        this.StoreSidecar(points, selectedEntity.GetType().Name);
        CommandLine.Record(StringTable.Text29271() + selectedEntity.GetType().Name + StringTable.Text29272() + length.ToString() + StringTable.Text29273());
        CommandLine.Record(StringTable.Text29274());
        IsComplete = true;
    }
}
