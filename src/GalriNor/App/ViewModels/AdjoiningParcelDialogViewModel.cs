/*
 * Backs a dialog that books adjoining-parcel text against a drawing in one of three exclusive
 * modes: segment, corner or table. In table mode, picking a lot asks AdjoiningParcelWorkflow for
 * that lot's rows. The user then edits, copies or clears the AdjoiningParcel text of each row, and
 * SaveAdjoiningCommand or AttachCommand hands the rows back to the workflow to commit. The
 * drawing, sidecar data and node path are fixed at construction; when the drawing or sidecar is
 * null, table actions only report a status message. Case radios and predefined options rewrite the
 * text through one transform, and RequestClose tells the view whether the dialog closed with a
 * positive result.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using Collections;
using ParcelImport;
using Workflows;

namespace GalriNor.App.ViewModels;

public sealed class AdjoiningParcelDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Source of the lot names and target of commits; when null, the lot list stays empty and every
    /// table action stops at its context check.
    /// </summary>
    private readonly CadDrawing? _drawing;
    private readonly GalriNor.App.CAD.Models.CadNodSidecarData? _sidecar;
    private readonly string? _originalNodPath;
    private readonly AdjoiningParcelWorkflow _adjoiningService;

    private string _adjoiningParcelText = string.Empty;
    private string? _selectedPredefinedOption;

    /// <summary>
    /// Case and mode flags are kept mutually exclusive by the property setters, not by these
    /// fields; the starting values make upper case and segment mode the initial choices.
    /// </summary>
    private bool _isUpperCase = true;
    private bool _isTitleCase = false;
    private bool _isSegmentMode = true;
    private bool _isCornerMode = false;
    private bool _isTableMode = false;
    private bool _isAutomaticCreation = false;
    private bool _drawRoad;
    private bool _createRoadEdge;
    private bool _drawWaterBody;
    private bool _createWaterBodyEasement;
    private bool _drawRiver;
    private bool _createRiverEasement;
    private bool _runEasementTrimmer;
    private string? _selectedLotNumber;
    private AdjoiningParcel? _selectedRow;
    private string _roadRightOfWayWidth = string.Empty;
    private string _waterBodyEasementWidth = string.Empty;
    private string _riverEasementWidth = string.Empty;

    /// <summary>
    /// Choosing an entry fills AdjoiningParcelText after the current case transform, so the casing
    /// stored here is replaced by upper or title case.
    /// </summary>
    private readonly ObservableCollection<string> _predefinedOptions = new ObservableCollection<string>
    {
        "XXX",
        "XXX Reserved",
        "xxx",
        "xxx Reserved",
        "XXX John Smith",
        "XXX Jane Smith",
        "xxx John Smith",
        "xxx Jane Smith",
        "XXX John & Jane Smith",
        "xxx John & Jane Smith",
        "XXX Municipal",
        "XXX Crown",
        "none"
    };

    private readonly ObservableCollection<string> _lotNumbers = new ObservableCollection<string>();
    private readonly ObservableCollection<AdjoiningParcel> _parcelRows = new ObservableCollection<AdjoiningParcel>();

    private string _lastAction = "None";
    private string _statusMessage = string.Empty;

    /// <summary>
    /// Builds a view model with no drawing, sidecar or path, so the lot list stays empty and table
    /// actions report missing context.
    /// </summary>
    public AdjoiningParcelDialogViewModel()
        : this(null, null, null, null)
    {
    }

    public AdjoiningParcelDialogViewModel(
        CadDrawing? calculatorRunner,
        GalriNor.App.CAD.Models.CadNodSidecarData? sidecar,
        string? originalNodPath,
        AdjoiningParcelWorkflow? adjoiningService = null)
    {
        _drawing = calculatorRunner;
        _sidecar = sidecar;
        _originalNodPath = originalNodPath;
        // A new workflow is created when none is passed in, so this field is never null.
        _adjoiningService = adjoiningService ?? new AdjoiningParcelWorkflow();

        // GetTextCommand closes with a true result without committing anything, unlike
        // AttachCommand, which runs Accept and can stay open after a failed table commit.
        GetTextCommand = new Helpers.RelayCommand(_ => Close());
        AttachCommand = new Helpers.RelayCommand(_ => Accept());
        CloseCommand = new Helpers.RelayCommand(_ => RequestClose?.Invoke(false));
        SelectSegmentModeCommand = new Helpers.RelayCommand(_ => IsSegmentMode = true);
        SelectCornerModeCommand = new Helpers.RelayCommand(_ => IsCornerMode = true);
        SelectTableModeCommand = new Helpers.RelayCommand(_ => IsTableMode = true);
        // These three commands are enabled only in table mode; SetRadioMode raises
        // CanExecuteChanged for them after each mode switch.
        LoadSegmentsCommand = new Helpers.RelayCommand(_ => LoadSegments(), _ => IsTableMode);
        SaveAdjoiningCommand = new Helpers.RelayCommand(_ => SaveAdjoining(), _ => IsTableMode);
        ClearAllCommand = new Helpers.RelayCommand(_ => ClearAll(), _ => IsTableMode);
        // The offset picks the source row: -1 reads from the row above the selection, 1 from the
        // row below.
        CopyAboveCommand = new Helpers.RelayCommand(_ => CopySelectedParcel(-1), _ => CanCopySelectedParcel(-1));
        CopyBelowCommand = new Helpers.RelayCommand(_ => CopySelectedParcel(1), _ => CanCopySelectedParcel(1));

        // Runs after the commands are created; selecting the first lot here can trigger
        // LoadSegments, which refreshes the copy commands.
        RefreshLotNumbers();
    }

    /// <summary>
    /// Raised with true by Accept or GetTextCommand and with false by CloseCommand; a failed table
    /// commit in Accept does not raise it.
    /// </summary>
    public event Action<bool>? RequestClose;

    public ObservableCollection<string> PredefinedOptions => _predefinedOptions;
    public ObservableCollection<string> LotNumbers => _lotNumbers;
    public ObservableCollection<AdjoiningParcel> Rows => _parcelRows;

    public System.Windows.Input.ICommand GetTextCommand { get; }
    public System.Windows.Input.ICommand AttachCommand { get; }
    public System.Windows.Input.ICommand CloseCommand { get; }
    public System.Windows.Input.ICommand SelectSegmentModeCommand { get; }
    public System.Windows.Input.ICommand SelectCornerModeCommand { get; }
    public System.Windows.Input.ICommand SelectTableModeCommand { get; }
    public System.Windows.Input.ICommand LoadSegmentsCommand { get; }
    public System.Windows.Input.ICommand SaveAdjoiningCommand { get; }
    public System.Windows.Input.ICommand CopyAboveCommand { get; }
    public System.Windows.Input.ICommand CopyBelowCommand { get; }
    public System.Windows.Input.ICommand ClearAllCommand { get; }

    public string LastAction
    {
        get => _lastAction;
        private set => _lastAction = value;
    }

    /// <summary>
    /// Written only through SetStatus, which raises the change notification for it.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        private set => _statusMessage = value;
    }

    public string AdjoiningParcelText
    {
        get => _adjoiningParcelText;
        // Null is stored as an empty string, so ApplyTextTransform never receives null from this
        // property.
        set => SetProperty(ref _adjoiningParcelText, value ?? string.Empty);
    }

    public string? SelectedPredefinedOption
    {
        get => _selectedPredefinedOption;
        set
        {
            // The text is replaced only when SetProperty reports a change and the new option is
            // not null; clearing the selection keeps the current text.
            if (SetProperty(ref _selectedPredefinedOption, value) && value != null)
            {
                AdjoiningParcelText = ApplyTextTransform(value);
            }
        }
    }

    public bool IsUpperCase
    {
        get => _isUpperCase;
        set
        {
            // Acts as a radio button: false is ignored, so upper case is left only by setting
            // IsTitleCase to true. Both flags are notified, then the current text is re-cased; for
            // example, "lot 5 north" becomes "LOT 5 NORTH".
            if (!value) return;
            _isUpperCase = true;
            _isTitleCase = false;
            OnPropertyChanged(nameof(IsTitleCase));
            OnPropertyChanged(nameof(IsUpperCase));
            AdjoiningParcelText = ApplyTextTransform(AdjoiningParcelText);
        }
    }

    public bool IsTitleCase
    {
        get => _isTitleCase;
        set
        {
            // Mirror of IsUpperCase. The text is lowered before ToTitleCase because that method
            // leaves all-capital words unchanged; for example, "LOT 5 NORTH" becomes "Lot 5
            // North".
            if (!value) return;
            _isTitleCase = true;
            _isUpperCase = false;
            OnPropertyChanged(nameof(IsUpperCase));
            OnPropertyChanged(nameof(IsTitleCase));
            AdjoiningParcelText = ApplyTextTransform(AdjoiningParcelText);
        }
    }

    /// <summary>
    /// All three mode setters go through SetRadioMode, which ignores false and sets every mode
    /// field from the property name.
    /// </summary>
    public bool IsSegmentMode
    {
        get => _isSegmentMode;
        set => SetRadioMode(value, nameof(IsSegmentMode));
    }

    public bool IsCornerMode
    {
        get => _isCornerMode;
        set => SetRadioMode(value, nameof(IsCornerMode));
    }

    public bool IsTableMode
    {
        get => _isTableMode;
        set => SetRadioMode(value, nameof(IsTableMode));
    }

    public bool IsAutomaticCreation
    {
        get => _isAutomaticCreation;
        set
        {
            // Automatic creation is forced off outside table mode, so a binding that sets true in
            // segment or corner mode stores false.
            if (!IsTableMode)
            {
                value = false;
            }

            if (SetProperty(ref _isAutomaticCreation, value))
            {
                // Turning it on overwrites every road, water body and river flag and width with
                // defaults; turning it off keeps the current values.
                if (value)
                {
                    ApplyAutomaticCreationDefaults();
                }

                OnPropertyChanged(nameof(IsAutomaticOptionsEnabled));
                RefreshCommandStates();
            }
        }
    }

    public bool IsAutomaticOptionsEnabled => IsTableMode && IsAutomaticCreation;

    public bool IsTableWorkflowEnabled => IsTableMode;

    public bool DrawRoad
    {
        get => _drawRoad;
        set => SetProperty(ref _drawRoad, value);
    }

    public bool CreateRoadEdge
    {
        get => _createRoadEdge;
        set => SetProperty(ref _createRoadEdge, value);
    }

    public bool DrawWaterBody
    {
        get => _drawWaterBody;
        set => SetProperty(ref _drawWaterBody, value);
    }

    public bool CreateWaterBodyEasement
    {
        get => _createWaterBodyEasement;
        set => SetProperty(ref _createWaterBodyEasement, value);
    }

    public bool DrawRiver
    {
        get => _drawRiver;
        set => SetProperty(ref _drawRiver, value);
    }

    public bool CreateRiverEasement
    {
        get => _createRiverEasement;
        set => SetProperty(ref _createRiverEasement, value);
    }

    public bool RunEasementTrimmer
    {
        get => _runEasementTrimmer;
        set => SetProperty(ref _runEasementTrimmer, value);
    }

    /// <summary>
    /// Widths are kept as text; GetAutomaticOptions parses them and substitutes defaults for input
    /// that is bad or not positive.
    /// </summary>
    public string RoadRightOfWayWidth
    {
        get => _roadRightOfWayWidth;
        set => SetProperty(ref _roadRightOfWayWidth, value ?? string.Empty);
    }

    public string WaterBodyEasementWidth
    {
        get => _waterBodyEasementWidth;
        set => SetProperty(ref _waterBodyEasementWidth, value ?? string.Empty);
    }

    public string RiverEasementWidth
    {
        get => _riverEasementWidth;
        set => SetProperty(ref _riverEasementWidth, value ?? string.Empty);
    }

    public string? SelectedLotNumber
    {
        get => _selectedLotNumber;
        set
        {
            // Changing the lot reloads the table immediately when the drawing context exists,
            // replacing any unsaved edits in Rows; a blank lot does not reload.
            if (SetProperty(ref _selectedLotNumber, value) && _drawing != null && _sidecar != null && !string.IsNullOrWhiteSpace(value))
            {
                LoadSegments();
            }
        }
    }

    public AdjoiningParcel? SelectedRow
    {
        get => _selectedRow;
        set
        {
            if (SetProperty(ref _selectedRow, value))
            {
                // Copy availability depends on where the selected row sits in Rows, so both copy
                // commands are re-queried on each selection change.
                RefreshCopyRowCommandStates();
            }
        }
    }

    public IReadOnlyList<AdjoiningParcel> GetRowData()
    {
        // ToArray takes a snapshot, so later adds or removes on Rows do not change the list handed
        // to the workflow.
        return new ArrayReadOnlyList<AdjoiningParcel>(Rows.ToArray());
    }

    public GalriNor.App.Services.Parcel.AdjoiningParcelAutomaticOptions GetAutomaticOptions()
    {
        // River and water body widths fall back to 20.0, and road width to 10.0, when the text is
        // empty, unparsable or not positive; for example, a road width of "0" yields 10.0.
        return new GalriNor.App.Services.Parcel.AdjoiningParcelAutomaticOptions(
            IsAutomaticCreation,
            DrawRiver,
            CreateRiverEasement,
            ParseWidth(RiverEasementWidth, 20.0),
            DrawWaterBody,
            CreateWaterBodyEasement,
            ParseWidth(WaterBodyEasementWidth, 20.0),
            DrawRoad,
            CreateRoadEdge,
            ParseWidth(RoadRightOfWayWidth, 10.0),
            RunEasementTrimmer);
    }

    private void RefreshLotNumbers()
    {
        // Cleared first, so a missing drawing leaves an empty list rather than stale names.
        LotNumbers.Clear();

        if (_drawing == null)
        {
            return;
        }

        foreach (var lotNumber in _adjoiningService.GetPolylineNames(_drawing))
        {
            LotNumbers.Add(lotNumber);
        }

        if (LotNumbers.Count > 0)
        {
            // Selecting through the property setter loads that lot's segments when the sidecar is
            // also present.
            SelectedLotNumber = LotNumbers[0];
        }
    }

    private void SetRadioMode(bool isChecked, string propertyName)
    {
        if (!isChecked)
        {
            return;
        }

        // Exactly one mode field ends up true, chosen by the property name; for example,
        // IsCornerMode = true sets corner mode and clears segment and table mode.
        _isSegmentMode = propertyName == nameof(IsSegmentMode);
        _isCornerMode = propertyName == nameof(IsCornerMode);
        _isTableMode = propertyName == nameof(IsTableMode);

        // Leaving table mode switches automatic creation off through its setter, which also
        // notifies IsAutomaticOptionsEnabled and refreshes commands.
        if (!_isTableMode)
        {
            IsAutomaticCreation = false;
        }

        // The fields were written directly, so all three modes and both derived flags are notified
        // here before the command states refresh.
        OnPropertyChanged(nameof(IsSegmentMode));
        OnPropertyChanged(nameof(IsCornerMode));
        OnPropertyChanged(nameof(IsTableMode));
        OnPropertyChanged(nameof(IsAutomaticOptionsEnabled));
        OnPropertyChanged(nameof(IsTableWorkflowEnabled));
        RefreshCommandStates();
    }

    private void ApplyAutomaticCreationDefaults()
    {
        DrawRiver = true;
        CreateRiverEasement = true;
        RiverEasementWidth = "20.0";

        DrawWaterBody = true;
        CreateWaterBodyEasement = true;
        WaterBodyEasementWidth = "20.0";

        DrawRoad = true;
        CreateRoadEdge = true;
        RoadRightOfWayWidth = "10.0";

        RunEasementTrimmer = true;
    }

    private string ApplyTextTransform(string value)
    {
        if (IsTitleCase)
        {
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(value.ToLower(CultureInfo.CurrentCulture));
        }

        // Upper case is the fallback whenever title case is off.
        return value.ToUpper(CultureInfo.CurrentCulture);
    }

    private void Accept()
    {
        // Table mode with context commits the rows together with the automatic options; other
        // modes only record which kind of entry was booked and close with true.
        if (IsTableMode && _drawing != null && _sidecar != null)
        {
            // A missing lot selection is passed to the workflow as an empty string.
            var tableResult = _adjoiningService.CommitAdjoiningParcelsAutomatic(_drawing, _sidecar, SelectedLotNumber ?? string.Empty, GetRowData(), GetAutomaticOptions(), _originalNodPath);
            SetStatus(tableResult.Message);
            LastAction = tableResult.Succeeded ? "Attached Adjoining Parcel Table" : "Adjoining Parcel Table Failed";
            // On failure the dialog stays open, so the status message remains visible and the rows
            // can be corrected.
            if (!tableResult.Succeeded) return;
        }
        else
        {
            LastAction = IsCornerMode ? "Booked Adjoining Corner" : "Booked Adjoining Segment";
        }

        RequestClose?.Invoke(true);
    }

    /// <summary>
    /// Re-cases the given text under the current case mode (null becomes empty) and reports it;
    /// unlike Accept, it neither commits nor closes.
    /// </summary>
    public void Attach(string? value)
    {
        AdjoiningParcelText = ApplyTextTransform(value ?? string.Empty);
        LastAction = "Attached Adjoining Parcel Text";
        SetStatus("Adjoining parcel text was attached to the selected booking entry.");
    }

    private void Close()
    {
        LastAction = "Closed Adjoining Parcel Dialog";
        RequestClose?.Invoke(true);
    }

    private void LoadSegments()
    {
        // Both guards leave Rows untouched when loading cannot run.
        if (_drawing == null || _sidecar == null)
        {
            SetStatus("Adjoining parcel table mode did not receive the solved calculator context.");
            LastAction = "Load Segments Failed";
            return;
        }

        if (string.IsNullOrWhiteSpace(SelectedLotNumber))
        {
            SetStatus("No boundary lot was selected for adjoining parcel review.");
            LastAction = "Load Segments Failed";
            return;
        }

        IReadOnlyList<AdjoiningParcel> rows = _adjoiningService.ResolveAdjoiningRecords(
            _drawing,
            _sidecar,
            SelectedLotNumber,
            _originalNodPath,
            out var message);

        // Rows are refilled in place rather than replaced, so views bound to Rows keep the same
        // collection instance; unsaved edits are discarded.
        Rows.Clear();
        foreach (var row in rows)
        {
            Rows.Add(row);
        }

        // A workflow message takes priority; without one, the count is reported, for example
        // "Loaded 4 segment(s).".
        var resultMessage = string.IsNullOrWhiteSpace(message)
            ? $"Loaded {Rows.Count} segment(s)."
            : message;

        SetStatus(resultMessage);
        LastAction = "Load Adjoining Segments";
        // After the reload the selection may no longer be in Rows, so the copy commands are
        // re-queried.
        RefreshCopyRowCommandStates();
    }

    private void SaveAdjoining()
    {
        if (_drawing == null || _sidecar == null)
        {
            SetStatus("Adjoining parcel table mode did not receive the solved calculator context.");
            LastAction = "Save Adjoining Failed";
            return;
        }

        // Unlike Accept, saving commits without the automatic options and keeps the dialog open.
        var result = _adjoiningService.CommitAdjoiningParcels(
            _drawing,
            _sidecar,
            SelectedLotNumber ?? string.Empty,
            GetRowData(),
            _originalNodPath);

        SetStatus(result.Message);
        LastAction = result.Succeeded ? "Save Adjoining" : "Save Adjoining Failed";
    }


    private bool CanCopySelectedParcel(int offset)
    {
        if (!IsTableMode || SelectedRow == null)
        {
            return false;
        }

        // IndexOf returns -1 when the selected row is not in Rows, which fails the first check.
        // With three rows and the first one selected, offset -1 gives source -1 and is refused,
        // while offset 1 gives source 1 and is allowed.
        var selectedIndex = Rows.IndexOf(SelectedRow);
        var sourceIndex = selectedIndex + offset;
        return selectedIndex >= 0 && sourceIndex >= 0 && sourceIndex < Rows.Count;
    }

    private void CopySelectedParcel(int offset)
    {
        // Re-checked here because Execute can be invoked without a preceding CanExecute query.
        if (!CanCopySelectedParcel(offset) || SelectedRow == null)
        {
            return;
        }

        var selectedIndex = Rows.IndexOf(SelectedRow);
        var sourceRow = Rows[selectedIndex + offset];
        // Only the AdjoiningParcel text moves from the neighbouring row into the selected row.
        SelectedRow.AdjoiningParcel = sourceRow.AdjoiningParcel;
        LastAction = offset < 0 ? "Copied Parcel Above" : "Copied Parcel Below";
    }

    private void ClearAll()
    {
        // Blanks the text of each loaded row but keeps the rows themselves; nothing is committed
        // until a save or accept.
        foreach (var row in Rows)
        {
            row.AdjoiningParcel = string.Empty;
        }

        LastAction = "Clear Adjoining Parcels";
        SetStatus("Cleared adjoining parcel values from the loaded parcel table.");
    }

    private void SetStatus(string message)
    {
        StatusMessage = message;
        OnPropertyChanged(nameof(StatusMessage));
    }

    private static double ParseWidth(string? value, double fallback)
    {
        // Invariant culture is tried first, so "12.5" parses as twelve and a half. The current
        // culture then accepts forms such as "12,5" where a comma is the decimal separator. Zero
        // or negative results fall through to the fallback.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var invariant) && invariant > 0)
        {
            return invariant;
        }

        if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var current) && current > 0)
        {
            return current;
        }

        return fallback;
    }

    /// <summary>
    /// Called after mode or automatic-creation changes; it also covers the copy commands because
    /// they depend on IsTableMode.
    /// </summary>
    private void RefreshCommandStates()
    {
        (LoadSegmentsCommand as Helpers.RelayCommand)?.RaiseCanExecuteChanged();
        (SaveAdjoiningCommand as Helpers.RelayCommand)?.RaiseCanExecuteChanged();
        (ClearAllCommand as Helpers.RelayCommand)?.RaiseCanExecuteChanged();
        RefreshCopyRowCommandStates();
    }

    /// <summary>
    /// Kept separate from RefreshCommandStates because a selection change or reload only affects
    /// whether a row can be copied.
    /// </summary>
    private void RefreshCopyRowCommandStates()
    {
        (CopyAboveCommand as Helpers.RelayCommand)?.RaiseCanExecuteChanged();
        (CopyBelowCommand as Helpers.RelayCommand)?.RaiseCanExecuteChanged();
    }
}
