/*
 * Builds output paths for reports, exports and support files, and records each workflow's dialog
 * answers as string key/value sets in the active drawing's sidecar data. Paths are resolved from
 * the drawing's own file or bridge source path first, then from stored sidecar values or the
 * user's Documents folder. Each sidecar writer builds or reads back a dictionary, stores it under
 * its task section, marks the engine dirty and refreshes the active document, so later dialogs and
 * reports can read the values back. The migration and traverse flows first start a back-sight pick
 * command; its callback formats the picked point and passes it to the matching writer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Alignment;
using Collections;
using Localization;
using Platform;
using Subdivision;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Report;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services;
using GalriNor.App.Services.Project;
using GalriNor.App.Services.Report;
using GalriNor.App.Services.Survey;
namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private static string BuildReportFilePath(CadOpenDocument activeDocument, string prefix = "NarrativeTD")
    {
        // `??` falls back to the bridge source path only when FilePath is null.
        var sourcePath = activeDocument.FilePath ?? activeDocument.BridgeSourceFilePath;
        var directory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var stem = SettingsService.DefaultReportFileStem;
        // For a source of "C:\Jobs\Lot12.dwg", the directory becomes "C:\Jobs" and the stem
        // becomes "Lot12". The result is then "C:\Jobs\<subfolder>\Lot12_NarrativeTD_<stamp>.txt".
        if (!string.IsNullOrWhiteSpace(sourcePath))
        {
            var dir = Path.GetDirectoryName(sourcePath);
            if (!string.IsNullOrWhiteSpace(dir))
                directory = dir;

            var baseName = Path.GetFileNameWithoutExtension(sourcePath);
            if (!string.IsNullOrWhiteSpace(baseName))
                stem = baseName;
        }
        else if (!string.IsNullOrWhiteSpace(activeDocument.DrawingName))
        {
            // With no source path, the drawing name supplies the stem with its extension stripped,
            // so "Survey.dxf" gives "Survey". The folder stays Documents.
            stem = Path.GetFileNameWithoutExtension(activeDocument.DrawingName);
        }

        // The local-time stamp makes each call produce a new file name. This differs from
        // GetReportOutputPath, which returns the same path on every call.
        var timestamp = DateTime.Now.ToString(SettingsService.ReportFileStampFormat, CultureInfo.InvariantCulture);
        return Path.Combine(directory, SettingsService.ReportFileSubfolderName, $"{stem}_{prefix}_{timestamp}.txt");
    }

    private static string ResolveOutputFolder(CadOpenDocument document, IReadOnlyDictionary<string, string> data)
    {
        // A project directory already stored in the sidecar wins over the drawing's location. It
        // is trimmed because stored values may carry surrounding whitespace.
        if (data.TryGetValue(ReportSidecarKeys.ProjectDirectory, out var fromSidecar)
            && !string.IsNullOrWhiteSpace(fromSidecar))
        {
            return fromSidecar.Trim();
        }

        var sourcePath = document.FilePath ?? document.BridgeSourceFilePath;
        if (!string.IsNullOrWhiteSpace(sourcePath))
        {
            var dir = Path.GetDirectoryName(sourcePath);
            if (!string.IsNullOrWhiteSpace(dir))
                return dir;
        }

        // When there is neither a sidecar value nor a usable source folder, the default project
        // folder under Documents is returned. That folder is not created here.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            SettingsService.DefaultProjectFolderName);
    }

    private static string ResolveWorkingFolder(CadOpenDocument document, IReadOnlyDictionary<string, string> data)
    {
        // The stored value is returned trimmed as it is, not reduced to its directory.
        if (data.TryGetValue(ReportSidecarKeys.LastProjectFilePath, out var fromSidecar)
            && !string.IsNullOrWhiteSpace(fromSidecar))
        {
            return fromSidecar.Trim();
        }

        var sourcePath = document.FilePath ?? document.BridgeSourceFilePath;
        if (!string.IsNullOrWhiteSpace(sourcePath))
        {
            var dir = Path.GetDirectoryName(sourcePath);
            if (!string.IsNullOrWhiteSpace(dir))
                return dir;
        }

        // Unlike ResolveOutputFolder, there is no Documents fallback. Callers must handle an empty
        // result.
        return string.Empty;
    }

    private void WriteLdcReconstructionSidecar(
        CadOpenDocument document,
        LdcReconstructionRequest request,
        string reportFilePath)
    {
        // The set is built fresh from the request, with no prior values read back. The request's
        // strings are copied unchanged, booleans are stored as lowercase "true"/"false", and the
        // row count is written in invariant digits.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [ReportSidecarKeys.TaskType] = TaskTypes.LdcReconstruction,
            [ReportSidecarKeys.ReportProductType] = ReportProductTypes.LdcReconstruction,
            [ReportSidecarKeys.WorkflowTypeDescription] = WorkflowTypeDescriptions.LdcReconstruction,
            [ReportSidecarKeys.WorkflowSelectionTypeId] = WorkflowSelectionTypeIds.BoundaryReconstruction,
            [ReportSidecarKeys.WorkflowSelectionValue] = WorkflowSelectionValues.ReconstructLdcBoundary,
            [ReportSidecarKeys.TieToCadastreNorth] = request.TiePointNorthing,
            [ReportSidecarKeys.TieToCadastreEast] = request.TiePointEasting,
            [ReportSidecarKeys.TieToCadastreDescription] = request.TiePointDescription,
            [ReportSidecarKeys.TieToCadastre] = request.DrawTieLine.ToString().ToLowerInvariant(),
            [StringTable.GetString16781()] = request.ReconstructLdc.ToString().ToLowerInvariant(),
            [ReportSidecarKeys.TargetArea] = request.TargetArea,
            [ReportSidecarKeys.ReferenceArea] = request.Area,
            [ReportSidecarKeys.ErrorNorth] = request.ErrorNorthing,
            [ReportSidecarKeys.ErrorEast] = request.ErrorEasting,
            [ReportSidecarKeys.LinearError] = request.LinearError,
            [ReportSidecarKeys.RowCount] = request.Rows.Count.ToString(CultureInfo.InvariantCulture),
            [ReportSidecarKeys.LastDialog] = TaskTypes.LdcReconstruction,
            [ReportSidecarKeys.LastOutcomeType] = OutcomeTypes.LdcReconstruction,
            [ReportSidecarKeys.LastOutcomeValue] = OutcomeValues.Generated,
            [ReportSidecarKeys.LastReportKind] = ReportKinds.LdcReconstruction,
            [ReportSidecarKeys.LastMessage] = reportFilePath,
            [ReportSidecarKeys.ReconstructionTimestamp] = DateTimeOffset.UtcNow.ToString("o"),
        };

        // Storing comes first, then MarkDirty, then the refresh, so the refreshed document already
        // reflects the new set and the change counts as unsaved.
        SidecarStore.StoreValueSet(document.NodSidecarData, TaskTypes.LdcReconstruction, values, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    private void WriteParcelPartitionSidecar(
        CadOpenDocument document,
        ParcelPartitionOptions options)
    {
        // Enum options are stored by member name, and numbers use the invariant culture so a
        // decimal point survives any UI locale. Booleans are lowercased to match what
        // ReadBoolSetting parses.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [ReportSidecarKeys.PartitionMode] = options.Mode.ToString(),
            [ReportSidecarKeys.SimpleOperation] = options.SimpleOperation.ToString(),
            [ReportSidecarKeys.CutMethod] = options.CutMethod.ToString(),
            [ReportSidecarKeys.OffsetMode] = options.OffsetMode.ToString(),
            [ReportSidecarKeys.TargetArea] = options.TargetArea.ToString(CultureInfo.InvariantCulture),
            [ReportSidecarKeys.AdjustArea] = options.AdjustArea.ToString().ToLowerInvariant(),
            [ReportSidecarKeys.AdjustmentArea] = options.AdjustmentArea.ToString(CultureInfo.InvariantCulture),
            [ReportSidecarKeys.AdjustmentAddsArea] = options.AdjustmentAddsArea.ToString().ToLowerInvariant(),
            [ReportSidecarKeys.ComplexDirection] = options.ComplexDirection.ToString(),
            [ReportSidecarKeys.ComplexMethod] = options.ComplexMethod.ToString(),
            [ReportSidecarKeys.AreaPerPortion] = options.AreaPerPortion.ToString(CultureInfo.InvariantCulture),
            [ReportSidecarKeys.NumberOfPortions] = options.NumberOfPortions.ToString(CultureInfo.InvariantCulture),
            [ReportSidecarKeys.DistributeRemainder] = options.DistributeRemainder.ToString().ToLowerInvariant(),
            [ReportSidecarKeys.LastDialog] = ReportSidecarKeys.LastDialogPartition,
            [ReportSidecarKeys.ReconstructionTimestamp] = DateTimeOffset.UtcNow.ToString("o"),
        };

        SidecarStore.StoreValueSet(document.NodSidecarData, TaskTypes.Partition, values, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    private void WriteSubdivisionComplianceSidecar(
        CadOpenDocument document,
        SubdivisionComplianceDialogResult result)
    {
        // This starts from the values read back from the subdivision section rather than from an
        // empty dictionary. Keys this method does not set therefore go back into the store as they
        // were read.
        var values = SidecarStore.CollectStringValues(document.NodSidecarData, TaskTypes.Subdivision);
        values[ReportSidecarKeys.TaskType] = TaskTypes.Subdivision;
        values[ReportSidecarKeys.ReportProductType] = ReportProductTypes.Subdivision;
        values[ReportSidecarKeys.WorkflowTypeDescription] = WorkflowTypeDescriptions.Subdivision;
        values[ReportSidecarKeys.WorkflowSelectionTypeId] = WorkflowSelectionTypeIds.Subdivision;
        values[ReportSidecarKeys.GrossArea] = result.GrossArea;
        values[ReportSidecarKeys.SubdivisionHousingType] = result.HousingType;
        // Only one sizing mode is recorded, chosen by the dialog's flag. The lot count and average
        // size are both stored either way.
        values[ReportSidecarKeys.SubdivisionSizingMode] = result.IsByAverageLotSize
            ? SubdivisionSizingModeValues.AverageLotSize
            : SubdivisionSizingModeValues.NumberOfLots;
        values[ReportSidecarKeys.SubdivisionLotCount] = result.NumberOfLots;
        values[ReportSidecarKeys.SubdivisionAverageLotSize] = result.AverageLotSize;
        values[ReportSidecarKeys.SubdivisionDwellingUnits] = result.DwellingUnits;
        values[ReportSidecarKeys.LastDialogAction] = result.Action.ToString();
        values[ReportSidecarKeys.LastDialog] = TaskTypes.Subdivision;
        values[ReportSidecarKeys.LastMessage] = ReportWorkflowSelections.SubdivisionLayoutPreview;
        values[ReportSidecarKeys.ReconstructionTimestamp] = DateTimeOffset.UtcNow.ToString("o");

        SidecarStore.StoreValueSet(document.NodSidecarData, TaskTypes.Subdivision, values, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    private void WriteSubdivisionAreaSidecar(
        CadOpenDocument document,
        double areaSqm,
        int lotCount,
        bool showCommandMessage = true)
    {
        var values = SidecarStore.CollectStringValues(document.NodSidecarData, TaskTypes.Subdivision);
        // Dividing by 10000 converts square metres to hectares. For example, 12345.6789 sqm and 8
        // lots produce "1.2346 Ha (12345.679 sqm, 8 lots)".
        var areaHa = areaSqm / 10000.0;
        // This display string uses interpolation, which formats with the current culture. The
        // three preview keys below hold invariant copies of the same numbers.
        values[ReportSidecarKeys.GrossArea] = $"{areaHa:0.####} Ha ({areaSqm:0.###} sqm, {lotCount} lots)";
        values[ReportSidecarKeys.SubdivisionPreviewAreaSqm] = areaSqm.ToString("0.###", CultureInfo.InvariantCulture);
        values[ReportSidecarKeys.SubdivisionPreviewAreaHa] = areaHa.ToString("0.####", CultureInfo.InvariantCulture);
        values[ReportSidecarKeys.SubdivisionPreviewLotCount] = lotCount.ToString(CultureInfo.InvariantCulture);
        values[ReportSidecarKeys.LastDialogAction] = SubdivisionComplianceDialogAction.CalculateFromDrawing.ToString();
        values[ReportSidecarKeys.LastDialog] = TaskTypes.Subdivision;
        values[ReportSidecarKeys.LastMessage] = ReportWorkflowSelections.SubdivisionAreaPreview;
        values[ReportSidecarKeys.ReconstructionTimestamp] = DateTimeOffset.UtcNow.ToString("o");

        SidecarStore.StoreValueSet(document.NodSidecarData, TaskTypes.Subdivision, values, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();

        // The flag only chooses between the longer prompt and the shorter note. Both record the
        // area.
        CommandLineService.Record(
            showCommandMessage
                ? $"SUBDIVISION: {areaSqm:0.###} sqm — draw polyline (LWPOLYLINE) and publish the report."
                : $"SUBDIVISION: {areaSqm:0.###} sqm polyline (LWPOLYLINE).");
        RefreshViewState();
    }

    private void WriteSubdivisionBoundarySidecar(
        CadOpenDocument document,
        SubdivisionComplianceDialogAction action,
        SubdivisionBoundaryCreationResult creation)
    {
        // Like the other subdivision writers, this merges into the values read back from the
        // section.
        var values = SidecarStore.CollectStringValues(document.NodSidecarData, TaskTypes.Subdivision);
        values[ReportSidecarKeys.LastDialogAction] = action.ToString();
        values[ReportSidecarKeys.LastDialog] = TaskTypes.Subdivision;
        // The result text depends only on whether the action is the retracement/neaten variant.
        // Every other action gets the second string.
        values[ReportSidecarKeys.SubdivisionBoundaryResult] = action == SubdivisionComplianceDialogAction.RetracementNeatenBoundaryBySurveyComplianceTool
            ? StringTable.CachedString12928()
            : StringTable.CachedString12929();
        values[ReportSidecarKeys.SubdivisionBoundaryAreaSqm] =
            creation.AreaSqm.ToString("0.###", CultureInfo.InvariantCulture);
        values[ReportSidecarKeys.LastMessage] = creation.Message;
        values[ReportSidecarKeys.ReconstructionTimestamp] = DateTimeOffset.UtcNow.ToString("o");

        // The area breakdown is computed from the engine's current drawing only after a successful
        // creation. A failed creation still stores the action, area and message.
        if (creation.Success)
        {
            ActualAreas subdivision = new AreaCalculator().CreateSummary(Engine);
            // The first three breakdown entries are display strings with a suffix appended. The
            // remaining entries are bare invariant numbers suitable for parsing.
            values[ReportSidecarKeys.SubdivisionRoadLotAreaSqm] =
                $"{subdivision.RoadLotAreaSqm:0.###}{StringTable.CachedText12342()}";
            values[ReportSidecarKeys.SubdivisionAlleyAreaSqm] =
                $"{subdivision.AlleyAreaSqm:0.###}{StringTable.CachedText12342()}";
            values[ReportSidecarKeys.SubdivisionNonSaleableSummary] =
                $"Combined: {subdivision.CombinedNonSaleableAreaSqm:0.###}{StringTable.CachedText12342()}";
            values[ReportSidecarKeys.SubdivisionParkPlaygroundAreaSqm] =
                subdivision.ParkPlaygroundAreaSqm.ToString("0.###", CultureInfo.InvariantCulture);
            values[ReportSidecarKeys.SubdivisionCommunityCenterAreaSqm] =
                subdivision.CommunityFacilitiesAreaSqm.ToString("0.###", CultureInfo.InvariantCulture);
            values[ReportSidecarKeys.SubdivisionCombinedNonSaleableAreaSqm] =
                subdivision.CombinedNonSaleableAreaSqm.ToString("0.###", CultureInfo.InvariantCulture);
            values[ReportSidecarKeys.SubdivisionTotalActualNonSaleableAreaSqm] =
                subdivision.TotalActualNonSaleableSqm.ToString("0.###", CultureInfo.InvariantCulture);
        }

        SidecarStore.StoreValueSet(document.NodSidecarData, TaskTypes.Subdivision, values, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        // The redraw callback is optional and skipped when unset. None of the other writers here
        // invoke it.
        redrawRequested?.Invoke();
    }

    private static string GetLabelAreaText(LabelAreaMode mode)
    {
        // Any mode not listed, including new enum members, falls back to square metres.
        return mode switch
        {
            LabelAreaMode.Area => ReportAreaModes.Area,
            LabelAreaMode.Converted => ReportAreaModes.Converted,
            LabelAreaMode.ReferenceHectares => ReportAreaModes.ReferenceHectares,
            _ => ReportAreaModes.SquareMetres,
        };
    }

    private string GetSupportFilePath()
    {
        var fileName = SettingsService.SupportFileName;
        // In this environment the support file lives under the bootstrapper's root. The folders
        // are created first, and any exception during creation switches to the shared locator's
        // root instead.
        if (IsUnsupportedEnvironment())
        {
            try
            {
                SupportFilesHelper.CreateSupportFolders(StorageBootstrapper.SupportFilesRoot);
                return Path.Combine(StorageBootstrapper.SupportFilesRoot, fileName);
            }
            catch
            {
                return Path.Combine(SupportFileLocator.Shared.SupportFilesRoot, fileName);
            }
        }

        var document = documentService.ActiveDocument;
        // Unlike BuildReportFilePath, a blank or whitespace FilePath also falls back to the bridge
        // path here.
        var sourcePath = !string.IsNullOrWhiteSpace(document.FilePath) ? document.FilePath : document.BridgeSourceFilePath;
        if (!string.IsNullOrWhiteSpace(sourcePath))
        {
            try
            {
                var directory = Path.GetDirectoryName(sourcePath);
                // The drawing's folder is used only if it exists on disk. Exceptions from
                // malformed paths are swallowed so the Documents fallback still runs.
                if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                    return Path.Combine(directory, fileName);
            }
            catch
            {
            }
        }

        var documentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!string.IsNullOrWhiteSpace(documentsFolder))
            return Path.Combine(documentsFolder, fileName);

        // As a last resort this returns the bare file name, which resolves against the process's
        // current directory.
        return fileName;
    }

    private MigrateToSeltaNoDialogViewModel CreateMigrationDialogViewModel(IReadOnlyDictionary<string, string> values)
    {
        // The file-picker delegate is attached so the dialog can browse for a file without its own
        // access to storage.
        var viewModel = new MigrateToSeltaNoDialogViewModel
        {
            PickGedFileAsync = PickGedFileAsync,
        };

        // Tab 1 is selected only when the stored data source matches the traverse-conversion
        // value. Any other or missing value keeps the dialog's default tab.
        if (values.TryGetValue(ReportSidecarKeys.NMaxDataSource, out var dataSource)
            && dataSource.Equals(ReportSidecarKeys.NMaxDataSourceConvertTraverseValue, StringComparison.OrdinalIgnoreCase))
        {
            viewModel.SelectedTabIndex = 1;
        }

        // The consolidation value is tested before the plain subdivision value, so at most one of
        // the two flags is set. An empty stored type sets neither flag.
        if (values.TryGetValue(ReportSidecarKeys.NMaxConversionType, out var conversionType)
            && conversionType.Equals(ReportSidecarKeys.NMaxConversionTypeConsolidationSubdivisionValue, StringComparison.OrdinalIgnoreCase))
        {
            viewModel.IsConsolidationSubdivision = true;
        }
        else if (values.TryGetValue(ReportSidecarKeys.NMaxConversionType, out conversionType)
            && conversionType.Equals(ReportSidecarKeys.NMaxConversionTypeSubdivisionValue, StringComparison.OrdinalIgnoreCase))
        {
            viewModel.IsSubdivision = true;
        }

        // Missing or unparseable entries read as false. The keys match those written by
        // BuildMigrationSidecarValues, so a saved answer set reopens the dialog as it was left.
        viewModel.ConvertExistingTraverse = ReadBoolSetting(values, ReportSidecarKeys.ConvertExistingTraverse);
        viewModel.HasBackSightPoint = ReadBoolSetting(values, ReportSidecarKeys.BackSightPoint);
        viewModel.FromGedFile = ReadBoolSetting(values, ReportSidecarKeys.GeFromNMaxFile);
        // The path is copied only when the key exists, leaving the dialog's default otherwise.
        if (values.TryGetValue(ReportSidecarKeys.GeFromNMaxFilePath, out var gedFilePath))
            viewModel.GeSurveyFilePath = gedFilePath;

        return viewModel;
    }

    private void BeginMigrationBackSightPick(MigrateToSeltaNoDialogResult result)
    {
        // The handler holds the dialog result until the pick finishes. Owner and Result must be
        // set before the command starts, because the callbacks read them.
        var handler = new MigrateSeltaNoHandler();
        handler.Owner = this;
        handler.Result = result;
        var tolerance = GetBackSightPickTolerance();
        // The environment check is taken once, when the pick starts, and decides how the cancel
        // path refreshes the view.
        handler.ShouldPost = IsUnsupportedEnvironment();
        cadInputController.StartCommand(
            new BackSightPickCommand(Engine, CommandLineService, tolerance, handler.WriteMigrationSidecar, handler.HandlePickCancelled),
            CadToolKind.Choice,
            false);
    }

    /// <summary>
    /// Carries a migration's dialog answers through the back-sight pick: a picked point is
    /// recorded with the answers, and a cancelled pick ends the command.
    /// </summary>
    private sealed class MigrateSeltaNoHandler
    {
        /// <summary>
        /// These are assigned by BeginMigrationBackSightPick right after construction. The `null!`
        /// initialisers mean nothing guards an unassigned use.
        /// </summary>
        public MainWindowViewModel Owner = null!;
        public MigrateToSeltaNoDialogResult Result = null!;
        public bool ShouldPost;

        public void WriteMigrationSidecar(ScPoint point)
        {
            // The sidecar goes to whichever document is active when the pick completes, not
            // necessarily the one active when it started.
            Owner.WriteMigrationSidecar(Owner.documentService.ActiveDocument, Result, FormatBackSight(point));
        }

        public void HandlePickCancelled()
        {
            Owner.CommandLineService.Record("Cancelled.");
            // On the mobile layout the view is refreshed on the UI thread after the pick ends.
            if (ShouldPost)
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(Owner.RefreshViewState);
            }
            else
            {
                Owner.RefreshViewState();
            }
        }
    }

    /// <summary>
    /// Carries a traverse conversion's dialog answers through the back-sight pick.
    /// </summary>
    private sealed class ConvertTraverseHandler
    {
        public MainWindowViewModel Owner = null!;
        public ConvertTraverseDialogResult Result = null!;

        public void WriteConvertTraverseSidecar(ScPoint point)
        {
            // There is no cancel counterpart here, because BeginTraverseBackSightPick passes no
            // cancel callback.
            Owner.WriteTraverseConversionSidecar(Owner.documentService.ActiveDocument, Result, FormatBackSight(point));
        }
    }

    private static string FormatBackSight(ScPoint point)
    {
        // Y is written before X, each with three decimals and an invariant decimal point. For
        // example, PreciseY 1234.5 and PreciseX 678.91234 give "BackSight 1234.500,678.912".
        return string.Format(CultureInfo.InvariantCulture, "BackSight {0:F3},{1:F3}", point.PreciseY, point.PreciseX);
    }

    private void WriteMigrationSidecar(
        CadOpenDocument document,
        MigrateToSeltaNoDialogResult result,
        string sourceMessage)
    {
        // The picked back-sight text becomes the stored last message. A further view refresh
        // follows, because this runs after a command rather than from a dialog.
        SidecarStore.StoreValueSet(
            document.NodSidecarData,
            TaskTypes.MigrateToSeltaNo,
            BuildMigrationSidecarValues(result, sourceMessage),
            true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        RefreshViewState();
    }

    private static Dictionary<string, string> BuildMigrationSidecarValues(
        MigrateToSeltaNoDialogResult results,
        string sourceMessage)
    {
        // Conversion types other than the two subdivision kinds are stored as an empty string,
        // which CreateMigrationDialogViewModel reads as neither flag.
        var conversionType = results.ConversionType switch
        {
            NMaxConversionType.Subdivision => ReportSidecarKeys.NMaxConversionTypeSubdivisionValue,
            NMaxConversionType.ConsolidationSubdivision => ReportSidecarKeys.NMaxConversionTypeConsolidationSubdivisionValue,
            _ => string.Empty,
        };
        // Every source tab other than traverse conversion is recorded as the file-based source.
        var dataSource = results.SourceTab == MigrateToSeltaNoSourceTab.ConvertTraverse
            ? ReportSidecarKeys.NMaxDataSourceConvertTraverseValue
            : ReportSidecarKeys.NMaxDataSourceGeFileValue;
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [ReportSidecarKeys.NMaxDataSource] = dataSource,
            [ReportSidecarKeys.NMaxConversionType] = conversionType,
            [ReportSidecarKeys.ConvertExistingTraverse] = results.ConvertExistingTraverse.ToString().ToLowerInvariant(),
            [ReportSidecarKeys.BackSightPoint] = results.HasBackSightPoint.ToString().ToLowerInvariant(),
            [ReportSidecarKeys.GeFromNMaxFile] = results.FromGedFile.ToString().ToLowerInvariant(),
            [ReportSidecarKeys.GeFromNMaxFilePath] = results.GeSurveyFilePath ?? string.Empty,
            [ReportSidecarKeys.LastDialog] = ReportSidecarKeys.LastDialogMigrateToSeltaNo,
            [ReportSidecarKeys.LastMessage] = sourceMessage,
            [ReportSidecarKeys.ReconstructionTimestamp] = DateTimeOffset.UtcNow.ToString("o"),
        };
        return values;
    }

    private float GetBackSightPickTolerance()
    {
        // The tolerance comes from the drawing's map-layout section, not from the task sections
        // written above.
        var sidecar = SidecarStore.CollectStringValues(
            documentService.ActiveDocument.NodSidecarData,
            MapLayoutSettings.SidecarSection);
        var drawScale = ReadDoubleSetting(sidecar, MapLayoutSettings.DrawScaleKey, 1000.0);
        var paperSize = ReadDoubleSetting(
            sidecar,
            MapLayoutSettings.PaperSheetSizeKey,
            2.0);

        // The tolerance is paper size × draw scale ÷ 1000 ÷ 2. With the defaults 2.0 and 1000 this
        // gives 1.0, and with 4 and 500 it also gives 1.0. A zero or negative result is clamped to
        // 0.001.
        return (float)Math.Max((paperSize * drawScale / 1000.0) / 2.0, 0.001);
    }

    private static bool ReadBoolSetting(IReadOnlyDictionary<string, string> sidecar, string key)
    {
        // bool.TryParse ignores case, so both "true" and "True" count. Any other text, or a
        // missing key, yields false.
        return sidecar.TryGetValue(key, out var raw)
               && bool.TryParse(raw, out var parsed)
               && parsed;
    }

    private static double ReadDoubleSetting(
        IReadOnlyDictionary<string, string> sidecar,
        string key,
        double fallback)
    {
        if (!sidecar.TryGetValue(key, out var raw))
            return fallback;

        // NumberStyles.Float allows a decimal point and an exponent but not thousands separators.
        // So "1.5e3" parses to 1500, while "1,5" returns the fallback.
        return double.TryParse(
            raw,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var parsed)
            ? parsed
            : fallback;
    }

    private void BeginTraverseBackSightPick(ConvertTraverseDialogResult result)
    {
        var handler = new ConvertTraverseHandler();
        handler.Owner = this;
        handler.Result = result;
        var tolerance = GetBackSightPickTolerance();
        // No cancel callback is passed here, unlike the migration pick, so a cancelled traverse
        // pick records nothing and does not refresh the view.
        cadInputController.StartCommand(
            new BackSightPickCommand(Engine, CommandLineService, tolerance, handler.WriteConvertTraverseSidecar, null),
            CadToolKind.Choice,
            false);
    }

    private void WriteTraverseConversionSidecar(
        CadOpenDocument document,
        ConvertTraverseDialogResult result,
        string sourceMessage)
    {
        SidecarStore.StoreValueSet(
            document.NodSidecarData,
            TaskTypes.ConvertTraverse,
            BuildTraverseSidecarValues(result, sourceMessage),
            true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        RefreshViewState();
    }

    private static Dictionary<string, string> BuildTraverseSidecarValues(
        ConvertTraverseDialogResult result,
        string sourceMessage)
    {
        // Apart from the back-sight flag and message, every value is a fixed constant. Only the
        // picked point and the dialog's flag vary between runs.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [ReportSidecarKeys.TraverseSourceType] = TraverseConversionValues.SourceType,
            [ReportSidecarKeys.TraverseSourceFormat] = TraverseConversionValues.SourceFormat,
            [ReportSidecarKeys.TraverseTargetType] = TraverseConversionValues.TargetType,
            [ReportSidecarKeys.TraverseTargetFormat] = TraverseConversionValues.TargetFormat,
            [ReportSidecarKeys.TraverseConversionMode] = TraverseConversionValues.Mode,
            [ReportSidecarKeys.BackSightPoint] = result.HasBackSightPoint.ToString().ToLowerInvariant(),
            [ReportSidecarKeys.LastDialog] = ReportSidecarKeys.LastDialogConvertTraverse,
            [ReportSidecarKeys.LastMessage] = sourceMessage,
            [ReportSidecarKeys.ReconstructionTimestamp] = DateTimeOffset.UtcNow.ToString("o"),
        };
    }

    private static int CountPolylines(IEnumerable<ScEntity> entities)
    {
        // Only ScPolyline instances are counted, and only those the shared cached predicate
        // accepts. Other entity types are ignored.
        return entities.OfType<ScPolyline>().Count(DelegateCache.Instance.IsPolylineOnBoundaryLayer);
    }

    private Task ShowReportCompletionAsync(
        string localizedTitle,
        string? filePath,
        string? message = null,
        IReadOnlyList<string>? additionalFilePaths = null)
    {
        // A blank path skips the dialog and returns a completed task, so callers can await the
        // result either way.
        if (string.IsNullOrWhiteSpace(filePath))
            return Task.CompletedTask;

        return ShowReportCompletionDialogAsync!.Invoke(
            new ReportCompletionRequest(localizedTitle, filePath, message, additionalFilePaths, false));
    }

    private static string GetReportOutputPath(CadOpenDocument document)
    {
        // A whitespace FilePath falls back to the bridge path. The path carries no timestamp, so
        // repeated calls for the same drawing return the same file.
        var sourcePath = string.IsNullOrWhiteSpace(document.FilePath)
            ? document.BridgeSourceFilePath ?? string.Empty
            : document.FilePath;
        var directory = string.IsNullOrWhiteSpace(sourcePath)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : Path.GetDirectoryName(sourcePath) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // The drawing name is used as it is here, with any extension kept, unlike
        // BuildReportFilePath which strips it.
        var stem = !string.IsNullOrWhiteSpace(sourcePath)
            ? Path.GetFileNameWithoutExtension(sourcePath)
            : string.IsNullOrWhiteSpace(document.DrawingName) ? SettingsService.UntitledDrawingName : document.DrawingName;
        return Path.Combine(directory, SettingsService.ReportFileSubfolderName, stem + SettingsService.ReportOutputFileSuffix);
    }

    private DlsdXmlExportResult ExportDlsdXml(
        CadOpenDocument activeDocument,
        global::App.Validation.DlsdExportOptions options)
    {
        // The exporter receives the engine's geometry and the drawing's sidecar data, along with
        // the chosen output path and writer from the options.
        return dlsdXmlExporter.ExportDlsdXml(
            Engine,
            activeDocument.NodSidecarData,
            new global::App.Validation.DlsdExportInput(
                options.OutputFilePath,
                activeDocument.DrawingName,
                options.FileWriter));
    }

    private static bool HasXmlExportFailed(DlsdXmlExportResult result)
    {
        // This is true only for an unsuccessful result whose message contains the missing-reports
        // phrase, matched case-insensitively. Other failures return false.
        return !result.Success
            && result.Message.Contains("No supporting PDF or TXT reports were found", StringComparison.OrdinalIgnoreCase);
    }

    private string ResolveProjectFilePath(CadOpenDocument activeDocument)
    {
        // Despite the method's name, the resolver's directory result is what gets returned.
        return global::App.Validation.ProjectFileResolver.ResolveProjectDirectory(activeDocument, projectStorage);
    }

    /// <summary>
    /// The project folder of the active drawing, where pickers start.
    /// </summary>
    public string GetCurrentProjectFolder() => ResolveProjectFilePath(documentService.ActiveDocument);

    private static string GetProjectExportPath(CadOpenDocument document)
    {
        // This resolves the path exactly as GetReportOutputPath does and differs only in the file
        // suffix.
        var sourcePath = string.IsNullOrWhiteSpace(document.FilePath)
            ? document.BridgeSourceFilePath ?? string.Empty
            : document.FilePath;
        var directory = string.IsNullOrWhiteSpace(sourcePath)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : Path.GetDirectoryName(sourcePath) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var stem = !string.IsNullOrWhiteSpace(sourcePath)
            ? Path.GetFileNameWithoutExtension(sourcePath)
            : string.IsNullOrWhiteSpace(document.DrawingName) ? SettingsService.UntitledDrawingName : document.DrawingName;
        return Path.Combine(directory, SettingsService.ReportFileSubfolderName, stem + SettingsService.ProjectExportFileSuffix);
    }
}
