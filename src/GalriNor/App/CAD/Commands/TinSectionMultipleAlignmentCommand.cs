/*
 * Creates many section drawings from one alignment. The alignment comes from the sidecar when one
 * loads, otherwise from a section entity the user clicks. A click that hits nothing or a
 * non-section entity records the reason and repeats the prompt, so the command stays active. A
 * successful load or pick creates the drawings and completes the command. Unlike the
 * pick-alignment and create-drawings commands, a picked entity's points are not written back to
 * the sidecar.
 */
using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.CAD.Commands;

public sealed class TinSectionMultipleAlignmentCommand : TinSectionCommandBase, IObjectPickCommand
{
    public TinSectionMultipleAlignmentCommand(
        CadDrawing engine,
        CommandHistory commandLine,
        TinSectionDialogResult dialogResult,
        string? activeDrawingPath = null,
        GalriNor.App.CAD.Models.CadNodSidecarData? nodSidecarData = null)
        : base(engine, commandLine, StringTable.TinSectionCommandName(), dialogResult, activeDrawingPath, nodSidecarData)
    {
    }

    /// <summary>
    /// True for as long as the command runs, so every click is handled as an entity pick.
    /// </summary>
    public bool IsPickingObject => !IsComplete;

    public override void Start()
    {
        CommandLine.Record(StringTable.PickSectionStart());
        // On success the command finishes inside Start, so HandlePointInput is never reached.
        if (TryLoadTinSectionAlignmentFromSidecar(out var exactPoints))
        {
            CommandLine.Record(StringTable.Text29275());
            this.CreateManySectionDrawings(exactPoints);
            IsComplete = true;
            return;
        }

        CommandLine.Record(StringTable.Text29276());
    }

    public override void HandlePointInput(ScPoint worldPoint)
    {
        var entity = Engine.HitTestEntity(worldPoint);
        if (!IsSectionEntity(entity))
        {
            CommandLine.Record(entity == null
                ? StringTable.NoObjectSelected()
                : StringTable.Text29270());
            CommandLine.Record(StringTable.Text29276());
            return;
        }

        // IsSectionEntity returned true, so the entity is not null here.
        var points = GetSectionPoints(entity!);
        this.CreateManySectionDrawings(points);
        IsComplete = true;
    }
}
