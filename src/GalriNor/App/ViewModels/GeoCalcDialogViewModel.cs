/*
 * View model for a coordinate conversion dialog. Choosing a source system rebuilds the destination
 * list from the names that CoordinateConverter.TryGetConversionKind accepts, and the first of them
 * is selected. CalculateCommand checks the selections through BuildOptions. It then converts
 * either a whole file through BatchConverter or one entered point through CoordinateConverter, and
 * a single point's output goes into the Result properties. Changing the source, the destination or
 * batch mode clears that output, and UseAsInputCommand is enabled only while HasValidResult holds.
 * File picking and messages go through delegates supplied by the caller, and conversion errors are
 * caught and reported rather than rethrown.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using App.Validation;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

public sealed class GeoCalcDialogViewModel : ViewModelBase
{
    /// <summary>
    /// One converter instance serves single-point conversion and is also handed to _batchService,
    /// so both paths use the same converter.
    /// </summary>
    private readonly CoordinateConverter _service;
    private readonly BatchConverter _batchService;
    /// <summary>
    /// Never null after construction, because the constructor substitutes a no-op, so callers
    /// invoke it without checking.
    /// </summary>
    private readonly Action<string> _addCommandHistory;
    /// <summary>
    /// Held as the concrete RelayCommand so that ApplyResult and ClearResult can call
    /// RaiseCanExecuteChanged, which the ICommand property does not expose.
    /// </summary>
    private readonly RelayCommand _useAsInputCommand;
    private string _selectedSource = string.Empty;
    private string _selectedDestination = string.Empty;
    private string _selectedDatum = string.Empty;
    private bool _isBatchConversion;
    private bool _generateReport;
    private bool _resultGroupEnabled;
    private readonly ObservableCollection<string> _sourceOptions;
    /// <summary>
    /// Starts empty and is filled only by UpdateDestinationOptions when SelectedSource changes.
    /// </summary>
    private readonly ObservableCollection<string> _destinationOptions = new();
    private readonly ObservableCollection<string> _datumOptions;
    private readonly Func<Task<string?>> _pickBatchFileAsync;
    private readonly Func<string, string, Task> _showMessageAsync;

    public GeoCalcDialogViewModel(
        Func<Task<string?>> pickBatchFileAsync,
        Func<string, string, Task> showMessageAsync,
        Action<string>? addCommandHistory = null)
    {
        _pickBatchFileAsync = pickBatchFileAsync;
        _showMessageAsync = showMessageAsync;
        _addCommandHistory = addCommandHistory ?? (_ => { });
        _service = new CoordinateConverter();
        _batchService = new BatchConverter(_service);
        // Source and datum lists are copied once here and never refreshed afterwards.
        _sourceOptions = new ObservableCollection<string>(CoordinateConverter.CoordinateSystemNames);
        _datumOptions = new ObservableCollection<string>(CoordinateConverter.PhilippineZoneNames);
        HintCommand = new AsyncRelayCommand(ShowHintAsync);
        CalculateCommand = new AsyncRelayCommand(CalculateAsync);
        CloseCommand = new RelayCommand(_ => RequestClose?.Invoke());
        // HasValidResult is computed rather than stored, so this can-execute check only updates
        // when ApplyResult or ClearResult raises CanExecuteChanged.
        _useAsInputCommand = new RelayCommand(_ => UseResultAsInputPoint(), _ => HasValidResult);
        UseAsInputCommand = _useAsInputCommand;
        // Enabled only in batch mode; the IsBatchConversion setter casts BrowseCommand back to
        // AsyncRelayCommand to requery this.
        BrowseCommand = new AsyncRelayCommand(BrowseBatchFileAsync, _ => IsBatchConversion);
    }

    /// <summary>Raised when the dialog should close.</summary>
    public event Action? RequestClose;

    /// <summary>Source systems selectable in the dialog.</summary>
    public ObservableCollection<string> SourceOptions => _sourceOptions;

    /// <summary>Valid destination systems for the selected source.</summary>
    public ObservableCollection<string> DestinationOptions => _destinationOptions;

    /// <summary>Options offered when datum selection is enabled.</summary>
    public ObservableCollection<string> DatumOptions => _datumOptions;

    /// <summary>Delegate that picks a batch input file.</summary>
    public Func<Task<string?>> PickBatchFileAsync => _pickBatchFileAsync;

    /// <summary>Delegate that shows user-facing messages.</summary>
    public Func<string, string, Task> ShowMessageAsync => _showMessageAsync;

    /// <summary>Selected source system.</summary>
    public string SelectedSource
    {
        get => _selectedSource;
        set
        {
            // Nothing below runs if SetProperty reports no change, so re-selecting the same source
            // keeps the current destination and result.
            if (SetProperty(ref _selectedSource, value, nameof(SelectedSource)))
            {
                // UpdateDestinationOptions assigns SelectedDestination, whose setter already
                // clears the result. The ClearResult call after it also covers the case where no
                // destination gets assigned.
                UpdateDestinationOptions();
                ClearResult();
            }
        }
    }

    /// <summary>Selected destination system.</summary>
    public string SelectedDestination
    {
        get => _selectedDestination;
        set
        {
            if (SetProperty(ref _selectedDestination, value, nameof(SelectedDestination)))
            {
                ClearResult();
            }
        }
    }

    /// <summary>Selected geodetic datum when needed.</summary>
    public string SelectedDatum
    {
        get => _selectedDatum;
        // Unlike source and destination, a datum change leaves any shown result in place.
        set => SetProperty(ref _selectedDatum, value, nameof(SelectedDatum));
    }

    /// <summary>Indicates whether datum selection is available for the chosen source.</summary>
    public bool IsDatumEnabled => SelectedSource == CoordinateConverter.GridCoordinatesName || SelectedSource == CoordinateConverter.GeographicCoordinatesName;

    /// <summary>Indicates whether batch-file conversion is enabled.</summary>
    public bool IsBatchConversion
    {
        get => _isBatchConversion;
        set
        {
            if (SetProperty(ref _isBatchConversion, value, nameof(IsBatchConversion)))
            {
                // IsBatchFileInputEnabled and IsPointInputEnabled are derived from this flag and
                // have no setters, so their change notifications must be raised here.
                OnPropertyChanged(nameof(IsBatchFileInputEnabled));
                OnPropertyChanged(nameof(IsPointInputEnabled));
                ((AsyncRelayCommand)BrowseCommand).RaiseCanExecuteChanged();
                ClearResult();
            }
        }
    }

    /// <summary>Indicates whether the batch file path should be editable.</summary>
    public bool IsBatchFileInputEnabled => IsBatchConversion;

    /// <summary>Indicates whether the point entry fields should be editable.</summary>
    public bool IsPointInputEnabled => !IsBatchConversion;

    /// <summary>Indicates whether a report file should be generated.</summary>
    public bool GenerateReport
    {
        get => _generateReport;
        set => SetProperty(ref _generateReport, value, nameof(GenerateReport));
    }

    private string _batchFilePath = string.Empty;

    /// <summary>Path to the batch input file.</summary>
    public string BatchFilePath
    {
        get => _batchFilePath;
        set => SetProperty(ref _batchFilePath, value, nameof(BatchFilePath));
    }

    private string _pointName = string.Empty;

    /// <summary>Input point name.</summary>
    public string PointName
    {
        get => _pointName;
        set => SetProperty(ref _pointName, value, nameof(PointName));
    }

    private string _latitude = string.Empty;

    /// <summary>Input point latitude or northing text.</summary>
    public string Latitude
    {
        get => _latitude;
        set => SetProperty(ref _latitude, value, nameof(Latitude));
    }

    private string _longitude = string.Empty;

    /// <summary>Input point longitude or easting text.</summary>
    public string Longitude
    {
        get => _longitude;
        set => SetProperty(ref _longitude, value, nameof(Longitude));
    }

    private string _height = string.Empty;

    /// <summary>Input point height text.</summary>
    public string Height
    {
        get => _height;
        set => SetProperty(ref _height, value, nameof(Height));
    }

    private string _resultName = string.Empty;

    /// <summary>Converted point name.</summary>
    public string ResultName
    {
        get => _resultName;
        set => SetProperty(ref _resultName, value, nameof(ResultName));
    }

    private string _resultLatitude = string.Empty;

    /// <summary>Converted latitude or northing text.</summary>
    public string ResultLatitude
    {
        get => _resultLatitude;
        set => SetProperty(ref _resultLatitude, value, nameof(ResultLatitude));
    }

    private string _resultLongitude = string.Empty;

    /// <summary>Converted longitude or easting text.</summary>
    public string ResultLongitude
    {
        get => _resultLongitude;
        set => SetProperty(ref _resultLongitude, value, nameof(ResultLongitude));
    }

    private string _resultHeight = string.Empty;

    /// <summary>Converted height text.</summary>
    public string ResultHeight
    {
        get => _resultHeight;
        set => SetProperty(ref _resultHeight, value, nameof(ResultHeight));
    }

    /// <summary>Indicates whether the result group is enabled.</summary>
    public bool ResultGroupEnabled
    {
        get => _resultGroupEnabled;
        set => SetProperty(ref _resultGroupEnabled, value, nameof(ResultGroupEnabled));
    }

    /// <summary>Indicates whether the latest result can be copied back into the input fields.</summary>
    public bool HasValidResult =>
        !string.IsNullOrWhiteSpace(ResultName)
        && !string.IsNullOrWhiteSpace(ResultLatitude)
        && !string.IsNullOrWhiteSpace(ResultLongitude);

    /// <summary>Shows the batch format hint.</summary>
    public ICommand HintCommand { get; }

    /// <summary>Runs the coordinate conversion.</summary>
    public ICommand CalculateCommand { get; }

    /// <summary>Closes the dialog.</summary>
    public ICommand CloseCommand { get; }

    /// <summary>Copies the converted result into the input fields.</summary>
    public ICommand UseAsInputCommand { get; }

    /// <summary>Opens the batch-file picker.</summary>
    public ICommand BrowseCommand { get; }

    private void UpdateDestinationOptions()
    {
        _destinationOptions.Clear();
        // Selections are reset before the list is refilled. Reads may return null until a
        // destination is assigned, which BuildOptions handles through IsNullOrWhiteSpace. The
        // datum stays null until the user picks one again.
        SelectedDestination = null!;
        SelectedDatum = null!;

        // The source name itself is also tested, so it appears as a destination only if
        // TryGetConversionKind accepts that pair.
        foreach (var candidate in CoordinateConverter.CoordinateSystemNames)
        {
            if (CoordinateConverter.TryGetConversionKind(SelectedSource, candidate, out _))
            {
                _destinationOptions.Add(candidate);
            }
        }

        // When no candidate is accepted, SelectedDestination stays null and CalculateAsync later
        // fails in BuildOptions with a message.
        if (_destinationOptions.Count > 0)
        {
            SelectedDestination = _destinationOptions[0];
        }

        // IsDatumEnabled depends on SelectedSource, and its notification is raised here after the
        // destination list is settled.
        OnPropertyChanged(nameof(IsDatumEnabled));
    }

    private async Task BrowseBatchFileAsync(object? _)
    {
        var path = await PickBatchFileAsync();
        // A null or blank return from the picker leaves the previous path untouched.
        if (!string.IsNullOrWhiteSpace(path))
        {
            BatchFilePath = path;
        }
    }

    private GeographicConversionOptions BuildOptions()
    {
        // Exceptions thrown here and in BuildInputPoint are caught by CalculateAsync, which
        // records the message in history and shows it to the user.
        if (string.IsNullOrWhiteSpace(SelectedSource) || string.IsNullOrWhiteSpace(SelectedDestination))
        {
            throw new InvalidOperationException(StringTable.bYX());
        }

        // A datum is passed only when the source enables it; otherwise null is sent even if a
        // datum was chosen earlier.
        if (IsDatumEnabled && string.IsNullOrWhiteSpace(SelectedDatum))
        {
            throw new InvalidOperationException(StringTable.byu());
        }

        return new GeographicConversionOptions(
            SelectedSource,
            SelectedDestination,
            IsDatumEnabled ? SelectedDatum : null,
            GenerateReport);
    }

    private GeographicPoint BuildInputPoint()
    {
        // Height is not part of this check because only some conversion kinds require it.
        if (string.IsNullOrWhiteSpace(PointName) || string.IsNullOrWhiteSpace(Latitude) || string.IsNullOrWhiteSpace(Longitude))
        {
            throw new InvalidOperationException(StringTable.duP());
        }

        // When TryGetConversionKind rejects the pair, needsHeight is false and a blank height is
        // accepted here.
        var needsHeight = CoordinateConverter.TryGetConversionKind(SelectedSource, SelectedDestination, out var kind)
            && (kind == GeographicConversionKind.GeographicToGeocentric
                || kind == GeographicConversionKind.GeographicToGeographic);

        if (needsHeight && string.IsNullOrWhiteSpace(Height))
        {
            throw new InvalidOperationException(StringTable.byV());
        }

        // All fields are trimmed, so leading or trailing spaces never reach the converter; an
        // empty height is passed as an empty string.
        return new GeographicPoint(PointName.Trim(), Latitude.Trim(), Longitude.Trim(), Height.Trim());
    }

    private void ApplyResult(GeographicConversionResult result)
    {
        ResultGroupEnabled = true;
        ResultName = result.Name;
        ResultLatitude = result.DisplayLatitudeOrNorthing;
        ResultLongitude = result.DisplayLongitudeOrEasting;
        ResultHeight = result.DisplayHeight;
        // HasValidResult requires name, latitude and longitude but not height, so a result with a
        // blank height still enables UseAsInputCommand.
        OnPropertyChanged(nameof(HasValidResult));
        _useAsInputCommand.RaiseCanExecuteChanged();
    }

    private void UseResultAsInputPoint()
    {
        // Repeats the command's can-execute check so that a call made while the result is stale
        // copies nothing.
        if (!HasValidResult)
        {
            return;
        }

        // Result text is copied as displayed, without conversion back to the source system. Source
        // and destination stay unchanged.
        PointName = ResultName;
        Latitude = ResultLatitude;
        Longitude = ResultLongitude;
        Height = ResultHeight;
        // Clearing afterwards disables UseAsInputCommand, so the same result cannot be copied
        // twice.
        ClearResult();
    }

    private void ClearResult()
    {
        ResultName = string.Empty;
        ResultLatitude = string.Empty;
        ResultLongitude = string.Empty;
        ResultHeight = string.Empty;
        ResultGroupEnabled = false;
        OnPropertyChanged(nameof(HasValidResult));
        _useAsInputCommand.RaiseCanExecuteChanged();
    }

    private async Task ShowHintAsync(object? _)
    {
        // Both the title and the text come from StringTable and are shown through the caller's
        // message delegate.
        await _showMessageAsync(StringTable.eyE(), StringTable.eye());
    }

    private async Task CalculateAsync(object? _)
    {
        try
        {
            // Options are validated before branching, so both modes need source, destination and,
            // when enabled, a datum. Point fields are checked only in single-point mode.
            var options = BuildOptions();
            if (IsBatchConversion)
            {
                await RunBatchConversionAsync(options);
                // Batch mode never calls ApplyResult, so the result group stays in whatever state
                // it was last set to.
                return;
            }

            var point = BuildInputPoint();
            var result = _service.ConvertPoint(point, options);
            ApplyResult(result);

            // The report path is inserted into the history line only when the conversion produced
            // one.
            var historyMessage = result.ReportPath is null
                ? $"{StringTable.eYZ()}{result.Name}{StringTable.aRH()}"
                : $"{StringTable.eYZ()}{result.Name}{StringTable.eYz()}{result.ReportPath}{StringTable.aRH()}";
            _addCommandHistory(historyMessage);

            // The extra message appears only when a report was written; a plain conversion shows
            // its output only in the result fields.
            if (result.ReportPath is not null)
            {
                await _showMessageAsync(
                    StringTable.xH(),
                    StringTable.eyA() + result.ReportPath);
            }
        }
        catch (Exception ex)
        {
            // Every exception raised in the try block ends up here, including validation failures,
            // conversion failures and batch file errors. Each is added to history first and then
            // shown.
            _addCommandHistory(StringTable.eya() + ex.Message);
            await _showMessageAsync(StringTable.xH(), ex.Message);
        }
    }

    private async Task RunBatchConversionAsync(GeographicConversionOptions options)
    {
        // A missing path is reported as a message and returns without throwing, so no history
        // entry is written for it.
        if (string.IsNullOrWhiteSpace(BatchFilePath))
        {
            await _showMessageAsync(StringTable.eyB(), StringTable.bYL());
            return;
        }

        // ConvertFile is called synchronously, so the whole file is processed before the following
        // await.
        var result = _batchService.ConvertFile(BatchFilePath, options);
        // The history line records the successful, total and failed counts followed by the report
        // path. The message below repeats these counts on separate lines.
        _addCommandHistory($"{StringTable.eyb()}{result.SuccessfulConversions}{StringTable.BBL()}{result.TotalPoints}{StringTable.eyC()}{result.FailedConversions}{StringTable.eyc()}{result.ReportPath}");
        await _showMessageAsync(
            StringTable.xH(),
            StringTable.eyD() +
            $"{StringTable.bYT()}{result.TotalPoints}{StringTable.bjk()}" +
            $"{StringTable.bYt()}{result.SuccessfulConversions}{StringTable.bjk()}" +
            $"{StringTable.bYU()}{result.FailedConversions}{StringTable.bji()}" +
            StringTable.eyd() + result.ReportPath);
    }
}
