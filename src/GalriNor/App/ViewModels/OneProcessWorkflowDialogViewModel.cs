/*
 * Holds the state of a seven-step survey workflow dialog. That state covers the step list, fixed
 * option lists for pickers, editable grids of bearing, traverse and adjoining rows, OCR page data
 * and a large set of text settings. The constructor runs in a set order: it builds the steps and
 * lists, fills each grid with a fixed number of rows, attaches change handlers and loads from the
 * optional sidecar data, and only then creates the commands. SelectedStepIndex is the shared state
 * that HeaderText, StepTitle, the button texts and the per-step visibility flags all read. Most
 * text settings pass a per-property key to GetPropertyValue and SetPropertyValue, and changing
 * OcrImagePath can reload the OCR pages.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using Localization;
using GalriNor.App.CAD.Models;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels
{
    public sealed partial class OneProcessWorkflowDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Public, so code outside this class can refer to the same key strings rather than
        /// repeating the literals.
        /// </summary>
        public const string WorkflowKey = "OneProcessWorkflow";
        public const string ResumeStepIndexKey = "OneProcessWorkflowResumeStepIndex";
        private const string ReviewedOcrTextLabel = "Reviewed OCR Text";
        private const string SelectedTextFileLabel = "Selected Text File";
        private const string SimpleMode = "Simple";
        private const string ComplexMode = "Complex";
        private const string OffsetMode = "Offset";
        private const string ByAreaMode = "By Area";
        private const string ByPortionsMode = "By Portions";
        private const string AlphabeticMode = "Alphabetic";
        private const string NumericMode = "Numeric";
        private const string SegmentMode = "Segment";
        private const string CornerMode = "Corner";
        private const string TableMode = "Table";
        private const string UpperCase = "Upper";
        private const string TitleCase = "Title";

        /// <summary>
        /// Sidecar data given to the constructor; it is null when the parameterless constructor is
        /// used. LoadFromSidecar runs once, near the end of the constructor, after every grid
        /// collection exists.
        /// </summary>
        private readonly CadNodSidecarData? cadSidecarData;
        /// <summary>
        /// Close action given to the constructor, kept apart from the RequestClose handler chain;
        /// it is null unless a caller passes one.
        /// </summary>
        private readonly Action? closeCallback;
        /// <summary>
        /// Index into stepItems, meant to stay within 0 to 6 for the seven steps the constructor
        /// builds. StepTitle and StepSummary index Steps with it directly, so a value outside that
        /// range throws when either is read.
        /// </summary>
        private int selectedStepIndex;
        private bool cleanupAndDefineMotherLot;
        private bool createConsolidationBoundary;
        private bool distributeRemainder;
        private bool concatenateSurveyNo;
        private bool labelMotherLot;
        private bool traverseEncoding;
        private bool traverseCompassAdjustment;
        private bool traverseTransitAdjustment;
        private bool isBusy;
        private bool isActionRunning;
        /// <summary>
        /// While this is true, setting OcrImagePath stores the new path but does not call
        /// LoadPagesFromFolder. This lets code write the path without reloading the page list.
        /// </summary>
        private bool isOcrPathSuppressed;
        private bool isDirty;
        private TitleOcrExtractionResult? titleOcrResult;
        private Bitmap? ocrPreviewBitmap;
        private WorkflowTitleOcrPage? selectedTitleOcrPage;
        private WorkflowBearingRow? selectedTitleTechDescRow;
        private WorkflowBearingRow? selectedLdcRow;
        private WorkflowTraverseRow? selectedTraverseRow;
        private WorkflowAdjoiningRow? selectedAdjoiningRow;
        /// <summary>
        /// Delegate chain behind the RequestClose event; the event's add and remove accessors
        /// combine into and out of this field.
        /// </summary>
        private Action<bool?>? requestCloseHandlers;
        private readonly ObservableCollection<OneProcessWorkflowStepItem> stepItems;
        private readonly ObservableCollection<WorkflowTitleOcrPage> titleOcrPages = new ObservableCollection<WorkflowTitleOcrPage>();
        private readonly ObservableCollection<WorkflowBearingRow> titleTechDescRows;
        private readonly ObservableCollection<WorkflowBearingRow> ldcRows;
        private readonly ObservableCollection<WorkflowTraverseRow> traverseRows;
        private readonly ObservableCollection<WorkflowAdjoiningRow> adjoiningRows;
        private readonly IReadOnlyList<string> titleTypes;
        private readonly IReadOnlyList<string> registrationStatuses;
        private readonly IReadOnlyList<string> parcelTypes;
        private readonly IReadOnlyList<string> partitionModes;
        private readonly IReadOnlyList<string> locationOptions;
        private readonly IReadOnlyList<string> projectionZones;
        private readonly IReadOnlyList<string> traverseProcedures;
        private readonly IReadOnlyList<string> areaUnits;
        private readonly IReadOnlyList<string> titleBlockOptions;
        private readonly IReadOnlyList<string> fieldNotesCoverOptions;
        private readonly IReadOnlyList<string> traverseAzimuthFormats;
        private readonly IReadOnlyList<string> predefinedAdjoiningLabels;
        private readonly ICommand selectStepCommand;
        private readonly ICommand previousCommand;
        private readonly ICommand nextCommand;
        private readonly ICommand closeCommand;
        private readonly ICommand runWorkflowActionCommand;
        private readonly ICommand addGridRowCommand;
        private readonly ICommand deleteGridRowCommand;
        private readonly ICommand insertTitleTechDescRowAboveCommand;
        private readonly ICommand insertTitleTechDescRowBelowCommand;
        private readonly ICommand deleteTitleTechDescRowCommand;
        /// <summary>
        /// Starts as the message for waiting on reviewed title OCR. StatusText writes it through
        /// SetProperty so bound views are told of each change.
        /// </summary>
        private string statusText = StringTable.WaitingForReviewedTitleOcr();
        /// <summary>
        /// Starting picks. Each is an entry of the matching list the constructor builds; for
        /// example, parcelTypeValue starts at ParcelTypeOption2, the second of the six entries in
        /// parcelTypes.
        /// </summary>
        private string titleType = StringTable.TitleTypeOption1();
        private string registrationStatus = StringTable.RegistrationStatusOption1();
        private string parcelTypeValue = StringTable.ParcelTypeOption2();
        private string partitionMode = StringTable.ModeOption1();
        private string subdivisionMethod = StringTable.SurveyDateDefault();
        private string suffixMode = StringTable.PlottingScaleDefault();
        private string lotInfoMode = StringTable.ModeOption1();
        private string ocrSourceMode = StringTable.OcrImagePathDefault();
        private string adjoiningSource = StringTable.FieldNotesDefault();
        private string adjoiningLabelCase = StringTable.ProjectionDefault();
        /// <summary>
        /// These plotting and creation switches all start switched on, while the flags declared
        /// further up start false by default.
        /// </summary>
        private bool plotParcelNumber = true;
        private bool plotSurveyNumber = true;
        private bool plotClaimant = true;
        private bool plotDefineParcel = true;
        private bool applyConformanceFlag = true;
        private bool automaticAdjoiningCreationFlag = true;
        private bool fromParcelDefinitionFlag = true;
        private bool simpleSurveyReturns = true;
        private bool createRiverSymbol = true;
        private bool createWaterBodySymbol = true;
        private bool createRoadSymbol = true;
        private bool labelResultantLot = true;
        private bool traverseByTraverse = true;
        private string titleOcrDebugLogPath = string.Empty;
        private string titleOcrPreviewMessage = StringTable.FooterPrefixDefault();
        /// <summary>
        /// Starts as a new handler set, so ActionHandlers returns an object unless a caller assigns
        /// null through the setter.
        /// </summary>
        private OneProcessWorkflowActionHandlers actionHandlers = new OneProcessWorkflowActionHandlers();
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so two keys that differ only in letter case, such
        /// as "Region" and "REGION", address the same entry.
        /// </summary>
        private readonly Dictionary<string, string> caseInsensitiveValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Chains to the main constructor with null sidecar data and no close action, so both
        /// cadSidecarData and closeCallback are null.
        /// </summary>
        public OneProcessWorkflowDialogViewModel() : this(null)
        {
        }

        /// <summary>
        /// Because the commands are created after LoadFromSidecar, code reached during loading
        /// finds the command fields still null. The IsBusy setter copes with that through its
        /// null-conditional call.
        /// </summary>
        public OneProcessWorkflowDialogViewModel(CadNodSidecarData? nodData, Action? onRequestClose = null)
        {
            cadSidecarData = nodData;
            closeCallback = onRequestClose;
            // Each item carries its own index from 0 to 6. The Is...Selected properties test these
            // same numbers, so reordering or inserting a step means updating those checks as well.
            stepItems = new ObservableCollection<OneProcessWorkflowStepItem>
            {
                new OneProcessWorkflowStepItem(0, StringTable.SurveyInformationStep(), StringTable.SurveyInformationSummary()),
                new OneProcessWorkflowStepItem(1, StringTable.OcrLamsStep(), StringTable.OcrLamsSummary()),
                new OneProcessWorkflowStepItem(2, StringTable.LocationDatumProjectionStep(), StringTable.LocationDatumProjectionSummary()),
                new OneProcessWorkflowStepItem(3, StringTable.ParcelStructureStep(), StringTable.ParcelStructureSummary()),
                new OneProcessWorkflowStepItem(4, StringTable.BoundaryAdjustmentStep(), StringTable.BoundaryAdjustmentSummary()),
                new OneProcessWorkflowStepItem(5, StringTable.AdjoiningParcelStep(), StringTable.AdjoiningParcelSummary()),
                new OneProcessWorkflowStepItem(6, StringTable.TraverseStep(), StringTable.TraverseSummary())
            };

            titleTypes =
            [
                StringTable.TitleTypeOption1(),
                StringTable.TitleTypeOption2()
            ];

            registrationStatuses =
            [
                StringTable.RegistrationStatusOption1(),
                StringTable.RegistrationStatusOption2()
            ];

            // Six parcel types; ParcelTypeOption2 is both the starting parcelTypeValue and the
            // value AdjustParcelType passes first to GetPropertyValue.
            parcelTypes =
            [
                StringTable.ParcelTypeOption1(),
                StringTable.ParcelTypeOption2(),
                StringTable.ParcelTypeOption3(),
                StringTable.ParcelTypeOption4(),
                StringTable.ParcelTypeOption5(),
                StringTable.ParcelTypeOption6()
            ];

            // partitionModes and traverseProcedures share the ModeOption1 and ModeOption2 strings,
            // and lotInfoMode and partitionMode both start at ModeOption1.
            partitionModes =
            [
                StringTable.ModeOption1(),
                StringTable.ModeOption2(),
                StringTable.ModeOption3()
            ];

            locationOptions =
            [
                StringTable.LocationOption1(),
                StringTable.LocationOption2(),
                StringTable.LocationOption3(),
                StringTable.LocationOption4()
            ];

            // Five zones. ProjectionZone passes ProjectionZoneOption3, the third entry here, as
            // its first GetPropertyValue argument, so that value is one of the listed choices.
            projectionZones =
            [
                StringTable.ProjectionZoneOption1(),
                StringTable.ProjectionZoneOption2(),
                StringTable.ProjectionZoneOption3(),
                StringTable.ProjectionZoneOption4(),
                StringTable.ProjectionZoneOption5()
            ];

            traverseProcedures =
            [
                StringTable.ModeOption1(),
                StringTable.ModeOption2()
            ];

            // The first unit, CachedString6446, is also the value PartitionAreaUnit passes first
            // to GetPropertyValue.
            areaUnits =
            [
                StringTable.CachedString6446(),
                StringTable.AreaUnitOption2()
            ];

            // DefaultOption heads this list, fieldNotesCoverOptions and predefinedAdjoiningLabels.
            // TitleBlockName, FieldNotesCover and PredefinedAdjoiningLabel pass the same
            // DefaultOption first to GetPropertyValue, so it matches the first listed choice in
            // each picker.
            titleBlockOptions =
            [
                StringTable.DefaultOption(),
                StringTable.TitleBlockOption2(),
                StringTable.TitleBlockOption3(),
                StringTable.TitleBlockOption4(),
                StringTable.TitleBlockOption5(),
                StringTable.TitleBlockOption6()
            ];

            fieldNotesCoverOptions =
            [
                StringTable.DefaultOption(),
                StringTable.FieldNotesCoverOption2(),
                StringTable.FieldNotesCoverOption3(),
                StringTable.FieldNotesCoverOption4(),
                StringTable.FieldNotesCoverOption5(),
                StringTable.FieldNotesCoverOption6(),
                StringTable.FieldNotesCoverOption7()
            ];

            traverseAzimuthFormats =
            [
                StringTable.TraverseAzimuthFormatOption1(),
                StringTable.TraverseAzimuthFormatOption2()
            ];

            predefinedAdjoiningLabels =
            [
                StringTable.DefaultOption(),
                StringTable.AdjoiningLabelOption2(),
                StringTable.AdjoiningLabelOption3(),
                StringTable.AdjoiningLabelOption4(),
                StringTable.AdjoiningLabelOption5(),
                StringTable.AdjoiningLabelOption6(),
                StringTable.AdjoiningLabelOption7()
            ];

            // Starting row counts are 10 title technical description rows, 8 LDC rows, 10 traverse
            // rows and 8 adjoining rows. The add, insert and delete grid commands change the
            // counts from there.
            titleTechDescRows = CreateBearingRows(10);
            ldcRows = CreateBearingRows(8);
            traverseRows = CreateTraverseRows(10);
            adjoiningRows = CreateAdjoiningRows(8);

            // Handlers are attached before LoadFromSidecar runs, so changes it makes to the OCR
            // pages or to the existing rows already reach OnTitleOcrPagesChanged and the handlers
            // that SubscribeItems attaches.
            TitleOcrPages.CollectionChanged += OnTitleOcrPagesChanged;
            SubscribeItems(TitleTechDescRows);
            SubscribeItems(LdcRows);
            SubscribeItems(TraverseRows);
            SubscribeItems(AdjoiningRows);
            LoadFromSidecar();

            // Only Next and the workflow action get can-execute checks here, CanGoToNextStep and
            // CanStart. The other commands pass null or use the single-argument form.
            selectStepCommand = new RelayCommand(SelectStep, null);
            previousCommand = new RelayCommand(GoToPreviousStep);
            nextCommand = new RelayCommand(GoToNextStep, CanGoToNextStep);
            closeCommand = new RelayCommand(CloseDialog, null);
            // The IsBusy setter calls RaiseCanExecuteChanged on this command when the flag
            // changes, so CanStart is asked again each time the busy state flips.
            runWorkflowActionCommand = new AsyncRelayCommand(RunWorkflowActionAsync, CanStart, null);
            addGridRowCommand = new RelayCommand(AddGridRow, null);
            deleteGridRowCommand = new RelayCommand(DeleteGridRow, null);
            insertTitleTechDescRowAboveCommand = new RelayCommand(InsertTitleTechDescRowAbove, null);
            insertTitleTechDescRowBelowCommand = new RelayCommand(InsertTitleTechDescRowBelow, null);
            deleteTitleTechDescRowCommand = new RelayCommand(DeleteTitleTechDescRow, null);
        }

        /// <summary>
        /// Handlers added here are kept in requestCloseHandlers. That is separate from the close action
        /// passed to the constructor, so both routes for closing exist side by side.
        /// </summary>
        public event Action<bool?>? RequestClose
        {
            // Delegate += and -= work on the chain in order. Adding the same handler twice makes
            // it run twice per close request, and each -= removes one copy.
            add => requestCloseHandlers += value;
            remove => requestCloseHandlers -= value;
        }

        /// <summary>
        /// The setter replaces the whole handler set without a null check; later reads return
        /// whatever was last assigned.
        /// </summary>
        public OneProcessWorkflowActionHandlers ActionHandlers
        {
            get => actionHandlers;
            set => actionHandlers = value;
        }

        /// <summary>
        /// Each getter returns the instance created in the constructor or field initializer. Having
        /// no setters keeps these instances fixed, so bindings and the change subscriptions stay
        /// attached to the same collections.
        /// </summary>
        public ObservableCollection<OneProcessWorkflowStepItem> Steps => stepItems;
        public ObservableCollection<WorkflowTitleOcrPage> TitleOcrPages => titleOcrPages;
        public ObservableCollection<WorkflowBearingRow> TitleTechDescRows => titleTechDescRows;
        public ObservableCollection<WorkflowBearingRow> LdcRows => ldcRows;
        public ObservableCollection<WorkflowTraverseRow> TraverseRows => traverseRows;
        public ObservableCollection<WorkflowAdjoiningRow> AdjoiningRows => adjoiningRows;
        public IReadOnlyList<string> TitleTypes => titleTypes;
        public IReadOnlyList<string> RegistrationStatuses => registrationStatuses;
        public IReadOnlyList<string> ParcelTypes => parcelTypes;
        public IReadOnlyList<string> PartitionModes => partitionModes;
        public IReadOnlyList<string> LocationOptions => locationOptions;
        public IReadOnlyList<string> ProjectionZones => projectionZones;
        public IReadOnlyList<string> TraverseProcedures => traverseProcedures;
        public IReadOnlyList<string> AreaUnits => areaUnits;
        public IReadOnlyList<string> TitleBlockOptions => titleBlockOptions;
        public IReadOnlyList<string> FieldNotesCoverOptions => fieldNotesCoverOptions;
        public IReadOnlyList<string> TraverseAzimuthFormats => traverseAzimuthFormats;
        public IReadOnlyList<string> PredefinedAdjoiningLabels => predefinedAdjoiningLabels;
        public ICommand SelectStepCommand => selectStepCommand;
        public ICommand PreviousCommand => previousCommand;
        public ICommand NextCommand => nextCommand;
        public ICommand CloseCommand => closeCommand;
        public ICommand RunWorkflowActionCommand => runWorkflowActionCommand;
        public ICommand AddGridRowCommand => addGridRowCommand;
        public ICommand DeleteGridRowCommand => deleteGridRowCommand;
        public ICommand InsertTitleTechDescRowAboveCommand => insertTitleTechDescRowAboveCommand;
        public ICommand InsertTitleTechDescRowBelowCommand => insertTitleTechDescRowBelowCommand;
        public ICommand DeleteTitleTechDescRowCommand => deleteTitleTechDescRowCommand;

        /// <summary>
        /// The private setter calls SelectStep(value, true) instead of writing the field, so any
        /// assignment here takes the same path as choosing a step.
        /// </summary>
        public int SelectedStepIndex
        {
            get => selectedStepIndex;
            private set => SelectStep(value, true);
        }

        public string StatusText
        {
            get => statusText;
            set => SetProperty(ref statusText, value, "StatusText");
        }

        public string HeaderText
        {
            // Shows a one-based step number. With SelectedStepIndex at 2 and seven steps, it reads
            // HeaderStepPrefix, then 3, then StepSeparator, then 7.
            get => $"{StringTable.HeaderStepPrefix()}{SelectedStepIndex + 1}{StringTable.StepSeparator()}{Steps.Count}";
        }

        public string StepTitle
        {
            // Reads the title straight from Steps at the current index, so it relies on
            // SelectedStepIndex staying in range.
            get => Steps[SelectedStepIndex].Title;
        }

        public string StepSummary
        {
            get => Steps[SelectedStepIndex].Summary;
        }

        public string StepFooterText
        {
            // Built from StepTitle, so it follows the same range rule on SelectedStepIndex.
            get => StringTable.StepFooterPrefix() + StepTitle;
        }

        public string PreviousButtonText
        {
            // On step 0 there is no earlier step, so the back button reads as Cancel; from index 1
            // onward it reads Previous.
            get => SelectedStepIndex == 0 ? StringTable.CancelLabel() : StringTable.PreviousLabel();
        }

        public bool IsLastStep
        {
            // Uses >= rather than ==, so any index at or past 6 (Steps.Count of 7, minus 1) counts
            // as last. IsNextVisible is its inverse and hides Next there.
            get => SelectedStepIndex >= Steps.Count - 1;
        }

        public bool IsNextVisible
        {
            get => !IsLastStep;
        }

        public bool IsSurveyInformationSelected
        {
            // These fixed numbers must match the indexes given to the step items in the
            // constructor, from 0 for survey information through 6 for traverse.
            get => SelectedStepIndex == 0;
        }

        public bool IsOcrLamsSelected
        {
            get => SelectedStepIndex == 1;
        }

        public bool IsLocationProjectionSelected
        {
            get => SelectedStepIndex == 2;
        }

        public bool IsParcelStructureSelected
        {
            get => SelectedStepIndex == 3;
        }

        public bool IsBoundaryAdjustmentSelected
        {
            get => SelectedStepIndex == 4;
        }

        public bool IsAdjoiningParcelSelected
        {
            get => SelectedStepIndex == 5;
        }

        public bool IsTraverseSelected
        {
            get => SelectedStepIndex == 6;
        }

        public bool IsTitleStepActionsVisible
        {
            // Tied to step 0, so the title actions appear only on the survey information step.
            get => IsSurveyInformationSelected;
        }

        public bool IsBusy
        {
            get => isBusy;
            set
            {
                // SetProperty returns true only when the value really changes, so the command
                // refresh runs only on a flip. The as-cast with ?. skips the refresh when
                // runWorkflowActionCommand has not been created yet.
                if (SetProperty(ref isBusy, value, "IsBusy"))
                {
                    (RunWorkflowActionCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public string ApiKey
        {
            // Like the text settings below, this passes a StringTable value and a StringTable key
            // to GetPropertyValue and writes through SetPropertyValue with the same key. The get
            // and set keys must stay identical, or a written value is not the one read back.
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.ApiKeyKey());
            set => SetPropertyValue(value, StringTable.ApiKeyKey());
        }

        public string OcrImagePath
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.OcrImagePathKey());
            set
            {
                // Reads the stored path before writing, because the comparison below needs the
                // value from before SetPropertyValue replaces it.
                string oldPath = GetPropertyValue(StringTable.DefaultOption(), StringTable.OcrImagePathKey());
                SetPropertyValue(value, StringTable.OcrImagePathKey());
                // Reloads only when not suppressed and the path really changed. A null value
                // compares as empty, and the ordinal check makes a change of letter case alone,
                // such as scans to Scans, count as a new path.
                if (!isOcrPathSuppressed && !string.Equals(oldPath, value ?? string.Empty, StringComparison.Ordinal))
                {
                    // A null value is passed on as an empty string, so LoadPagesFromFolder always
                    // gets a string.
                    LoadPagesFromFolder(value ?? string.Empty);
                }
            }
        }

        public string MotherLotNo
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.MotherLotNoKey());
            set => SetPropertyValue(value, StringTable.MotherLotNoKey());
        }

        public string SurveyNo
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.SurveyNoKey());
            set => SetPropertyValue(value, StringTable.SurveyNoKey());
        }

        public string MotherLotClaimant
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.MotherLotClaimantKey());
            set => SetPropertyValue(value, StringTable.MotherLotClaimantKey());
        }

        public string SurveyDate
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.SurveyDateKey());
            set => SetPropertyValue(value, StringTable.SurveyDateKey());
        }

        public string ApprovedDate
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.ApprovedDateKey());
            set => SetPropertyValue(value, StringTable.ApprovedDateKey());
        }

        public string Surveyor
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.SurveyorKey());
            set => SetPropertyValue(value, StringTable.SurveyorKey());
        }

        public string DeclaredArea
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.DeclaredAreaKey());
            set => SetPropertyValue(value, StringTable.DeclaredAreaKey());
        }

        public string TitleNumber
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.TitleNumberKey());
            set => SetPropertyValue(value, StringTable.TitleNumberKey());
        }

        public string DateOct
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.DateOctKey());
            set => SetPropertyValue(value, StringTable.DateOctKey());
        }

        public string IssuedOct
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.IssuedOctKey());
            set => SetPropertyValue(value, StringTable.IssuedOctKey());
        }

        public string PatentNo
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.PatentNoKey());
            set => SetPropertyValue(value, StringTable.PatentNoKey());
        }

        public string DatePatent
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.DatePatentKey());
            set => SetPropertyValue(value, StringTable.DatePatentKey());
        }

        public string OcrTextFile
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.OcrTextFileKey());
            set => SetPropertyValue(value, StringTable.OcrTextFileKey());
        }

        public string TitleBlockName
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.TitleBlockNameKey());
            set => SetPropertyValue(value, StringTable.TitleBlockNameKey());
        }

        public string FieldNotesCover
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.FieldNotesCoverKey());
            set => SetPropertyValue(value, StringTable.FieldNotesCoverKey());
        }

        public string PlottingScale
        {
            // Unlike most settings, the first GetPropertyValue argument here is
            // PlottingScaleFallback. The precision settings below pass their own values, while
            // LinearPrecision and the three factor properties share DefaultFactorValue.
            get => GetPropertyValue(StringTable.PlottingScaleFallback(), StringTable.PlottingScaleKey());
            set => SetPropertyValue(value, StringTable.PlottingScaleKey());
        }

        public string LinearPrecision
        {
            get => GetPropertyValue(StringTable.DefaultFactorValue(), StringTable.LinearPrecisionKey());
            set => SetPropertyValue(value, StringTable.LinearPrecisionKey());
        }

        public string CoordinatePrecision
        {
            get => GetPropertyValue(StringTable.CoordinatePrecisionDefault(), StringTable.CoordinatePrecisionKey());
            set => SetPropertyValue(value, StringTable.CoordinatePrecisionKey());
        }

        public string AreaPrecision
        {
            get => GetPropertyValue(StringTable.AreaPrecisionDefault(), StringTable.AreaPrecisionKey());
            set => SetPropertyValue(value, StringTable.AreaPrecisionKey());
        }

        public string LotNoFactor
        {
            get => GetPropertyValue(StringTable.DefaultFactorValue(), StringTable.LotNoFactorKey());
            set => SetPropertyValue(value, StringTable.LotNoFactorKey());
        }

        public string AdjoiningLotFactor
        {
            get => GetPropertyValue(StringTable.DefaultFactorValue(), StringTable.AdjoiningLotFactorKey());
            set => SetPropertyValue(value, StringTable.AdjoiningLotFactorKey());
        }

        public string AreaFactor
        {
            get => GetPropertyValue(StringTable.DefaultFactorValue(), StringTable.AreaFactorKey());
            set => SetPropertyValue(value, StringTable.AreaFactorKey());
        }

        public string MonumentSize
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.MonumentSizeKey());
            set => SetPropertyValue(value, StringTable.MonumentSizeKey());
        }

        public string OffsetDistance
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.OffsetDistanceKey());
            set => SetPropertyValue(value, StringTable.OffsetDistanceKey());
        }

        public string Region
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.RegionKey());
            set => SetPropertyValue(value, StringTable.RegionKey());
        }

        public string Province
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.ProvinceKey());
            set => SetPropertyValue(value, StringTable.ProvinceKey());
        }

        public string CityMunicipality
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.CityMunicipalityKey());
            set => SetPropertyValue(value, StringTable.CityMunicipalityKey());
        }

        public string Barangay
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.BarangayKey());
            set => SetPropertyValue(value, StringTable.BarangayKey());
        }

        public string Datum
        {
            // Passes LocationOption1, the first entry of locationOptions, as its first
            // GetPropertyValue argument.
            get => GetPropertyValue(StringTable.LocationOption1(), StringTable.DatumKey());
            set => SetPropertyValue(value, StringTable.DatumKey());
        }

        public string ProjectionZone
        {
            get => GetPropertyValue(StringTable.ProjectionZoneOption3(), StringTable.ProjectionZoneKey());
            set => SetPropertyValue(value, StringTable.ProjectionZoneKey());
        }

        public string Northing
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.NorthingKey());
            set => SetPropertyValue(value, StringTable.NorthingKey());
        }

        public string Easting
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.EastingKey());
            set => SetPropertyValue(value, StringTable.EastingKey());
        }

        public string PartitionAreaPerPortion
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.PartitionAreaPerPortionKey());
            set => SetPropertyValue(value, StringTable.PartitionAreaPerPortionKey());
        }

        public string PartitionAreaUnit
        {
            // CachedString6446 here is the first entry of areaUnits, keeping this setting in step
            // with the unit picker.
            get => GetPropertyValue(StringTable.CachedString6446(), StringTable.PartitionAreaUnitKey());
            set => SetPropertyValue(value, StringTable.PartitionAreaUnitKey());
        }

        public string PartitionPortionCount
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.PartitionPortionCountKey());
            set => SetPropertyValue(value, StringTable.PartitionPortionCountKey());
        }

        public string ParcelLabelNumber
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.ParcelLabelNumberKey());
            set => SetPropertyValue(value, StringTable.ParcelLabelNumberKey());
        }

        public string ParcelLabelPrefix
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.ParcelLabelPrefixKey());
            set => SetPropertyValue(value, StringTable.ParcelLabelPrefixKey());
        }

        public string ParcelLabelSurveyNumber
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.ParcelLabelSurveyNumberKey());
            set => SetPropertyValue(value, StringTable.ParcelLabelSurveyNumberKey());
        }

        public string AlphabeticSuffixValue
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.AlphabeticSuffixValueKey());
            set => SetPropertyValue(value, StringTable.AlphabeticSuffixValueKey());
        }

        public string NumericSuffixValue
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.NumericSuffixValueKey());
            set => SetPropertyValue(value, StringTable.NumericSuffixValueKey());
        }

        public string SuffixIncrement
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.SuffixIncrementKey());
            set => SetPropertyValue(value, StringTable.SuffixIncrementKey());
        }

        public string LotInfoLotNumber
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.LotInfoLotNumberKey());
            set => SetPropertyValue(value, StringTable.LotInfoLotNumberKey());
        }

        public string LotInfoSurveyNumber
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.LotInfoSurveyNumberKey());
            set => SetPropertyValue(value, StringTable.LotInfoSurveyNumberKey());
        }

        public string LotInfoClaimant
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.LotInfoClaimantKey());
            set => SetPropertyValue(value, StringTable.LotInfoClaimantKey());
        }

        public string BoundaryLotNumber
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.BoundaryLotNumberKey());
            set => SetPropertyValue(value, StringTable.BoundaryLotNumberKey());
        }

        public string AreaPrefix
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.AreaPrefixKey());
            set => SetPropertyValue(value, StringTable.AreaPrefixKey());
        }

        public string AreaSuffix
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.AreaSuffixKey());
            set => SetPropertyValue(value, StringTable.AreaSuffixKey());
        }

        public string AdjustParcelType
        {
            // ParcelTypeOption2 matches the starting parcelTypeValue, so both parcel type choices
            // begin on the same entry of parcelTypes.
            get => GetPropertyValue(StringTable.ParcelTypeOption2(), StringTable.AdjustParcelTypeKey());
            set => SetPropertyValue(value, StringTable.AdjustParcelTypeKey());
        }

        public string AdjustTargetArea
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.AdjustTargetAreaKey());
            set => SetPropertyValue(value, StringTable.AdjustTargetAreaKey());
        }

        public string AdjustTolerance
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.AdjustToleranceKey());
            set => SetPropertyValue(value, StringTable.AdjustToleranceKey());
        }

        public string ComputedArea
        {
            // ComputedArea, AreaDifference and CheckResult have public setters that write to the
            // same key store as the user-entered settings, so any caller can overwrite them.
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.ComputedAreaKey());
            set => SetPropertyValue(value, StringTable.ComputedAreaKey());
        }

        public string AreaDifference
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.AreaDifferenceKey());
            set => SetPropertyValue(value, StringTable.AreaDifferenceKey());
        }

        public string CheckResult
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.CheckResultKey());
            set => SetPropertyValue(value, StringTable.CheckResultKey());
        }

        public string AdjoiningText
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.AdjoiningTextKey());
            set => SetPropertyValue(value, StringTable.AdjoiningTextKey());
        }

        public string PredefinedAdjoiningLabel
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.PredefinedAdjoiningLabelKey());
            set => SetPropertyValue(value, StringTable.PredefinedAdjoiningLabelKey());
        }

        public string SelectedAdjoiningLotNumber
        {
            get => GetPropertyValue(StringTable.DefaultOption(), StringTable.SelectedAdjoiningLotNumberKey());
            set => SetPropertyValue(value, StringTable.SelectedAdjoiningLotNumberKey());
        }

        public string TraverseAzimuthFormat
        {
            // TraverseAzimuthFormatOption1 is the first of the two entries in
            // traverseAzimuthFormats, so this matches the picker's first choice.
            get => GetPropertyValue(StringTable.TraverseAzimuthFormatOption1(), StringTable.TraverseAzimuthFormatKey());
            set => SetPropertyValue(value, StringTable.TraverseAzimuthFormatKey());
        }
    }
}
