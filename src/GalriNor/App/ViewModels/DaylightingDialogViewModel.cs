/*
 * Backs a daylighting dialog: it holds the chosen TIN surface, layer name, sample interval,
 * display flags and an editable list of slope and berm rows, and turns them into a
 * DaylightingDialogResult passed to whoever subscribes to RequestClose. The constructor seeds
 * every input from an optional earlier result and selection state, so a dialog reopened after
 * picking a polyline shows what was entered before. Picking a polyline closes at once with the
 * current inputs. Generate closes only after TryBuildRequest accepts them, and Cancel closes with
 * null. Rows keep their numbers as text and become DaylightingSlopeSegment values through
 * ToSegment.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed class DaylightingDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Called with a title and a message; only the Help command uses it.
    /// </summary>
    private readonly Func<string, string, Task> _showInfoAsync;
    private string _selectedPolylineText = "Nothing is currently selected.";
    private string _selectedTinSurface;
    private string _layerName = "DAYLIGHT";
    private string _sampleInterval = "1.0";
    private bool _autoDetectCutFill = true;
    private bool _colorCode = true;
    private bool _showProjectionLines;
    private bool _singleSlopeMode = true;
    private DaylightingSlopeRowViewModel _selectedSlope;
    private string _statusText = string.Empty;
    /// <summary>
    /// Null until a polyline has been picked. Generate refuses to run while it has no value.
    /// </summary>
    private Guid? _referencePolylineId;
    /// <summary>
    /// Backing delegate for RequestClose, invoked directly so that one call closes the dialog. A
    /// null argument means the dialog was cancelled.
    /// </summary>
    private Action<DaylightingDialogResult> _requestClose;

    public DaylightingDialogViewModel(
        IEnumerable<string> tinSurfaces,
        Func<string, string, Task> showInfoAsync,
        DaylightingDialogResult previousResult = null,
        DaylightingSelectionState selectionState = null)
    {
        _showInfoAsync = showInfoAsync;

        // Drops blank names, removes case-insensitive duplicates while keeping the first spelling,
        // and sorts. For example, "b", "A", "a" and " " give "A", "b".
        foreach (var tinSurface in tinSurfaces.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
        {
            TinSurfaces.Add(tinSurface);
        }

        // Restores the earlier surface only if the sorted list holds that exact string, because
        // Contains compares case-sensitively here. Otherwise the first surface is chosen, and the
        // choice stays null when there are none.
        if (!string.IsNullOrWhiteSpace(previousResult?.TinSurface) && TinSurfaces.Contains(previousResult.TinSurface))
        {
            _selectedTinSurface = previousResult.TinSurface;
        }
        else if (TinSurfaces.Count > 0)
        {
            _selectedTinSurface = TinSurfaces[0];
        }

        _layerName = previousResult?.LayerName ?? "DAYLIGHT";
        // If there is no earlier result, the whole chain yields null and the default "1.0" is
        // used. Otherwise the number is written with up to three decimals, so 2.5 becomes "2.5"
        // and 1.0 becomes "1".
        _sampleInterval = previousResult?.SampleInterval.ToString("0.###", CultureInfo.InvariantCulture) ?? "1.0";
        _autoDetectCutFill = previousResult?.AutoDetectCutFill ?? true;
        _colorCode = previousResult?.ColorCode ?? true;
        _showProjectionLines = previousResult?.ShowProjectionLines ?? false;
        _singleSlopeMode = previousResult?.SingleSlopeMode ?? true;
        // A fresh selection state wins over the polyline stored in the earlier result.
        _referencePolylineId = selectionState?.ReferencePolylineId ?? previousResult?.ReferencePolylineId;
        _selectedPolylineText = selectionState?.SelectedPolylineText
            ?? previousResult?.SelectedPolylineText
            ?? "Nothing is currently selected.";

        // A null previousResult lifts the comparison to false, so a new dialog starts with one
        // default slope row.
        if (previousResult?.Slopes.Count > 0)
        {
            foreach (var slope in previousResult.Slopes)
            {
                AddRow(new DaylightingSlopeRowViewModel(slope));
            }
        }
        else
        {
            AddRow(new DaylightingSlopeRowViewModel(DaylightingSlopeSegmentType.Slope));
        }

        // Closes without validating, so half-finished inputs still travel in the result and can be
        // restored on the next open.
        SelectPolylineCommand = new RelayCommand(_ => _requestClose?.Invoke(CreateResult(DaylightingDialogAction.PickReferencePolyline, waitForSelection: false)));
        AddSlopeCommand = new RelayCommand(_ => AddRow(new DaylightingSlopeRowViewModel(DaylightingSlopeSegmentType.Slope)));
        AddBermCommand = new RelayCommand(_ => AddRow(new DaylightingSlopeRowViewModel(DaylightingSlopeSegmentType.Berm)));
        // Can run only while a row is selected. The SelectedSlope setter tells the command when
        // that changes.
        DeleteRowCommand = new RelayCommand(_ => DeleteSelectedRow(), _ => SelectedSlope is not null);
        ClearAllCommand = new RelayCommand(_ => Rows.Clear());
        LoadExampleCommand = new RelayCommand(_ => LoadExampleProfile());
        // The task is discarded, so the click handler returns before the message is closed.
        HelpCommand = new RelayCommand(parameter => _ = ShowHelpAsync());
        GenerateCommand = new RelayCommand(_ => GenerateResult());
        CancelCommand = new RelayCommand(_ => _requestClose?.Invoke(null));

        StatusText = TinSurfaces.Count == 0
            ? "No TIN surfaces are available in the drawing."
            : $"{TinSurfaces.Count} TIN surface{(TinSurfaces.Count == 1 ? string.Empty : "s")} found.";
    }

    public event Action<DaylightingDialogResult> RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public ObservableCollection<string> TinSurfaces { get; } = new();

    public ObservableCollection<DaylightingSlopeRowViewModel> Rows { get; } = new();

    public ICommand SelectPolylineCommand { get; }

    public ICommand AddSlopeCommand { get; }

    public ICommand AddBermCommand { get; }

    public ICommand DeleteRowCommand { get; }

    public ICommand ClearAllCommand { get; }

    public ICommand LoadExampleCommand { get; }

    public ICommand HelpCommand { get; }

    public ICommand GenerateCommand { get; }

    public ICommand CancelCommand { get; }

    public string SelectedPolylineText
    {
        get => _selectedPolylineText;
        set => SetProperty(ref _selectedPolylineText, value ?? string.Empty, nameof(SelectedPolylineText));
    }

    public string SelectedTinSurface
    {
        get => _selectedTinSurface;
        set => SetProperty(ref _selectedTinSurface, value, nameof(SelectedTinSurface));
    }

    public string LayerName
    {
        get => _layerName;
        set => SetProperty(ref _layerName, value ?? string.Empty, nameof(LayerName));
    }

    public string SampleInterval
    {
        get => _sampleInterval;
        set => SetProperty(ref _sampleInterval, value ?? string.Empty, nameof(SampleInterval));
    }

    public bool AutoDetectCutFill
    {
        get => _autoDetectCutFill;
        set => SetProperty(ref _autoDetectCutFill, value, nameof(AutoDetectCutFill));
    }

    public bool ColorCode
    {
        get => _colorCode;
        set => SetProperty(ref _colorCode, value, nameof(ColorCode));
    }

    public bool ShowProjectionLines
    {
        get => _showProjectionLines;
        set => SetProperty(ref _showProjectionLines, value, nameof(ShowProjectionLines));
    }

    public bool SingleSlopeMode
    {
        get => _singleSlopeMode;
        set
        {
            if (SetProperty(ref _singleSlopeMode, value, nameof(SingleSlopeMode)))
            {
                // DifferentSlopesMode is derived from the same field, so bindings to it must be
                // told to refresh as well.
                OnPropertyChanged(nameof(DifferentSlopesMode));
            }
        }
    }

    public bool DifferentSlopesMode
    {
        get => !_singleSlopeMode;
        // Only true is acted on, for radio-button style binding. Switching back happens when
        // SingleSlopeMode is set to true.
        set
        {
            if (value)
            {
                SingleSlopeMode = false;
                OnPropertyChanged(nameof(DifferentSlopesMode));
            }
        }
    }

    public DaylightingSlopeRowViewModel SelectedSlope
    {
        get => _selectedSlope;
        set
        {
            // The constructor adds rows before the commands are created, so DeleteRowCommand is
            // still null then. The type pattern fails on null and the refresh is skipped.
            if (SetProperty(ref _selectedSlope, value, nameof(SelectedSlope)) && DeleteRowCommand is RelayCommand relay)
            {
                relay.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value ?? string.Empty, nameof(StatusText));
    }

    /// <summary>
    /// Each new row becomes the selection, which also enables the delete command.
    /// </summary>
    private void AddRow(DaylightingSlopeRowViewModel row)
    {
        Rows.Add(row);
        SelectedSlope = row;
    }

    private void DeleteSelectedRow()
    {
        if (SelectedSlope is null)
        {
            return;
        }

        // The index is taken before removal so the selection can stay at the same position.
        var index = Rows.IndexOf(SelectedSlope);
        Rows.Remove(SelectedSlope);
        // Selects the row that moved into the deleted row's place, or the new last row. For
        // example, deleting index 2 of three rows leaves two rows, and Clamp(2, 0, 1) selects
        // index 1.
        SelectedSlope = Rows.Count == 0 ? null : Rows[Math.Clamp(index, 0, Rows.Count - 1)];
    }

    private void LoadExampleProfile()
    {
        // Replaces the current profile completely. The last added row stays selected.
        Rows.Clear();
        AddRow(new DaylightingSlopeRowViewModel(DaylightingSlopeSegmentType.Slope)
        {
            HorizontalRatio = "0.25",
            VerticalRatio = "1.0"
        });
        AddRow(new DaylightingSlopeRowViewModel(DaylightingSlopeSegmentType.Berm)
        {
            BermWidth = "0.25",
            BermSlope = "0.01"
        });
        AddRow(new DaylightingSlopeRowViewModel(DaylightingSlopeSegmentType.Slope)
        {
            HorizontalRatio = "0.10",
            VerticalRatio = "1.0"
        });

        StatusText = "Loaded an example 0.25H:1V / berm / 0.10H:1V daylighting profile.";
    }

    private async Task ShowHelpAsync()
    {
        await _showInfoAsync(
            "Daylighting Help",
            "Week 18 replaces the old helper dialogs with one native editor panel for TIN selection, layer naming, sampling, and slope/berm profile rows.");
    }

    private void GenerateResult()
    {
        // On failure TryBuildRequest has already written the reason to StatusText, and the dialog
        // stays open.
        if (!TryBuildRequest(out var sampleInterval))
        {
            return;
        }

        _requestClose?.Invoke(CreateResult(DaylightingDialogAction.Generate, waitForSelection: true, sampleIntervalOverride: sampleInterval));
    }

    /// <summary>
    /// Checks the inputs in a fixed order and reports only the first problem found in StatusText.
    /// On success the out value is the parsed interval, raised to at least 0.1.
    /// </summary>
    private bool TryBuildRequest(out double sampleInterval)
    {
        sampleInterval = 1.0;

        if (string.IsNullOrWhiteSpace(SelectedTinSurface))
        {
            StatusText = "Select a TIN surface before generating daylighting.";
            return false;
        }

        if (Rows.Count == 0)
        {
            StatusText = "Add at least one slope or berm row before generating daylighting.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(LayerName))
        {
            StatusText = "Enter a layer name for the generated daylighting.";
            return false;
        }

        // Parses with the invariant culture, so a decimal comma such as "0,5" is rejected.
        if (!double.TryParse(SampleInterval, NumberStyles.Float, CultureInfo.InvariantCulture, out sampleInterval))
        {
            StatusText = "Sample interval must be a numeric value.";
            return false;
        }

        // Raises very small intervals, including zero and negatives, to 0.1. For example, "0.05"
        // becomes 0.1 and "2" stays 2.
        sampleInterval = Math.Max(0.1, sampleInterval);
        if (!_referencePolylineId.HasValue)
        {
            StatusText = "Select a 2D polyline first.";
            return false;
        }

        // Every row is checked and the first row error is shown. Rows are checked only after the
        // dialog-level inputs pass.
        foreach (var row in Rows)
        {
            if (!row.Validate(out var rowError))
            {
                StatusText = rowError;
                return false;
            }
        }

        return true;
    }

    private DaylightingDialogResult CreateResult(DaylightingDialogAction action, bool waitForSelection, double? sampleIntervalOverride = null)
    {
        // Generate passes the interval it has already checked. Other callers parse again, clamp to
        // 0.1, and fall back to 1.0 when the text is not a number.
        var sampleInterval = sampleIntervalOverride
            ?? (double.TryParse(SampleInterval, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedInterval)
                ? Math.Max(0.1, parsedInterval)
                : 1.0);

        var tinSurface = SelectedTinSurface?.Trim() ?? string.Empty;
        // A blank layer name falls back to "DAYLIGHT", so a result never carries an empty layer.
        var layerName = string.IsNullOrWhiteSpace(LayerName) ? "DAYLIGHT" : LayerName.Trim();

        return new DaylightingDialogResult(
            action,
            tinSurface,
            layerName,
            sampleInterval,
            AutoDetectCutFill,
            ColorCode,
            ShowProjectionLines,
            SingleSlopeMode,
            true,
            true,
            _referencePolylineId,
            SelectedPolylineText,
            Rows.Select(row => row.ToSegment()).ToList());
    }
}

/// <summary>
/// One editable slope or berm row. All numeric fields are kept as strings so that any typed text
/// can be bound, and they become numbers only in Validate and ToSegment. The row's type is fixed
/// when it is created and decides which fields start with values and which are read-only.
/// </summary>
public sealed class DaylightingSlopeRowViewModel : ViewModelBase
{
    private string _appliesTo = "All";
    private string _horizontalRatio;
    private string _verticalRatio;
    private string _bermWidth;
    private string _bermSlope;
    private string _heightLimit = "0";
    private string _bermElevation = "0";
    private readonly DaylightingSlopeSegmentType _type;
    /// <summary>
    /// Choices offered for AppliesTo. The AppliesTo setter does not limit the value to these.
    /// </summary>
    private readonly string[] _applyToOptions = ["All", "Cut", "Fill"];

    public DaylightingSlopeRowViewModel(DaylightingSlopeSegmentType type)
    {
        _type = type;
        // Gives a slope row a 0.01H:1V ratio and a berm row a 0.25 width. The other type's fields
        // are set to "0" so that Validate still accepts them.
        if (type == DaylightingSlopeSegmentType.Slope)
        {
            _horizontalRatio = "0.01";
            _verticalRatio = "1.0";
            _bermWidth = "0";
            _bermSlope = "0";
        }
        else
        {
            _horizontalRatio = "0";
            _verticalRatio = "0";
            _bermWidth = "0.25";
            _bermSlope = "0";
        }
    }

    /// <summary>
    /// Runs the type constructor first and then overwrites every field through the setters. Numbers
    /// are written with up to three decimals, so 0.12345 becomes "0.123".
    /// </summary>
    public DaylightingSlopeRowViewModel(DaylightingSlopeSegment model)
        : this(model.Type)
    {
        AppliesTo = string.IsNullOrWhiteSpace(model.AppliesTo) ? "All" : model.AppliesTo;
        HorizontalRatio = model.HorizontalRatio.ToString("0.###", CultureInfo.InvariantCulture);
        VerticalRatio = model.VerticalRatio.ToString("0.###", CultureInfo.InvariantCulture);
        BermWidth = model.BermWidth.ToString("0.###", CultureInfo.InvariantCulture);
        BermSlope = model.BermSlope.ToString("0.###", CultureInfo.InvariantCulture);
        HeightLimit = model.HeightLimit.ToString("0.###", CultureInfo.InvariantCulture);
        BermElevation = model.BermElevation.ToString("0.###", CultureInfo.InvariantCulture);
    }

    public DaylightingSlopeSegmentType Type => _type;

    public string[] ApplyToOptions => _applyToOptions;

    public string TypeText => Type.ToString();

    public bool IsSlopeReadOnly => Type != DaylightingSlopeSegmentType.Slope;

    public bool IsBermReadOnly => Type != DaylightingSlopeSegmentType.Berm;

    public string AppliesTo
    {
        get => _appliesTo;
        set => SetProperty(ref _appliesTo, value ?? "All", nameof(AppliesTo));
    }

    public string HorizontalRatio
    {
        get => _horizontalRatio;
        set
        {
            if (SetProperty(ref _horizontalRatio, value ?? string.Empty, nameof(HorizontalRatio)))
            {
                OnPropertyChanged(nameof(SlopePercentText));
            }
        }
    }

    public string VerticalRatio
    {
        get => _verticalRatio;
        set
        {
            if (SetProperty(ref _verticalRatio, value ?? string.Empty, nameof(VerticalRatio)))
            {
                OnPropertyChanged(nameof(SlopePercentText));
            }
        }
    }

    public string BermWidth
    {
        get => _bermWidth;
        set => SetProperty(ref _bermWidth, value ?? string.Empty, nameof(BermWidth));
    }

    public string BermSlope
    {
        get => _bermSlope;
        set => SetProperty(ref _bermSlope, value ?? string.Empty, nameof(BermSlope));
    }

    public string HeightLimit
    {
        get => _heightLimit;
        set => SetProperty(ref _heightLimit, value ?? string.Empty, nameof(HeightLimit));
    }

    public string BermElevation
    {
        get => _bermElevation;
        set => SetProperty(ref _bermElevation, value ?? string.Empty, nameof(BermElevation));
    }

    /// <summary>
    /// Vertical over horizontal as a percentage: 1.0 over 0.25 gives "400". Berms, text that is not
    /// a number, and a zero horizontal value give "0%", so there is no division by zero.
    /// </summary>
    public string SlopePercentText
    {
        get
        {
            if (Type == DaylightingSlopeSegmentType.Berm)
            {
                return "0%";
            }

            // HorizontalRatio and VerticalRatio raise a change for this property, so the display
            // follows what is typed.
            if (!double.TryParse(HorizontalRatio, NumberStyles.Float, CultureInfo.InvariantCulture, out var horizontal)
                || !double.TryParse(VerticalRatio, NumberStyles.Float, CultureInfo.InvariantCulture, out var vertical)
                || horizontal == 0)
            {
                return "0%";
            }

            return (vertical / horizontal * 100.0).ToString("0.##", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Text that is not a number becomes 0.0 here. Validate is the step that rejects such text
    /// before Generate closes the dialog.
    /// </summary>
    public DaylightingSlopeSegment ToSegment()
    {
        return new DaylightingSlopeSegment(
            Type,
            AppliesTo,
            Parse(HorizontalRatio),
            Parse(VerticalRatio),
            Parse(BermWidth),
            Parse(BermSlope),
            Parse(HeightLimit),
            Parse(BermElevation));
    }

    public bool Validate(out string error)
    {
        error = string.Empty;

        // All six fields are checked for every row type, which relies on the unused fields holding
        // "0".
        var values = new[] { HorizontalRatio, VerticalRatio, BermWidth, BermSlope, HeightLimit, BermElevation };
        if (values.Any(value => !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
        {
            error = "Daylighting parameters must be numeric values.";
            return false;
        }

        return true;
    }

    private static double Parse(string value)
        => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0.0;
}
