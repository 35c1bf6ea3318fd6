/*
 * Builds the application's command dispatcher by pairing CadCommandRegistry.CreateDefault() with
 * one long list of command objects, created fresh on each call because the static class keeps no
 * state. Most entries are SimpleCallbackCommand wrappers that take a name, a callback receiving
 * the AppCommandContext, and an alias array. A callback either forwards to a single context
 * method, starts an interactive command through context.CadCommandManager.StartCommand with a
 * chosen CadToolKind, or does a small job inline, such as toggling a layer or showing license
 * details. Entries that begin with a mode dialog await it first, and when it returns null they
 * write a cancel message and restore the prompt without starting anything. CreateGnssActionCommand
 * runs while the list is being built, and RunBlockSelectionAsync runs only when its entry's
 * callback fires.
 */
using System.Threading.Tasks;
using BaselineProcessing;
using Collections;
using Core;
using Localization;
using GalriNor.App.CAD.Commands;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Services.Commands;

/// <summary>
/// APP COMMAND FACTORY
/// </summary>
public static class AppCommandFactory
{
    /// <summary>
    /// CREATE COMMAND DISPATCHER
    /// </summary>
    /// <returns>DISPATCHER WITH ALL APP COMMANDS</returns>
    public static CadCommandDispatcher CreateCommandDispatcher()
    {
        // Each call constructs a new dispatcher and new instances of every listed command, so
        // nothing is shared or cached between calls. The entries are passed in the order written.
        // Besides the SimpleCallbackCommand wrappers, the list holds dedicated command classes and
        // ShellPlaceholderCommand entries that take a name, a second string and an alias array.
        // Several of the dedicated classes are built with null arguments, and SaveDrawingCommand
        // appears twice, once with false and once with true. Every name and alias in the list
        // comes from a StringTable lookup except one literal entry name.
        return new CadCommandDispatcher(
            CadCommandRegistry.CreateDefault(),
            [
                new NewDrawingCommand(),
                new OpenDxfCommand(),
                new SaveDrawingCommand(false),
                new SaveDrawingCommand(true),
                new SavePartialCommand(),
                new SimpleCallbackCommand(StringTable.CloseDrawingName(), context => context.CloseDrawingAsync(), []),
                new SimpleCallbackCommand(StringTable.ImportDrawingName(), context => context.ImportDrawingAsync(), []),
                new SimpleCallbackCommand(StringTable.ExportDrawingName(), context => context.ExportDrawingAsync(), []),
                new SimpleCallbackCommand(StringTable.ImportDwgDxfName(), context => context.ShowImportDwgDxfAsync(), []),
                new SimpleCallbackCommand(StringTable.ExportDwgDxfName(), context => context.ExportDwgDxfAsync(), []),
                new SimpleCallbackCommand(StringTable.GetString16700(), context => context.TestCadPreviewAsync(), []),
                new SimpleCallbackCommand(StringTable.GetString16701(), context => context.TestImportDwgDxfAsync(), []),
                new SimpleCallbackCommand(StringTable.GetString16702(), context => context.TestExportDwgDxfAsync(), []),
                new SimpleCallbackCommand(StringTable.PlotName(), context => context.ShowPlotDialogAsync(), [StringTable.GetString16703()]),
                new SimpleCallbackCommand(StringTable.CloudSyncCenterName(), context => context.ShowCloudSyncCenterAsync(), [StringTable.GetString16704(), StringTable.GetString16705()]),
                new SimpleCallbackCommand(StringTable.GetString16706(), context => context.ShowCloudLoginAsync(), []),
                new SimpleCallbackCommand(StringTable.GetString16707(), context => context.ShowCloudLogoutAsync(), []),
                new SimpleCallbackCommand(StringTable.GetString16708(), context => context.ShowCloudProjectsAsync(), []),
                new SimpleCallbackCommand(StringTable.GetString16709(), context => context.PushCurrentProjectToCloudAsync(), [StringTable.GetString16710()]),
                new SimpleCallbackCommand(StringTable.GetString16711(), context => context.PullLatestCloudProjectAsync(), [StringTable.GetString16712()]),
                new SimpleCallbackCommand(StringTable.GetString16713(), context => context.ShowCloudSyncStatusAsync(), []),
                new SimpleCallbackCommand(StringTable.PlotStyleManagerName(), context => context.ShowPlotStyleManagerAsync(), []),
                new SimpleCallbackCommand(StringTable.CurrentPlotStyleEditorName(), context => context.ShowCurrentPlotStyleEditorAsync(), []),
                new SimpleCallbackCommand(StringTable.ExitName(), context => context.ExitApplicationAsync(), [StringTable.GetString16714(), StringTable.GetString16715()]),
                new ZoomExtentsCommand(),
                new EscapeCommand(),
                new ObjectPropertiesCommand(),
                new LayerPropertiesCommand(),
                new SimpleCallbackCommand(StringTable.ConvertLayerName(), context => context.ShowConvertLayerAsync(), [StringTable.GetString16716()]),
                new SimpleCallbackCommand(StringTable.LayerThawName(), context => context.ShowLayerThawAsync(), [StringTable.GetString16717(), StringTable.GetString16718()]),
                new SimpleCallbackCommand(StringTable.GetString16719(), context =>
                {
                    // Looks up one fixed layer by the name from StringTable.ToggledLayerName(), so
                    // this entry always acts on that layer and never on the current layer or a
                    // selection.
                    var layer = context.Engine.Layers.FindByName(StringTable.ToggledLayerName());
                    // A missing layer is reported on the command line instead of raising an error,
                    // so the command ends normally with the drawing unchanged.
                    if (layer == null)
                    {
                        // The not-found message is written first, and the prompt is restored next
                        // so the command line is ready for the next entry.
                        context.CommandLine.WriteLine(StringTable.LayerNotFoundMessage());
                        context.CommandLine.ShowPrompt();
                        // The lambda is not async, so each exit path has to hand back a task
                        // itself, and an already finished one is used here.
                        return Task.CompletedTask;
                    }

                    // The new state is the inverse of the current one. A layer with IsOn true gets
                    // turnOn false and is hidden, and a layer with IsOn false gets turnOn true and
                    // is shown.
                    bool turnOn = !layer.IsOn;
                    // Visibility is changed through the engine using the value computed above,
                    // rather than by writing to the layer object directly.
                    context.Engine.SetLayerVisible(layer, turnOn);
                    // The message reports the state that was just applied. For example, with
                    // turnOn false it is the prefix, then StringTable.OffText(), then the suffix.
                    context.CommandLine.WriteLine(StringTable.LayerToggledPrefix() + (turnOn ? StringTable.OnText() : StringTable.OffText()) + StringTable.LayerToggledSuffix());
                    // The prompt is shown on the success path as well, so both branches leave the
                    // command line in the same state.
                    context.CommandLine.ShowPrompt();
                    return Task.CompletedTask;
                }, [StringTable.GetString16720()]),
                new SimpleCallbackCommand(StringTable.GetString16721(), context => context.ShowCurrentLayerAsync(), [StringTable.GetString16722()]),
                new SimpleCallbackCommand(StringTable.GetString16723(), context => context.ShowColorSelectorAsync(), []),
                new SimpleCallbackCommand(StringTable.GetString16724(), context => context.ShowLineTypeSelectorAsync(), []),
                new SimpleCallbackCommand(StringTable.GetString16725(), context => context.ShowLineWeightSelectorAsync(), []),
                new SimpleCallbackCommand(StringTable.GetString16726(), context => context.ShowLineWeightSettingsAsync(), [StringTable.GetString16727(), StringTable.GetString16728(), StringTable.GetString16729()]),
                new SimpleCallbackCommand(StringTable.AppSettingsName(), context => context.ShowAppSettingsAsync(), [StringTable.GetString16730(), StringTable.GetString16731(), StringTable.GetString16732()]),
                new SimpleCallbackCommand(StringTable.ObjectSnapSettingsName(), context => context.ShowObjectSnapSettingsAsync(), [StringTable.GetString16733()]),
                new SimpleCallbackCommand(StringTable.DrawingUnitsName(), context => context.ShowDrawingUnitsAsync(), [StringTable.GetString16734()]),
                new SimpleCallbackCommand(StringTable.XDataListName(), context => context.ShowXDataListAsync(), [StringTable.GetString16735(), StringTable.GetString16736()]),
                new SimpleCallbackCommand(StringTable.CenterParcelLabelName(), context => context.ShowCenterParcelLabelAsync(), []),
                new SimpleCallbackCommand(StringTable.LabelParcelNoName(), context => context.ShowLabelParcelNoAsync(), [StringTable.LabelParcelNoAlias()]),
                new SimpleCallbackCommand(StringTable.LabelCornerNosName(), context => context.ShowLabelCornerNosAsync(), []),
                new SimpleCallbackCommand(StringTable.GetString16737(), context => context.ShowUpdateCornerNoLabelsAsync(), []),
                new SimpleCallbackCommand(StringTable.UpdateTextHeightName(), context => context.ShowUpdateTextHeightAsync(), [StringTable.GetString16738()]),
                new SimpleCallbackCommand(StringTable.ChangeTextWidthFactorName(), context => context.ShowChangeTextWidthFactorAsync(), [StringTable.GetString16739()]),
                new SimpleCallbackCommand(StringTable.LabelAreaName(), context => context.ShowLabelAreaAsync(), [StringTable.GetString16740()]),
                new SimpleCallbackCommand(StringTable.CalloutLabelName(), context => context.ShowCalloutLabelAsync(), []),
                new SimpleCallbackCommand(StringTable.AddSpacesToTextName(), context => context.ShowAddSpacesToTextAsync(), [StringTable.GetString16741()]),
                new SimpleCallbackCommand(StringTable.LabelDistanceOnlyName(), context => context.ShowLabelDistanceOnlyAsync(), [StringTable.GetString16742()]),
                new SimpleCallbackCommand(StringTable.NormalizeSpacedTextName(), context => context.ShowNormalizeSpacedTextAsync(), [StringTable.GetString16743()]),
                new SimpleCallbackCommand(StringTable.ToggleTextCaseName(), context => context.ShowToggleTextCaseAsync(), [StringTable.GetString16744()]),
                new SimpleCallbackCommand(StringTable.AlignTextToSegmentName(), context => context.StartAlignTextToSegmentAsync(), [StringTable.GetString16745()]),
                new SimpleCallbackCommand(StringTable.GetString16746(), context => context.ShowSegmentLabelerAsync(), []),
                new SimpleCallbackCommand(StringTable.GeographicCalculatorName(), context => context.ShowGeographicCalculatorAsync(), []),
                new SimpleCallbackCommand(StringTable.GeoLabelName(), context => context.ShowGeoLabelAsync(), [StringTable.GetString16747()]),
                new SimpleCallbackCommand(StringTable.ClaimantLabelName(), context => context.ShowClaimantLabelAsync(), [StringTable.GetString16748()]),
                new SimpleCallbackCommand(StringTable.TableClaimantName(), context => context.ShowTableClaimantAsync(), [StringTable.GetString16749()]),
                new SimpleCallbackCommand(StringTable.LabelBlockParcelName(), context => context.ShowLabelBlockParcelAsync(), []),
                new SimpleCallbackCommand(StringTable.LabelPointCoordinatesName(), context => context.ShowLabelPointCoordinatesAsync(), [StringTable.GetString16750()]),
                new SimpleCallbackCommand(StringTable.ArcToSegmentsName(), context => context.ShowArcToSegmentsAsync(), []),
                new SimpleCallbackCommand(StringTable.PartitionName(), context => context.ShowPartitionAsync(), [StringTable.GetString16751()]),
                new SimpleCallbackCommand(StringTable.LotInfoName(), context => context.ShowLotInfoAsync(), [StringTable.LotInfoAlias()]),
                new SimpleCallbackCommand(StringTable.EditLotInfoName(), context => context.ShowEditLotInfoAsync(), [StringTable.GetString16752()]),
                new SimpleCallbackCommand(StringTable.BdryEncoderName(), context => context.ShowBdryEncoderAsync(), [StringTable.GetString16753()]),
                new SimpleCallbackCommand(StringTable.LdcReconstructionName(), context => context.ShowLdcReconstructionAsync(), []),
                new SimpleCallbackCommand(StringTable.SurveyInfoName(), context => context.ShowSurveyInfoAsync(), [StringTable.GetString16754(), StringTable.GetString16755(), StringTable.GetString16756()]),
                new SimpleCallbackCommand(StringTable.PreferencesName(), context => context.ShowPreferencesAsync(), [StringTable.PreferencesAlias(), StringTable.GetString16757(), StringTable.GetString16758()]),
                new SimpleCallbackCommand(StringTable.UserDefinedPlotScaleName(), context => context.ShowUserDefinedPlotScaleAsync(), [StringTable.GetString16759()]),
                new SimpleCallbackCommand(StringTable.GeodeticEngineerInfoName(), context => context.ShowGeodeticEngineerInfoAsync(), [StringTable.GetString16760(), StringTable.GetString16761(), StringTable.GetString16762(), StringTable.GeodeticEngineerInfoAlias(), StringTable.GetString16763(), StringTable.GetString16764()]),
                new SimpleCallbackCommand(StringTable.ApprovingSignatoryName(), context => context.ShowApprovingSignatoryAsync(), []),
                new SimpleCallbackCommand(StringTable.TiePointDatabaseName(), context => context.ShowTiePointDatabaseAsync(), []),
                new SimpleCallbackCommand(StringTable.MoreSettingsName(), context => context.ShowMoreSettingsAsync(), []),
                new SimpleCallbackCommand(StringTable.StandardTitleBlocksName(), context => context.ShowMoreSettingsOptionAsync(MoreSettingsOption.StandardTitleBlocks), [StringTable.GetString16765(), StringTable.GetString16766()]),
                new SimpleCallbackCommand(StringTable.FieldNotesCoverName(), context => context.ShowMoreSettingsOptionAsync(MoreSettingsOption.FieldNotesCover), [StringTable.GetString16767()]),
                new SimpleCallbackCommand(StringTable.SketchPlanCertificationName(), context => context.ShowMoreSettingsOptionAsync(MoreSettingsOption.SketchPlanCertification), [StringTable.GetString16768()]),
                new SimpleCallbackCommand(StringTable.GetString16769(), context => context.ShowMoreSettingsOptionAsync(MoreSettingsOption.ConformityCertification), [StringTable.ConformityCertificationOptionName()]),
                new SimpleCallbackCommand(StringTable.AuthorityToPrintName(), context => context.ShowMoreSettingsOptionAsync(MoreSettingsOption.AuthorityToPrint), [StringTable.GetString16770()]),
                new SimpleCallbackCommand(StringTable.CustomSketchPlanName(), context => context.ShowMoreSettingsOptionAsync(MoreSettingsOption.CustomSketchPlan), []),
                new SimpleCallbackCommand(StringTable.CustomAttributesName(), context => context.ShowCustomAttributesAsync(), []),
                new SimpleCallbackCommand(StringTable.EditBlockAttributesName(), context => context.ShowEditBlockAttributesAsync(), [StringTable.GetString16771()]),
                new SimpleCallbackCommand(StringTable.ImportNodJsonName(), context => context.ImportNodJsonAsync(), []),
                new SimpleCallbackCommand(StringTable.ConvertLdxName(), context => context.ShowConvertLdxAsync(), []),
                new SimpleCallbackCommand(StringTable.ConvertTraverseName(), context => context.ShowConvertTraverseAsync(), []),
                new SimpleCallbackCommand(StringTable.GenerateSettingPointsName(), context => context.ShowGenerateSettingPointsAsync(), []),
                new SimpleCallbackCommand(StringTable.CreateSetoutPointsName(), context => context.ShowCreateSetoutPointsAsync(), [StringTable.GetString16772()]),
                new SimpleCallbackCommand(StringTable.ConformanceReportName(), context => context.ShowConformanceReportAsync(), [StringTable.GetString16773()]),
                new SimpleCallbackCommand(StringTable.ConformityName(), context => context.ShowConformityAsync(), [StringTable.GetString16774()]),
                new SimpleCallbackCommand(StringTable.MultiSketchPlanName(), context => context.ShowMultiSketchPlanAsync(), [StringTable.MultiSketchPlanAlias()]),
                new SimpleCallbackCommand(StringTable.ImportFileName(), context => context.ShowImportFileAsync(), [StringTable.ImportFileAlias()]),
                new SimpleCallbackCommand(StringTable.GenerateTinSurfaceName(), context => context.ShowGenerateTinSurfaceAsync(), []),
                new SimpleCallbackCommand(StringTable.CreateBreakLineName(), context => context.ShowCreateBreakLineAsync(), [StringTable.GetString16775()]),
                new SimpleCallbackCommand(StringTable.SolarObservationName(), context => context.ShowSolarObservationAsync(), []),
                new SimpleCallbackCommand(StringTable.GridConvergenceName(), context => context.ShowGridConvergenceAsync(), []),
                new SimpleCallbackCommand(StringTable.ScaleBlocksName(), context => context.ShowScaleBlocksAsync(), []),
                new SimpleCallbackCommand(StringTable.RescaleDiagramName(), context => context.ShowRescaleDiagramAsync(), [StringTable.GetString16776(), StringTable.GetString16777()]),
                new SimpleCallbackCommand(StringTable.MappingFileName(), context => context.ShowMappingFileAsync(), []),
                new SimpleCallbackCommand(StringTable.PasteSurfaceName(), context => context.ShowPasteSurfaceAsync(), []),
                new SimpleCallbackCommand(StringTable.ScMultiBPolyName(), context => context.ShowScMultiBPolyAsync(), []),
                new SimpleCallbackCommand(StringTable.TransferCornerOneName(), context =>
                {
                    // Starts an interactive TransferCornerOneCommand with the engine, command line
                    // and context.ActiveNodData as read when the entry runs. The command is
                    // started with CadToolKind.Text, as most interactive entries in this list are.
                    context.CadCommandManager.StartCommand(new TransferCornerOneCommand(context.Engine, context.CommandLine, context.ActiveNodData), CadToolKind.Text, false);
                    // The callback returns right after StartCommand, so its completed task only
                    // shows that the command was started, not that it finished.
                    return Task.CompletedTask;
                }, [StringTable.GetString16778()]),
                new SimpleCallbackCommand(StringTable.ModifyBoundaryVertexName(), async context =>
                {
                    // Asks for a mode before anything starts. The lambda is async so that it can
                    // wait for this dialog.
                    var result = await context.ShowModifyBoundaryVertexModeDialogAsync();
                    // A null result stands for a cancelled dialog, and in that case no command is
                    // started.
                    if (result is null)
                    {
                        // The cancel is reported and the prompt restored here, because nothing
                        // else writes to the command line for this entry once it stops.
                        context.CommandLine.WriteLine(StringTable.ModifyBoundaryVertexCancelledMessage());
                        context.CommandLine.ShowPrompt();
                        // Returning early from the async lambda completes its task normally, so a
                        // cancel does not reach the dispatcher as a failure.
                        return;
                    }

                    // The mode chosen in the dialog goes into the command. On this path the
                    // callback writes nothing itself and shows no prompt, unlike the cancel
                    // branch.
                    context.CadCommandManager.StartCommand(new ModifyBoundaryVertexCommand(context.Engine, context.CommandLine, context.ActiveNodData, result.Mode), CadToolKind.Text, false);
                }, [StringTable.GetString16779()]),
                new SimpleCallbackCommand(StringTable.BoundaryPolylineName(), context =>
                {
                    // BoundaryPolylineCommand receives a literal false as its third argument. The
                    // callback finishes as soon as StartCommand returns.
                    context.CadCommandManager.StartCommand(new BoundaryPolylineCommand(context.Engine, context.CommandLine, false), CadToolKind.Text, false);
                    return Task.CompletedTask;
                }, [StringTable.GetString16780()]),
                new SimpleCallbackCommand(StringTable.GetString16781(), context =>
                {
                    // ReconstructLdcPolylineCommand is given only the engine and the command line,
                    // with no context.ActiveNodData, unlike the boundary-editing entries around
                    // it.
                    context.CadCommandManager.StartCommand(new ReconstructLdcPolylineCommand(context.Engine, context.CommandLine), CadToolKind.Text, false);
                    return Task.CompletedTask;
                }, []),
                new SimpleCallbackCommand(StringTable.EditBoundaryCoordinatesName(), context =>
                {
                    // EditBoundaryCoordinatesCommand takes context.ActiveNodData in third
                    // position, the same argument order that TransferCornerOneCommand uses.
                    context.CadCommandManager.StartCommand(new EditBoundaryCoordinatesCommand(context.Engine, context.CommandLine, context.ActiveNodData), CadToolKind.Text, false);
                    return Task.CompletedTask;
                }, [StringTable.GetString16782()]),
                new SimpleCallbackCommand(StringTable.TrackElevationName(), context => context.ShowTrackElevationAsync(), []),
                new SimpleCallbackCommand(StringTable.AdjoiningParcelLinesName(), context => context.ShowAdjoiningParcelLinesAsync(), [StringTable.GetString16783()]),
                new SimpleCallbackCommand(StringTable.TinMeshEditorName(), context => context.ShowTinMeshEditorAsync(), []),
                new SimpleCallbackCommand(StringTable.Create3DPointGridName(), context => context.ShowCreate3DPointGridAsync(), [StringTable.GetString16784()]),
                new SimpleCallbackCommand(StringTable.OrthophotoImportName(), context => context.ShowOrthophotoImportAsync(), []),
                new SimpleCallbackCommand(StringTable.MapDataDownloadName(), context => context.ShowMapDataDownloadAsync(), [StringTable.MapDataDownloadName()]),
                new SimpleCallbackCommand(StringTable.ExportToKmlName(), context => context.ShowExportToKmlAsync(), []),
                new SimpleCallbackCommand(StringTable.MakeContoursName(), context => context.ShowMakeContoursAsync(), []),
                new SimpleCallbackCommand(StringTable.TinSectionName(), context => context.ShowTinSectionAsync(), []),
                new SimpleCallbackCommand(StringTable.VolumeManagerName(), context => context.ShowVolumeManagerAsync(), []),
                new SimpleCallbackCommand(StringTable.CreatePointsName(), context => context.ShowCreatePointsAsync(), [StringTable.GetString16785()]),
                new SimpleCallbackCommand(StringTable.GetString16786(), context => context.ShowCreateSurveyPointAsync(), []),
                new SimpleCallbackCommand(StringTable.ImportFieldDataName(), context => context.ShowImportFieldDataAsync(), [StringTable.GetString16787()]),
                new SimpleCallbackCommand(StringTable.TextToPointsName(), context => context.ShowTextToPointsAsync(), [StringTable.GetString16788()]),
                new SimpleCallbackCommand(StringTable.PolylineByDirectionName(), context => context.ShowPolylineByDirectionAsync(), []),
                new SimpleCallbackCommand(StringTable.ImportTopoPointsName(), context => context.ShowImportTopoPointsAsync(), []),
                new SimpleCallbackCommand(StringTable.ViewTin3dName(), context => context.ShowViewTin3dAsync(), [StringTable.GetString16789(), StringTable.GetString16790()]),
                new SimpleCallbackCommand(StringTable.RaindropName(), context => context.ShowRaindropAsync(), [StringTable.GetString16791()]),
                new SimpleCallbackCommand(StringTable.EditPointLabelsName(), context => context.ShowEditPointLabelsAsync(), [StringTable.GetString16792()]),
                new SimpleCallbackCommand(StringTable.PointListName(), context => context.ShowPointListAsync(), [StringTable.GetString16793(), StringTable.GetString16794()]),
                new SimpleCallbackCommand(StringTable.ParcelCsvName(), context => context.ShowParcelCsvAsync(), [StringTable.GetString16795()]),
                new SimpleCallbackCommand(StringTable.ParcelDatabaseName(), context => context.ShowParcelDatabaseAsync(), [StringTable.GetString16796()]),
                new SimpleCallbackCommand(StringTable.DaylightingName(), context => context.ShowDaylightingAsync(), []),
                new SimpleCallbackCommand(StringTable.Create3DPolyName(), context => context.ShowCreate3DPolyAsync(), [StringTable.GetString16797(), StringTable.GetString16798()]),
                new SimpleCallbackCommand(StringTable.AdjoiningParcelName(), context => context.ShowAdjoiningParcelAsync(), [StringTable.AdjoiningParcelAlias()]),
                new SimpleCallbackCommand(StringTable.AlignParcelToMonumentsName(), context => context.ShowAlignParcelToMonumentsAsync(), [StringTable.GetString16799()]),
                new SimpleCallbackCommand(StringTable.AdjustParcelName(), context => context.ShowAdjustParcelAsync(), []),
                new SimpleCallbackCommand(StringTable.OpenDrawingDirectoryName(), context => context.OpenDrawingDirectoryAsync(), [StringTable.GetString16800(), StringTable.GetString16801()]),
                new SimpleCallbackCommand(StringTable.BlockSelectionName(), context => RunBlockSelectionAsync(context), [StringTable.GetString16802()]),
                new SimpleCallbackCommand(StringTable.SimpleSketchName(), context => context.ShowSimpleSketchAsync(), []),
                new SimpleCallbackCommand(StringTable.ConformityCertificationName(), context =>
                {
                    // The prompt is written before StartCommand is called, so it appears on the
                    // command line ahead of any output produced while the command starts. The
                    // command receives null as its last argument.
                    context.CommandLine.WriteLine(StringTable.ConformityCertificationPrompt());
                    // Unlike most interactive entries, this one starts with CadToolKind.Extra.
                    // The kind is chosen per command and is not shared.
                    context.CadCommandManager.StartCommand(new ConformityCertificationCommand(context.Engine, context.CommandLine, context.ActiveNodData, null), CadToolKind.Extra, false);
                    return Task.CompletedTask;
                }, [StringTable.GetString16803()]),
                new ShellPlaceholderCommand(StringTable.ShellPlaceholderName(), StringTable.GetString16804(), [StringTable.GetString16805()]),
                new SimpleCallbackCommand(StringTable.SideshotEncoderName(), context => context.ShowSideshotEncoderAsync(), []),
                new BlockTraverseSideshotCommand(null),
                new SimpleCallbackCommand(StringTable.ExplodeTravSideShotName(), context =>
                {
                    // This command is started with CadToolKind.Quaternary, not Text.
                    context.CadCommandManager.StartCommand(new ExplodeTravSideShotCommand(context.Engine, context.CommandLine), CadToolKind.Quaternary, false);
                    // As with the other StartCommand entries, the returned task is already
                    // complete and does not track the explode command after it has started.
                    return Task.CompletedTask;
                }, [StringTable.GetString16806()]),
                new ShellPlaceholderCommand(StringTable.GetString16807(), StringTable.GetString16808(), [StringTable.GetString16809()]),
                new SimpleCallbackCommand(StringTable.EnlargeDwgName(), context =>
                {
                    // This command is started with CadToolKind.Range.
                    context.CadCommandManager.StartCommand(new EnlargeDwgCommand(context.Engine, context.CommandLine, context.ActiveNodData, null), CadToolKind.Range, false);
                    // EnlargeDwgCommand gets context.ActiveNodData and a null last argument. The
                    // callback completes right after the start call.
                    return Task.CompletedTask;
                }, [StringTable.GetString16810()]),
                new ShellPlaceholderCommand(StringTable.GetString16811(), StringTable.GetString16812(), []),
                new SimpleCallbackCommand(StringTable.ExportSetoutPointsName(), context => context.ShowExportSetoutPointsAsync(), [StringTable.GetString16813()]),
                new SimpleCallbackCommand(StringTable.GetString16814(), context => context.ShowImportStakePointsAsync(), [StringTable.GetString16815()]),
                new SimpleCallbackCommand(StringTable.ExportSelectedToDxfName(), context => context.ShowExportSelectedToDxfAsync(), [StringTable.GetString16816()]),
                new ShellPlaceholderCommand(StringTable.GetString16817(), StringTable.GetString16818(), [StringTable.GetString16819()]),
                new SimpleCallbackCommand(StringTable.GetString16820(), context =>
                {
                    // The two log lines are written first, so they appear before the import dialog
                    // is opened.
                    context.CommandLine.WriteLine(StringTable.TopoImportLogStartMessage());
                    context.CommandLine.WriteLine(StringTable.TopoImportLogHintMessage());
                    // This returns the dialog's own task instead of a completed one, so anything
                    // awaiting this callback waits for ShowImportTopoPointsAsync. That is the same
                    // context method that the plain import-topo-points entry calls.
                    return context.ShowImportTopoPointsAsync();
                }, [StringTable.GetString16821()]),
                new SimpleCallbackCommand(StringTable.GnssWorkspaceName(), context => context.ShowGnssWorkspaceAsync(0), []),
                new SimpleCallbackCommand(StringTable.RinexConverterName(), context => context.ShowRinexConverterAsync(), []),
                new SimpleCallbackCommand(StringTable.GetString16822(), context => context.ShowGnssWorkspaceAsync(1), []),
                new SimpleCallbackCommand(StringTable.GetString16823(), context => context.ShowGnssWorkspaceAsync(2), []),
                new SimpleCallbackCommand(StringTable.GetString16824(), context => context.ShowGnssWorkspaceAsync(3), []),
                new SimpleCallbackCommand(StringTable.GetString16825(), context => context.ShowGnssWorkspaceAsync(4), []),
                new SimpleCallbackCommand(StringTable.GetString16826(), context => context.ShowGnssWorkspaceAsync(5), []),
                new SimpleCallbackCommand(StringTable.GetString16827(), context => context.ShowGnssWorkspaceAsync(6), []),
                new SimpleCallbackCommand(StringTable.GetString16828(), context => context.ShowGnssWorkspaceAsync(7), []),
                new SimpleCallbackCommand(StringTable.GetString16829(), context => context.ShowGnssWorkspaceAsync(8), []),
                new SimpleCallbackCommand(StringTable.GetString16830(), context => context.ShowGnssWorkspaceAsync(9), []),
                new SimpleCallbackCommand(StringTable.GetString16831(), context => context.ShowGnssWorkspaceAsync(10), []),
                CreateGnssActionCommand(StringTable.GetString16832(), LicenseFeature.First),
                CreateGnssActionCommand(StringTable.GetString16833(), LicenseFeature.FirstAlt),
                CreateGnssActionCommand(StringTable.GetString16834(), LicenseFeature.Second),
                CreateGnssActionCommand(StringTable.GetString16835(), LicenseFeature.SecondAlt),
                CreateGnssActionCommand(StringTable.GetString16836(), LicenseFeature.Third),
                CreateGnssActionCommand(StringTable.GetString16837(), LicenseFeature.ThirdAlt),
                CreateGnssActionCommand(StringTable.GetString16838(), LicenseFeature.Fourth),
                CreateGnssActionCommand(StringTable.GetString16839(), LicenseFeature.FourthAlt),
                new SimpleCallbackCommand(StringTable.GetString16840(), context => context.ShowGnssWorkspaceAsync(11), []),
                new SimpleCallbackCommand(StringTable.GnssDemoName(), context => context.RunGnssDemoAsync(), []),
                new SimpleCallbackCommand(StringTable.GetString16841(), context => context.RunGnssSelfTestAsync(), []),
                new SimpleCallbackCommand(StringTable.GnssWorkspaceMode12Name(), context => context.ShowGnssWorkspaceAsync(12), []),
                new SimpleCallbackCommand(StringTable.SumRoundedAreasName(), context =>
                {
                    // SumRoundedAreasCommand receives the engine, the command line and null, and
                    // it is started with CadToolKind.Text.
                    context.CadCommandManager.StartCommand(new SumRoundedAreasCommand(context.Engine, context.CommandLine, null), CadToolKind.Text, false);
                    return Task.CompletedTask;
                }, [StringTable.GetString16842()]),
                new SimpleCallbackCommand(StringTable.SumPolylineLengthsName(), context =>
                {
                    // Uses the same start pattern as the area sum above, here for
                    // SumPolylineLengthsCommand with a null third argument.
                    context.CadCommandManager.StartCommand(new SumPolylineLengthsCommand(context.Engine, context.CommandLine, null), CadToolKind.Text, false);
                    return Task.CompletedTask;
                }, []),
                new SimpleCallbackCommand(StringTable.FindTextName(), context => context.ShowFindTextAsync(), []),
                new SimpleCallbackCommand(StringTable.ExportPolyJsonName(), context =>
                {
                    // context.PickExportPolyJsonFileAsync and context.GetActiveDocumentPath are
                    // passed as delegates bound to this context, so the command can call them
                    // later. The document path is read when the command invokes the delegate, not
                    // when the command is constructed.
                    context.CadCommandManager.StartCommand(new ExportPolyJsonCommand(context.Engine, context.CommandLine, context.PickExportPolyJsonFileAsync, context.GetActiveDocumentPath, null), CadToolKind.Text, false);
                    return Task.CompletedTask;
                }, []),
                new BatchPrintBlocksCommand(),
                new SimpleCallbackCommand(StringTable.TableTitleTechDescName(), context =>
                {
                    // TableTitleTechDescCommand takes context.ActiveNodData before
                    // context.CommandLine, which is the reverse of commands such as
                    // TransferCornerOneCommand, so each constructor's own order has to be
                    // followed.
                    context.CommandLine.WriteLine(StringTable.TableTitleTechDescPrompt());
                    // The prompt is written before the command starts, and the command is started
                    // with CadToolKind.Readonly.
                    context.CadCommandManager.StartCommand(new TableTitleTechDescCommand(context.Engine, context.ActiveNodData, context.CommandLine, context.GetActiveDocumentPath, null), CadToolKind.Readonly, false);
                    return Task.CompletedTask;
                }, []),
                new InsertRemoveCornerAppCommand(),
                new SimpleCallbackCommand(StringTable.CornerTreatmentName(), context => context.ShowCornerTreatmentAsync(), [StringTable.GetString16843()]),
                new SimpleCallbackCommand(StringTable.MarkShortSegmentsName(), context =>
                {
                    // MarkShortSegmentsCommand is started with a null third argument and
                    // CadToolKind.Text, and nothing is written to the command line before it
                    // starts.
                    context.CadCommandManager.StartCommand(new MarkShortSegmentsCommand(context.Engine, context.CommandLine, null), CadToolKind.Text, false);
                    return Task.CompletedTask;
                }, []),
                new CleanupAdjoiningLinesCommand(null),
                new CleanSetoutCornerDuplicatesCommand(null),
                new SimpleCallbackCommand(StringTable.AdjoiningParcelInfoName(), context => context.ShowAdjoiningParcelInfoAsync(), []),
                new SimpleCallbackCommand(StringTable.OneProcessWorkflowName(), context => context.ShowOneProcessWorkflowAsync(), [StringTable.GetString16844()]),
                new SimpleCallbackCommand(StringTable.GetString16845(), context => context.ShowAuditReportDrawingAsync(), []),
                new ImportBlformCommand(null, null),
                new ShellPlaceholderCommand(StringTable.GetString16846(), StringTable.GetString16847(), [StringTable.GetString16848()]),
                new SimpleCallbackCommand(StringTable.CreateTdTableName(), context =>
                {
                    // The prompt is written before the command starts, as in the other entry that
                    // uses CadToolKind.Readonly.
                    context.CommandLine.WriteLine(StringTable.CreateTdTablePrompt());
                    // Three context methods are handed over as delegates: the preferences page,
                    // the document path and the message box. They are mixed with three null
                    // arguments. None of these methods runs here; the command decides when to
                    // invoke them.
                    context.CadCommandManager.StartCommand(new CreateTdTableCommand(context.Engine, context.ActiveNodData, context.CommandLine, context.ShowPreferencesPageAsync, context.GetActiveDocumentPath, null, null, null, context.ShowMessageAsync), CadToolKind.Readonly, false);
                    return Task.CompletedTask;
                }, [StringTable.CreateTdTableAlias()]),
                new SimpleCallbackCommand(StringTable.PlanCertificationName(), context => context.ShowPlanCertificationAsync(), [StringTable.GetString16849()]),
                new UpdatePlanCommand(null),
                new SimpleCallbackCommand(StringTable.CreateCadTextName(), context =>
                {
                    // The text prompt is written first, and then CreateCadTextCommand is started
                    // with CadToolKind.Extra, the same kind that the conformity certification
                    // entry uses.
                    context.CommandLine.WriteLine(StringTable.CreateCadTextPrompt());
                    context.CadCommandManager.StartCommand(new CreateCadTextCommand(context.Engine, context.ActiveNodData, context.CommandLine), CadToolKind.Extra, false);
                    return Task.CompletedTask;
                }, [StringTable.GetString16850()]),
                new SimpleCallbackCommand(StringTable.CreateRedParcelsName(), context =>
                {
                    // The prompt comes before the start call. CreateRedParcelsCommand, like the
                    // table commands, takes context.ActiveNodData before context.CommandLine.
                    context.CommandLine.WriteLine(StringTable.CreateRedParcelsPrompt());
                    // This command is started with CadToolKind.Boolean.
                    context.CadCommandManager.StartCommand(new CreateRedParcelsCommand(context.Engine, context.ActiveNodData, context.CommandLine), CadToolKind.Boolean, false);
                    return Task.CompletedTask;
                }, []),
                new SimpleCallbackCommand(StringTable.CreateCornerMonName(), context => context.ShowCreateCornerMonAsync(), [StringTable.GetString16851()]),
                new SimpleCallbackCommand(StringTable.ComplexCornerMonName(), context => context.ShowComplexCornerMonAsync(), []),
                new WipeoutCornerCommand(null),
                new ShellPlaceholderCommand(StringTable.GetString16852(), StringTable.GetString16853(), []),
                new SimpleCallbackCommand(StringTable.CreateSectionSquareName(), context => context.ShowCreateSectionSquareAsync(), [StringTable.GetString16854()]),
                new ShellPlaceholderCommand(StringTable.GetString16855(), StringTable.GetString16856(), [StringTable.ShellPlaceholderAlias()]),
                new ShellPlaceholderCommand(StringTable.GetString16857(), StringTable.GetString16858(), [StringTable.GetString16859()]),
                new ShellPlaceholderCommand(StringTable.GetString16860(), StringTable.GetString16861(), []),
                new MultipleSheetCleanupCommand(null, false),
                new MultipleSheetCleanupCommand(null, true),
                new FinalizeSectionSheetCommand(null),
                new CreateClusterBoundariesCommand(),
                new SplitPlanComplexCommand(null),
                new SimpleCallbackCommand(StringTable.RiverWaterBodyName(), context => context.ShowRiverWaterBodyAsync(), [StringTable.RiverWaterBodyAlias()]),
                new SimpleCallbackCommand(StringTable.RetrieveCustomDataName(), context =>
                {
                    // The prompt line is written before the start call, in the same way as the
                    // other prompt-first entries.
                    context.CommandLine.WriteLine(StringTable.RetrieveCustomDataPrompt());
                    // RetrieveCustomDataCommand is the only command started in this list without
                    // context.Engine. It gets context.ActiveNodData, the command line and null.
                    context.CadCommandManager.StartCommand(new RetrieveCustomDataCommand(context.ActiveNodData, context.CommandLine, null), CadToolKind.Text, false);
                    return Task.CompletedTask;
                }, [StringTable.RetrieveCustomDataAlias()]),
                new SimpleCallbackCommand(StringTable.TechDescBoundaryName(), context => context.ShowTechDescBoundaryAsync(), [StringTable.TechDescBoundaryAlias()]),
                new SimpleCallbackCommand("SCA.RunTitleTechDesc", context => context.ShowTitleTechDescAsync(), []),
                new SimpleCallbackCommand(StringTable.TraverseEditorName(), context => context.ShowTraverseEditorAsync(), []),
                new SimpleCallbackCommand(StringTable.ExportTraverseReportName(), context => context.ShowExportTraverseReportAsync(), [StringTable.GetString16862()]),
                new SimpleCallbackCommand(StringTable.ExportSettingOutReportName(), context => context.ShowExportSettingOutReportAsync(), [StringTable.GetString16863()]),
                new SetoutLinesCommand(),
                new SimpleCallbackCommand(StringTable.ReportLdcName(), context => context.ShowReportLdcAsync(), []),
                new FieldNotesAppCommand(),
                new SimpleCallbackCommand(StringTable.ExportDlsdXmlName(), context => context.ShowExportDlsdXmlAsync(), [StringTable.GetString16864()]),
                new SimpleCallbackCommand(StringTable.TransmittalName(), context => context.ShowTransmittalAsync(), [StringTable.GetString16865()]),
                new SimpleCallbackCommand(StringTable.SurveyReturnsName(), context => context.ShowSurveyReturnsAsync(), [StringTable.SurveyReturnsAlias()]),
                new SimpleCallbackCommand(StringTable.LotDescriptionName(), context => context.ShowLotDescriptionAsync(), [StringTable.LotDescriptionAlias()]),
                new SimpleCallbackCommand(StringTable.TabularTdName(), context => context.ShowTabularTdAsync(), []),
                new SimpleCallbackCommand(StringTable.NarrativeTechnicalDescriptionName(), context => context.ShowNarrativeTechnicalDescriptionAsync(), [StringTable.NarrativeTechnicalDescriptionAlias()]),
                new SimpleCallbackCommand(StringTable.GenerateEtdName(), context => context.ShowGenerateEtdAsync(), [StringTable.GenerateEtdAlias()]),
                new SimpleCallbackCommand(StringTable.GetString16866(), context => context.CheckReportConsistencyAsync(), [StringTable.GetString16867(), StringTable.GetString16868()]),
                new SimpleCallbackCommand(StringTable.SubdivisionComplianceName(), context => context.ShowSubdivisionComplianceAsync(), []),
                new SimpleCallbackCommand(StringTable.LotReportComplexResultantName(), context => context.ShowLotReportComplexResultantAsync(), []),
                new SimpleCallbackCommand(StringTable.LotReportComplexName(), context => context.ShowLotReportComplexAsync(), []),
                new ExportDlsdXmlComplexConformanceCommand(null),
                new LdcComplexConformanceCommand(null),
                new SimpleCallbackCommand(StringTable.TabularTdComplexConfName(), context => context.ShowTabularTdComplexConfAsync(), []),
                new SimpleCallbackCommand(StringTable.NarrativeTdComplexConfName(), context => context.ShowNarrativeTdComplexConfAsync(), []),
                new SimpleCallbackCommand(StringTable.GetString16869(), context => context.ShowCreateTdTableComplexAsync(), []),
                new SimpleCallbackCommand(StringTable.TextStyleName(), context => context.ShowTextStyleAsync(), [StringTable.GetString16870(), StringTable.GetString16871()]),
                new DumpTextEntitiesCommand(),
                new SimpleCallbackCommand(StringTable.OrthoModeName(), context =>
                {
                    // Ortho mode is flipped synchronously on the context, and this entry writes no
                    // message or prompt of its own.
                    context.ToggleOrthoMode();
                    return Task.CompletedTask;
                }, []),
                new SimpleCallbackCommand(StringTable.PolarTrackingName(), context =>
                {
                    // Polar tracking is flipped in the same synchronous way, with no command-line
                    // output here.
                    context.TogglePolarTracking();
                    return Task.CompletedTask;
                }, []),
                new SimpleCallbackCommand(StringTable.CommandHistoryName(), context => context.ShowCommandHistoryAsync(), [StringTable.GetString16872()]),
                new HelpCommand(),
                new SimpleCallbackCommand(StringTable.OpenLogFolderName(), context => context.OpenLogFolderAsync(), [StringTable.GetString16873(), StringTable.GetString16874()]),
                new SimpleCallbackCommand(StringTable.GetString16875(), context => context.ShowLicenseDashboardAsync(), [StringTable.GetString16876()]),
                new SimpleCallbackCommand(StringTable.StandaloneLicenseName(), context => context.ShowStandaloneLicenseAsync(), [StringTable.GetString16877(), StringTable.GetString16878()]),
                new SimpleCallbackCommand(StringTable.StandaloneLicenseStatusName(), context => context.ShowStandaloneLicenseStatusAsync(), [StringTable.GetString16879()]),
                new SimpleCallbackCommand(StringTable.LicenseInfoName(), async context =>
                {
                    // The loading line is written before the license is loaded, so it precedes
                    // everything else this entry writes.
                    context.CommandLine.WriteLine(StringTable.LicenseInfoLoadingMessage());
                    // LicenseLoader.Load() is called synchronously, without being awaited, each
                    // time this entry runs.
                    var license = LicenseLoader.Load();
                    // The dialog shows license.DisplayText and is awaited, so the lines below wait
                    // until its task completes.
                    await context.ShowMessageAsync(StringTable.LicenseInfoTitle(), license.DisplayText);
                    // The license source is written only after the message task completes, and
                    // then the prompt is restored.
                    context.CommandLine.WriteLine(StringTable.LicenseSourcePrefix() + license.SourceDescription);
                    context.CommandLine.ShowPrompt();
                }, []),
                new SimpleCallbackCommand(StringTable.SketchpadModeName(), context =>
                {
                    // Sketchpad mode is toggled synchronously. This entry has two aliases.
                    context.ToggleSketchpadMode();
                    return Task.CompletedTask;
                }, [StringTable.GetString16880(), StringTable.GetString16881()]),
                new SimpleCallbackCommand(StringTable.LocationOverlayName(), context => context.ToggleLocationOverlayAsync(), [StringTable.GetString16882()]),
                new SimpleCallbackCommand(StringTable.ConnectLocationOverlayName(), context => context.ConnectLocationOverlayAsync(), []),
                new SimpleCallbackCommand(StringTable.DisconnectLocationOverlayName(), context => context.DisconnectLocationOverlayAsync(), []),
                new SimpleCallbackCommand(StringTable.CenterToLocationName(), context =>
                {
                    // Centering is a synchronous call and writes nothing to the command line from
                    // this entry.
                    context.CenterToLocation();
                    return Task.CompletedTask;
                }, []),
                new SimpleCallbackCommand(StringTable.LocationProjectionSettingsName(), context =>
                {
                    // ShowLocationProjectionSettings is called synchronously, so the callback's
                    // task is complete as soon as the call returns.
                    context.ShowLocationProjectionSettings();
                    return Task.CompletedTask;
                }, [StringTable.GetString16883()]),
                new AppSettingsCommand(),
                new AboutCommand()
            ]);
    }

