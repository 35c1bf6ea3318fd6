/*
 * Builds sections from any entity that IsSectionEntity accepts, using Text29268 as the second
 * argument and false as the flag. A miss records Text29267 or the no-selection message, then
 * re-prompts, so the command stays active until a valid pick completes it.
 */
using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.CAD.Commands;

public sealed class TinSectionSelectObjectCommand : TinSectionCommandBase, IObjectPickCommand
{
    public TinSectionSelectObjectCommand(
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
        CommandLine.Record(StringTable.Text29266());
    }

    public override void HandlePointInput(ScPoint worldPoint)
    {
        var entity = Engine.HitTestEntity(worldPoint);
        if (!IsSectionEntity(entity))
        {
            CommandLine.Record(entity == null
                ? StringTable.NoObjectSelected()
                : StringTable.Text29267());
            CommandLine.Record(StringTable.Text29266());
            return;
        }

        // Non-null here because IsSectionEntity accepted it.
        var points = GetSectionPoints(entity!);
        this.BuildSections(points, StringTable.Text29268(), false);
        IsComplete = true;
    }
}
