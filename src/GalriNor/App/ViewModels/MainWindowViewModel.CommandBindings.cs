/*
 * Holds the main window view model's backing fields and exposes them as properties: commands,
 * option lists for bindings, and callbacks the view supplies so the view model can open dialogs
 * and pickers. Each callback property reads and writes one private field directly and raises no
 * change notification, so the view must set it before any code invokes it. The command and
 * collection properties are read-only wrappers over fields that get no initialiser in their
 * declarations. A few methods read plot and Android storage values from appSettings and write them
 * back through settingsStore, one save per change. TIN cancellation works through the
 * tinGenerationCancellation field, which the build must set and clear.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Alignment;
using CadImport;
using Core;
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services;
using GalriNor.App.Services.Plotting;
using Workflows;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// None of these fields has an initialiser in its declaration, so each property below returns
    /// whatever instance the field holds when it is read.
    /// </summary>
    private ICommand removeSketchLayerCommand;
    private ICommand addSketchLayerCommand;
    private ICommand applyLocationProjectionSettingsCommand;
    /// <summary>
    /// Takes two strings and returns a plain Task, so the caller can await the dialog closing but
    /// gets no answer back.
    /// </summary>
    private Func<string, string, Task>? showLogFolderDialogAsync;
    private Func<string, string, Task>? showMessageAsync;
    private ICommand applyToolbarProfileCommand;
    private ICommand applyToolbarSizeCommand;
    /// <summary>
    /// The plain name lists and the CadOptionItem option lists are separate collections, and
    /// nothing in these declarations keeps a name list and its matching option list in step.
    /// </summary>
    private ObservableCollection<string> lineWeightNames;
    private ObservableCollection<string> locationProjectionDatumOptions;
    private ICommand cancelAutoOverlayDownloadCommand;
    private ICommand cancelDwgDxfImportCommand;
    private ICommand centerToLocationCommand;
    /// <summary>
    /// The field name differs from its public property, ShowLicenseStartupReminderAsync, so search
    /// by the property name when tracing who sets it.
    /// </summary>
    private Func<ReminderMessage, Task<Services.Licensing.LicenseStartupReminderResult>>? checkStartupReminder;
    private ICommand clearCommandHistory;
    /// <summary>
    /// An Action with no arguments and no result, exposed as ClearEscapeTransientInputState.
    /// </summary>
    private Action? clearEscapeTransientInputState;
    private ICommand clearRecentFilesCommand;
    private ICommand closeDocumentCommand;
    private ICommand closeLocationProjectionSettingsCommand;
    private ICommand selectDocumentCommand;
    private ICommand closeSketchpadCommand;
    private ICommand closeToolbarCommand;
    private ObservableCollection<string> colorNames;
    private ObservableCollection<CadOptionItem> colorOptions;
    /// <summary>
    /// The panel view model that shows history; RefreshCommandHistory loads
    /// CommandLineService.History and CurrentPrompt into it.
    /// </summary>
    private CommandLineViewModel commandLine;
    /// <summary>
    /// The history that ExecuteCommand and the message helpers write into with Record; it is the
    /// source that the command line panel copies from.
    /// </summary>
    private CommandHistory commandLineService;
    private Func<string, string, Task<bool>>? showConfirmationAsync;
    /// <summary>
    /// Typed as AsyncRelayCommand rather than ICommand, so ConnectLocationCommand exposes the
    /// concrete type and its async members to callers.
    /// </summary>
    private AsyncRelayCommand connectLocationCommand;
    private ICommand toggleCommandPanelDock;
    private ICommand increaseCommandPanelWidth;
    private ICommand decreaseCommandPanelWidth;
    /// <summary>
    /// Also kept as AsyncRelayCommand, paired with connectLocationCommand.
    /// </summary>
    private AsyncRelayCommand disconnectLocationCommand;
    private ICommand selectSketchToolCommand;
    private ICommand toggleSketchFloatBarOrientationCommand;
    private ICommand toggleToolbarMoveModeCommand;
    private ICommand selectSketchStyleCommand;
    private ICommand selectSketchSwatchCommand;
    private ObservableCollection<EntityPropertyItem> entityProperties;
    /// <summary>
    /// Exposed through ExecuteAppCommand with its concrete AsyncRelayCommand type.
    /// </summary>
    private AsyncRelayCommand executeAppCommand;
    private ICommand executeCommandLine;
    private ICommand sketchpadUndoCommand;
    private ObservableCollection<CadOptionItem> lineWeightOptions;
    /// <summary>
    /// The screenshot command is async; the other sketchpad commands are plain ICommand.
    /// </summary>
    private AsyncRelayCommand sketchpadScreenshotCommand;
    /// <summary>
    /// Backs ToolbarLayerRows, not Layers; the Layers property reads the string list in the layers
    /// field instead.
    /// </summary>
    private ObservableCollection<LayerRow> layerRows;
    private ObservableCollection<string> layers;
    private ICommand refreshLocationPortsCommand;
    private ObservableCollection<string> lineTypeNames;
    private ObservableCollection<CadOptionItem> lineTypeOptions;
    /// <summary>
    /// Returns a list of paths rather than a single path, unlike the other pick callbacks.
    /// </summary>
    private Func<Task<IReadOnlyList<string>?>>? pickOrthophotoFilesAsync;
    /// <summary>
    /// Holds integers, unlike the other location option lists, which hold strings.
    /// </summary>
    private ObservableCollection<int> locationBaudRateOptions;
    private ObservableCollection<string> locationComPorts;
    private ObservableCollection<string> locationIconOptions;
    private ObservableCollection<string> locationProjectionZoneOptions;
    /// <summary>
    /// Backs the ObjectPropertiesWindow property, whose name differs from this field.
    /// </summary>
    private ObjectPropertiesWindowViewModel objectProperties;
    private ICommand sketchpadRedoCommand;
    private ICommand openRecentFileCommand;
    private Func<Task<string?>>? pickFieldDataFileAsync;
    private Func<Task<string?>>? pickGedFileAsync;
    private Func<Task<string?>>? pickImportSolarObservationFileAsync;
    private Func<Task<string?>>? pickNodJsonFileAsync;
    private Func<Task<string?>>? pickParcelCsvFileAsync;
    /// <summary>
    /// Takes a string argument before the picker opens, unlike the single-file pick callbacks,
    /// which take none.
    /// </summary>
    private Func<string, Task<string?>>? pickSaveSolarObservationFileAsync;
    private Func<Task<string?>>? pickSurveyReturnsOutputFolderAsync;
    private Func<Task<string?>>? pickTinDrapeImageFileAsync;
    private Func<Task<string?>>? pickTopoPointFileAsync;
    private ICommand toggleSketchLayerVisibilityCommand;
    private ICommand toggleSketchLayerLockCommand;
    private ICommand toggleSketchLayersPanelCommand;
    private Func<string, Task<string?>>? showPlotStyleWizardDialogAsync;
    private Func<string, Task<string?>>? showPlotStyleEditorDialogAsync;
    private Func<string, Task<string?>>? showPlotStyleManagerDialogAsync;
    private Func<string, Task<string?>>? saveCanvasScreenshotAsync;
    private PropertiesPanelViewModel propertiesPanel;
    private ObservableCollection<RecentFileItem> recentFileItems;
    private ObservableCollection<RecentFileMenuItemViewModel> recentFileMenuItems;
    private Func<ExportCompletionOptions, Task>? showExportCompletionDialogAsync;
    private Func<CommandHelpIndex, string, Task>? showCommandHelpDialogAsync;
    private Func<CadDrawing, string, Task>? showPlotDialogAsync;
    /// <summary>
    /// Backs ShowOneProcessWorkflowDialogAsync; the field name differs. Its nullable bool result
    /// gives three outcomes: true, false and null.
    /// </summary>
    private Func<OneProcessWorkflowDialogViewModel, Task<bool?>>? runOneProcessWorkflow;
    private ICommand selectSketchLayerCommand;
    private Func<AuditReportDrawingDialogViewModel, Task>? showAuditReportDrawingDialog;
    private Func<BlockAttributeEditorDialogViewModel, Task<BlockAttributeEditorResult>>? showBlockAttributeEditor;
    private Func<Create3DPointGridDialogViewModel, Task<Create3DPointGridDialogResult>>? showCreate3DPointGridDialog;
    private Func<CreateTdTableComplexDialogViewModel, Task<CreateTdTableComplexDialogResult>>? showCreateTdTableComplexDialogAsync;
    /// <summary>
    /// Backs ShowSeltaNoCustomAttributesDialogAsync; the field and property names differ.
    /// </summary>
    private Func<SeltaNoCustomAttributesDialogViewModel, Task<bool>>? showCustomAttributesDialog;
    private Func<GenerateEtdDialogViewModel, Task<GenerateEtdDialogResult>>? showGenerateEtdDialog;
    private Func<ImportDwgDxfDialogViewModel, Task<ImportDwgDxfDialogResult>>? showImportDwgDxfDialog;
    private Func<ImportStakePointsDialogViewModel, Task<ImportStakePointsDialogResult>>? showImportStakePointsDialog;
    private Func<LdcReconstructionDialogViewModel, Task<LdcReconstructionDialogResult>>? showLdcReconstructionDialog;
    /// <summary>
    /// The license dashboard and status callbacks return a plain Task and carry no result back.
    /// </summary>
    private Func<LicenseDashboardViewModel, Task>? showLicenseDashboard;
    private Func<StandaloneLicenseStatusDialogViewModel, Task>? showLicenseStatusDialog;
    private ICommand showLocationProjectionSettingsCommand;
    private Func<LotDescriptionDialogViewModel, Task<LotDescriptionDialogResult>>? showLotDescriptionDialog;
    private Func<LotReportComplexDialogViewModel, Task<bool>>? showLotReportComplexDialog;
    private Func<LotReportComplexResultantViewerDialogViewModel, Task<bool>>? showLotReportComplexResultantDialogAsync;
    private Func<MultiSketchPlanDialogViewModel, Task<MultiSketchPlanDialogResult>>? showMultiSketchPlanDialog;
    private Func<NarrativeTdComplexConformanceDialogViewModel, Task<NarrativeTechnicalDescriptionDialogResult>>? showNarrativeTdComplexConformanceDialogAsync;
    private Func<NarrativeTechnicalDescriptionDialogViewModel, Task<NarrativeTechnicalDescriptionDialogResult>>? showNarrativeTdDialog;
    private Func<NodJsonImportDialogViewModel, Task<NodJsonImportDialogResult>>? showNodJsonImportDialog;
    private Func<RiverWaterBodyDialogViewModel, Task<bool>>? showRiverWaterBodyDialog;
    private Func<StandaloneLicenseDialogViewModel, Task>? showStandaloneLicenseDialog;
    private Func<SubdivisionComplianceDialogViewModel, Task<SubdivisionComplianceDialogResult>>? showSubdivisionComplianceDialog;
    private Func<SurveyReturnsDialogViewModel, Task<SurveyReturnsDialogResult>>? showSurveyReturnsDialog;
    private Func<TabularTechDescDialogViewModel, Task<TabularTechDescDialogResult>>? showTabularTechDescDialog;
    private Func<TechDescBoundaryDialogViewModel, Task<TechDescBoundaryDialogResult>>? showTechDescBoundaryDialog;
    private Func<TinEditorDialogViewModel, Task>? showTinEditorDialog;
    /// <summary>
    /// Backs ShowTinMeshSelectorDialogAsync and returns a TinMeshSelectionResult instead of a
    /// dialog-specific result type.
    /// </summary>
    private Func<TinMeshSelectorDialogViewModel, Task<TinMeshSelectionResult>>? showTinMeshSelector;
    private ObservableCollection<SketchColorOption> sketchColorOptions;
    private ICommand sketchpadClearCommand;
    private ObservableCollection<string> toolbarProfiles;
    private ICommand toggleToolbarCommand;
    /// <summary>
    /// Exposed read-only through Toolbar; the toolbar groups are kept separately in toolbarGroups.
    /// </summary>
    private ToolbarViewModel toolbar;
    /// <summary>
    /// The zone properties at the end of the class filter this collection by zone on every read.
    /// </summary>
    private ObservableCollection<ToolbarGroupViewModel> toolbarGroups;

    /// <summary>
    /// Readonly, so it can only be assigned during construction, and DocumentTabs hands out the
    /// same collection instance for the object's whole lifetime.
    /// </summary>
    private readonly ObservableCollection<DocumentTabViewModel> documentTabs;
    /// <summary>
    /// The only collection here that is created in its declaration. It starts empty and, being
    /// readonly, is never replaced, so bindings to LocationProviderOptions stay valid.
    /// </summary>
    private readonly ObservableCollection<string> locationProviderOptions = new();

    /// <summary>
    /// Each dialog callback below is null until the view assigns it, and the setter only stores the
    /// delegate, with no notification and no check.
    /// </summary>
    public Func<ImportDwgDxfDialogViewModel, Task<ImportDwgDxfDialogResult>>? ShowImportDwgDxfDialogAsync { get => showImportDwgDxfDialog; set => showImportDwgDxfDialog = value; }
    /// <summary>
    /// Like the other dialog callbacks, it passes in a dialog view model and gets back that
    /// dialog's result type.
    /// </summary>
    public Func<TechDescBoundaryDialogViewModel, Task<TechDescBoundaryDialogResult>>? ShowTechDescBoundaryDialogAsync { get => showTechDescBoundaryDialog; set => showTechDescBoundaryDialog = value; }
    public Func<LotDescriptionDialogViewModel, Task<LotDescriptionDialogResult>>? ShowLotDescriptionDialogAsync { get => showLotDescriptionDialog; set => showLotDescriptionDialog = value; }
    public Func<LotReportComplexResultantViewerDialogViewModel, Task<bool>>? ShowLotReportComplexResultantDialogAsync { get => showLotReportComplexResultantDialogAsync; set => showLotReportComplexResultantDialogAsync = value; }
    public Func<LotReportComplexDialogViewModel, Task<bool>>? ShowLotReportComplexDialogAsync { get => showLotReportComplexDialog; set => showLotReportComplexDialog = value; }
    public Func<CreateTdTableComplexDialogViewModel, Task<CreateTdTableComplexDialogResult>>? ShowCreateTdTableComplexDialogAsync { get => showCreateTdTableComplexDialogAsync; set => showCreateTdTableComplexDialogAsync = value; }
    public Func<TabularTechDescDialogViewModel, Task<TabularTechDescDialogResult>>? ShowTabularTechDescDialogAsync { get => showTabularTechDescDialog; set => showTabularTechDescDialog = value; }
    /// <summary>
    /// Same pattern: the property is a thin get and set over the field of the matching name.
    /// </summary>
    public Func<GenerateEtdDialogViewModel, Task<GenerateEtdDialogResult>>? ShowGenerateEtdDialogAsync { get => showGenerateEtdDialog; set => showGenerateEtdDialog = value; }
    /// <summary>
    /// This property reads and writes the showExportCompletionDialogAsync field. Any change to
    /// one of the two names must keep them paired.
    /// </summary>
    public Func<ExportCompletionOptions, Task>? ShowExportCompletionDialogAsync { get => showExportCompletionDialogAsync; set => showExportCompletionDialogAsync = value; }
    /// <summary>
    /// Pairs with pickSurveyReturnsOutputFolderAsync, which supplies the output folder for the same
    /// workflow.
    /// </summary>
    public Func<SurveyReturnsDialogViewModel, Task<SurveyReturnsDialogResult>>? ShowSurveyReturnsDialogAsync { get => showSurveyReturnsDialog; set => showSurveyReturnsDialog = value; }
    /// <summary>
    /// Reads and writes runOneProcessWorkflow, whose name does not match this property.
    /// </summary>
    public Func<OneProcessWorkflowDialogViewModel, Task<bool?>>? ShowOneProcessWorkflowDialogAsync { get => runOneProcessWorkflow; set => runOneProcessWorkflow = value; }
    /// <summary>
    /// Returns a SubdivisionComplianceDialogResult for the caller to inspect.
    /// </summary>
    public Func<SubdivisionComplianceDialogViewModel, Task<SubdivisionComplianceDialogResult>>? ShowSubdivisionComplianceDialogAsync { get => showSubdivisionComplianceDialog; set => showSubdivisionComplianceDialog = value; }
    /// <summary>
    /// Returns a plain Task, so the caller only learns that the audit dialog closed.
    /// </summary>
    public Func<AuditReportDrawingDialogViewModel, Task>? ShowAuditReportDrawingDialogAsync { get => showAuditReportDrawingDialog; set => showAuditReportDrawingDialog = value; }
    /// <summary>
    /// Property and field follow the usual show-dialog pairing.
    /// </summary>
    public Func<MultiSketchPlanDialogViewModel, Task<MultiSketchPlanDialogResult>>? ShowMultiSketchPlanDialogAsync { get => showMultiSketchPlanDialog; set => showMultiSketchPlanDialog = value; }
    /// <summary>
    /// Reads and writes showNarrativeTdDialog, whose name is shortened compared with this property.
    /// </summary>
    public Func<NarrativeTechnicalDescriptionDialogViewModel, Task<NarrativeTechnicalDescriptionDialogResult>>? ShowNarrativeTechnicalDescriptionDialogAsync { get => showNarrativeTdDialog; set => showNarrativeTdDialog = value; }
    /// <summary>
    /// Shares its result type, NarrativeTechnicalDescriptionDialogResult, with the plain narrative
    /// dialog above.
    /// </summary>
    public Func<NarrativeTdComplexConformanceDialogViewModel, Task<NarrativeTechnicalDescriptionDialogResult>>? ShowNarrativeTdComplexConformanceDialogAsync { get => showNarrativeTdComplexConformanceDialogAsync; set => showNarrativeTdComplexConformanceDialogAsync = value; }
    /// <summary>
    /// Returns an LdcReconstructionDialogResult.
    /// </summary>
    public Func<LdcReconstructionDialogViewModel, Task<LdcReconstructionDialogResult>>? ShowLdcReconstructionDialogAsync { get => showLdcReconstructionDialog; set => showLdcReconstructionDialog = value; }
    /// <summary>
    /// The three license callbacks return plain Task values and carry no result.
    /// </summary>
    public Func<StandaloneLicenseDialogViewModel, Task>? ShowStandaloneLicenseDialogAsync { get => showStandaloneLicenseDialog; set => showStandaloneLicenseDialog = value; }
    /// <summary>
    /// Reads and writes showLicenseDashboard, not a field named after the property.
    /// </summary>
    public Func<LicenseDashboardViewModel, Task>? ShowLicenseDashboardDialogAsync { get => showLicenseDashboard; set => showLicenseDashboard = value; }
    /// <summary>
    /// Reads and writes showLicenseStatusDialog.
    /// </summary>
    public Func<StandaloneLicenseStatusDialogViewModel, Task>? ShowStandaloneLicenseStatusDialogAsync { get => showLicenseStatusDialog; set => showLicenseStatusDialog = value; }
    /// <summary>
    /// Reads and writes checkStartupReminder. The private ShowLicenseStartupReminder helper invokes
    /// this property directly, so it must be set before that helper runs.
    /// </summary>
    public Func<ReminderMessage, Task<Services.Licensing.LicenseStartupReminderResult>>? ShowLicenseStartupReminderAsync { get => checkStartupReminder; set => checkStartupReminder = value; }
    /// <summary>
    /// Returns a bool answer from the river and water body dialog.
    /// </summary>
    public Func<RiverWaterBodyDialogViewModel, Task<bool>>? ShowRiverWaterBodyDialogAsync { get => showRiverWaterBodyDialog; set => showRiverWaterBodyDialog = value; }
    /// <summary>
    /// Reads and writes showTinMeshSelector.
    /// </summary>
    public Func<TinMeshSelectorDialogViewModel, Task<TinMeshSelectionResult>>? ShowTinMeshSelectorDialogAsync { get => showTinMeshSelector; set => showTinMeshSelector = value; }
    /// <summary>
    /// Returns a plain Task once the TIN editor closes.
    /// </summary>
    public Func<TinEditorDialogViewModel, Task>? ShowTinEditorDialogAsync { get => showTinEditorDialog; set => showTinEditorDialog = value; }
    /// <summary>
    /// Returns a Create3DPointGridDialogResult.
    /// </summary>
    public Func<Create3DPointGridDialogViewModel, Task<Create3DPointGridDialogResult>>? ShowCreate3DPointGridDialogAsync { get => showCreate3DPointGridDialog; set => showCreate3DPointGridDialog = value; }
    /// <summary>
    /// The single-file pick callbacks take no argument and return a nullable path string.
    /// </summary>
    public Func<Task<string?>>? PickParcelCsvFileAsync { get => pickParcelCsvFileAsync; set => pickParcelCsvFileAsync = value; }
    /// <summary>
    /// Same signature as the other single-file pickers.
    /// </summary>
    public Func<Task<string?>>? PickTopoPointFileAsync { get => pickTopoPointFileAsync; set => pickTopoPointFileAsync = value; }
    /// <summary>
    /// Same signature as the other single-file pickers.
    /// </summary>
    public Func<Task<string?>>? PickFieldDataFileAsync { get => pickFieldDataFileAsync; set => pickFieldDataFileAsync = value; }
    /// <summary>
    /// Returns a nullable folder path rather than a file path.
    /// </summary>
    public Func<Task<string?>>? PickSurveyReturnsOutputFolderAsync { get => pickSurveyReturnsOutputFolderAsync; set => pickSurveyReturnsOutputFolderAsync = value; }
    /// <summary>
    /// Same signature as the other single-file pickers.
    /// </summary>
    public Func<Task<string?>>? PickTinDrapeImageFileAsync { get => pickTinDrapeImageFileAsync; set => pickTinDrapeImageFileAsync = value; }
    /// <summary>
    /// Reads and writes showCustomAttributesDialog; the field and property names differ.
    /// </summary>
    public Func<SeltaNoCustomAttributesDialogViewModel, Task<bool>>? ShowSeltaNoCustomAttributesDialogAsync { get => showCustomAttributesDialog; set => showCustomAttributesDialog = value; }
    /// <summary>
    /// Reads and writes showBlockAttributeEditor.
    /// </summary>
    public Func<BlockAttributeEditorDialogViewModel, Task<BlockAttributeEditorResult>>? ShowBlockAttributeEditorDialogAsync { get => showBlockAttributeEditor; set => showBlockAttributeEditor = value; }
    /// <summary>
    /// Returns a NodJsonImportDialogResult; its file comes from PickNodJsonFileAsync.
    /// </summary>
    public Func<NodJsonImportDialogViewModel, Task<NodJsonImportDialogResult>>? ShowNodJsonImportDialogAsync { get => showNodJsonImportDialog; set => showNodJsonImportDialog = value; }
    /// <summary>
    /// Returns an ImportStakePointsDialogResult.
    /// </summary>
    public Func<ImportStakePointsDialogViewModel, Task<ImportStakePointsDialogResult>>? ShowImportStakePointsDialogAsync { get => showImportStakePointsDialog; set => showImportStakePointsDialog = value; }
    /// <summary>
    /// Same signature as the other single-file pickers.
    /// </summary>
    public Func<Task<string?>>? PickNodJsonFileAsync { get => pickNodJsonFileAsync; set => pickNodJsonFileAsync = value; }
    /// <summary>
    /// Same signature as the other single-file pickers.
    /// </summary>
    public Func<Task<string?>>? PickGedFileAsync { get => pickGedFileAsync; set => pickGedFileAsync = value; }
    /// <summary>
    /// The only file picker here that takes a string argument.
    /// </summary>
    public Func<string, Task<string?>>? PickSaveSolarObservationFileAsync { get => pickSaveSolarObservationFileAsync; set => pickSaveSolarObservationFileAsync = value; }
    /// <summary>
    /// Same signature as the other single-file pickers.
    /// </summary>
    public Func<Task<string?>>? PickImportSolarObservationFileAsync { get => pickImportSolarObservationFileAsync; set => pickImportSolarObservationFileAsync = value; }
    /// <summary>
    /// The result is null or empty when the user cancels the orthophoto picker. Both cases mean no
    /// files.
    /// </summary>
    public Func<Task<IReadOnlyList<string>?>>? PickOrthophotoFilesAsync { get => pickOrthophotoFilesAsync; set => pickOrthophotoFilesAsync = value; }
    /// <summary>
    /// The two string arguments are passed through to the view's message hook as given.
    /// </summary>
    public Func<string, string, Task>? ShowMessageAsync { get => showMessageAsync; set => showMessageAsync = value; }
    /// <summary>
    /// Takes the same two strings as ShowMessageAsync and likewise returns no result.
    /// </summary>
    public Func<string, string, Task>? ShowLogFolderDialogAsync { get => showLogFolderDialogAsync; set => showLogFolderDialogAsync = value; }
    /// <summary>
    /// The returned bool is the user's answer. Treat a false result as a cancel.
    /// </summary>
    public Func<string, string, Task<bool>>? ShowConfirmationAsync { get => showConfirmationAsync; set => showConfirmationAsync = value; }
    /// <summary>
    /// Receives the help index together with a string, both passed straight through to the view.
    /// </summary>
    public Func<CommandHelpIndex, string, Task>? ShowCommandHelpDialogAsync { get => showCommandHelpDialogAsync; set => showCommandHelpDialogAsync = value; }
    /// <summary>
    /// Receives the drawing itself along with a string, so the plot dialog works on the live
    /// CadDrawing object.
    /// </summary>
    public Func<CadDrawing, string, Task>? ShowPlotDialogAsync { get => showPlotDialogAsync; set => showPlotDialogAsync = value; }
    /// <summary>
    /// The three plot style callbacks share one signature: a string in and a nullable string out.
    /// </summary>
    public Func<string, Task<string?>>? ShowPlotStyleWizardDialogAsync { get => showPlotStyleWizardDialogAsync; set => showPlotStyleWizardDialogAsync = value; }
    public Func<string, Task<string?>>? ShowPlotStyleEditorDialogAsync { get => showPlotStyleEditorDialogAsync; set => showPlotStyleEditorDialogAsync = value; }
    public Func<string, Task<string?>>? ShowPlotStyleManagerDialogAsync { get => showPlotStyleManagerDialogAsync; set => showPlotStyleManagerDialogAsync = value; }
    /// <summary>
    /// Takes a string and returns a nullable string, the same shape as the plot style callbacks.
    /// </summary>
    public Func<string, Task<string?>>? SaveCanvasScreenshotAsync { get => saveCanvasScreenshotAsync; set => saveCanvasScreenshotAsync = value; }
    /// <summary>
    /// This may be null before the view attaches. Callers must not assume that a canvas size is
    /// available.
    /// </summary>
    public Func<(float width, float height)>? GetCanvasSize { get => getCanvasSize; set => getCanvasSize = value; }
    /// <summary>
    /// Exposes the clearEscapeTransientInputState field unchanged; invoking a null value would
    /// fail, so callers need a null-conditional call.
    /// </summary>
    public Action? ClearEscapeTransientInputState { get => clearEscapeTransientInputState; set => clearEscapeTransientInputState = value; }
    /// <summary>
    /// A TIN build counts as running exactly while tinGenerationCancellation holds a token source. Whoever
    /// starts and finishes the build must set the field and clear it again, or this flag stays
    /// true.
    /// </summary>
    public bool IsTinGenerationRunning => tinGenerationCancellation is not null;

    /// <summary>
    /// This asks a running TIN surface build to stop. It returns false only when no build is in
    /// progress. True means cancellation was requested, not that the build has ended.
    /// </summary>
    public bool TryCancelTinGeneration()
    {
        // The field is copied into a local once so that the null check and the Cancel call both
        // act on the same source. The build may clear the field at any moment.
        var cts = tinGenerationCancellation;
        // A null copy means no build is running at this moment.
        if (cts is null)
        {
            // Nothing was running, so nothing was asked to stop.
            return false;
        }

        // The build may already have disposed of its source between the copy and this call. That
        // race is harmless, so the exception is swallowed.
        try
        {
            // CancellationTokenSource.Cancel runs any callbacks registered on the token
            // synchronously on this thread. An exception from such a callback is not caught here,
            // because only ObjectDisposedException is swallowed.
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        // This reports true even when the source had already been disposed, because a build was in
        // flight when the check ran.
        return true;
    }

    /// <summary>
    /// Only this class can replace the history, and the private setter raises no change
    /// notification when it does.
    /// </summary>
    public CommandHistory CommandLineService { get => commandLineService; private set => commandLineService = value; }
    /// <summary>
    /// Read-only view of commandLine, the panel that shows the history kept in CommandLineService.
    /// </summary>
    public CommandLineViewModel CommandLine => commandLine;
    /// <summary>
    /// Read-only wrapper over propertiesPanel.
    /// </summary>
    public PropertiesPanelViewModel PropertiesPanel => propertiesPanel;
    /// <summary>
    /// Backed by objectProperties; the property name differs from the field.
    /// </summary>
    public ObjectPropertiesWindowViewModel ObjectPropertiesWindow => objectProperties;
    /// <summary>
    /// Read-only wrapper over toolbar.
    /// </summary>
    public ToolbarViewModel Toolbar => toolbar;
    /// <summary>
    /// Returns the single readonly documentTabs instance.
    /// </summary>
    public ObservableCollection<DocumentTabViewModel> DocumentTabs => documentTabs;
    /// <summary>
    /// RecentFiles holds RecentFileItem entries, while RecentFileMenuItems below holds the menu
    /// view models; they are separate collections.
    /// </summary>
    public ObservableCollection<RecentFileItem> RecentFiles => recentFileItems;
    /// <summary>
    /// Read-only wrapper over recentFileMenuItems.
    /// </summary>
    public ObservableCollection<RecentFileMenuItemViewModel> RecentFileMenuItems => recentFileMenuItems;
    /// <summary>
    /// The same collection that TopToolbarGroups and LeftToolbarGroups filter.
    /// </summary>
    public ObservableCollection<ToolbarGroupViewModel> ToolbarGroups => toolbarGroups;
    /// <summary>
    /// This exposes the toolbarProfiles collection under the toolbar profile name.
    /// </summary>
    public ObservableCollection<string> ToolbarProfiles => toolbarProfiles;
    /// <summary>
    /// Plain layer names. The row objects for the toolbar are in ToolbarLayerRows.
    /// </summary>
    public ObservableCollection<string> Layers => layers;
    /// <summary>
    /// Backed by layerRows, despite the Toolbar prefix on the property.
    /// </summary>
    public ObservableCollection<LayerRow> ToolbarLayerRows => layerRows;
    /// <summary>
    /// Colour names as plain strings; ColorOptions holds the CadOptionItem form.
    /// </summary>
    public ObservableCollection<string> ColorNames => colorNames;
    /// <summary>
    /// Line type names as plain strings; LineTypeOptions holds the CadOptionItem form.
    /// </summary>
    public ObservableCollection<string> LineTypeNames => lineTypeNames;
    /// <summary>
    /// This is backed by lineWeightNames. Bindings for line weights read that collection.
    /// </summary>
    public ObservableCollection<string> LineWeightNames => lineWeightNames;
    /// <summary>
    /// Read-only wrapper over colorOptions.
    /// </summary>
    public ObservableCollection<CadOptionItem> ColorOptions => colorOptions;
    /// <summary>
    /// Read-only wrapper over lineTypeOptions.
    /// </summary>
    public ObservableCollection<CadOptionItem> LineTypeOptions => lineTypeOptions;
    /// <summary>
    /// The line weight options are backed by lineWeightOptions.
    /// </summary>
    public ObservableCollection<CadOptionItem> LineWeightOptions => lineWeightOptions;
    /// <summary>
    /// Returns the collection that is created empty in its declaration.
    /// </summary>
    public ObservableCollection<string> LocationProviderOptions => locationProviderOptions;
    /// <summary>
    /// Read-only wrapper over locationIconOptions.
    /// </summary>
    public ObservableCollection<string> LocationIconOptions => locationIconOptions;
    /// <summary>
    /// The datum options are backed by locationProjectionDatumOptions.
    /// </summary>
    public ObservableCollection<string> LocationProjectionDatumOptions => locationProjectionDatumOptions;
    /// <summary>
    /// Read-only wrapper over locationProjectionZoneOptions.
    /// </summary>
    public ObservableCollection<string> LocationProjectionZoneOptions => locationProjectionZoneOptions;
    /// <summary>
    /// Serial port names as strings, read straight from the locationComPorts field.
    /// </summary>
    public ObservableCollection<string> LocationComPorts => locationComPorts;
    /// <summary>
    /// Baud rates as integers.
    /// </summary>
    public ObservableCollection<int> LocationBaudRateOptions => locationBaudRateOptions;
    /// <summary>
    /// SketchColorOption items; IsSelectedSketchColor compares each option's colour with the
    /// current selection.
    /// </summary>
    public ObservableCollection<SketchColorOption> SketchColorOptions => sketchColorOptions;
    /// <summary>
    /// Backed by entityProperties, which RefreshSelectedEntityProperties clears and refills on each
    /// call.
    /// </summary>
    public ObservableCollection<EntityPropertyItem> SelectedEntityProperties => entityProperties;
    /// <summary>
    /// Exposes the concrete AsyncRelayCommand type instead of ICommand.
    /// </summary>
    public AsyncRelayCommand ExecuteAppCommand => executeAppCommand;
    /// <summary>
    /// Read-only wrapper over executeCommandLine.
    /// </summary>
    public ICommand ExecuteCommandLine => executeCommandLine;
    /// <summary>
    /// The document selection command is the selectDocumentCommand instance. Reassigning that field
    /// changes what tab selection does.
    /// </summary>
    public ICommand SelectDocumentCommand => selectDocumentCommand;
    /// <summary>
    /// Read-only wrapper over closeDocumentCommand.
    /// </summary>
    public ICommand CloseDocumentCommand => closeDocumentCommand;
    /// <summary>
    /// Read-only wrapper over openRecentFileCommand.
    /// </summary>
    public ICommand OpenRecentFileCommand => openRecentFileCommand;
    /// <summary>
    /// Read-only wrapper over clearRecentFilesCommand.
    /// </summary>
    public ICommand ClearRecentFilesCommand => clearRecentFilesCommand;
    /// <summary>
    /// Read-only wrapper over decreaseCommandPanelWidth.
    /// </summary>
    public ICommand DecreaseCommandPanelWidth => decreaseCommandPanelWidth;
    /// <summary>
    /// The property name is what bindings use, so keep each property and its backing field paired
    /// when renaming.
    /// </summary>
    public ICommand IncreaseCommandPanelWidth => increaseCommandPanelWidth;
    /// <summary>
    /// Read-only wrapper over toggleCommandPanelDock.
    /// </summary>
    public ICommand ToggleCommandPanelDock => toggleCommandPanelDock;

    /// <summary>
    /// This returns null when no plot settings were ever saved. The null-forgiving operator hides
    /// that, so callers must handle null anyway.
    /// </summary>
    public PlotSettings GetPreviousPlotSettings()
    {
        // The stored model is rebuilt with drawingNameValue, so the returned settings carry the
        // current drawing name and not the name in use when they were saved.
        return appSettings.PreviousPlotSettings?.ToPlotSettings(drawingNameValue)!;
    }

    /// <summary>
    /// Every call persists the whole settings object right away. There is no batching.
    /// </summary>
    public void SavePreviousPlotSettings(PlotSettings settings)
    {
        // The settings are converted to the stored model first, so later changes to the caller's
        // PlotSettings object do not reach appSettings.
        appSettings.PreviousPlotSettings = PlotSettingsModel.FromPlotSettings(settings);
        // Writes the whole appSettings object, not only the plot part.
        settingsStore.Save(appSettings);
    }
    /// <summary>
    /// An empty string means no folder has been stored yet.
    /// </summary>
    public string GetAndroidPlotOutputFolderPath() => appSettings.AndroidPlotOutputFolderPath ?? string.Empty;
    /// <summary>
    /// Reads the flag that SetAndroidPlotOutputFolder stores alongside the path; nothing here
    /// checks that the path is set.
    /// </summary>
    public bool IsAndroidPlotOutputFolderUserSelected => appSettings.AndroidPlotOutputFolderUserSelected;

    /// <summary>
    /// The storage-access bookmark of the project root on Android, or null when none is stored.
    /// </summary>
    public string? GetActiveScalcAndroidSafBookmark()
    {
        // The null-conditional read gives null when AndroidProjectStorage is not set, with no
        // exception.
        var bookmark = appSettings.AndroidProjectStorage?.ProjectRootBookmark;
        // A whitespace-only bookmark counts as absent, so "   " returns null just as a missing one
        // does.
        return string.IsNullOrWhiteSpace(bookmark) ? null : bookmark;
    }

    /// <summary>
    /// A blank or whitespace path is ignored, and neither the folder nor the user-selected flag
    /// changes. Otherwise the path is made absolute, so a relative input resolves against the
    /// current working directory, and the result is saved at once.
    /// </summary>
    public void SetAndroidPlotOutputFolder(string normalizedFullPath, bool explicitUserChoice)
    {
        // A null path is also caught here, so GetFullPath never receives null.
        if (string.IsNullOrWhiteSpace(normalizedFullPath))
        {
            // Nothing is saved, so the stored flag and path keep their earlier values.
            return;
        }

        // Path.GetFullPath throws on some malformed paths; that happens before any setting
        // changes, so a failed call leaves appSettings untouched.
        appSettings.AndroidPlotOutputFolderPath = Path.GetFullPath(normalizedFullPath);
        // This records whether the user picked the folder explicitly, as opposed to a default
        // being applied. The flag is stored together with the path.
        appSettings.AndroidPlotOutputFolderUserSelected = explicitUserChoice;
        // One save persists both the path and the flag together.
        settingsStore.Save(appSettings);
    }
    /// <summary>
    /// From here on, each command property returns its field's current value on each read and
    /// raises no change notification.
    /// </summary>
    public ICommand ClearCommandHistory => clearCommandHistory;
    /// <summary>
    /// Its can-execute check reads CanCancelDwgDxfImport through CanCancelImportCommand.
    /// </summary>
    public ICommand CancelDwgDxfImportCommand => cancelDwgDxfImportCommand;
    /// <summary>
    /// Its can-execute check reads CanCancelAutoOverlayDownload.
    /// </summary>
    public ICommand CancelAutoOverlayDownloadCommand => cancelAutoOverlayDownloadCommand;
    /// <summary>
    /// Read-only wrapper over toggleToolbarCommand.
    /// </summary>
    public ICommand ToggleToolbarCommand => toggleToolbarCommand;
    /// <summary>
    /// Read-only wrapper over closeToolbarCommand.
    /// </summary>
    public ICommand CloseToolbarCommand => closeToolbarCommand;
    /// <summary>
    /// Read-only wrapper over applyToolbarProfileCommand.
    /// </summary>
    public ICommand ApplyToolbarProfileCommand => applyToolbarProfileCommand;
    /// <summary>
    /// Read-only wrapper over applyToolbarSizeCommand.
    /// </summary>
    public ICommand ApplyToolbarSizeCommand => applyToolbarSizeCommand;
    /// <summary>
    /// Read-only wrapper over toggleToolbarMoveModeCommand.
    /// </summary>
    public ICommand ToggleToolbarMoveModeCommand => toggleToolbarMoveModeCommand;
    /// <summary>
    /// Read-only wrapper over selectSketchToolCommand.
    /// </summary>
    public ICommand SelectSketchToolCommand => selectSketchToolCommand;
    /// <summary>
    /// Read-only wrapper over selectSketchStyleCommand.
    /// </summary>
    public ICommand SelectSketchStyleCommand => selectSketchStyleCommand;
    /// <summary>
    /// Read-only wrapper over selectSketchSwatchCommand.
    /// </summary>
    public ICommand SelectSketchSwatchCommand => selectSketchSwatchCommand;
    /// <summary>
    /// Read-only wrapper over toggleSketchFloatBarOrientationCommand.
    /// </summary>
    public ICommand ToggleSketchFloatBarOrientationCommand => toggleSketchFloatBarOrientationCommand;
    /// <summary>
    /// Read-only wrapper over sketchpadUndoCommand.
    /// </summary>
    public ICommand SketchpadUndoCommand => sketchpadUndoCommand;
    /// <summary>
    /// Read-only wrapper over sketchpadRedoCommand.
    /// </summary>
    public ICommand SketchpadRedoCommand => sketchpadRedoCommand;
    /// <summary>
    /// Read-only wrapper over sketchpadClearCommand.
    /// </summary>
    public ICommand SketchpadClearCommand => sketchpadClearCommand;
    /// <summary>
    /// The one sketchpad command exposed as AsyncRelayCommand, because the screenshot is awaited.
    /// </summary>
    public AsyncRelayCommand SketchpadScreenshotCommand => sketchpadScreenshotCommand;
    /// <summary>
    /// Read-only wrapper over closeSketchpadCommand.
    /// </summary>
    public ICommand CloseSketchpadCommand => closeSketchpadCommand;
    /// <summary>
    /// Read-only wrapper over toggleSketchLayersPanelCommand.
    /// </summary>
    public ICommand ToggleSketchLayersPanelCommand => toggleSketchLayersPanelCommand;
    /// <summary>
    /// Read-only wrapper over toggleSketchLayerVisibilityCommand.
    /// </summary>
    public ICommand ToggleSketchLayerVisibilityCommand => toggleSketchLayerVisibilityCommand;
    /// <summary>
    /// Read-only wrapper over toggleSketchLayerLockCommand.
    /// </summary>
    public ICommand ToggleSketchLayerLockCommand => toggleSketchLayerLockCommand;
    /// <summary>
    /// Read-only wrapper over selectSketchLayerCommand.
    /// </summary>
    public ICommand SelectSketchLayerCommand => selectSketchLayerCommand;
    /// <summary>
    /// Read-only wrapper over addSketchLayerCommand.
    /// </summary>
    public ICommand AddSketchLayerCommand => addSketchLayerCommand;
    /// <summary>
    /// Read-only wrapper over removeSketchLayerCommand.
    /// </summary>
    public ICommand RemoveSketchLayerCommand => removeSketchLayerCommand;
    /// <summary>
    /// Read-only wrapper over refreshLocationPortsCommand.
    /// </summary>
    public ICommand RefreshLocationPortsCommand => refreshLocationPortsCommand;
    /// <summary>
    /// Connect and disconnect are both exposed as AsyncRelayCommand.
    /// </summary>
    public AsyncRelayCommand ConnectLocationCommand => connectLocationCommand;
    /// <summary>
    /// Read-only wrapper over disconnectLocationCommand.
    /// </summary>
    public AsyncRelayCommand DisconnectLocationCommand => disconnectLocationCommand;
    /// <summary>
    /// Its can-execute check in CanExecuteOverlayCommand requires LocationOverlayPosition to be
    /// non-null.
    /// </summary>
    public ICommand CenterToLocationCommand => centerToLocationCommand;
    /// <summary>
    /// Read-only wrapper over showLocationProjectionSettingsCommand.
    /// </summary>
    public ICommand ShowLocationProjectionSettingsCommand => showLocationProjectionSettingsCommand;
    /// <summary>
    /// Read-only wrapper over applyLocationProjectionSettingsCommand.
    /// </summary>
    public ICommand ApplyLocationProjectionSettingsCommand => applyLocationProjectionSettingsCommand;
    /// <summary>
    /// Read-only wrapper over closeLocationProjectionSettingsCommand.
    /// </summary>
    public ICommand CloseLocationProjectionSettingsCommand => closeLocationProjectionSettingsCommand;
    /// <summary>
    /// The zone names must match the strings carried by the toolbar groups exactly. Each read
    /// evaluates the filter again; nothing is cached.
    /// </summary>
    public IEnumerable<ToolbarGroupViewModel> TopToolbarGroups => GetGroupsInZone("Top");
    /// <summary>
    /// LeftToolbarCommandItems is built on this property, so changing the "Left" string here
    /// changes that flattened item list as well.
    /// </summary>
    public IEnumerable<ToolbarGroupViewModel> LeftToolbarGroups => GetGroupsInZone("Left");
    /// <summary>
    /// This flattens the command items of every left-zone group in group order. The query is
    /// rebuilt on each access.
    /// </summary>
    public IEnumerable<ToolbarCommandItemViewModel> LeftToolbarCommandItems =>
        LeftToolbarGroups.SelectMany(group => group.Items);
}