    /// <summary>
    /// CREATE GNSS ACTION COMMAND
    /// </summary>
    /// <param name="commandName">COMMAND NAME</param>
    /// <param name="action">GNSS CAD ACTION</param>
    /// <returns>CALLBACK COMMAND RUNNING THE ACTION</returns>
    private static SimpleCallbackCommand CreateGnssActionCommand(string commandName, LicenseFeature action)
    {
        // Each call builds a separate SimpleCallbackCommand whose async lambda captures
        // commandName and action. As a result, the eight GNSS action entries differ only in those
        // two values, and none of them has an alias.
        return new SimpleCallbackCommand(commandName, async context =>
        {
            // Writes the command name behind StringTable.GnssActionPrefix() before the action
            // starts.
            context.CommandLine.WriteLine(StringTable.GnssActionPrefix() + commandName);
            // Wraps the feature in a ControlActionPair whose other two parts are null and awaits
            // the context's GNSS action. A result must come back, because Message is read from it
            // without a null check.
            var result = await context.ExecuteGnssCadActionAsync(new ControlActionPair(action, null, null));
            // The returned Message is written as-is, and no other field of the result is
            // inspected.
            context.CommandLine.WriteLine(result.Message);
            // The prompt is restored last, after the result line.
            context.CommandLine.ShowPrompt();
        }, []);
    }

    /// <summary>
    /// RUN BLOCK SELECTION
    /// </summary>
    /// <param name="context">COMMAND CONTEXT</param>
    private static async Task RunBlockSelectionAsync(AppCommandContext context)
    {
        // Waits for the block-selection mode dialog before any command is started.
        var result = await context.ShowBlockSelectionModeDialogAsync();
        // A null result means the dialog was cancelled, and this branch ends the flow without
        // starting a command.
        if (result is null)
        {
            // Reports the cancel and restores the prompt, in the same way as the
            // modify-boundary-vertex cancel branch.
            context.CommandLine.WriteLine(StringTable.BlockSelectionCancelledMessage());
            // The prompt is shown only on this branch. The success path starts
            // CreateBlockFromSelectionCommand and returns without writing anything.
            context.CommandLine.ShowPrompt();
            return;
        }

        // The chosen mode goes into the command. This is the only entry that starts with
        // CadToolKind.Deprecated.
        context.CadCommandManager.StartCommand(new CreateBlockFromSelectionCommand(context.Engine, context.CommandLine, result.Mode), CadToolKind.Deprecated, false);
    }
}
