/*
 * Collects station data and a list of solar observation rows, passes them to SolarSessionService
 * to compute a baseline azimuth, and shows the result with its working. All work goes through a
 * SolarObservationSession: LoadSession copies one into the bindable properties and the
 * Observations collection, and GetCurrentSession builds a new one from them. Calculation, save,
 * export and report therefore always see what is on screen. Message boxes, file pickers and other
 * windows are reached only through delegates passed to the constructor. Closing is signalled
 * through RequestClose with a flag that becomes true after a successful save; switching method,
 * removing a row or clearing all empties the shown results.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Subdivision;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed partial class SolarObservationDialogViewModel : ViewModelBase
{
    private const string AboutText = "Solar Observation Baseline Azimuth Calculator v3.0\n\nSupports PAGASA almanac and solar ephemeris calculation methods.\n\nTime examples: 2:30:15 PM, 2.30.15, 14.30.15\nAngle examples: 175.44.30, 175°44'30\", 175.7417";
    /// <summary>
    /// These two strings are the method tags written into saved sessions. LoadSession treats any
    /// tag other than the ephemeris one as PAGASA, so an empty or unknown tag falls back to the
    /// PAGASA method.
    /// </summary>
    private const string CalculationMethodPagasa = "태양 적경-적위-엔오트";
    private const string CalculationMethodSolarEphemeris = "태양 고도-방위";

    private readonly SolarSessionService _calculationService;
    private readonly Func<SolarObservationSession, Task> _exportHandlerAsync;
    private readonly Func<string, Task<string?>> _pickSaveFileAsync;
    private readonly Func<Task<string?>> _pickImportFileAsync;
    private readonly Func<Task> _openDmsConverterAsync;
    private readonly Func<string, string, Task> _showReportAsync;
    private readonly Func<string, string, Task> _showMessageAsync;

    /// <summary>
    /// PAGASA is the starting method until a loaded session says otherwise.
    /// </summary>
    private bool _isPagasaMethod = true;
    private string _latitude = string.Empty;
    private string _longitude = string.Empty;
    private string _elevation = string.Empty;
    private string _temperature = "28";
    private string _initialReading = string.Empty;
    private string _finalReading = string.Empty;
    private string _meanReading = string.Empty;
    private string _npd2Pm = string.Empty;
    /// <summary>
    /// Matches one of the entries in ReferenceTimeOptions; LoadSession uses the same value when a
    /// session has no reference time.
    /// </summary>
    private string _referenceTime = "2:30 PM";
    private string _hourVariation = string.Empty;
    private string _pr = string.Empty;
    /// <summary>
    /// The date is held twice, as a value and as MM/dd/yyyy text, and the two setters below keep
    /// them in step.
    /// </summary>
    private DateTimeOffset _observationDate = DateTimeOffset.Now;
    private string _observationDateText = DateTime.Today.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
    private SolarObservationRecord? _selectedObservation;
    private string _inputPosition = string.Empty;
    private string _inputTime = string.Empty;
    private string _inputHorizontalAngle = string.Empty;
    private string _inputVerticalAngle = string.Empty;
    private string _calculationLog = string.Empty;
    private string _finalAzimuthDecimal = string.Empty;
    private string _finalAzimuthDms = string.Empty;
    private string _statusText = string.Empty;
    /// <summary>
    /// Set only after a successful save, and passed to RequestClose handlers so the caller can tell
    /// whether to take the saved session.
    /// </summary>
    private bool _applyChangesOnClose;
    private Action<bool>? _requestClose;

    public SolarObservationDialogViewModel(
        SolarSessionService calculationService,
        SolarObservationSession session,
        Func<SolarObservationSession, Task> exportHandlerAsync,
        Func<string, Task<string?>> pickSaveFileAsync,
        Func<Task<string?>> pickImportFileAsync,
        Func<Task> openDmsConverterAsync,
        Func<string, string, Task> showReportAsync,
        Func<string, string, Task> showMessageAsync)
    {
        // These delegates are stored and only called later by the commands, so none of them runs
        // during construction.
        _calculationService = calculationService;
        _exportHandlerAsync = exportHandlerAsync;
        _pickSaveFileAsync = pickSaveFileAsync;
        _pickImportFileAsync = pickImportFileAsync;
        _openDmsConverterAsync = openDmsConverterAsync;
        _showReportAsync = showReportAsync;
        _showMessageAsync = showMessageAsync;

        Observations = new ObservableCollection<SolarObservationRecord>();
        PositionOptions = new ObservableCollection<string> { "Left Side", "Right Side" };
        ReferenceTimeOptions = new ObservableCollection<string> { "9:30 AM", "2:30 PM" };

        NewCalculationCommand = new RelayCommand(_ => HandleNew());
        AddObservationCommand = new AsyncRelayCommand(_ => AddObservationAsync());
        ClearCommand = new RelayCommand(_ => ClearInputs());
        ClearAllCommand = new RelayCommand(_ => ClearAll());
        DmsConverterCommand = new AsyncRelayCommand(_ => _openDmsConverterAsync());
        ExampleCommand = new AsyncRelayCommand(_ => LoadExampleAsync());
        CalculateCommand = new AsyncRelayCommand(_ => CalculateAsync());
        SaveDataCommand = new AsyncRelayCommand(_ => SaveObservationsAsync());
        ImportDataCommand = new AsyncRelayCommand(_ => ImportObservationsAsync());
        ReportCommand = new AsyncRelayCommand(_ => GenerateReportAsync());
        // Closing is only a request; the view model does nothing itself if no handler is attached.
        CloseCommand = new RelayCommand(_ => _requestClose?.Invoke(_applyChangesOnClose));
        AboutCommand = new AsyncRelayCommand(_ => _showMessageAsync("About", AboutText));

        // LoadSession ends by emptying StatusText, so the greeting is set after it.
        LoadSession(session);
        StatusText = "Enter observation data or load an example.";
    }

    /// <summary>
    /// Explicit accessors expose the private delegate field as an event, so CloseCommand can invoke
    /// it directly with the save flag.
    /// </summary>
    public event Action<bool>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public ObservableCollection<SolarObservationRecord> Observations { get; }
    public ObservableCollection<string> PositionOptions { get; }
    public ObservableCollection<string> ReferenceTimeOptions { get; }

    public bool IsPagasaMethod
    {
        get => _isPagasaMethod;
        set
        {
            // Results belong to the method that produced them, so a real change of method clears
            // them; setting the same value does nothing.
            if (SetProperty(ref _isPagasaMethod, value))
            {
                OnPropertyChanged(nameof(IsSolarEphemerisMethod));
                OnPropertyChanged(nameof(CalculationMethodDescription));
                ResetCalculationOutput();
            }
        }
    }

    public bool IsSolarEphemerisMethod
    {
        get => !_isPagasaMethod;
        // Writes through IsPagasaMethod so both flags, the description and the reset stay in one
        // place.
        set => IsPagasaMethod = !value;
    }

    public string CalculationMethodDescription => IsPagasaMethod
        ? "PAGASA Ephemeris computation"
        : "Using Jean Meeus Astronomical Algorithms";

    public string Latitude
    {
        get => _latitude;
        set => SetProperty(ref _latitude, value);
    }

    public string Longitude
    {
        get => _longitude;
        set => SetProperty(ref _longitude, value);
    }

    public string Elevation
    {
        get => _elevation;
        set => SetProperty(ref _elevation, value);
    }

    public string Temperature
    {
        get => _temperature;
        set => SetProperty(ref _temperature, value);
    }

    public string InitialReading
    {
        get => _initialReading;
        set
        {
            if (SetProperty(ref _initialReading, value))
            {
                // Recomputes MeanReading only when the value actually changed; see
                // UpdateMeanReading for when it stays as it was.
                UpdateMeanReading();
            }
        }
    }

    public string FinalReading
    {
        get => _finalReading;
        set
        {
            if (SetProperty(ref _finalReading, value))
            {
                UpdateMeanReading();
            }
        }
    }

    public string MeanReading
    {
        get => _meanReading;
        set => SetProperty(ref _meanReading, value);
    }

    public string Npd2Pm
    {
        get => _npd2Pm;
        set => SetProperty(ref _npd2Pm, value);
    }

    public string ReferenceTime
    {
        get => _referenceTime;
        set => SetProperty(ref _referenceTime, value);
    }

    public string HourVariation
    {
        get => _hourVariation;
        set => SetProperty(ref _hourVariation, value);
    }

    public string Pr
    {
        get => _pr;
        set => SetProperty(ref _pr, value);
    }

    public DateTimeOffset ObservationDate
    {
        get => _observationDate;
        set
        {
            if (SetProperty(ref _observationDate, value))
            {
                // Writes the field directly rather than the ObservationDateText setter, so the
                // text is not parsed back and no loop forms between the two properties.
                _observationDateText = value.Date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                OnPropertyChanged(nameof(ObservationDateText));
            }
        }
    }

    public string ObservationDateText
    {
        get => _observationDateText;
        set
        {
            // Unchanged text stops here, so no status message is raised twice for the same input.
            if (!SetProperty(ref _observationDateText, value))
            {
                return;
            }

            if (TryParseDate(value, out var parsed))
            {
                // Keeps only the date part, so a parsed time of day is dropped and the offset is
                // the local one for that date.
                _observationDate = new DateTimeOffset(parsed.Date);
                OnPropertyChanged(nameof(ObservationDate));
                StatusText = string.Empty;
            }
            else if (!string.IsNullOrWhiteSpace(value))
            {
                StatusText = "Date must be MM/DD/YYYY.";
            }
        }
    }

    public SolarObservationRecord? SelectedObservation
    {
        get => _selectedObservation;
        set => SetProperty(ref _selectedObservation, value);
    }

    public string InputPosition
    {
        get => _inputPosition;
        set => SetProperty(ref _inputPosition, value);
    }

    public string InputTime
    {
        get => _inputTime;
        set => SetProperty(ref _inputTime, value);
    }

    public string InputHorizontalAngle
    {
        get => _inputHorizontalAngle;
        set => SetProperty(ref _inputHorizontalAngle, value);
    }

    public string InputVerticalAngle
    {
        get => _inputVerticalAngle;
        set => SetProperty(ref _inputVerticalAngle, value);
    }

    public string CalculationLog
    {
        get => _calculationLog;
        set => SetProperty(ref _calculationLog, value);
    }

    public string FinalAzimuthDecimal
    {
        get => _finalAzimuthDecimal;
        set => SetProperty(ref _finalAzimuthDecimal, value);
    }

    public string FinalAzimuthDms
    {
        get => _finalAzimuthDms;
        set => SetProperty(ref _finalAzimuthDms, value);
    }

    public string StatusText
    {
        get => _statusText;
        set
        {
            if (SetProperty(ref _statusText, value))
            {
                OnPropertyChanged(nameof(HasStatus));
            }
        }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusText);

    public ICommand NewCalculationCommand { get; }
    public ICommand AddObservationCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand ClearAllCommand { get; }
    public ICommand DmsConverterCommand { get; }
    public ICommand ExampleCommand { get; }
    public ICommand CalculateCommand { get; }
    public ICommand SaveDataCommand { get; }
    public ICommand ImportDataCommand { get; }
    public ICommand ReportCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand AboutCommand { get; }

    private void ClearInputs()
    {
        // With a row selected, this command deletes that row instead of clearing the fields, and
        // clears results because they no longer match the row list.
        if (SelectedObservation is not null)
        {
            Observations.Remove(SelectedObservation);
            SelectedObservation = null;
            ResetCalculationOutput();
            StatusText = "Selected observation removed.";
            return;
        }

        ClearInputFields();
        StatusText = "Input fields cleared.";
    }

    private void ClearAll()
    {
        // Clears rows, selection, typed inputs and results, but keeps the station data and method.
        Observations.Clear();
        SelectedObservation = null;
        ClearInputFields();
        ResetCalculationOutput();
        StatusText = "All observations cleared.";
    }

    private void HandleNew()
    {
        // Replaces everything on screen, including the method, with the service's default session.
        LoadSession(_calculationService.CreateDefaultSession());
        StatusText = "Loaded default observation set.";
    }

    /// <summary>
    /// Adds the typed reading as a new observation row. Position, time and horizontal angle are
    /// required and the angles must parse; otherwise the user is told and nothing is added.
    /// </summary>
    private async Task AddObservationAsync()
    {
        var position = InputPosition?.Trim() ?? string.Empty;
        var time = InputTime?.Trim() ?? string.Empty;
        var horizontalAngle = InputHorizontalAngle?.Trim() ?? string.Empty;
        var verticalAngle = InputVerticalAngle?.Trim() ?? string.Empty;
        if (position.Length == 0 || time.Length == 0 || horizontalAngle.Length == 0)
        {
            await _showMessageAsync("Solar Observation", "Enter the position, time and horizontal angle of the observation.");
            return;
        }

        // Parsed values are thrown away; the row keeps the trimmed text as typed, and an empty
        // vertical angle is accepted without parsing.
        if (!_calculationService.TryParseAngle(horizontalAngle, out _)
            || (verticalAngle.Length > 0 && !_calculationService.TryParseAngle(verticalAngle, out _)))
        {
            await _showMessageAsync("Solar Observation", "The observation angles could not be read.");
            return;
        }

        Observations.Add(new SolarObservationRecord
        {
            Position = position,
            Time = time,
            HorizontalAngle = horizontalAngle,
            VerticalAngle = verticalAngle
        });
        ClearInputFields();
        StatusText = $"Observation {Observations.Count} added.";
    }

    /// <summary>
    /// Computes the baseline azimuth from the current inputs and observations with the selected
    /// method, and shows the result and its working. A failed calculation keeps the earlier
    /// results and reports why.
    /// </summary>
    private async Task CalculateAsync()
    {
        SolarObservationCalculationResult result;
        try
        {
            // The session passed in is a fresh snapshot, so the service never works on the live
            // collection.
            result = _calculationService.CalculateBaseline(GetCurrentSession());
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidOperationException)
        {
            StatusText = "Calculation failed: " + ex.Message;
            await _showMessageAsync("Solar Observation", StatusText);
            return;
        }

        if (!result.Success)
        {
            StatusText = "Calculation failed: " + result.ErrorMessage;
            await _showMessageAsync("Solar Observation", StatusText);
            return;
        }

        // Six decimal places in invariant culture, so the decimal point is always a dot whatever
        // the user's locale.
        FinalAzimuthDecimal = result.BaselineAzimuth.ToString("F6", CultureInfo.InvariantCulture);
        FinalAzimuthDms = result.BaselineAzimuthDms;
        CalculationLog = result.DetailedCalculations;
        StatusText = "Calculation complete.";
    }

    private async Task LoadExampleAsync()
    {
        // The sample is chosen by the current method, and LoadSession may then change
        // IsPagasaMethod from the sample's tag before the status line reads it.
        LoadSession(_calculationService.CreateSampleSession(IsPagasaMethod));
        StatusText = $"Loaded {(IsPagasaMethod ? CalculationMethodPagasa : "Solar Ephemeris")} example data.";
        // Runs the calculation at once so the example shows finished results.
        await CalculateAsync();
    }

    private async Task SaveObservationsAsync()
    {
        var session = GetCurrentSession();
        var suggestedName = $"SolarObservation_{DateTime.Now:yyyyMMdd}.sol";
        var filePath = await _pickSaveFileAsync(suggestedName);
        // A null or blank path means the picker was cancelled, so nothing is written and the close
        // flag stays as it was.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        // The file is written before the export delegate runs, and the close flag is set only once
        // both complete without throwing.
        await _calculationService.SaveSessionAsync(session, filePath);
        await _exportHandlerAsync(session);
        _applyChangesOnClose = true;
        StatusText = $"Observations saved to {Path.GetFileName(filePath)}.";
    }

    private async Task ImportObservationsAsync()
    {
        var filePath = await _pickImportFileAsync();
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        // The loaded session replaces every field, row and result on screen, and the close flag is
        // not changed.
        var session = await _calculationService.LoadSessionAsync(filePath);
        LoadSession(session);
        StatusText = $"Imported observations from {Path.GetFileName(filePath)}.";
    }

    private async Task GenerateReportAsync()
    {
        // Either result field being empty triggers a calculation first; if that fails, the report
        // is still built from the session as it stands.
        if (string.IsNullOrWhiteSpace(FinalAzimuthDecimal) || string.IsNullOrWhiteSpace(FinalAzimuthDms))
        {
            await CalculateAsync();
        }

        var session = GetCurrentSession();
        var report = _calculationService.BuildReport(session);
        await _showReportAsync("Solar Observation Report", report);
        StatusText = "Report generated.";
    }

    private void LoadSession(SolarObservationSession session)
    {
        // Set first because a real change of method resets the results, which are then filled from
        // the session further down.
        IsPagasaMethod = session.CalculationMethod != CalculationMethodSolarEphemeris;

        var data = session.LocationData;
        Latitude = data.Latitude;
        Longitude = data.Longitude;
        Elevation = data.Elevation;
        Temperature = data.Temperature;
        // Assigning the readings can recompute MeanReading, so the stored mean is assigned after
        // them and wins.
        InitialReading = data.InitialReading;
        FinalReading = data.FinalReading;
        MeanReading = data.MeanReading;
        Npd2Pm = data.NPD2PM;
        HourVariation = data.HourVariation;
        Pr = data.PR;
        ReferenceTime = string.IsNullOrWhiteSpace(data.ReferenceTime) ? "2:30 PM" : data.ReferenceTime;
        // A default DateTime in the session means no date was stored, so today is used instead.
        ObservationDate = new DateTimeOffset(data.ObservationDate == default ? DateTime.Today : data.ObservationDate);

        Observations.Clear();
        foreach (var observation in session.Observations)
        {
            // Rows are added as Clone() results, not the session's own objects.
            Observations.Add(observation.Clone());
        }

        FinalAzimuthDecimal = session.Results.FinalAzimuth;
        FinalAzimuthDms = session.Results.FinalAzimuthDMS;
        CalculationLog = session.Results.Calculations;
        StatusText = string.Empty;
        // Clears only the typed row fields; station data and results loaded above stay.
        ClearInputFields();
    }

    private SolarObservationSession GetCurrentSession()
    {
        // Every text field is trimmed, with null turned into an empty string, so the service and
        // saved files never get null or padded values.
        return new SolarObservationSession
        {
            CalculationMethod = IsPagasaMethod ? CalculationMethodPagasa : CalculationMethodSolarEphemeris,
            SavedDate = DateTime.Now,
            LocationData = new SolarObservationLocationData
            {
                Latitude = Latitude?.Trim() ?? string.Empty,
                Longitude = Longitude?.Trim() ?? string.Empty,
                Elevation = Elevation?.Trim() ?? string.Empty,
                Temperature = Temperature?.Trim() ?? string.Empty,
                InitialReading = InitialReading?.Trim() ?? string.Empty,
                FinalReading = FinalReading?.Trim() ?? string.Empty,
                MeanReading = MeanReading?.Trim() ?? string.Empty,
                NPD2PM = Npd2Pm?.Trim() ?? string.Empty,
                HourVariation = HourVariation?.Trim() ?? string.Empty,
                PR = Pr?.Trim() ?? string.Empty,
                ReferenceTime = ReferenceTime?.Trim() ?? string.Empty,
                ObservationDate = GetObservationDate()
            },
            Observations = Observations.Select(observation => observation.Clone()).ToList(),
            Results = new SolarObservationResultData
            {
                FinalAzimuth = FinalAzimuthDecimal?.Trim() ?? string.Empty,
                FinalAzimuthDMS = FinalAzimuthDms?.Trim() ?? string.Empty,
                Calculations = CalculationLog ?? string.Empty
            }
        };
    }

    private void ClearInputFields()
    {
        InputPosition = string.Empty;
        InputTime = string.Empty;
        InputHorizontalAngle = string.Empty;
        InputVerticalAngle = string.Empty;
    }

    private void FormatReferenceTimeForInput(string timeValue)
    {
        try
        {
            var parsed = _calculationService.ParseHourAngle(timeValue) + (1.0 / 120.0);
            InputTime = FormatTime(parsed);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            InputTime = string.Empty;
        }
    }

    /// <summary>
    /// Turns decimal hours into "H.MM.SS" text. Example: 26.25 loses 24 to become 2.25, giving 2
    /// hours, 0.25 × 60 = 15 minutes and 0 seconds, so "2.15.00".
    /// </summary>
    private static string FormatTime(double hours)
    {
        while (hours >= 24)
        {
            hours -= 24;
        }

        var wholeHours = (int)Math.Floor(hours);
        var remainingMinutes = (hours - wholeHours) * 60;
        var wholeMinutes = (int)Math.Floor(remainingMinutes);
        var remainingSeconds = (remainingMinutes - wholeMinutes) * 60;
        // Seconds use "00.##", so fractions keep up to two places, e.g. 30.5 seconds prints as
        // "30.5".
        return $"{wholeHours}.{wholeMinutes:00}.{remainingSeconds:00.##}";
    }

    private void ResetCalculationOutput()
    {
        FinalAzimuthDecimal = string.Empty;
        FinalAzimuthDms = string.Empty;
        // The log shows a prompt instead of staying blank, while both azimuth fields are emptied.
        CalculationLog = "Calculate to see results.";
    }

    private void UpdateMeanReading()
    {
        // Both readings must parse as invariant-culture numbers; otherwise MeanReading is left as
        // it was, so a half-typed value does not wipe it.
        if (double.TryParse(InitialReading, NumberStyles.Float, CultureInfo.InvariantCulture, out var initialReading) &&
            double.TryParse(FinalReading, NumberStyles.Float, CultureInfo.InvariantCulture, out var finalReading))
        {
            // Example: readings 10 and 12.5 give (10 + 12.5) / 2 = 11.25, shown as "11.25";
            // "0.###" drops trailing zeros and rounds to three places.
            MeanReading = ((initialReading + finalReading) / 2).ToString("0.###", CultureInfo.InvariantCulture);
        }
    }

    private DateTime GetObservationDate()
    {
        // The text is parsed again here so a date typed but not yet synced is used; if it does not
        // parse, the last good ObservationDate is used.
        return TryParseDate(ObservationDateText, out var parsed) ? parsed.Date : ObservationDate.Date;
    }

    private static bool TryParseDate(string? value, out DateTime parsedDate)
    {
        // Tries strict MM/dd/yyyy in invariant culture first, then a loose parse in the user's
        // culture, then a loose invariant parse; the first to succeed fills parsedDate.
        return DateTime.TryParseExact(value?.Trim(), "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate)
               || DateTime.TryParse(value ?? string.Empty, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out parsedDate)
               || DateTime.TryParse(value ?? string.Empty, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsedDate);
    }
}
