/*
 * View model for a dialog that partitions a closed polyline of a CAD drawing, in simple or complex
 * mode. The constructor lists the drawing's closed polylines with at least three vertices as
 * parcel options and restores the last typed inputs from static fields. Groups of bool properties
 * act as radio buttons over private enum fields, and each change raises notifications for the
 * computed visibility and height properties. On apply, TryBuildOptions checks and parses the text
 * inputs into ParcelPartitionOptions and RequestClose carries the result; cancel raises it with
 * null. The view supplies the delegate that opens the parcel calculator, whose result is copied
 * back into the matching text box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CadImport;
using ParcelImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

public sealed class PartitionDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Layout heights for the two tabs; each complex value is exactly 100 more than its simple
    /// counterpart (320/420, 252/352, 240/340, 203/303).
    /// </summary>
    private const double DialogHeightWithoutComplex = 320;
    private const double DialogHeightWithComplex = 420;
    private const double ContentHeightWithoutComplex = 252;
    private const double ContentHeightWithComplex = 352;
    private const double TabHeightWithoutComplex = 240;
    private const double TabHeightWithComplex = 340;
    private const double TabPageHeightWithoutComplex = 203;
    private const double TabPageHeightWithComplex = 303;
    /// <summary>
    /// Static, so every dialog instance in the process shares these last-used inputs; they are
    /// written only by RememberInputValues, on a successful close or on cancel.
    /// </summary>
    private static string lastMainAreaText = string.Empty;
    private static string lastAdjustAreaText = string.Empty;
    private static string lastAreaPerPortionText = string.Empty;
    private static string lastNumberOfPortionsText = string.Empty;
    private static bool lastSingleDirection = true;
    private static bool lastComplexByArea;
    private static bool lastDistributeRemainder;
    /// <summary>
    /// Used only to compute polyline areas in CreateParcelOption.
    /// </summary>
    private readonly BearingMath areaService = new();
    private readonly CadDrawing drawing;
    private int selectedTabIndex;
    private PartitionParcelOption? selectedParcel;
    private PartitionSimpleOperation selectedOperation = PartitionSimpleOperation.Main;
    private PartitionCutMethod selectedCutMethod = PartitionCutMethod.SlideBearing;
    private PartitionOffsetMode selectedOffsetMode = PartitionOffsetMode.OffsetDistance;
    private PartitionComplexDirection selectedComplexDirection = PartitionComplexDirection.SingleDirection;
    private bool adjustmentAddsArea;
    private bool adjustmentSubtractsArea;
    private bool adjustArea;
    private bool eraseTemporaryLine;
    private bool addAreaLabels;
    private bool distributeRemainder;
    private bool boundaryCleanup = true;
    private bool createConsolidationBoundary;
    private bool areBoundaryControlsVisible;
    private PartitionComplexMethod selectedComplexMethod = PartitionComplexMethod.ByPortions;
    private string mainAreaText = lastMainAreaText;
    private string adjustAreaText = lastAdjustAreaText;
    private string areaPerPortionText = lastAreaPerPortionText;
    private string numberOfPortionsText = lastNumberOfPortionsText;
    private string statusText = string.Empty;
    private string boundarySelectionButtonText = CadDialogText.PartitionPickBoundary;
    /// <summary>
    /// Backing delegate for the RequestClose event; invoked with null on cancel and with a result
    /// on a successful close.
    /// </summary>
    private System.Action<PartitionDialogResult?>? requestClose;
    /// <summary>
    /// Supplied by the view through ShowParcelCalculatorAsync; while it is null, the calculator
    /// command only shows a status message.
    /// </summary>
    private System.Func<ParcelCalculatorDialogViewModel, Task<ParcelCalculatorResult?>>? showParcelCalculatorAsync;

    public PartitionDialogViewModel(CadDrawing drawing)
    {
        this.drawing = drawing;
        AvailableParcels = new System.Collections.ObjectModel.ObservableCollection<PartitionParcelOption>(LoadAvailableParcels(drawing));
        // Sets the field directly, so no change notification is raised; the parcel picked is the
        // first one that was selected on the canvas, or null if none was.
        selectedParcel = AvailableParcels.FirstOrDefault(x => x.IsSelected);
        // Repeats the field initializers, so the values match the statics as they are when the
        // constructor runs.
        mainAreaText = lastMainAreaText;
        adjustAreaText = lastAdjustAreaText;
        areaPerPortionText = lastAreaPerPortionText;
        numberOfPortionsText = lastNumberOfPortionsText;
        // Only direction, complex method and DistributeRemainder are restored from the statics;
        // operation, cut method, offset mode and the other check boxes start from their field
        // defaults.
        selectedComplexDirection = lastSingleDirection ? PartitionComplexDirection.SingleDirection : PartitionComplexDirection.Perpendicular;
        selectedComplexMethod = lastComplexByArea ? PartitionComplexMethod.ByArea : PartitionComplexMethod.ByPortions;
        distributeRemainder = lastDistributeRemainder;
        ApplyCommand = new RelayCommand(_ => Close(PartitionDialogAction.OptionsApplied));
        // Closes with CorrectiveAreaApplied, so TryBuildOptions gets a null entity id no matter
        // which parcel is selected.
        PickBoundaryCommand = new RelayCommand(_ => Close(PartitionDialogAction.CorrectiveAreaApplied));
        // Does not close the dialog; it only re-reads the canvas selection through PickBoundary.
        RefreshSelectionCommand = new RelayCommand(_ => PickBoundary());
        CalculatorCommand = new AsyncRelayCommand(_ => OpenCalculatorAsync());
        CancelCommand = new RelayCommand(_ =>
        {
            // Inputs are remembered even on cancel, so a reopened dialog shows what was typed
            // last.
            RememberInputValues();
            requestClose?.Invoke(null);
        });
        StatusText = CadDialogText.PartitionSelectBoundaryInCanvas;
    }

    /// <summary>
    /// Explicit accessors forward to the private delegate so that Close and the cancel command can
    /// invoke it directly.
    /// </summary>
    public event Action<PartitionDialogResult?>? RequestClose
    {
        add => requestClose += value;
        remove => requestClose -= value;
    }

    public Func<ParcelCalculatorDialogViewModel, Task<ParcelCalculatorResult?>>? ShowParcelCalculatorAsync
    {
        get => showParcelCalculatorAsync;
        set => showParcelCalculatorAsync = value;
    }

    public System.Collections.ObjectModel.ObservableCollection<PartitionParcelOption> AvailableParcels { get; }
    public ICommand ApplyCommand { get; }
    public ICommand PickBoundaryCommand { get; }
    public ICommand RefreshSelectionCommand { get; }
    public ICommand CalculatorCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Tab 0 is simple mode and tab 1 is complex mode; any other value makes both mode properties
    /// false, and the height properties then use the complex sizes.
    /// </summary>
    public int SelectedTabIndex
    {
        get => selectedTabIndex;
        set
        {
            if (SetProperty(ref selectedTabIndex, value))
            {
                // Both mode flags and the visibility flags depend on the tab, and the four height
                // properties switch between their constant pairs.
                RefreshActionAvailability();
                RefreshHeightLayout();
            }
        }
    }

    public PartitionParcelOption? SelectedParcel
    {
        get => selectedParcel;
        set
        {
            if (SetProperty(ref selectedParcel, value))
            {
                // The summary is computed from SelectedParcel, so it has to be announced by hand.
                OnPropertyChanged(nameof(SelectedParcelSummary));
            }
        }
    }

    /// <summary>
    /// N5 formats with the current culture, so an area of 1234.5 shows as "1,234.50000" under
    /// en-US; the parsed inputs elsewhere use the invariant culture.
    /// </summary>
    public string SelectedParcelSummary => SelectedParcel is null
        ? "Nenhuma parcela selecionada"
        : $"Área: {SelectedParcel.Area:N5} m² · Vértices: {SelectedParcel.VertexCount}";

    public bool IsSimpleMode
    {
        get => SelectedTabIndex == 0;
        // A false value is ignored, so when a bound radio button is unchecked the mode stays
        // unchanged; only the newly checked one moves the tab.
        set { if (value) { SelectedTabIndex = 0; } }
    }

    public bool IsComplexMode
    {
        get => SelectedTabIndex == 1;
        set { if (value) { SelectedTabIndex = 1; } }
    }

    public bool IsMainOperation
    {
        get => selectedOperation == PartitionSimpleOperation.Main;
        // The same radio pattern as the mode flags: only a true value changes the enum, and
        // SetOperation ignores a value that is already selected.
        set { if (value) { SetOperation(PartitionSimpleOperation.Main); } }
    }

    public bool IsCorrectiveOperation
    {
        get => selectedOperation == PartitionSimpleOperation.Corrective;
        set { if (value) { SetOperation(PartitionSimpleOperation.Corrective); } }
    }

    public bool IsOffsetOperation
    {
        get => selectedOperation == PartitionSimpleOperation.Offset;
        set { if (value) { SetOperation(PartitionSimpleOperation.Offset); } }
    }

    public bool IsSlideBearing
    {
        get => selectedCutMethod == PartitionCutMethod.SlideBearing;
        set { if (value) { SetCutMethod(PartitionCutMethod.SlideBearing); } }
    }

    public bool IsSwingLine
    {
        get => selectedCutMethod == PartitionCutMethod.SwingLine;
        set { if (value) { SetCutMethod(PartitionCutMethod.SwingLine); } }
    }

    public bool IsSubtract
    {
        get => selectedCutMethod == PartitionCutMethod.Subtract;
        set { if (value) { SetCutMethod(PartitionCutMethod.Subtract); } }
    }

    public bool IsOffsetDistance
    {
        get => selectedOffsetMode == PartitionOffsetMode.OffsetDistance;
        set { if (value) { SetOffsetMode(PartitionOffsetMode.OffsetDistance); } }
    }

    public bool IsOffsetArea
    {
        get => selectedOffsetMode == PartitionOffsetMode.OffsetArea;
        set { if (value) { SetOffsetMode(PartitionOffsetMode.OffsetArea); } }
    }

    public bool IsSingleDirection
    {
        get => selectedComplexDirection == PartitionComplexDirection.SingleDirection;
        set { if (value) { SetComplexDirection(PartitionComplexDirection.SingleDirection); } }
    }

    public bool IsPerpendicularDirection
    {
        get => selectedComplexDirection == PartitionComplexDirection.Perpendicular;
        set { if (value) { SetComplexDirection(PartitionComplexDirection.Perpendicular); } }
    }

    public bool IsByArea
    {
        get => selectedComplexMethod == PartitionComplexMethod.ByArea;
        set { if (value) { SetComplexMethod(PartitionComplexMethod.ByArea); } }
    }

    public bool IsByPortions
    {
        get => selectedComplexMethod == PartitionComplexMethod.ByPortions;
        set { if (value) { SetComplexMethod(PartitionComplexMethod.ByPortions); } }
    }

    /// <summary>
    /// Together with AdjustmentSubtractsArea this forms a pair in which at most one can be true,
    /// while both may be false; TryBuildOptions rejects both false when AdjustArea is on in the
    /// corrective operation.
    /// </summary>
    public bool AdjustmentAddsArea
    {
        get => adjustmentAddsArea;
        set
        {
            if (!value)
            {
                SetProperty(ref adjustmentAddsArea, false);
                return;
            }

            if (SetProperty(ref adjustmentAddsArea, true))
            {
                // The other field is written directly rather than through its setter, so that
                // setter does not run again; its change notification is raised here by hand.
                adjustmentSubtractsArea = false;
                OnPropertyChanged(nameof(AdjustmentSubtractsArea));
            }
        }
    }

    public bool AdjustmentSubtractsArea
    {
        get => adjustmentSubtractsArea;
        set
        {
            if (!value)
            {
                SetProperty(ref adjustmentSubtractsArea, false);
                return;
            }

            if (SetProperty(ref adjustmentSubtractsArea, true))
            {
                adjustmentAddsArea = false;
                OnPropertyChanged(nameof(AdjustmentAddsArea));
            }
        }
    }

    public bool AdjustArea
    {
        get => adjustArea;
        set
        {
            if (SetProperty(ref adjustArea, value))
            {
                // IsOperationEnabled depends on AdjustArea, so the availability flags must be
                // raised again.
                RefreshActionAvailability();
            }
        }
    }

    public bool EraseTemporaryLine
    {
        get => eraseTemporaryLine;
        set => SetProperty(ref eraseTemporaryLine, value);
    }

    public bool AddAreaLabels
    {
        get => addAreaLabels;
        set => SetProperty(ref addAreaLabels, value);
    }

    public bool DistributeRemainder
    {
        get => distributeRemainder;
        set => SetProperty(ref distributeRemainder, value);
    }

    public bool BoundaryCleanup
    {
        get => boundaryCleanup;
        set => SetProperty(ref boundaryCleanup, value);
    }

    public bool CreateConsolidationBoundary
    {
        get => createConsolidationBoundary;
        set => SetProperty(ref createConsolidationBoundary, value);
    }

    public bool AreBoundaryControlsVisible
    {
        get => areBoundaryControlsVisible;
        set => SetProperty(ref areBoundaryControlsVisible, value);
    }

    public string BoundarySelectionButtonText
    {
        get => boundarySelectionButtonText;
        set => SetProperty(ref boundarySelectionButtonText, value);
    }

    /// <summary>
    /// Computed flags with no backing fields; RefreshActionAvailability raises their notifications
    /// whenever operation, tab, AdjustArea, offset mode or complex method changes.
    /// </summary>
    public bool IsMainAreaInputVisible => IsMainOperation;
    public bool IsCorrectiveInputVisible => IsCorrectiveOperation;
    public bool IsOffsetInputVisible => IsOffsetOperation;
    /// <summary>
    /// The main method group is enabled for both the main and the offset operations, and
    /// MainMethodTitle switches its caption for offset.
    /// </summary>
    public bool IsMainMethodEnabled => IsMainOperation || IsOffsetOperation;
    public bool IsCorrectiveMethodEnabled => IsCorrectiveOperation;
    public bool IsActionEnabled => IsCorrectiveOperation;
    public bool IsOperationEnabled => IsCorrectiveOperation && AdjustArea;
    public string MainMethodTitle => IsOffsetOperation ? CadDialogText.Method : CadDialogText.PartitionMethodMain;
    public bool IsAreaPerPortionVisible => IsByArea;
    public bool IsNumberOfPortionsVisible => IsByPortions;
    public double DialogHeight => IsSimpleMode ? DialogHeightWithoutComplex : DialogHeightWithComplex;
    public double ContentHeight => IsSimpleMode ? ContentHeightWithoutComplex : ContentHeightWithComplex;
    public double TabHeight => IsSimpleMode ? TabHeightWithoutComplex : TabHeightWithComplex;
    public double TabPageHeight => IsSimpleMode ? TabPageHeightWithoutComplex : TabPageHeightWithComplex;

    public string MainAreaText
    {
        get => mainAreaText;
        set => SetProperty(ref mainAreaText, value);
    }

    public string AdjustAreaText
    {
        get => adjustAreaText;
        set => SetProperty(ref adjustAreaText, value);
    }

    public string AreaPerPortionText
    {
        get => areaPerPortionText;
        set => SetProperty(ref areaPerPortionText, value);
    }

    public string NumberOfPortionsText
    {
        get => numberOfPortionsText;
        set => SetProperty(ref numberOfPortionsText, value);
    }

    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value);
    }

    private void SetOperation(PartitionSimpleOperation value)
    {
        if (selectedOperation == value)
        {
            return;
        }

        selectedOperation = value;
        // Every flag in the group is raised, so the old radio button clears and the new one
        // checks.
        OnPropertyChanged(nameof(IsMainOperation));
        OnPropertyChanged(nameof(IsCorrectiveOperation));
        OnPropertyChanged(nameof(IsOffsetOperation));
        RefreshActionAvailability();
    }

    private void SetCutMethod(PartitionCutMethod value)
    {
        if (selectedCutMethod == value)
        {
            return;
        }

        selectedCutMethod = value;
        // No computed property depends on the cut method, so the availability flags are not
        // refreshed here, unlike SetOperation.
        OnPropertyChanged(nameof(IsSlideBearing));
        OnPropertyChanged(nameof(IsSwingLine));
        OnPropertyChanged(nameof(IsSubtract));
    }

    private void SetOffsetMode(PartitionOffsetMode value)
    {
        if (selectedOffsetMode == value)
        {
            return;
        }

        selectedOffsetMode = value;
        OnPropertyChanged(nameof(IsOffsetDistance));
        OnPropertyChanged(nameof(IsOffsetArea));
        RefreshActionAvailability();
    }

    private void SetComplexDirection(PartitionComplexDirection value)
    {
        if (selectedComplexDirection == value)
        {
            return;
        }

        selectedComplexDirection = value;
        OnPropertyChanged(nameof(IsSingleDirection));
        OnPropertyChanged(nameof(IsPerpendicularDirection));
    }

    private void SetComplexMethod(PartitionComplexMethod value)
    {
        if (selectedComplexMethod == value)
        {
            return;
        }

        selectedComplexMethod = value;
        OnPropertyChanged(nameof(IsByArea));
        OnPropertyChanged(nameof(IsByPortions));
        RefreshActionAvailability();
    }

    /// <summary>
    /// Takes the first closed polyline in the canvas selection, reuses its listed option or builds
    /// one marked as selected, and makes it the selected parcel.
    /// </summary>
    private void PickBoundary()
    {
        var selectedPolyline = drawing.Selection.SelectedEntities.OfType<ScPolyline>().FirstOrDefault(x => x.IsClosed);
        if (selectedPolyline is null)
        {
            StatusText = CadDialogText.PartitionSelectBoundaryInCanvas;
            return;
        }

        var option = AvailableParcels.FirstOrDefault(x => x.EntityId == selectedPolyline.Id)
            ?? CreateParcelOption(selectedPolyline, true);

        // False when FirstOrDefault found an existing option, so only a newly built option is
        // inserted, and it goes to the top of the list.
        if (AvailableParcels.All(x => x.EntityId != option.EntityId))
        {
            AvailableParcels.Insert(0, option);
        }

        SelectedParcel = option;
        StatusText = CadDialogText.PartitionBoundarySelected;
    }

    private void Close(PartitionDialogAction action)
    {
        // Without a selected parcel, applying options falls back to the corrective action, which
        // always passes a null entity id.
        if (action == PartitionDialogAction.OptionsApplied && SelectedParcel?.EntityId is null)
        {
            action = PartitionDialogAction.CorrectiveAreaApplied;
        }

        // On failure TryBuildOptions has already set StatusText, and the dialog stays open with
        // the inputs not remembered.
        if (!TryBuildOptions(action == PartitionDialogAction.OptionsApplied ? SelectedParcel?.EntityId : null, out var options))
        {
            return;
        }

        RememberInputValues();
        // The null-forgiving operator is sound here because TryBuildOptions assigns options
        // whenever it returns true.
        requestClose?.Invoke(new PartitionDialogResult(action, options!));
    }

    /// <summary>
    /// Parses only the inputs that the current mode and operation use; the other numbers stay 0 in
    /// the options, and StatusText names the first invalid input.
    /// </summary>
    private bool TryBuildOptions(Guid? selectedEntityId, out ParcelPartitionOptions? options)
    {
        options = null;
        double mainArea = 0;
        double adjustArea = 0;
        double areaPerPortion = 0;
        int numberOfPortions = 0;

        if (IsSimpleMode)
        {
            if (IsCorrectiveOperation)
            {
                // Corrective without AdjustArea needs no input at all and leaves adjustArea at 0.
                if (AdjustArea && !AdjustmentAddsArea && !AdjustmentSubtractsArea)
                {
                    StatusText = CadDialogText.PartitionSelectAdjustmentCriterion;
                    return false;
                }

                if (AdjustArea && !TryParsePositiveDouble(AdjustAreaText, out adjustArea))
                {
                    StatusText = CadDialogText.PartitionInvalidArea;
                    return false;
                }
            }
            else if (IsOffsetOperation)
            {
                // Offset takes no area from this dialog, so MainAreaText is not checked at all in
                // that operation.
                mainArea = 0;
            }
            else if (!TryParsePositiveDouble(MainAreaText, out mainArea))
            {
                StatusText = CadDialogText.PartitionInvalidMainArea;
                return false;
            }
        }
        else if (IsByArea)
        {
            if (!TryParsePositiveDouble(AreaPerPortionText, out areaPerPortion))
            {
                StatusText = CadDialogText.PartitionInvalidAreaPerPortion;
                return false;
            }
        }
        else
        {
            // Integer style with the invariant culture accepts no thousands separator, so "1,000"
            // fails; the accepted range is 2 to 1000 inclusive, so "1" fails and "5" passes.
            if (!int.TryParse(NumberOfPortionsText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out numberOfPortions) || numberOfPortions < 2 || numberOfPortions > 1000)
            {
                StatusText = CadDialogText.PartitionInvalidNumberOfPortions;
                return false;
            }
        }

        // Mode comes from the tab, while the enums are passed raw, so the options also carry
        // selections from the tab that is not shown.
        options = new ParcelPartitionOptions(
            IsSimpleMode ? PartitionMode.Simple : PartitionMode.Complex,
            selectedOperation,
            selectedCutMethod,
            selectedOffsetMode,
            mainArea,
            adjustArea,
            AdjustArea,
            AdjustmentAddsArea,
            EraseTemporaryLine,
            AddAreaLabels,
            selectedComplexDirection,
            selectedComplexMethod,
            areaPerPortion,
            numberOfPortions,
            DistributeRemainder,
            selectedEntityId);

        return true;
    }

    private void RefreshActionAvailability()
    {
        // Raised as one batch because several computed flags depend on more than one input.
        OnPropertyChanged(nameof(IsSimpleMode));
        OnPropertyChanged(nameof(IsComplexMode));
        OnPropertyChanged(nameof(IsMainAreaInputVisible));
        OnPropertyChanged(nameof(IsCorrectiveInputVisible));
        OnPropertyChanged(nameof(IsOffsetInputVisible));
        OnPropertyChanged(nameof(IsMainMethodEnabled));
        OnPropertyChanged(nameof(IsCorrectiveMethodEnabled));
        OnPropertyChanged(nameof(IsActionEnabled));
        OnPropertyChanged(nameof(IsOperationEnabled));
        OnPropertyChanged(nameof(MainMethodTitle));
        OnPropertyChanged(nameof(IsAreaPerPortionVisible));
        OnPropertyChanged(nameof(IsNumberOfPortionsVisible));
    }

    private void RefreshHeightLayout()
    {
        OnPropertyChanged(nameof(DialogHeight));
        OnPropertyChanged(nameof(ContentHeight));
        OnPropertyChanged(nameof(TabHeight));
        OnPropertyChanged(nameof(TabPageHeight));
    }

    /// <summary>
    /// Any exception from the delegate or from building the calculator view model ends up in
    /// StatusText after the prefix instead of escaping the async command.
    /// </summary>
    private async Task OpenCalculatorAsync()
    {
        try
        {
            if (ShowParcelCalculatorAsync is null)
            {
                StatusText = CadDialogText.PartitionCalculatorUnavailable;
                return;
            }

            // The invariant F5 text of the selected parcel's area, for example "1234.50000", seeds
            // the calculator; it is empty when no parcel is selected.
            var initialArea = SelectedParcel is null ? string.Empty : SelectedParcel.Area.ToString("F5", CultureInfo.InvariantCulture);
            var viewModel = new ParcelCalculatorDialogViewModel(drawing, initialArea);
            var calculatorResult = await ShowParcelCalculatorAsync(viewModel);
            if (calculatorResult is null)
            {
                StatusText = CadDialogText.PartitionCalculatorClosed;
                return;
            }

            ApplyCalculatorResult(calculatorResult);
        }
        catch (Exception ex)
        {
            StatusText = CadDialogText.GeometryOperationPrefix + ex.Message;
        }
    }

    /// <summary>
    /// Chooses the target by mode: in complex mode, per-portion area or portion count; in simple
    /// mode, the adjustment area first, then the main area, while offset receives nothing.
    /// </summary>
    private void ApplyCalculatorResult(ParcelCalculatorResult result)
    {
        if (IsComplexMode)
        {
            if (IsByArea && TryGetCalculatorValue(result, out var areaValue))
            {
                AreaPerPortionText = FormatArea(areaValue);
                StatusText = CadDialogText.PartitionCalculatorValueTransferred;
                return;
            }

            // Only a positive parcel count is copied; when the count is null, the pattern fails.
            if (IsByPortions && result.NumberOfParcels is > 0)
            {
                NumberOfPortionsText = result.NumberOfParcels.Value.ToString(CultureInfo.InvariantCulture);
                StatusText = CadDialogText.PartitionCalculatorValueTransferred;
                return;
            }

            StatusText = CadDialogText.PartitionCalculatorNoCompatibleValue;
            return;
        }

        // Corrective with AdjustArea off falls through to the next check and fills MainAreaText
        // instead.
        if (IsCorrectiveOperation && AdjustArea && TryGetCalculatorValue(result, out var areaDifferenceValue))
        {
            AdjustAreaText = FormatArea(areaDifferenceValue);
            StatusText = CadDialogText.PartitionCalculatorValueTransferred;
            return;
        }

        if (!IsOffsetOperation && TryGetCalculatorValue(result, out var mainAreaValue))
        {
            MainAreaText = FormatArea(mainAreaValue);
            StatusText = CadDialogText.PartitionCalculatorValueTransferred;
            return;
        }

        StatusText = IsOffsetOperation ? CadDialogText.PartitionCalculatorNoCompatibleAreaToNumber : CadDialogText.PartitionCalculatorNoCompatibleArea;
    }

    private static bool TryGetCalculatorValue(ParcelCalculatorResult result, out double value)
    {
        // ArithmeticAnswer wins whenever it is non-null, even if it is negative; with
        // ArithmeticAnswer -4 and AreaPerParcel 250 the value is -4 and false is returned, and
        // with both null it is 0 and false.
        value = result.ArithmeticAnswer ?? result.AreaPerParcel ?? 0;
        return value > 0;
    }

    /// <summary>
    /// Invariant F5 output, e.g. 1234.5 becomes "1234.50000", which TryParsePositiveDouble reads
    /// back as the same number.
    /// </summary>
    private static string FormatArea(double value) => value.ToString("F5", CultureInfo.InvariantCulture);

    private void RememberInputValues()
    {
        // Trimmed text is stored, so the next dialog opens with the values without surrounding
        // spaces.
        lastMainAreaText = MainAreaText.Trim();
        lastAdjustAreaText = AdjustAreaText.Trim();
        lastAreaPerPortionText = AreaPerPortionText.Trim();
        lastNumberOfPortionsText = NumberOfPortionsText.Trim();
        lastSingleDirection = IsSingleDirection;
        lastComplexByArea = IsByArea;
        lastDistributeRemainder = DistributeRemainder;
    }

    /// <summary>
    /// Float style with the invariant culture accepts "12.5" and "1e3" but not "12,5", since
    /// thousands separators are not allowed; zero and negative values fail the second check.
    /// </summary>
    private static bool TryParsePositiveDouble(string value, out double result)
        => double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result) && result > 0;

    private IReadOnlyList<PartitionParcelOption> LoadAvailableParcels(CadDrawing drawing)
    {
        // A set of the selected ids makes each Contains check in the query below a constant-time
        // lookup.
        var selectedIds = drawing.Selection.SelectedEntities.Select(x => x.Id).ToHashSet();

        // Selected parcels come first (true sorts before false when descending), then by display
        // name ignoring case.
        return drawing.Entities
            .OfType<ScPolyline>()
            .Where(x => x.IsClosed && x.Vertices.Count >= 3)
            .Select(x => CreateParcelOption(x, selectedIds.Contains(x.Id)))
            .OrderByDescending(x => x.IsSelected)
            .ThenBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private PartitionParcelOption CreateParcelOption(ScPolyline polyline, bool isSelected)
    {
        // The absolute value gives the same positive area whichever way the vertices wind.
        var area = Math.Abs(areaService.ComputeSignedArea(polyline.Vertices));
        var media = isSelected ? " · selecionado no canvas" : string.Empty;
        // The label joins layer name and handle with the shared separator, plus a suffix for
        // parcels selected on the canvas.
        var name = polyline.LayerName + CadDialogText.Separator + polyline.Handle + media;

        return new PartitionParcelOption(polyline.Id, name, area, polyline.Vertices.Count, isSelected);
    }
}
