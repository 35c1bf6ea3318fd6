/*
 * Runs a two-stage command that groups sections from an alignment and then places a generated grid
 * at a point the user clicks. Start first tries the alignment stored in the sidecar. If that
 * loads, the command skips straight to point input. Otherwise the user must click a section
 * entity, and its points are written back to the sidecar before grouping. Either route completes
 * the command at once when grouping yields no groups. The stage field decides both the select or
 * draw tool mode and which branch HandlePointInput takes, and surfaceResults carries the groups
 * from the first stage to placement.
 */
using CadImport;
using Geometry;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.CAD.Commands;

public sealed class TinSectionCreateCadDrawingsCommand : TinSectionCommandBase, IObjectPickCommand, IUsesPointInputSnapCommand
{
    /// <summary>
    /// Object picking comes before point input, and the order only moves forward. Each route into
    /// PointInput has already filled surfaceResults.
    /// </summary>
    private enum PickStage
    {
        ObjectPick,
        PointInput
    }

    private PickStage stage;
    /// <summary>
    /// Holds one inner list per group, pairing each surface selection with its profile. It is
    /// replaced, never appended to, and it is non-empty whenever stage is PointInput, because both
    /// assignments complete the command instead when the count is zero.
    /// </summary>
    private List<List<(TinSectionSurfaceSelection Surface, SectionProfile Profile)>> surfaceResults = new();

    public TinSectionCreateCadDrawingsCommand(
        CadDrawing engine,
        CommandHistory commandLine,
        TinSectionDialogResult dialogResult,
        string? activeDrawingPath = null,
        GalriNor.App.CAD.Models.CadNodSidecarData? nodSidecarData = null)
        : base(engine, commandLine, StringTable.TinSectionCommandName(), dialogResult, activeDrawingPath, nodSidecarData)
    {
    }

    public bool IsPickingObject => !IsComplete && stage == PickStage.ObjectPick;

    public bool UsesPointInputSnap => stage == PickStage.PointInput;

    public bool AllowObjectSnap => true;

    /// <summary>
    /// The placement click needs draw mode so snapping applies to a free point. Entity picking
    /// needs select mode so the hit test finds objects.
    /// </summary>
    public override CadToolMode InputMode => stage == PickStage.PointInput ? CadToolMode.Draw : CadToolMode.Select;

    public override void Start()
    {
        CommandLine.Record(StringTable.PickSectionStart());
        if (TryLoadTinSectionAlignmentFromSidecar(out var exactPoints))
        {
            surfaceResults = BuildSectionGroups(exactPoints);
            if (surfaceResults.Count == 0)
            {
                IsComplete = true;
                return;
            }

            stage = PickStage.PointInput;
            CommandLine.Record(StringTable.Text29277());
            return;
        }

        stage = PickStage.ObjectPick;
        CommandLine.Record(StringTable.Text29278());
    }

    public override void HandlePointInput(ScPoint worldPoint)
    {
        // In this stage a click is read as an entity pick, not as a placement point.
        if (stage == PickStage.ObjectPick)
        {
            var entity = Engine.HitTestEntity(worldPoint);
            if (!IsSectionEntity(entity))
            {
                CommandLine.Record(entity == null
                    ? StringTable.NoObjectSelected()
                    : StringTable.Text29270());
                CommandLine.Record(StringTable.Text29278());
                return;
            }

            var selectedEntity = entity!;
            var points = GetSectionPoints(selectedEntity);
            // The new pick is saved before grouping, so it is stored even when grouping later
            // finds nothing and the command ends.
            this.StoreSidecar(points, selectedEntity.GetType().Name);
            surfaceResults = BuildSectionGroups(points);
            if (surfaceResults.Count == 0)
            {
                IsComplete = true;
                return;
            }

            stage = PickStage.PointInput;
            CommandLine.Record(StringTable.Text29277());
            return;
        }

        // Reached only in the PointInput stage, so the groups are never empty here. The clicked
        // point's precise X, Y and Z, elevation included, become the grid origin.
        this.PlaceGeneratedGrid(surfaceResults, new TinPoint(worldPoint.PreciseX, worldPoint.PreciseY, worldPoint.PreciseZ));
        IsComplete = true;
    }
}
