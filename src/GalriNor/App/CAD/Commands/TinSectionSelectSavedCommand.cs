/*
 * Builds sections from a picked section entity, like the select-object command, but also reports
 * whether the pick is a TIN section output entity. A miss records the reason and re-prompts. A
 * valid pick always builds sections and completes the command.
 */
using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.CAD.Commands;

public sealed class TinSectionSelectSavedCommand : TinSectionCommandBase, IObjectPickCommand
{
    public TinSectionSelectSavedCommand(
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
        CommandLine.Record(StringTable.Text29280());
    }

    public override void HandlePointInput(ScPoint worldPoint)
    {
        var entity = Engine.HitTestEntity(worldPoint);
        if (!IsSectionEntity(entity))
        {
            CommandLine.Record(entity == null
                ? StringTable.NoObjectSelected()
                : StringTable.Text29281());
            CommandLine.Record(StringTable.Text29280());
            return;
        }

        // The check only adds a notice. Building goes ahead either way, so any entity that
        // IsSectionEntity accepts is used.
        if (!TinSectionOutputService.IsTinSectionEntity(entity!))
        {
            CommandLine.Record(StringTable.Text29282());
        }

        this.BuildSections(GetSectionPoints(entity!), StringTable.Text29283(), false);
        IsComplete = true;
    }
}
