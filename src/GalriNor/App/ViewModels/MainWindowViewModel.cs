/*
 * Builds the main window's view model in one constructor. It creates the drawing, import, export,
 * report, GNSS and licensing services, seeds each bound status and panel field with a default, and
 * points each dialog and file-picker field at a method on the shared DelegateCache instance. It
 * then resolves the optional injected handlers against built-in fallbacks, loads the saved
 * AppSettings, normalizes the theme, toolbar, plot style and location values, and saves them back.
 * Finally it binds to the active document's engine and command objects, subscribes to document and
 * overlay events, creates the relay commands, and runs the refresh calls that fill tabs, ports,
 * toolbars and recent-file menus. Later blocks read fields that earlier blocks set, so the order
 * of the blocks matters.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Alignment;
using App.BluetoothTransfer;
using App.LotAdjustment;
using App.Validation;
using BaselineProcessing;
using Boundary;
using CadImport;
using Checks;
using CloudSync;
using CloudSyncDialogs;
using Core;
using LicenseGuard;
using Localization;
using ParcelImport;
using Platform;
using PlatformLaunchers;
using Subdivision;
using GalriNor.App.CAD.Models;
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using GalriNor.App.Services.Commands;
using GalriNor.App.Services.Project;
using GalriNor.App.Services.Terrain;
using TextFinding;
using TiePoints;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Get-only, so it is assigned once, after locationProjectionService exists.
    /// RefreshLocationProviders and the StatusChanged and OverlayChanged subscriptions near the end
    /// of the constructor come after that assignment, so its creation has to stay ahead of them.
    /// </summary>
    private LocationOverlayController LocationOverlay { get; }
    private int activeTabIndex;
    private AppPaths appPathService;
    private AppSettings appSettings;
    /// <summary>
    /// Nullable cancellation source that the constructor leaves null, so any code that cancels or
    /// disposes it has to handle the null case first.
    /// </summary>
    private System.Threading.CancellationTokenSource? autoOverlayCancellation;
    private BlockLibrary blocks;
    private TransmittalBuilder transmittalBuilder;
    private ClosedPolylineCache closedPolylineCache;
    private string cloudAccount;
    private CloudProjectService cloudProjectService;
    /// <summary>
    /// Nullable Action callbacks like this one are not assigned by the constructor, so they start
    /// null and every invocation needs a null check or a null-conditional call.
    /// </summary>
    private System.Action? commandCompleted;
    private CadCommandDispatcher commandDispatcher;
    private EtdPackageBuilder etdPackageBuilder;
    private SolarSessionService solarSessionService;
    private CloudFolderValidator cloudFolderValidator;
    private ConformanceReportGenerator conformanceReportGenerator;
    private DlsdXmlExporter dlsdXmlExporter;
    private DocumentManager documentService;
    /// <summary>
    /// Starts from a StringTable default, then is replaced by ResolvePlotStyleTableName applied to
    /// the saved name and written back into AppSettings before the single settings save.
    /// </summary>
    private string plotStyleTableName;
    /// <summary>
    /// Follows the same pattern as autoOverlayCancellation and is null after construction.
    /// </summary>
    private System.Threading.CancellationTokenSource? dwgImportCancellation;
    private OrthophotoImporter orthophotoImporter;
    private GnssDemoRunner gnssDemoRunner;
    /// <summary>
    /// Holds the license gate chosen at construction: the licenseGate argument, else the
    /// projectServices bundle, else a new LicenseGate built over printer.
    /// </summary>
    private ILicenseGate exportWorker;
    private CommandHelpIndex commandHelpIndex;
    private LotDescriptionService lotDescriptionService;
    private GnssCadExporter gnssProjectImporter;
    private SignatoryStore signatoryStore;
    private LayerMappingLoader layerMappingLoader;
    private DemoDrawingBuilder demoDrawingBuilder;
    private bool isDirty;
    private bool isToolbarDockPreviewVisible;
    private bool isLoading;
    private bool isLocationPanelPlaced;
    private bool isRefreshing;
    private bool isSketchFloatBarPlaced;
    private bool isToolbarVisible;
    private LabelSettings labelStyle;
    private long lastCloudStatusTimestamp;
    private CadHost cadHost;
    private EntityCounter entityCounter;
    private ToolbarLayoutProvider layoutMapper;
    private RtklibInstallChecker rtklibInstallChecker;
    private SketchPlanBuilder sketchPlanBuilder;
    /// <summary>
    /// Filled with exactly two StringTable entries. The default selectedLocationProvider is the
    /// first of them, so the selection starts on a value the list contains.
    /// </summary>
    private ObservableCollection<string> locationModeOptions;
    private GeoProjector locationProjectionService;
    private TopoPointImporter topoPointImporter;
    private TiePointStore tiePointStore;
    private EntityCollections entityCollections;
    private System.Action? objectPropertiesChanged;
    private System.Action? onUndoRequested;
    private ColorPalette palette;
    private RecentFileList recentFileList;
    private int pendingOperationCount;
    private EntityPicker picker;
    private CadEntityImporter cadEntityImporter;
    private LayerStateService layerStateService;
    /// <summary>
    /// LicenseService instance that both the fallback LicenseGate and the fallback StartupReminder
    /// receive, so when neither is injected they work over the same instance.
    /// </summary>
    private LicenseService printer;
    private FileExplorerLauncher fileExplorerLauncher;
    private ProjectStore projectRecords;
    private ExplorerLauncher explorerLauncher;
    private System.Action? redrawRequested;
    /// <summary>
    /// Null after construction, like the other two cancellation sources.
    /// </summary>
    private System.Threading.CancellationTokenSource? tinGenerationCancellation;
    /// <summary>
    /// StartupReminder taken from the startupReminder argument, or built over printer with two
    /// callbacks into this view model.
    /// </summary>
    private StartupReminder reportWorker;
    private ProfileStore profileStore;
    private SeltaNoProjectService seltaNoProjectService;
    private GnssProjectStore gnssProjectStore;
    private SettingsStore settingsStore;
    /// <summary>
    /// Shutdown permission handler. When none is injected it is a ShutdownCoordinator over
    /// appLifecycleHandler, which is why that field is resolved first.
    /// </summary>
    private IPermissionHandler shutdownPermissionHandler;
    private ReportPathBuilder reportPathBuilder;
    private DxfExporter dxfExporter;
    /// <summary>
    /// Holds only the injected storage service and stays null when none is passed. The storage in
    /// actual use is projectStorage, which prefers this value and otherwise comes from the
    /// settings-based factory.
    /// </summary>
    private IProjectStorageService? storageService;
    private TraverseDrawingBuilder traverseDrawingBuilder;
    private ProjectTemplateStore projectTemplateStore;
    private SettingAlongBoundaryExporter settingAlongBoundaryExporter;
    private SurveyReturnsPipeline surveyReturnsPipeline;
    private MapDataDownloader mapDataDownloader;
    private TinView3dService tinService;
    private GnssReportExporter gnssReportExporter;
    private ParcelReportChecker parcelReportChecker;
    private ILifecycleHandler appLifecycleHandler;
    private BoundaryPolylineBuilder boundaryPolylineBuilder;
    private TextFinder textFinder;
    /// <summary>
    /// Left null by the constructor, unlike the many dialog delegates it assigns.
    /// </summary>
    private System.Func<System.Threading.Tasks.Task<bool>>? confirmExitApplicationAsync;
    private PlotStyleStore plotStyleStore;

    /// <summary>
    /// Every parameter defaults to null, and each has a fallback in the body. lifecycleHandler
    /// falls back to BackNavigation.Current and permissionHandler to a ShutdownCoordinator.
    /// licenseService and startupReminder fall back to new instances, licenseGate to
    /// projectServices and then a new LicenseGate, and projectStorageService to
    /// ProjectStorageServiceFactory. projectServices has no fallback of its own; it only matters as
    /// a candidate gate.
    /// </summary>
    public MainWindowViewModel(
        ILifecycleHandler lifecycleHandler = null,
        IPermissionHandler permissionHandler = null,
        ProjectServiceBundle projectServices = null,
        ILicenseGate licenseGate = null,
        LicenseService licenseService = null,
        StartupReminder startupReminder = null,
        IProjectStorageService projectStorageService = null)
    {
        // Services are constructed directly, many with null for every argument, and none of these
        // calls reads appSettings, which is still unloaded here. The documentService made first
        // supplies the active document whose engine, input controller, grip service and command
        // line are read after the settings step.
        documentService = new DocumentManager();
        seltaNoProjectService = new SeltaNoProjectService();
        projectRecords = new ProjectStore(null);
        // The dispatcher comes from AppCommandFactory instead of a plain constructor call.
        commandDispatcher = AppCommandFactory.CreateCommandDispatcher();
        cadHost = new CadHost();
        dxfExporter = new DxfExporter();
        cadEntityImporter = new CadEntityImporter();
        traverseDrawingBuilder = new TraverseDrawingBuilder();
        settingAlongBoundaryExporter = new SettingAlongBoundaryExporter();
        closedPolylineCache = new ClosedPolylineCache();
        textFinder = new TextFinder();
        settingsStore = new SettingsStore();
        // The help index is built through its CreateDefault factory.
        commandHelpIndex = CommandHelpIndex.CreateDefault();
        // This value lasts only until the settings step. There it is replaced by the injected
        // storage service or the factory's choice, so nothing between here and the settings load
        // should depend on it.
        projectStorage = new WindowsProjectStorageService();
        layoutMapper = new ToolbarLayoutProvider();
        plotStyleStore = new PlotStyleStore(null);
        profileStore = new ProfileStore(null);
        signatoryStore = new SignatoryStore(null);
        picker = new EntityPicker(null);
        tiePointStore = new TiePointStore(null);
        solarSessionService = new SolarSessionService();
        orthophotoImporter = new OrthophotoImporter();
        mapDataDownloader = new MapDataDownloader();
        topoPointImporter = new TopoPointImporter(null, null, null);
        layerMappingLoader = new LayerMappingLoader(null);
        tinService = new TinView3dService();
        layerStateService = new LayerStateService();
        blocks = new BlockLibrary();
        entityCollections = new EntityCollections();
        labelStyle = new LabelSettings();
        conformanceReportGenerator = new ConformanceReportGenerator(null, null);
        boundaryPolylineBuilder = new BoundaryPolylineBuilder();
        entityCounter = new EntityCounter();
        reportPathBuilder = new ReportPathBuilder();
        appPathService = new AppPaths();
        cloudFolderValidator = new CloudFolderValidator();
        palette = new ColorPalette();
        projectTemplateStore = new ProjectTemplateStore();
        dlsdXmlExporter = new DlsdXmlExporter();
        etdPackageBuilder = new EtdPackageBuilder(null, null, null, null);
        transmittalBuilder = new TransmittalBuilder(null, null, null, null);
        surveyReturnsPipeline = new SurveyReturnsPipeline(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
        sketchPlanBuilder = new SketchPlanBuilder();
        lotDescriptionService = new LotDescriptionService(null, null, null);
        parcelReportChecker = new ParcelReportChecker();
        // Must exist before explorerLauncher is built, because that launcher wraps this instance.
        fileExplorerLauncher = new FileExplorerLauncher();
        gnssProjectStore = new GnssProjectStore();
        gnssProjectImporter = new GnssCadExporter();
        gnssReportExporter = new GnssReportExporter();
        rtklibInstallChecker = new RtklibInstallChecker();
        gnssDemoRunner = new GnssDemoRunner(null);
        demoDrawingBuilder = new DemoDrawingBuilder();
        locationProjectionService = new GeoProjector();

        // Display strings start from StringTable defaults so bindings have text before any
        // document or setting is applied. The toolbar profile and size, plot style table, COM
        // port, baud rate, Wi-Fi host and port, and sketchpad position set in this block are
        // overwritten from AppSettings once it is loaded.
        drawingNameValue = StringTable.PreviousPlotSettingsKey();
        mainWindowTitle = StringTable.DefaultPendingPath();
        statusTextValue = StringTable.DefaultLastDirectory();
        dwgDxfImportProgressTitle = StringTable.DefaultLastFileName();
        // Fields with no StringTable default get string.Empty rather than null, so bindings read a
        // blank value.
        dwgDxfImportProgressFileName = string.Empty;
        dwgDxfImportProgressStage = StringTable.DefaultErrorMessage();
        dwgDxfImportProgressMessage = StringTable.DefaultTitleText();
        dwgDxfImportProgressEntityText = string.Empty;
        // Both progress indicators, this one and the auto-overlay one below, start indeterminate
        // because no total is known before an import or download runs.
        isDwgDxfImportProgressIndeterminate = true;
        autoOverlayProgressStatusText = StringTable.DefaultImportStatus();
        autoOverlayProgressDetailText = string.Empty;
        isAutoOverlayProgressIndeterminate = true;
        coordinateText = StringTable.DefaultCoordinateText();
        zoomText = StringTable.DefaultReportPath();
        selectedCountText = StringTable.DefaultSelectedCountText();
        cloudSyncStatusText = StringTable.DefaultCloudSyncStatusText();
        activeToolText = StringTable.DefaultActiveToolText();
        entityCountText = StringTable.DefaultClientName();
        layerStatusText = StringTable.DefaultLayerStatusText();
        colorStatusText = StringTable.DefaultColorStatusText();
        lineTypeStatusText = StringTable.DefaultLineTypeStatusText();
        draftingModesStatusText = StringTable.DefaultCommandPrompt();
        selectedLayerNameValue = StringTable.DefaultDimensionText();
        selectedColorNameValue = StringTable.DefaultPropertyValue();
        selectedLineTypeNameValue = StringTable.DefaultFontName();
        selectedLineWeightNameValue = StringTable.DefaultPropertyValue();
        // The command panel starts docked right with a history width of 900 and a height of 260,
        // in whatever units the view binds these values to.
        isCommandPanelDockedRight = true;
        commandPanelHistoryWidth = 900d;
        commandPanelHeight = 260d;
        // The sketchpad starts 18 from the left and top. The saved position replaces this after
        // the settings load, clamped to 0 or more.
        sketchpadPanelLeft = 18d;
        sketchpadPanelTop = 18d;
        // The default sketch color is the value of the first sketch swatch, which lets the swatch
        // lookup near the end of the constructor find a matching option.
        selectedSketchColor = StringTable.SketchColorValue1();
        // Sketch defaults: stroke thickness 3, opacity 1 (fully opaque) and text height 2.5.
        sketchThickness = 3d;
        sketchOpacity = 1d;
        sketchTextHeight = 2.5;
        sketchNotes = StringTable.DefaultSketchNotes();
        selectedSketchStyle = StringTable.DefaultSketchSource();
        // The floating sketch bar uses the same 18 by 18 start offset as the sketchpad panel.
        // Unlike the sketchpad, it is not read back from settings in this constructor.
        sketchFloatBarLeft = 18d;
        sketchFloatBarTop = 18d;
        selectedToolbarProfile = StringTable.DefaultDrawingName();
        selectedToolbarSize = StringTable.DefaultDrawingPath();
        plotStyleTableName = StringTable.DefaultDrawingUnits();
        // The provider and icon defaults are the first entries of locationModeOptions and
        // locationIconOptions, which are built later in the constructor.
        selectedLocationProvider = StringTable.LocationModeOption1();
        selectedLocationIcon = StringTable.LocationIconOption1();
        selectedLocationProjectionDatum = string.Empty;
        selectedLocationProjectionZone = string.Empty;
        selectedLocationComPort = string.Empty;
        // 9600 is both this default and the fallback used when the saved baud rate is not one of
        // the four offered rates.
        selectedLocationBaudRateValue = 9600;
        // The StringTable host is also the fallback used when the saved Wi-Fi host is blank.
        locationWifiHostValue = StringTable.DefaultLocationWifiHost();
        locationWifiPortValue = string.Empty;
        locationStatusText = StringTable.DefaultPageSize();
        locationCoordinateReadout = string.Empty;
        cloudAccount = string.Empty;

        // Each user interaction the view model needs, such as file pickers, dialogs,
        // confirmations, messages and external launches, is held in a delegate field that points
        // at a method on DelegateCache.Instance. The view model calls these fields rather than the
        // dialog code, so these pairings decide which method runs for each prompt. Reassigning a
        // field changes the behaviour of that one prompt only.
        pickDxfFileAsync = DelegateCache.Instance.PromptForText;
        pickImportDxfFileAsync = DelegateCache.Instance.PromptForFilePath;
        pickExportDxfFileAsync = DelegateCache.Instance.PromptForName;
        pickImportDwgDxfFileAsync = DelegateCache.Instance.PromptForSavePath;
        pickExportDwgDxfFileAsync = DelegateCache.Instance.PromptForExistingFile;
        browseDrawingDirectory = DelegateCache.Instance.BrowseDrawingDirectory;
        openDrawingDirectoryExternalFileAsync = DelegateCache.Instance.OpenFileFromShell;
        createProjectDialog = DelegateCache.Instance.PromptCreateProject;
        pickSupportFilesFolderAsync = DelegateCache.Instance.PromptForDirectory;
        pickSaveDrawingFileAsync = DelegateCache.Instance.ShowSaveAsDialog;
        pickGeoCalcBatchFileAsync = DelegateCache.Instance.PromptForDefaultText;
        showCloudSyncDialog = DelegateCache.Instance.RunCloudSyncDialog;
        pickCloudSyncRootFolderAsync = DelegateCache.Instance.PromptForLabel;
        showProjectNotInSyncDialog = DelegateCache.Instance.ShowProjectNotInSyncFolderDialog;
        showCloudProjectsDialogAsync = DelegateCache.Instance.SelectFromItemList;
        showCloudSyncConflictDialogAsync = DelegateCache.Instance.ResolveItem;
        confirmSaveChangesAsync = DelegateCache.Instance.ShowSaveChangesForCadDocument;
        confirmExitUnsavedAsync = DelegateCache.Instance.ShowSaveChangesForIndex;
        confirmActionAsync = DelegateCache.Instance.ConfirmAction;
        isApplicationExitBlocked = DelegateCache.Instance.HasPendingChanges;
        editAppSettings = DelegateCache.Instance.EditAppSettings;
        showLayerDetails = DelegateCache.Instance.ApplyLayerChanges;
        showConvertLayerDialog = DelegateCache.Instance.ShowConvertLayerDialog;
        showLayerThawDialog = DelegateCache.Instance.ShowLayerThawDialog;
        showEditTextDialogAsync = DelegateCache.Instance.ShowMTextEditorForText;
        showMTextEditorDialogAsync = DelegateCache.Instance.ShowMTextEditorAt;
        showOptionSelectorDialogAsync = DelegateCache.Instance.PromptForTemplateText;
        showLineWeightSettings = DelegateCache.Instance.ShowLineWeightSettings;
        showObjectSnapSettingsDialogAsync = DelegateCache.Instance.EditOsnapSettings;
        showDrawingUnitsDialog = DelegateCache.Instance.EditDrawingUnits;
        showCenterParcelLabelDialog = DelegateCache.Instance.ShowCenterParcelLabelDialog;
        showLabelParcelNoDialog = DelegateCache.Instance.ShowLabelParcelNoDialog;
        showLabelCornerNosDialog = DelegateCache.Instance.ShowLabelCornerNosDialog;
        showUpdateCornerNoDialog = DelegateCache.Instance.ShowUpdateCornerNoLabelsDialog;
        showUpdateTextHeightDialog = DelegateCache.Instance.ShowUpdateTextHeightDialog;
        showChangeTextWidthDialog = DelegateCache.Instance.ShowChangeTextWidthFactorDialog;
        showLabelAreaDialog = DelegateCache.Instance.ShowLabelAreaDialog;
        showPolyDirStartDialog = DelegateCache.Instance.ShowPolyDirStartMethodDialog;
        showPolyDirCoordinatesDialog = DelegateCache.Instance.ShowPolyDirCoordinatesDialog;
        showCalloutLabelDialog = DelegateCache.Instance.ShowCalloutLabelDialog;
        showAddSpacesDialog = DelegateCache.Instance.ShowAddSpacesToTextDialog;
        showFindTextDialog = DelegateCache.Instance.RunFindText;
        showConformanceReportDialog = DelegateCache.Instance.ShowConformanceReportDialog;
        showConformityDialog = DelegateCache.Instance.ShowConformityDialog;
        showLabelBlockParcelDialog = DelegateCache.Instance.ShowLabelBlockParcelDialog;
        showLabelDistanceDialog = DelegateCache.Instance.ShowLabelDistanceOnlyDialog;
        showSegmentLabelerDialog = DelegateCache.Instance.ShowSegmentLabelerDialog;
        showClaimantLabelDialog = DelegateCache.Instance.ShowClaimantLabelDialog;
        showTableClaimantDialog = DelegateCache.Instance.ShowTableClaimantDialog;
        showGeoLabelDialog = DelegateCache.Instance.ShowGeoLabelDialog;
        showGridConvergenceDialog = DelegateCache.Instance.ShowGridConvergenceDialog;
        showLabelPointCoordinatesDialogAsync = DelegateCache.Instance.ShowPointCoordinateLabelDialog;
        showArcToSegmentsDialog = DelegateCache.Instance.ShowArcToSegmentsDialog;
        showCornerTreatmentDialog = DelegateCache.Instance.ShowCornerTreatmentDialog;
        showCreatePointsDialog = DelegateCache.Instance.ShowCreatePointsDialog;
        showCreateSurveyPointDialog = DelegateCache.Instance.ShowCreateSurveyPointDialog;
        showImportFieldDataDialog = DelegateCache.Instance.ShowImportFieldDataDialog;
        showTextToPointsDialog = DelegateCache.Instance.ShowTextToPointsDialog;
        showGnssNetworkDialog = DelegateCache.Instance.RunGnssNetwork;
        showRinexConverterDialog = DelegateCache.Instance.RunRinexConverter;
        showVolumeManagerDialog = DelegateCache.Instance.RunVolumeManager;
        showPartitionDialog = DelegateCache.Instance.ShowPartitionDialog;
        showLotInfoDialog = DelegateCache.Instance.ShowLotInfoDialog;
        showEditLotInfoDialog = DelegateCache.Instance.ShowEditLotInfoDialog;
        showPlanCertificationDialog = DelegateCache.Instance.ShowPlanCertificationDialog;
        showTitleTechDescDialog = DelegateCache.Instance.ShowTitleTechDescDialog;
        showTextStyleDialog = DelegateCache.Instance.ShowTextStyleDialog;
        showTextViewerDialogAsync = DelegateCache.Instance.ApplyTextSettings;
        showXDataListDialog = DelegateCache.Instance.RunXDataList;
        editSurveyInfo = DelegateCache.Instance.EditSurveyInfoRecord;
        pickSurveyLocation = DelegateCache.Instance.ShowSurveyLocationSelection;
        showGeodeticEngineerDialog = DelegateCache.Instance.ConfirmGeodeticEngineerInfo;
        approvingSignatoryHandler = DelegateCache.Instance.ConfirmApprovingSignatory;
        darSignatoryHandler = DelegateCache.Instance.EditDarSignatory;
        showTiePointDatabaseDialog = DelegateCache.Instance.ConfirmTiePointDatabase;
        showSolarObservationDialog = DelegateCache.Instance.ConfirmSolarObservation;
        scaleBlocksHandler = DelegateCache.Instance.ConfirmScaleBlocks;
        rescaleDiagramHandler = DelegateCache.Instance.ShowRescaleDiagramDialog;
        mappingFileHandler = DelegateCache.Instance.ConfirmMappingFile;
        pasteSurfaceHandler = DelegateCache.Instance.ShowPasteSurfaceDialog;
        scMultiBPolyHandler = DelegateCache.Instance.ShowScMultiBPolyDialog;
        showTrackElevationDialog = DelegateCache.Instance.RunTrackElevation;
        adjoiningParcelInfoHandler = DelegateCache.Instance.ShowAdjoiningParcelInfoDialog;
        adjoiningParcelLinesHandler = DelegateCache.Instance.ConfirmAdjoiningParcelLines;
        geographicCalculatorHandler = DelegateCache.Instance.RunGeoCalc;
        dmsDecimalConverterHandler = DelegateCache.Instance.RunDmsDecimalConverter;
        moreSettingsLauncherHandler = DelegateCache.Instance.RunMoreSettingsLauncher;
        showStandardTitleBlocksDialog = DelegateCache.Instance.ConfirmStandardTitleBlocks;
        fieldNotesCoverHandler = DelegateCache.Instance.ConfirmFieldNotesCover;
        showSketchPlanCertDialog = DelegateCache.Instance.ConfirmSketchPlanCertification;
        conformityCertificationHandler = DelegateCache.Instance.ConfirmConformityCertification;
        authorityToPrintHandler = DelegateCache.Instance.ConfirmAuthorityToPrint;
        customSketchPlanHandler = DelegateCache.Instance.ConfirmCustomSketchPlan;
        orthophotoImportHandler = DelegateCache.Instance.ConfirmOrthophotoImport;
        showSeltaNoDataDialog = DelegateCache.Instance.ConfirmSeltaNoData;
        preferencesHandler = DelegateCache.Instance.ConfirmPreferences;
        createCornerMonHandler = DelegateCache.Instance.ShowCreateCornerMonDialog;
        showPlotScaleDialog = DelegateCache.Instance.ShowUserDefinedPlotScaleDialog;
        sectionGuideInputHandler = DelegateCache.Instance.ShowSectionGuideInputDialog;
        showSimpleSketchDialog = DelegateCache.Instance.ShowSimpleSketchDialog;
        migrateToSeltaNoHandler = DelegateCache.Instance.ShowMigrateToSeltaNoDialog;
        convertTraverseHandler = DelegateCache.Instance.ShowConvertTraverseDialog;
        showTraverseEditorDialog = DelegateCache.Instance.ShowTraverseEditorDialog;
        pickTraverseEditorReadFileHandler = DelegateCache.Instance.PromptForTitle;
        pickTraverseEditorWriteFileHandler = DelegateCache.Instance.PromptForSubtitle;
        showTraverseReportDialog = DelegateCache.Instance.ShowTraverseReportDialog;
        pickTraverseReportFileHandler = DelegateCache.Instance.PromptForNote;
        pickDlsdXmlFileAsync = DelegateCache.Instance.ResolveLookupResult;
        settingOutReportHandler = DelegateCache.Instance.ShowSettingOutReportDialog;
        reportCompletionHandler = DelegateCache.Instance.RunRequestAction;
        pickSettingOutReportFileHandler = DelegateCache.Instance.PromptForCaption;
        pickSettingOutFieldNotesFileHandler = DelegateCache.Instance.PromptForLocation;
        resolvePrefixHandler = DelegateCache.Instance.PromptForPrefix;
        pickLdcTdOpenFileHandler = DelegateCache.Instance.PromptForSuffix;
        pickLdcTdSaveFileHandler = DelegateCache.Instance.PromptForComment;
        pickLdcCoordinatesSaveFileHandler = DelegateCache.Instance.PromptForRemark;
        pickOneProcessWorkflowTitleTdSaveFileHandler = DelegateCache.Instance.PromptForReference;
        pickOneProcessWorkflowTitleOcrImagesAsync = DelegateCache.Instance.GetEmptyStringListAsync;
        pasteOneProcessWorkflowTitleOcrImagesHandler = DelegateCache.Instance.GetTitleOcrPasteResultAsync;
        generateSettingPointsHandler = DelegateCache.Instance.ShowGenerateSettingPointsDialogAsync;
        createSetoutPointsHandler = DelegateCache.Instance.ShowCreateSetoutPointsDialogAsync;
        exportSetoutPointsHandler = DelegateCache.Instance.ShowExportSetoutPointsDialogAsync;
        pickExportSetoutPointsFileHandler = DelegateCache.Instance.PromptTextInputAsync;
        pickExportPolyJsonFileHandler = DelegateCache.Instance.PromptPathInputAsync;
        decidePostExportAction = DelegateCache.Instance.GetPostExportActionAsync;
        openExportSetoutPointsFolderHandler = DelegateCache.Instance.OpenInFileExplorerAsync;
        openExportSetoutPointsFileLocationHandler = DelegateCache.Instance.RevealInFileExplorerAsync;
        sendExportSetoutPointsBluetoothHandler = DelegateCache.Instance.SendSetoutPointsViaBluetoothAsync;
        importFileHandler = DelegateCache.Instance.ShowImportFileDialogAsync;
        generateTinSurfaceHandler = DelegateCache.Instance.ShowGenerateTinSurfaceDialogAsync;
        createBreakLineHandler = DelegateCache.Instance.ShowCreateBreakLineDialogAsync;
        daylightingHandler = DelegateCache.Instance.ShowDaylightingDialogAsync;
        parcelCsvHandler = DelegateCache.Instance.ShowParcelCsvDialogAsync;
        parcelDatabaseHandler = DelegateCache.Instance.ShowParcelDatabaseDialogAsync;
        exportParcelDatabaseCsvHandler = DelegateCache.Instance.PromptStringPairAsync;
        showTinSectionDialog = DelegateCache.Instance.ShowTinSectionDialogAsync;
        contourOptionsHandler = DelegateCache.Instance.ShowContourOptionsDialogAsync;
        contourColorHandler = DelegateCache.Instance.ShowContourColorDialogAsync;
        insertRemoveCornerActionHandler = DelegateCache.Instance.ShowInsertRemoveCornerDialogAsync;
        modifyBoundaryVertexModeHandler = DelegateCache.Instance.ShowModifyBoundaryVertexModeDialogAsync;
        blockSelectionModeHandler = DelegateCache.Instance.ShowBlockSelectionModeDialogAsync;
        mapDataDownloadHandler = DelegateCache.Instance.ShowMapDataDownloadDialogAsync;
        exportToKmlHandler = DelegateCache.Instance.ShowExportToKmlDialogAsync;
        editPointLabelsHandler = DelegateCache.Instance.ShowEditPointLabelsDialogAsync;
        pointListHandler = DelegateCache.Instance.ShowPointListDialogAsync;
        buildingPadHandler = DelegateCache.Instance.ShowBuildingPadDialogAsync;
        adjoiningParcelHandler = DelegateCache.Instance.ShowAdjoiningParcelDialogAsync;
        alignParcelToMonumentsHandler = DelegateCache.Instance.ShowAlignParcelToMonumentsDialogAsync;
        adjustParcelHandler = DelegateCache.Instance.ShowAdjustParcelDialogAsync;
        importTopoPointsHandler = DelegateCache.Instance.ShowImportTopoPointsDialogAsync;
        pickPointGroup = DelegateCache.Instance.ShowPointGroupSelectorDialogAsync;
        showViewTin3dDialog = DelegateCache.Instance.ShowViewTin3dDialogAsync2;
        showTin3dScene = DelegateCache.Instance.ShowViewTin3dSceneAsync;
        raindropHandler = DelegateCache.Instance.ShowRaindropDialogAsync;
        bdryEncoderHandler = DelegateCache.Instance.ShowBdryEncoderDialogAsync;
        showSideshotEncoderDialog = DelegateCache.Instance.ShowSideshotEncoderDialogAsync;
        export2CadHandler = DelegateCache.Instance.ShowExport2CadDialogAsync2;
        showImportDwgDxfDialog = DelegateCache.Instance.ShowImportDwgDxfDialogAsync;
        showTechDescBoundaryDialog = DelegateCache.Instance.ShowTechDescBoundaryDialogAsync;
        showLotDescriptionDialog = DelegateCache.Instance.ShowLotDescriptionDialogAsync;
        showLotReportComplexResultantDialogAsync = DelegateCache.Instance.ShowLotReportResultantViewerDialogAsync;
        showLotReportComplexDialog = DelegateCache.Instance.ShowLotReportComplexDialogAsync;
        showCreateTdTableComplexDialogAsync = DelegateCache.Instance.ShowCreateTdTableComplexDialogAsync;
        showTabularTechDescDialog = DelegateCache.Instance.ShowTabularTechDescDialogAsync;
        showGenerateEtdDialog = DelegateCache.Instance.ShowGenerateEtdDialogAsync;
        showExportCompletionDialogAsync = DelegateCache.Instance.CompleteDialogRequestAsync;
        showSurveyReturnsDialog = DelegateCache.Instance.ShowSurveyReturnsDialogAsync;
        runOneProcessWorkflow = DelegateCache.Instance.ShowOneProcessWorkflowDialogAsync;
        showSubdivisionComplianceDialog = DelegateCache.Instance.ShowSubdivisionComplianceDialogAsync;
        showAuditReportDrawingDialog = DelegateCache.Instance.ShowAuditReportDrawingDialogAsync;
        showMultiSketchPlanDialog = DelegateCache.Instance.ShowMultiSketchPlanDialogAsync;
        showNarrativeTdDialog = DelegateCache.Instance.ShowNarrativeTechDescDialogAsync;
        showNarrativeTdComplexConformanceDialogAsync = DelegateCache.Instance.ShowNarrativeTdConformanceDialogAsync;
        showLdcReconstructionDialog = DelegateCache.Instance.ShowLdcReconstructionDialogAsync;
        showStandaloneLicenseDialog = DelegateCache.Instance.ShowStandaloneLicenseDialogAsync;
        showLicenseDashboard = DelegateCache.Instance.ShowLicenseDashboardAsync;
        showLicenseStatusDialog = DelegateCache.Instance.ShowStandaloneLicenseStatusDialogAsync;
        checkStartupReminder = DelegateCache.Instance.ShowLicenseStartupReminderAsync;
        showRiverWaterBodyDialog = DelegateCache.Instance.ShowRiverWaterBodyDialogAsync;
        showTinMeshSelector = DelegateCache.Instance.ShowTinMeshSelectorDialogAsync;
        showTinEditorDialog = DelegateCache.Instance.ShowTinEditorDialogAsync;
        showCreate3DPointGridDialog = DelegateCache.Instance.ShowCreate3DPointGridDialogAsync2;
        pickParcelCsvFileAsync = DelegateCache.Instance.GetFilePathAsync;
        pickTopoPointFileAsync = DelegateCache.Instance.GetFolderPathAsync;
        pickFieldDataFileAsync = DelegateCache.Instance.GetLayerNameAsync;
        pickSurveyReturnsOutputFolderAsync = DelegateCache.Instance.GetCommandNameAsync;
        pickTinDrapeImageFileAsync = DelegateCache.Instance.GetUnitNameAsync;
        showCustomAttributesDialog = DelegateCache.Instance.ShowCustomAttributesDialogAsync;
        showBlockAttributeEditor = DelegateCache.Instance.ShowBlockAttributeEditorAsync;
        showNodJsonImportDialog = DelegateCache.Instance.ShowNodJsonImportDialogAsync;
        showImportStakePointsDialog = DelegateCache.Instance.ShowImportStakePointsDialogAsync;
        pickNodJsonFileAsync = DelegateCache.Instance.GetProjectNameAsync;
        pickGedFileAsync = DelegateCache.Instance.GetDescriptionTextAsync;
        pickSaveSolarObservationFileAsync = DelegateCache.Instance.ResolveNameAsync;
        pickImportSolarObservationFileAsync = DelegateCache.Instance.GetSelectedTextAsync;
        pickOrthophotoFilesAsync = DelegateCache.Instance.GetNoStringItemsAsync;
        showMessageAsync = DelegateCache.Instance.ApplyStringPairAsync;
        showLogFolderDialogAsync = DelegateCache.Instance.RecordStringPairAsync;
        showConfirmationAsync = DelegateCache.Instance.ValidateStringPairAsync;
        showCommandHelpDialogAsync = DelegateCache.Instance.ApplyEditSessionAsync;
        showPlotDialogAsync = DelegateCache.Instance.ApplyPointSelectionAsync;
        showPlotStyleWizardDialogAsync = DelegateCache.Instance.ResolveLabelAsync;
        showPlotStyleEditorDialogAsync = DelegateCache.Instance.ResolveTitleAsync;
        showPlotStyleManagerDialogAsync = DelegateCache.Instance.ResolveHeadingAsync;
        saveCanvasScreenshotAsync = DelegateCache.Instance.ResolveNoteAsync;
        getCanvasSize = DelegateCache.Instance.GetDefaultScaleFactors;
        clearEscapeTransientInputState = DelegateCache.Instance.ClearPendingState;

        // Child view models and bound collections are created after the defaults. PropertiesPanel,
        // LocationBaudRateOptions and SketchColorOptions are read later in the constructor, so
        // this block has to run before the settings and wiring steps.
        commandLine = new CommandLineViewModel();
        propertiesPanel = new PropertiesPanelViewModel();
        objectProperties = new ObjectPropertiesWindowViewModel();
        toolbar = new ToolbarViewModel();
        // Document tabs and recent-file lists start empty. SyncDocumentTabs and
        // RebuildRecentFileMenus fill them at the end of the constructor.
        documentTabs = new ObservableCollection<DocumentTabViewModel>();
        recentFileItems = new ObservableCollection<RecentFileItem>();
        recentFileMenuItems = new ObservableCollection<RecentFileMenuItemViewModel>();
        toolbarGroups = new ObservableCollection<ToolbarGroupViewModel>();
        toolbarProfiles = new ObservableCollection<string>();
        layers = new ObservableCollection<string>();
        layerRows = new ObservableCollection<LayerRow>();
        // Color names and color options both come from themeNameKeys, line types from
        // themeAliasKeys, and line weights from CadLineWeight.SelectableValues. Each name list and
        // its option list therefore have the same length and order.
        colorNames = new ObservableCollection<string>(themeNameKeys);
        lineTypeNames = new ObservableCollection<string>(themeAliasKeys);
        lineWeightNames = new ObservableCollection<string>(CadLineWeight.SelectableValues.Select(DelegateCache.Instance.GetLineWeightLabel));
        colorOptions = new ObservableCollection<CadOptionItem>(themeNameKeys.Select(DelegateCache.Instance.CreateCadOption));
        lineTypeOptions = new ObservableCollection<CadOptionItem>(themeAliasKeys.Select(DelegateCache.Instance.CreateCadOptionWithLayer));
        lineWeightOptions = new ObservableCollection<CadOptionItem>(CadLineWeight.SelectableValues.Select(DelegateCache.Instance.CreateCadLineWeightOption));
        locationModeOptions = new ObservableCollection<string> { StringTable.LocationModeOption1(), StringTable.LocationModeOption2() };
        locationIconOptions = new ObservableCollection<string>
        {
            StringTable.LocationIconOption1(),
            StringTable.LocationIconOption2(),
            StringTable.LocationIconOption3(),
            StringTable.LocationIconOption4(),
            StringTable.LocationIconOption5()
        };
        // Datum and zone choices are copied from the known lists in LocationProjectionSettings.
        // The selected datum and zone fields stay empty strings until a choice is made.
        locationProjectionDatumOptions = new ObservableCollection<string>(GalriNor.App.Services.Location.LocationProjectionSettings.KnownDatums);
        locationProjectionZoneOptions = new ObservableCollection<string>(GalriNor.App.Services.Location.LocationProjectionSettings.KnownZones);
        // Starts empty; RefreshComPorts at the end of the constructor fills it.
        locationComPorts = new ObservableCollection<string>();
        // These are the only four selectable baud rates. For example, a saved 57600 is not in the
        // list, so the baud rate becomes 9600.
        locationBaudRateOptions = new ObservableCollection<int> { 4800, 9600, 38400, 115200 };
        // Five swatches, each built from a display name, a color value and a key. The first value
        // equals the default selectedSketchColor.
        sketchColorOptions = new ObservableCollection<SketchColorOption>
        {
            new SketchColorOption(StringTable.SketchColorName1(), StringTable.SketchColorValue1(), StringTable.SketchColorKey1()),
            new SketchColorOption(StringTable.SketchColorName2(), StringTable.SketchColorValue2(), StringTable.SketchColorKey2()),
            new SketchColorOption(StringTable.SketchColorName3(), StringTable.SketchColorValue3(), StringTable.SketchColorKey3()),
            new SketchColorOption(StringTable.SketchColorName4(), StringTable.SketchColorValue4(), StringTable.SketchColorKey4()),
            new SketchColorOption(StringTable.SketchColorName5(), StringTable.SketchColorValue5(), StringTable.SketchColorKey5())
        };
        entityProperties = new ObservableCollection<EntityPropertyItem>();
        // The coordinator is created with the other bound objects and takes no constructor
        // arguments.
        polylineSelectionTrayCoordinator = new PolylineSelectionTrayCoordinator();
        sketchLayers = new ObservableCollection<SketchLayerRow>();

        // Kept so the settings step can prefer the injected storage service over the factory.
        storageService = projectStorageService;
        // Resolved before permissionHandler because the fallback ShutdownCoordinator is built over
        // appLifecycleHandler.
        appLifecycleHandler = lifecycleHandler ?? BackNavigation.Current;
        shutdownPermissionHandler = permissionHandler ?? new ShutdownCoordinator(appLifecycleHandler, true, null);
        // printer must be set before the gate and reminder fallbacks below, since both take it as
        // an argument.
        printer = licenseService ?? new LicenseService(null, null, null, null, null, null);
        // The bundle is used as a license gate. When projectServices is null, bundledGate is null
        // and the chain moves on to the next fallback.
        ILicenseGate bundledGate = projectServices;
        // Example: with licenseGate null and projectServices non-null, the bundle becomes the
        // gate. With both null, a new LicenseGate over printer is built.
        exportWorker = licenseGate ?? bundledGate ?? new LicenseGate(printer, null, null);
        // The fallback reminder receives ShowLicenseStartupReminder and OpenLicenseDashboardAsync
        // from this instance, so it can call back into the view model.
        reportWorker = startupReminder ?? new StartupReminder(printer, ShowLicenseStartupReminder, OpenLicenseDashboardAsync, null);
        explorerLauncher = new ExplorerLauncher(fileExplorerLauncher, null);
        // Built with appPathService from the service block, so that field has to be created first.
        cloudProjectService = new CloudProjectService(appPathService, null, null, null, null, null, null);
        LocationOverlay = new LocationOverlayController(locationProjectionService);
        RefreshLocationProviders();

        // The settings load comes after all services exist and before anything reads appSettings.
        // The support, theme, toolbar and plot style steps below change it in memory, and the
        // single Save further down persists the normalized result.
        appSettings = settingsStore.Load();
        SupportFilesHelper.EnsureSupportSettings(appSettings, null);
        SupportFilesHelper.ApplySupportRoot(appSettings, null);
        // Final storage choice: the injected service when given, otherwise the factory's pick from
        // the loaded settings and the settings store. This replaces the
        // WindowsProjectStorageService assigned in the service block.
        projectStorage = storageService ?? ProjectStorageServiceFactory.Create(appSettings, settingsStore);
        // The resolved theme is written back before it is applied, so the saved setting and the
        // applied theme are the same value.
        appSettings.AppTheme = AppThemeConverter.ResolveTheme(appSettings.AppTheme);
        AppThemeConverter.ApplyTheme(appSettings.AppTheme);
        // Built after the settings load because it takes the loaded settings.
        // RebuildRecentFileMenus at the end depends on it.
        recentFileList = new RecentFileList(settingsStore, appSettings);
        // The layout reset check runs before ResolveLayout, so resolving starts from the reset
        // layout whenever a reset was needed.
        layoutMapper.ResetToolbarLayoutIfNeeded(appSettings);
        appSettings.ToolbarLayout = ResolveLayout(appSettings.ToolbarLayout);
        // The normalized size is kept in the bound field and copied back to settings, so a value
        // that NormalizeToolbarSize rejects does not survive the save.
        selectedToolbarSize = NormalizeToolbarSize(appSettings.ToolbarSize);
        appSettings.ToolbarSize = selectedToolbarSize;
        // Toolbar move mode is forced off on an unsupported environment. This happens before the
        // move-mode flag is copied into isToolbarMoveModeEnabled.
        if (IsUnsupportedEnvironment())
        {
            appSettings.ToolbarMoveModeEnabled = false;
        }

        EnsureAppFolders();
        isToolbarMoveModeEnabled = appSettings.ToolbarMoveModeEnabled;
        // Same write-back pattern as the toolbar size: the resolved table name replaces the stored
        // one before saving.
        plotStyleTableName = ResolvePlotStyleTableName(appSettings.CurrentPlotStyleTableName);
        appSettings.CurrentPlotStyleTableName = plotStyleTableName;
        // One save persists every normalized value from the steps above. The position and location
        // values read below are clamped or defaulted only in memory and are not saved here.
        settingsStore.Save(appSettings);

        // Negative saved positions are clamped to 0. For example, a saved left of -20 opens the
        // sketchpad at 0.
        sketchpadPanelLeft = Math.Max(0d, appSettings.SketchpadPanelLeft);
        sketchpadPanelTop = Math.Max(0d, appSettings.SketchpadPanelTop);
        // Placement is decided from the raw saved values before clamping. A saved left of -1 with
        // top 40 gives isLocationPanelPlaced false, while the clamped position becomes 0 and 40.
        isLocationPanelPlaced = appSettings.LocationPanelLeft >= 0d && appSettings.LocationPanelTop >= 0d;
        locationPanelLeft = Math.Max(0d, appSettings.LocationPanelLeft);
        locationPanelTop = Math.Max(0d, appSettings.LocationPanelTop);
        // A null saved port becomes an empty string.
        selectedLocationComPort = appSettings.LocationComPort ?? string.Empty;
        selectedLocationBaudRateValue = LocationBaudRateOptions.Contains(appSettings.LocationBaudRate) ? appSettings.LocationBaudRate : 9600;
        // A blank or whitespace-only saved host falls back to the StringTable default.
        locationWifiHostValue = string.IsNullOrWhiteSpace(appSettings.LocationWifiHost) ? StringTable.DefaultLocationWifiHost() : appSettings.LocationWifiHost;
        int wifiPort = appSettings.LocationWifiPort;
        // Only ports 1 to 65535 are shown. A saved 0, a negative value or 70000 gives an empty
        // text, while 8080 gives "8080".
        locationWifiPortValue = wifiPort < 1 || wifiPort > 65535 ? string.Empty : wifiPort.ToString();
        // Read after ResolveLayout, so the profile comes from the resolved layout.
        selectedToolbarProfile = appSettings.ToolbarLayout.SelectedProfile;

        // PropertiesPanel was created in the view-model block, which is why this callback can be
        // attached here.
        PropertiesPanel.RequestClose = HidePropertiesPanel;
        // The engine, input controller, grip service and command line are taken from the document
        // that is active at construction. OnDocumentSwitched is subscribed next to follow later
        // changes of the active document.
        engineValue = documentService.ActiveDocument.Engine;
        cadInputController = documentService.ActiveDocument.CommandManager;
        gripService = documentService.ActiveDocument.GripService;
        CommandLineService = documentService.ActiveDocument.CommandLine;
        documentService.ActiveDocumentChanged += OnDocumentSwitched;
        // SyncDocumentTabs is the handler for open-document changes and is also called directly at
        // the end to fill the tabs for the first time.
        documentService.OpenDocumentsChanged += SyncDocumentTabs;
        documentService.Clipboard.ClipboardChanged += RefreshAfterEdit;
        // AttachDocument runs on the active document after the event subscriptions and before
        // settings are pushed to the engine.
        AttachDocument(documentService.ActiveDocument);
        // Settings are applied only after engineValue refers to the active document's engine.
        ApplySettingsToEngine();
        // A null PointLabelSettings in the saved settings falls back to a new default instance.
        Engine.ApplyPointLabelSettings(appSettings.PointLabelSettings ?? new PointLabelSettings(), false);
        // Marked after the settings are pushed to the engine, so those startup changes are part of
        // the saved state.
        documentService.ActiveDocument.MarkStateSaved();

        // executeAppCommand gets an execute method and two can-execute checks, one for parameter
        // commands and one for text commands. Commands that pass null have no check of their own.
        executeAppCommand = new AsyncRelayCommand(ExecuteParameterCommandAsync, CanExecuteParameterCommand, CanExecuteTextCommand);
        executeCommandLine = new AsyncRelayCommand(CheckLicenseCommandAsync, null, null);
        selectDocumentCommand = new RelayCommand(ActivateCadDocumentCommand, null);
        closeDocumentCommand = new RelayCommand(CloseCadDocumentCommand, null);
        openRecentFileCommand = new RelayCommand(ExecuteOpenRecentFile, null);
        clearRecentFilesCommand = new RelayCommand(ClearRecentFileListCommand, null);
        decreaseCommandPanelWidth = new RelayCommand(ShrinkCommandPanelCommand, null);
        increaseCommandPanelWidth = new RelayCommand(GrowCommandPanelCommand, null);
        toggleCommandPanelDock = new RelayCommand(ToggleCommandPanelDockCommand, null);
        clearCommandHistory = new RelayCommand(ResetCommandLineCommand, null);
        // Among the RelayCommands, only the two cancel commands and centerToLocationCommand supply
        // a can-execute check.
        cancelDwgDxfImportCommand = new RelayCommand(CancelImportCommand, CanCancelImportCommand);
        cancelAutoOverlayDownloadCommand = new RelayCommand(CancelOverlayDownloadCommand, CanCancelOverlayDownloadCommand);
        toggleToolbarCommand = new RelayCommand(ToggleToolbarGroupCommand, null);
        closeToolbarCommand = new RelayCommand(HideToolbarGroupCommand, null);
        applyToolbarProfileCommand = new RelayCommand(LoadToolbarProfileCommand, null);
        applyToolbarSizeCommand = new RelayCommand(SetToolbarSizeCommand, null);
        toggleToolbarMoveModeCommand = new RelayCommand(ToggleMoveModeCommand, null);
        selectSketchToolCommand = new RelayCommand(ApplySketchToolCommand, null);
        selectSketchStyleCommand = new RelayCommand(ApplySketchStyleCommand, null);
        selectSketchSwatchCommand = new RelayCommand(ApplySketchColorCommand, null);
        toggleSketchFloatBarOrientationCommand = new RelayCommand(ToggleSketchFloatBarCommand, null);
        sketchpadClearCommand = new RelayCommand(ClearSketchCommand, null);
        sketchpadUndoCommand = new RelayCommand(UndoSketchCommand, null);
        sketchpadRedoCommand = new RelayCommand(RedoSketchCommand, null);
        // The screenshot, connect and disconnect commands are asynchronous and wrap task-returning
        // methods in AsyncRelayCommand.
        sketchpadScreenshotCommand = new AsyncRelayCommand(CaptureScreenshotCommandAsync, null, null);
        closeSketchpadCommand = new RelayCommand(CloseSketchCommand, null);
        toggleSketchLayersPanelCommand = new RelayCommand(ToggleSketchLayersCommand, null);
        toggleSketchLayerVisibilityCommand = new RelayCommand(ToggleLayerVisibilityCommand, null);
        toggleSketchLayerLockCommand = new RelayCommand(ToggleLayerLockCommand, null);
        selectSketchLayerCommand = new RelayCommand(ActivateSketchLayerCommand, null);
        addSketchLayerCommand = new RelayCommand(CreateSketchLayerCommand, null);
        removeSketchLayerCommand = new RelayCommand(DuplicateSketchLayerCommand, null);
        refreshLocationPortsCommand = new RelayCommand(RefreshComPortsCommand, null);
        connectLocationCommand = new AsyncRelayCommand(ApplyLocationSettingsCommandAsync, null, null);
        disconnectLocationCommand = new AsyncRelayCommand(ExecuteReminderCommandAsync, null, null);
        centerToLocationCommand = new RelayCommand(ZoomToLocationCommand, CanExecuteOverlayCommand);
        showLocationProjectionSettingsCommand = new RelayCommand(ShowLocationProjectionCommand, null);
        applyLocationProjectionSettingsCommand = new RelayCommand(ApplyLocationProjectionCommand, null);
        closeLocationProjectionSettingsCommand = new RelayCommand(HideLocationProjectionCommand, null);

        // The direction-cone option comes from the saved settings. StatusChanged then posts a
        // status message and OverlayChanged schedules a render.
        LocationOverlay.ShowDirectionCone = appSettings.ShowGpsDirectionCone;
        LocationOverlay.StatusChanged += PostStatusMessage;
        LocationOverlay.OverlayChanged += ScheduleRender;
        // FirstOrDefault returns null when no swatch matches IsSelectedSketchColor, so
        // selectedSketchColorOption can be null.
        selectedSketchColorOption = SketchColorOptions.FirstOrDefault(IsSelectedSketchColor);
        // The refresh calls run last, after settings, document and commands are in place. Ports
        // fill the empty COM list, the toolbar layout is applied with the true flag, and then the
        // tabs and recent-file menus are rebuilt.
        RefreshComPorts();
        ApplyToolbarLayout(appSettings.ToolbarLayout, true);
        // Reset comes before RefreshCommandHistory, so the history shown is read from the reset
        // command line.
        CommandLineService.Reset();
        RefreshCommandHistory();
        RefreshViewState();
        SyncDocumentTabs();
        RebuildRecentFileMenus();
    }
}
