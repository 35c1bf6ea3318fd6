/*
 * Holds the inputs, observations and results of a solar observation session as string-based data
 * that views can bind to and copy. SolarObservationRecord raises a change notification for each
 * property through one shared setter, which turns null into empty text and skips unchanged values.
 * SolarObservationSession groups location data, a list of records and result text. Its Clone makes
 * a deep copy, so edits to the copy leave the source unchanged. SolarObservationCalculationResult
 * is an init-only outcome holding a success flag, an error message and the baseline azimuth as a
 * number and as text.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalriNor.App.Models.Survey;

public sealed class SolarObservationRecord : INotifyPropertyChanged
{
    private string _position = string.Empty;
    private string _time = string.Empty;
    private string _horizontalAngle = string.Empty;
    private string _verticalAngle = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Position
    {
        get => _position;
        set => SetField(ref _position, value, nameof(Position));
    }

    public string Time
    {
        get => _time;
        set => SetField(ref _time, value, nameof(Time));
    }

    public string HorizontalAngle
    {
        get => _horizontalAngle;
        set => SetField(ref _horizontalAngle, value, nameof(HorizontalAngle));
    }

    public string VerticalAngle
    {
        get => _verticalAngle;
        set => SetField(ref _verticalAngle, value, nameof(VerticalAngle));
    }

    /// <summary>
    /// The copy is filled through the property setters, but no PropertyChanged subscribers carry
    /// over, so the new record starts with no handlers.
    /// </summary>
    public SolarObservationRecord Clone()
    {
        return new SolarObservationRecord
        {
            Position = Position,
            Time = Time,
            HorizontalAngle = HorizontalAngle,
            VerticalAngle = VerticalAngle
        };
    }

    /// <summary>
    /// Returns true only when the stored text actually changed, and the callers here ignore that
    /// result. For example, setting Time from empty to null normalizes to empty, matches the field,
    /// returns false and raises no event.
    /// </summary>
    private bool SetField(ref string field, string? value, [CallerMemberName] string? propertyName = null)
    {
        var normalized = value ?? string.Empty;
        if (field == normalized)
        {
            return false;
        }

        field = normalized;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}

/// <summary>
/// Plain properties with no change notification and no null normalization, so a null assigned here
/// stays null.
/// </summary>
public sealed class SolarObservationLocationData
{
    public string Latitude { get; set; } = string.Empty;
    public string Longitude { get; set; } = string.Empty;
    public string Elevation { get; set; } = string.Empty;
    /// <summary>
    /// Temperature and ReferenceTime are the only string properties here that start with non-empty
    /// defaults.
    /// </summary>
    public string Temperature { get; set; } = "50";
    public string InitialReading { get; set; } = string.Empty;
    public string FinalReading { get; set; } = string.Empty;
    public string MeanReading { get; set; } = string.Empty;
    public string NPD2PM { get; set; } = string.Empty;
    public string HourVariation { get; set; } = string.Empty;
    public string PR { get; set; } = string.Empty;
    public string ReferenceTime { get; set; } = "12";
    /// <summary>
    /// DateTime.Today is read for each new instance, giving the local date at midnight.
    /// </summary>
    public DateTime ObservationDate { get; set; } = DateTime.Today;
}

public sealed class SolarObservationResultData
{
    public string FinalAzimuth { get; set; } = string.Empty;
    public string FinalAzimuthDMS { get; set; } = string.Empty;
    public string Calculations { get; set; } = string.Empty;
}

public sealed class SolarObservationSession
{
    public string CalculationMethod { get; set; } = "Muller";
    /// <summary>
    /// Clone keeps this value unchanged rather than stamping the time of the copy.
    /// </summary>
    public DateTime SavedDate { get; set; } = DateTime.Now;
    public SolarObservationLocationData LocationData { get; set; } = new();
    public List<SolarObservationRecord> Observations { get; set; } = [];
    public SolarObservationResultData Results { get; set; } = new();

    /// <summary>
    /// Clone expects LocationData, Observations, Results and every list item to be non-null; if any
    /// of them is null, a NullReferenceException is thrown.
    /// </summary>
    public SolarObservationSession Clone()
    {
        return new SolarObservationSession
        {
            CalculationMethod = CalculationMethod,
            SavedDate = SavedDate,
            LocationData = new SolarObservationLocationData
            {
                Latitude = LocationData.Latitude,
                Longitude = LocationData.Longitude,
                Elevation = LocationData.Elevation,
                Temperature = LocationData.Temperature,
                InitialReading = LocationData.InitialReading,
                FinalReading = LocationData.FinalReading,
                MeanReading = LocationData.MeanReading,
                NPD2PM = LocationData.NPD2PM,
                HourVariation = LocationData.HourVariation,
                PR = LocationData.PR,
                ReferenceTime = LocationData.ReferenceTime,
                ObservationDate = LocationData.ObservationDate
            },
            Observations = Observations.Select(item => item.Clone()).ToList(),
            Results = new SolarObservationResultData
            {
                FinalAzimuth = Results.FinalAzimuth,
                FinalAzimuthDMS = Results.FinalAzimuthDMS,
                Calculations = Results.Calculations
            }
        };
    }
}

public sealed class SolarObservationCalculationResult
{
    public bool Success { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public double BaselineAzimuth { get; init; }
    public string BaselineAzimuthDms { get; init; } = string.Empty;
    public string DetailedCalculations { get; init; } = string.Empty;
}
