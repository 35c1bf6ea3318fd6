/*
 * Supplies the nested DelegateCache's default behaviour for the main window view model, and
 * declares a nullable canvas-size delegate. Most dialog, prompt and lookup methods here complete
 * at once with a null, false, empty or None result, and they ignore their arguments. A smaller
 * group does real work: launching the file explorer, sending over Bluetooth, building CAD option
 * items, reading toolbar order, and copying boundary and traverse rows between row types. The rest
 * are small predicates and parsers over paths, layers, text rows and TIN points. The cache holds
 * no state of its own, so its members can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Alignment;
using App.BluetoothTransfer;
using App.LotAdjustment;
using CadImport;
using CloudSync2;
using Core;
using Geometry;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.Models.Parcel;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Licensing;
using GalriNor.App.Services.Shell;
using GalriNor.App.Services.Survey;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Nullable with no initializer in this part, so code that invokes it must handle null first.
    /// The two floats are unnamed, so only their order tells them apart.
    /// </summary>
    private Func<(float, float)>? getCanvasSize;

    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Completes with an empty array rather than null, so a caller can enumerate the result
        /// without a null check.
        /// </summary>
        internal Task<IReadOnlyList<string>> GetEmptyStringListAsync() =>
            Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

        /// <summary>
        /// Returns a failure result that carries a localized message instead of null, so the
        /// caller's failure branch still has a reason to show.
        /// </summary>
        internal Task<OneProcessWorkflowTitleOcrPasteResult> GetTitleOcrPasteResultAsync() =>
            Task.FromResult(OneProcessWorkflowTitleOcrPasteResult.CreateFailure(StringTable.TitleOcrPasteUnavailable()));

        /// <summary>
        /// Completes at once with null and never reads the dialog view model, so nothing the caller
        /// set on it is shown or changed. The other nullable dialog methods below follow the same
        /// pattern.
        /// </summary>
        internal Task<GenerateSettingPointsDialogResult?> ShowGenerateSettingPointsDialogAsync(GenerateSettingPointsDialogViewModel dialog) =>
            Task.FromResult<GenerateSettingPointsDialogResult?>(null);

        internal Task<CreateSetoutPointsDialogResult?> ShowCreateSetoutPointsDialogAsync(CreateSetoutPointsDialogViewModel dialog) =>
            Task.FromResult<CreateSetoutPointsDialogResult?>(null);

        internal Task<ExportSetoutPointsDialogResult?> ShowExportSetoutPointsDialogAsync(ExportSetoutPointsDialogViewModel dialog) =>
            Task.FromResult<ExportSetoutPointsDialogResult?>(null);

        /// <summary>
        /// The prompt text is ignored. A null result leaves the caller with no entered text.
        /// </summary>
        internal Task<string?> PromptTextInputAsync(string prompt) =>
            Task.FromResult<string?>(null);

        internal Task<string?> PromptPathInputAsync(string prompt) =>
            Task.FromResult<string?>(null);

        /// <summary>
        /// Returns None rather than null, so the post-export step always receives a concrete action
        /// value to act on.
        /// </summary>
        internal Task<ExportSetoutPointsPostExportAction> GetPostExportActionAsync(ExportSetoutPointsPostExportRequest request) =>
            Task.FromResult(ExportSetoutPointsPostExportAction.None);

        /// <summary>
        /// One of the methods that does real work. It creates a new FileExplorerLauncher on each
        /// call and returns OpenFolderAsync's task unawaited, so both the result and any fault come
        /// straight from the launcher.
        /// </summary>
        internal Task<FileExplorerLaunchResult> OpenInFileExplorerAsync(string path) =>
            new FileExplorerLauncher().OpenFolderAsync(path);

        /// <summary>
        /// This is the file-level counterpart of OpenInFileExplorerAsync. It uses a fresh launcher
        /// per call and passes RevealFileAsync's task through unchanged.
        /// </summary>
        internal Task<FileExplorerLaunchResult> RevealInFileExplorerAsync(string path) =>
            new FileExplorerLauncher().RevealFileAsync(path);

        /// <summary>
        /// Constructs a BluetoothSender with a null argument on every call and returns its send
        /// task directly, so the outcome is whatever SendSetoutFileAsync reports.
        /// </summary>
        internal Task<SetoutPointsBluetoothSendResult> SendSetoutPointsViaBluetoothAsync(string path) =>
            new BluetoothSender(null).SendSetoutFileAsync(path);

        internal Task<ImportFileDialogResult?> ShowImportFileDialogAsync(ImportFileDialogViewModel dialog) =>
            Task.FromResult<ImportFileDialogResult?>(null);

        internal Task<GenerateTinSurfaceDialogResult?> ShowGenerateTinSurfaceDialogAsync(GenerateTinSurfaceDialogViewModel dialog) =>
            Task.FromResult<GenerateTinSurfaceDialogResult?>(null);

        internal Task<CreateBreakLineDialogResult?> ShowCreateBreakLineDialogAsync(CreateBreakLineDialogViewModel dialog) =>
            Task.FromResult<CreateBreakLineDialogResult?>(null);

        internal Task<DaylightingDialogResult?> ShowDaylightingDialogAsync(DaylightingDialogViewModel dialog) =>
            Task.FromResult<DaylightingDialogResult?>(null);

        internal Task<ParcelCsvDialogResult?> ShowParcelCsvDialogAsync(ParcelCsvDialogViewModel dialog) =>
            Task.FromResult<ParcelCsvDialogResult?>(null);

        /// <summary>
        /// The boolean dialog methods return false, so a caller sees the dialog as not confirmed.
        /// </summary>
        internal Task<bool> ShowParcelDatabaseDialogAsync(ParcelDatabaseDialogViewModel dialog) =>
            Task.FromResult(false);

        internal Task<string?> PromptStringPairAsync(string first, string second) =>
            Task.FromResult<string?>(null);

        internal Task<TinSectionDialogResult?> ShowTinSectionDialogAsync(TinSectionDialogViewModel dialog) =>
            Task.FromResult<TinSectionDialogResult?>(null);

        internal Task<ContourOptionsDialogResult?> ShowContourOptionsDialogAsync(ContourOptionsDialogViewModel dialog) =>
            Task.FromResult<ContourOptionsDialogResult?>(null);

        /// <summary>
        /// The nullable short means "no colour chosen". Null is returned rather than any numeric
        /// index.
        /// </summary>
        internal Task<short?> ShowContourColorDialogAsync(ContourColorDialogViewModel dialog) =>
            Task.FromResult<short?>(null);

        internal Task<InsertRemoveCornerActionDialogResult?> ShowInsertRemoveCornerDialogAsync(InsertRemoveCornerActionDialogViewModel dialog) =>
            Task.FromResult<InsertRemoveCornerActionDialogResult?>(null);

        internal Task<ModifyBoundaryVertexModeDialogResult?> ShowModifyBoundaryVertexModeDialogAsync(ModifyBoundaryVertexModeDialogViewModel dialog) =>
            Task.FromResult<ModifyBoundaryVertexModeDialogResult?>(null);

        internal Task<BlockSelectionModeDialogResult?> ShowBlockSelectionModeDialogAsync(BlockSelectionModeDialogViewModel dialog) =>
            Task.FromResult<BlockSelectionModeDialogResult?>(null);

        internal Task<MapDataDownloadDialogResult?> ShowMapDataDownloadDialogAsync(MapDataDownloadDialogViewModel dialog) =>
            Task.FromResult<MapDataDownloadDialogResult?>(null);

        internal Task<ExportToKmlDialogResult?> ShowExportToKmlDialogAsync(ExportToKmlDialogViewModel dialog) =>
            Task.FromResult<ExportToKmlDialogResult?>(null);

        internal Task<bool> ShowEditPointLabelsDialogAsync(EditPointLabelsDialogViewModel dialog) =>
            Task.FromResult(false);

        internal Task<bool> ShowPointListDialogAsync(PointListDialogViewModel dialog) =>
            Task.FromResult(false);

        internal Task<bool> ShowBuildingPadDialogAsync(BuildingPadDialogViewModel dialog) =>
            Task.FromResult(false);

        internal Task<bool> ShowAdjoiningParcelDialogAsync(AdjoiningParcelDialogViewModel dialog) =>
            Task.FromResult(false);

        internal Task<bool> ShowAlignParcelToMonumentsDialogAsync(AlignParcelToMonumentsDialogViewModel dialog) =>
            Task.FromResult(false);

        internal Task<bool> ShowAdjustParcelDialogAsync(AdjustParcelDialogViewModel dialog) =>
            Task.FromResult(false);

        internal Task<ImportTopoPointsDialogResult?> ShowImportTopoPointsDialogAsync(ImportTopoPointsDialogViewModel dialog) =>
            Task.FromResult<ImportTopoPointsDialogResult?>(null);

        internal Task<string?> ShowPointGroupSelectorDialogAsync(PointGroupSelectorDialogViewModel dialog) =>
            Task.FromResult<string?>(null);

        internal Task<ViewTin3dDialogResult?> ShowViewTin3dDialogAsync2(ViewTin3dDialogViewModel dialog) =>
            Task.FromResult<ViewTin3dDialogResult?>(null);

        /// <summary>
        /// A completed Task with no result. The scene is not displayed or read.
        /// </summary>
        internal Task ShowViewTin3dSceneAsync(ViewTin3dScene scene) =>
            Task.CompletedTask;

        internal Task<RaindropDialogResult?> ShowRaindropDialogAsync(RaindropDialogViewModel dialog) =>
            Task.FromResult<RaindropDialogResult?>(null);

        internal Task<BdryEncoderDialogResult?> ShowBdryEncoderDialogAsync(BdryEncoderDialogViewModel dialog) =>
            Task.FromResult<BdryEncoderDialogResult?>(null);

        internal Task<SideshotEncoderDialogResult?> ShowSideshotEncoderDialogAsync(SideshotEncoderDialogViewModel dialog) =>
            Task.FromResult<SideshotEncoderDialogResult?>(null);

        internal Task<Export2CadDialogResult?> ShowExport2CadDialogAsync2(Export2CadDialogViewModel dialog) =>
            Task.FromResult<Export2CadDialogResult?>(null);

        internal Task<ImportDwgDxfDialogResult?> ShowImportDwgDxfDialogAsync(ImportDwgDxfDialogViewModel dialog) =>
            Task.FromResult<ImportDwgDxfDialogResult?>(null);

        internal Task<TechDescBoundaryDialogResult?> ShowTechDescBoundaryDialogAsync(TechDescBoundaryDialogViewModel dialog) =>
            Task.FromResult<TechDescBoundaryDialogResult?>(null);

        internal Task<LotDescriptionDialogResult?> ShowLotDescriptionDialogAsync(LotDescriptionDialogViewModel dialog) =>
            Task.FromResult<LotDescriptionDialogResult?>(null);

        internal Task<bool> ShowLotReportResultantViewerDialogAsync(LotReportComplexResultantViewerDialogViewModel dialog) =>
            Task.FromResult(false);

        internal Task<bool> ShowLotReportComplexDialogAsync(LotReportComplexDialogViewModel dialog) =>
            Task.FromResult(false);

        internal Task<CreateTdTableComplexDialogResult?> ShowCreateTdTableComplexDialogAsync(CreateTdTableComplexDialogViewModel dialog) =>
            Task.FromResult<CreateTdTableComplexDialogResult?>(null);

        internal Task<TabularTechDescDialogResult?> ShowTabularTechDescDialogAsync(TabularTechDescDialogViewModel dialog) =>
            Task.FromResult<TabularTechDescDialogResult?>(null);

        internal Task<GenerateEtdDialogResult?> ShowGenerateEtdDialogAsync(GenerateEtdDialogViewModel dialog) =>
            Task.FromResult<GenerateEtdDialogResult?>(null);

        internal Task CompleteDialogRequestAsync(ExportCompletionOptions options) =>
            Task.CompletedTask;

        internal Task<SurveyReturnsDialogResult?> ShowSurveyReturnsDialogAsync(SurveyReturnsDialogViewModel dialog) =>
            Task.FromResult<SurveyReturnsDialogResult?>(null);

        /// <summary>
        /// The bool? gives three states. Null is returned here, which is distinct from both true
        /// and false.
        /// </summary>
        internal Task<bool?> ShowOneProcessWorkflowDialogAsync(OneProcessWorkflowDialogViewModel dialog) =>
            Task.FromResult<bool?>(null);

        internal Task<SubdivisionComplianceDialogResult?> ShowSubdivisionComplianceDialogAsync(SubdivisionComplianceDialogViewModel dialog) =>
            Task.FromResult<SubdivisionComplianceDialogResult?>(null);

        internal Task ShowAuditReportDrawingDialogAsync(AuditReportDrawingDialogViewModel dialog) =>
            Task.CompletedTask;

        internal Task<MultiSketchPlanDialogResult?> ShowMultiSketchPlanDialogAsync(MultiSketchPlanDialogViewModel dialog) =>
            Task.FromResult<MultiSketchPlanDialogResult?>(null);

        internal Task<NarrativeTechnicalDescriptionDialogResult?> ShowNarrativeTechDescDialogAsync(NarrativeTechnicalDescriptionDialogViewModel dialog) =>
            Task.FromResult<NarrativeTechnicalDescriptionDialogResult?>(null);

        internal Task<NarrativeTechnicalDescriptionDialogResult?> ShowNarrativeTdConformanceDialogAsync(NarrativeTdComplexConformanceDialogViewModel dialog) =>
            Task.FromResult<NarrativeTechnicalDescriptionDialogResult?>(null);

        internal Task<LdcReconstructionDialogResult?> ShowLdcReconstructionDialogAsync(LdcReconstructionDialogViewModel dialog) =>
            Task.FromResult<LdcReconstructionDialogResult?>(null);

        internal Task ShowStandaloneLicenseDialogAsync(StandaloneLicenseDialogViewModel dialog) =>
            Task.CompletedTask;

        internal Task ShowLicenseDashboardAsync(LicenseDashboardViewModel dialog) =>
            Task.CompletedTask;

        internal Task ShowStandaloneLicenseStatusDialogAsync(StandaloneLicenseStatusDialogViewModel dialog) =>
            Task.CompletedTask;

        /// <summary>
        /// Returns the None member, so a reminder never yields a follow-up choice by default.
        /// </summary>
        internal Task<LicenseStartupReminderResult> ShowLicenseStartupReminderAsync(ReminderMessage reminder) =>
            Task.FromResult(LicenseStartupReminderResult.None);

        internal Task<bool> ShowRiverWaterBodyDialogAsync(RiverWaterBodyDialogViewModel dialog) =>
            Task.FromResult(false);

        internal Task<TinMeshSelectionResult?> ShowTinMeshSelectorDialogAsync(TinMeshSelectorDialogViewModel dialog) =>
            Task.FromResult<TinMeshSelectionResult?>(null);

        internal Task ShowTinEditorDialogAsync(TinEditorDialogViewModel dialog) =>
            Task.CompletedTask;

        internal Task<Create3DPointGridDialogResult?> ShowCreate3DPointGridDialogAsync2(Create3DPointGridDialogViewModel dialog) =>
            Task.FromResult<Create3DPointGridDialogResult?>(null);

        /// <summary>
        /// These parameterless getters each complete with null, meaning no path, folder, layer,
        /// command or unit name is supplied.
        /// </summary>
        internal Task<string?> GetFilePathAsync() =>
            Task.FromResult<string?>(null);

        internal Task<string?> GetFolderPathAsync() =>
            Task.FromResult<string?>(null);

        internal Task<string?> GetLayerNameAsync() =>
            Task.FromResult<string?>(null);

        internal Task<string?> GetCommandNameAsync() =>
            Task.FromResult<string?>(null);

        internal Task<string?> GetUnitNameAsync() =>
            Task.FromResult<string?>(null);

        internal Task<bool> ShowCustomAttributesDialogAsync(SeltaNoCustomAttributesDialogViewModel dialog) =>
            Task.FromResult(false);

        internal Task<BlockAttributeEditorResult?> ShowBlockAttributeEditorAsync(BlockAttributeEditorDialogViewModel dialog) =>
            Task.FromResult<BlockAttributeEditorResult?>(null);

        internal Task<NodJsonImportDialogResult?> ShowNodJsonImportDialogAsync(NodJsonImportDialogViewModel dialog) =>
            Task.FromResult<NodJsonImportDialogResult?>(null);

        internal Task<ImportStakePointsDialogResult?> ShowImportStakePointsDialogAsync(ImportStakePointsDialogViewModel dialog) =>
            Task.FromResult<ImportStakePointsDialogResult?>(null);

        internal Task<string?> GetProjectNameAsync() =>
            Task.FromResult<string?>(null);

        internal Task<string?> GetDescriptionTextAsync() =>
            Task.FromResult<string?>(null);

        /// <summary>
        /// Does not echo the input back. Any value resolves to null.
        /// </summary>
        internal Task<string?> ResolveNameAsync(string value) =>
            Task.FromResult<string?>(null);

        internal Task<string?> GetSelectedTextAsync() =>
            Task.FromResult<string?>(null);

        /// <summary>
        /// Same behaviour as GetEmptyStringListAsync: an empty array, never null.
        /// </summary>
        internal Task<IReadOnlyList<string>> GetNoStringItemsAsync() =>
            Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

        /// <summary>
        /// Both pair handlers complete without storing or applying anything.
        /// </summary>
        internal Task ApplyStringPairAsync(string first, string second) =>
            Task.CompletedTask;

        internal Task RecordStringPairAsync(string first, string second) =>
            Task.CompletedTask;

        /// <summary>
        /// Rejects any pair, including two identical or empty strings.
        /// </summary>
        internal Task<bool> ValidateStringPairAsync(string first, string second) =>
            Task.FromResult(false);

        /// <summary>
        /// No-op. The help index, drawing and text arguments are not touched.
        /// </summary>
        internal Task ApplyEditSessionAsync(CommandHelpIndex helpIndex, string text) =>
            Task.CompletedTask;

        internal Task ApplyPointSelectionAsync(CadDrawing drawing, string text) =>
            Task.CompletedTask;

        /// <summary>
        /// These four resolvers ignore their input and complete with null.
        /// </summary>
        internal Task<string?> ResolveLabelAsync(string value) =>
            Task.FromResult<string?>(null);

        internal Task<string?> ResolveTitleAsync(string value) =>
            Task.FromResult<string?>(null);

        internal Task<string?> ResolveHeadingAsync(string value) =>
            Task.FromResult<string?>(null);

        internal Task<string?> ResolveNoteAsync(string value) =>
            Task.FromResult<string?>(null);

        /// <summary>
        /// (1, 1) leaves both axes unscaled when used as a multiplier.
        /// </summary>
        internal (float, float) GetDefaultScaleFactors() => (1f, 1f);

        /// <summary>
        /// Empty body, because the cache keeps no pending state to clear.
        /// </summary>
        internal void ClearPendingState()
        {
        }

        /// <summary>
        /// Delegates entirely to CadLineWeight.ToDisplayString, so the label format matches
        /// CreateCadLineWeightOption's first argument for the same weight.
        /// </summary>
        internal string GetLineWeightLabel(int weight) =>
            CadLineWeight.ToDisplayString(weight);

        /// <summary>
        /// Passes the name as both of the first two constructor arguments, with null third and 1
        /// last. CreateCadOptionWithLayer differs by passing null second and a resolved key third.
        /// </summary>
        internal CadOptionItem CreateCadOption(string name) =>
            new CadOptionItem(name, name, null, 1d);

        internal CadOptionItem CreateCadOptionWithLayer(string name) =>
            new CadOptionItem(name, null, ResolveLabelKey(name), 1d);

        /// <summary>
        /// The first argument is the same display string GetLineWeightLabel produces, and the last
        /// comes from GetLineWeightScale(weight) instead of the fixed 1 used by the other two
        /// factories.
        /// </summary>
        internal CadOptionItem CreateCadLineWeightOption(int weight) =>
            new CadOptionItem(CadLineWeight.ToDisplayString(weight), null, StringTable.LineWeightLabelKey(), GetLineWeightScale(weight));

        /// <summary>
        /// Returns group.Items as is, with no filtering or sorting. GetToolbarGroupCommands returns
        /// the same sequence.
        /// </summary>
        internal IEnumerable<ToolbarCommandItemViewModel> GetToolbarGroupItems(ToolbarGroupViewModel group) =>
            group.Items;

        /// <summary>
        /// This and GetToolbarLayoutSortKey both return layout.Order, so sorting by either key
        /// gives the same sequence.
        /// </summary>
        internal int GetToolbarGroupOrder(ToolbarGroupLayout layout) =>
            layout.Order;

        internal int GetToolbarLayoutSortKey(ToolbarGroupLayout layout) =>
            layout.Order;

        internal IEnumerable<ToolbarCommandItemViewModel> GetToolbarGroupCommands(ToolbarGroupViewModel group) =>
            group.Items;

        /// <summary>
        /// True only for a toggle button whose CommandName equals one StringTable entry. The ==
        /// comparison is ordinal and case-sensitive, so a command name that differs only in letter
        /// case does not match.
        /// </summary>
        internal bool IsToggleCommandActive(ToolbarCommandItemViewModel item) =>
            item.IsToggleButton && item.CommandName == StringTable.GetString16719();

        /// <summary>
        /// This and GetToolbarGroupDisplayOrder both return group.Order unchanged.
        /// </summary>
        internal int GetToolbarGroupViewOrder(ToolbarGroupViewModel group) =>
            group.Order;

        internal int GetToolbarGroupDisplayOrder(ToolbarGroupViewModel group) =>
            group.Order;

        /// <summary>
        /// The layout comes from the group's own ToLayout.
        /// </summary>
        internal ToolbarGroupLayout GetToolbarGroupLayout(ToolbarGroupViewModel group) =>
            group.ToLayout();

        /// <summary>
        /// Wraps the checklist item in a new view model on each call, so repeated calls yield
        /// distinct instances.
        /// </summary>
        internal CloudSyncChecklistItemViewModel CreateCloudSyncChecklistItem(ChecklistItem item) =>
            new CloudSyncChecklistItemViewModel(item);

        /// <summary>
        /// The eight coordinate accessors read only PreciseX or PreciseY of the point they are
        /// given. Which point the caller passes decides the value, not the accessor's ordinal name.
        /// </summary>
        internal double GetFirstPreciseX(ScPoint point) => point.PreciseX;

        internal double GetFirstPreciseY(ScPoint point) => point.PreciseY;

        internal double GetSecondPreciseX(ScPoint point) => point.PreciseX;

        internal double GetSecondPreciseY(ScPoint point) => point.PreciseY;

        internal double GetThirdPreciseX(ScPoint point) => point.PreciseX;

        internal double GetThirdPreciseY(ScPoint point) => point.PreciseY;

        internal double GetFourthPreciseX(ScPoint point) => point.PreciseX;

        internal double GetFourthPreciseY(ScPoint point) => point.PreciseY;

        /// <summary>
        /// The value is whatever TextAnnotationTools.FormatTexts returns for these entities.
        /// </summary>
        internal int FormatTexts(TextAnnotationTools tools, CadDrawing drawing, IEnumerable<ScEntity> entities) =>
            tools.FormatTexts(drawing, entities);

        /// <summary>
        /// Concatenates prefix, count and suffix with no separator beyond what the strings contain.
        /// For a count of 3 the result is the prefix, then "3", then the suffix. The number is
        /// formatted with the current culture.
        /// </summary>
        internal string BuildLineWeightMessage(int count) =>
            $"{StringTable.LineWeightMessagePrefix()}{count}{StringTable.LineWeightMessageSuffix()}";

        /// <summary>
        /// The value is whatever TextAnnotationTools.ApplyCaseStyleToTexts returns.
        /// </summary>
        internal int ApplyCaseStyleToTexts(TextAnnotationTools tools, CadDrawing drawing, IEnumerable<ScEntity> entities) =>
            tools.ApplyCaseStyleToTexts(drawing, entities);

        /// <summary>
        /// Shares the suffix with BuildLineWeightMessage and differs only in its prefix.
        /// </summary>
        internal string BuildSecondaryLineWeightMessage(int count) =>
            $"{StringTable.SecondaryLineWeightMessagePrefix()}{count}{StringTable.LineWeightMessageSuffix()}";

        /// <summary>
        /// Layer match is ordinal and ignores case. LayerName must be non-null for Equals to be
        /// called.
        /// </summary>
        internal bool IsPolylineOnLayer(ScPolyline polyline) =>
            polyline.LayerName.Equals(StringTable.PolylineLayerName(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Both named files must exist directly in the folder. The &amp;&amp; short-circuits, so
        /// the second file is not checked when the first is missing. File.Exists yields false, not
        /// an exception, for a path it cannot resolve.
        /// </summary>
        internal bool HasRequiredProjectFiles(string folder) =>
            File.Exists(Path.Combine(folder, StringTable.RequiredProjectFileName())) &&
            File.Exists(Path.Combine(folder, StringTable.RequiredProjectSecondFileName()));

        /// <summary>
        /// A plain type test, so a null entity gives false.
        /// </summary>
        internal bool IsPolylineEntity(ScEntity entity) => entity is ScPolyline;

        /// <summary>
        /// A row counts as having data if any one of its seven text fields holds a non-whitespace
        /// character. A row with every field null, empty or blank gives false.
        /// </summary>
        internal bool HasBoundaryRowData(OneProcessWorkflowBoundaryTdRow row) =>
            !string.IsNullOrWhiteSpace(row.From) ||
            !string.IsNullOrWhiteSpace(row.To) ||
            !string.IsNullOrWhiteSpace(row.Ns) ||
            !string.IsNullOrWhiteSpace(row.Degrees) ||
            !string.IsNullOrWhiteSpace(row.Minutes) ||
            !string.IsNullOrWhiteSpace(row.Ew) ||
            !string.IsNullOrWhiteSpace(row.Distance);

        /// <summary>
        /// Copies the same seven fields one to one, with no trimming or validation, so blank or
        /// malformed values pass through unchanged.
        /// </summary>
        internal TechDescBoundaryLineRow ToBoundaryLineRow(OneProcessWorkflowBoundaryTdRow row) =>
            new TechDescBoundaryLineRow
            {
                From = row.From,
                To = row.To,
                Ns = row.Ns,
                Degrees = row.Degrees,
                Minutes = row.Minutes,
                Ew = row.Ew,
                Distance = row.Distance,
            };

        internal string PassThroughText(string text) => text;

        /// <summary>
        /// Returns 0 whatever the text is. GetDefaultCount does the same.
        /// </summary>
        internal int GetDefaultIndex(string text) => 0;

        /// <summary>
        /// Negates Success, so a result reporting success gives false.
        /// </summary>
        internal bool IsFailedResult(MeasurementResult result) => !result.Success;

        /// <summary>
        /// The whitespace test runs first, so File.Exists is not reached for a null or blank path.
        /// </summary>
        internal bool IsExistingFilePath(string path) =>
            !string.IsNullOrWhiteSpace(path) && File.Exists(path);

        internal bool HasNonWhitespaceText(string text) => !string.IsNullOrWhiteSpace(text);

        internal string PassThroughPath(string path) => path;

        internal int GetDefaultCount(string text) => 0;

        internal string PassThroughName(string name) => name;

        internal string GetXDataStringValue(CadXDataItem item) => item.StringValue;

        internal bool IsNonBlankText(string text) => !string.IsNullOrWhiteSpace(text);

        internal bool IsNonBlankValue(string value) => !string.IsNullOrWhiteSpace(value);

        /// <summary>
        /// Both conditions must hold. The layer name must match ignoring case, and there must be at
        /// least two vertices, so a one-vertex polyline on the right layer is rejected.
        /// </summary>
        internal bool IsPolylineOnBoundaryLayer(ScPolyline polyline) =>
            polyline.LayerName.Equals(StringTable.BoundaryLayerName(), StringComparison.OrdinalIgnoreCase) &&
            polyline.Vertices.Count >= 2;

        /// <summary>
        /// Passes the row's four values positionally, in the order Station, Foresight, Angle,
        /// Distance, and fills the last two snapshot arguments with empty strings.
        /// </summary>
        internal TraverseEditorRowSnapshot ToTraverseRowSnapshot(OneProcessWorkflowTraverseRow row) =>
            new TraverseEditorRowSnapshot(row.Station, row.Foresight, row.Angle, row.Distance, string.Empty, string.Empty);

        /// <summary>
        /// Only these four snapshot fields are checked. The two trailing values that
        /// ToTraverseRowSnapshot sets to empty do not affect the result.
        /// </summary>
        internal bool HasTraverseRowData(TraverseEditorRowSnapshot row) =>
            !string.IsNullOrWhiteSpace(row.StationOccupied) ||
            !string.IsNullOrWhiteSpace(row.StationObserved) ||
            !string.IsNullOrWhiteSpace(row.Azimuth) ||
            !string.IsNullOrWhiteSpace(row.Distance);

        /// <summary>
        /// Returns one more than the integer found between offset 5 and the first closing bracket,
        /// or 0 when the prefix, bracket or number is missing. The +1 keeps 0 free to mean "no
        /// match".
        /// </summary>
        internal int ParseBracketedIndex(string text)
        {
            // The prefix test ignores case, so a differently cased prefix is still accepted.
            if (text.StartsWith(StringTable.BracketedIndexPrefix(), StringComparison.OrdinalIgnoreCase))
            {
                // Searches the whole string for the first ']', not just the part after the prefix.
                var closingIndex = text.IndexOf(']', StringComparison.Ordinal);
                // Digits are read from fixed offset 5 up to the bracket. Requiring closingIndex >
                // 5 guarantees at least one character to parse. TryParse fails, returning 0, on
                // non-digits or a value too large for int.
                if (closingIndex > 5 &&
                    int.TryParse(text.AsSpan(5, closingIndex - 5), NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
                {
                    // Example: if characters 5–6 are "12" and ']' sits at 7, the parsed value is
                    // 12 and the result is 13. A parsed "-1" gives 0, which matches the no-match
                    // result.
                    return index + 1;
                }
            }

            // Reached when the prefix is absent, no bracket follows offset 5, or the text there is
            // not an integer.
            return 0;
        }

        /// <summary>
        /// Uses TinSurfaceService's try pattern. An entity it does not recognise yields null rather
        /// than an exception.
        /// </summary>
        internal SurveyPoint? GetTinSurveyPoint(ScEntity entity) =>
            TinSurfaceService.TryGetSurveyPoint(entity, out var point) ? point : null;

        /// <summary>
        /// A point qualifies only if it is non-null, marked Tinable and has a non-blank PointGroup.
        /// A tinable point with no group is excluded.
        /// </summary>
        internal bool IsTinablePoint(SurveyPoint? point) =>
            point != null && point.Tinable && !string.IsNullOrWhiteSpace(point.PointGroup);
    }
}
