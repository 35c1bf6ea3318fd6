/*
 * Picks a section entity and builds sections from its points, passing the TransmittalLayer string
 * as the second argument and true as the final flag. The select-object, select-saved and pick-line
 * commands pass false for that flag. A miss records the reason and re-prompts, and a hit completes
 * the command. Nothing is written to the sidecar.
 */
using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.CAD.Commands;

public sealed class TinSectionProfileAlignmentCommand : TinSectionCommandBase, IObjectPickCommand
{
    public TinSectionProfileAlignmentCommand(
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
        CommandLine.Record(StringTable.Text29279());
    }

    public override void HandlePointInput(ScPoint worldPoint)
    {
        var entity = Engine.HitTestEntity(worldPoint);
        if (!IsSectionEntity(entity))
        {
            CommandLine.Record(entity == null
                ? StringTable.NoObjectSelected()
                : StringTable.Text29270());
            CommandLine.Record(StringTable.Text29279());
            return;
        }

        // The final flag is true only in this command among those that call BuildSections.
        this.BuildSections(GetSectionPoints(entity!), StringTable.TransmittalLayer(), true);
        IsComplete = true;
    }
}
