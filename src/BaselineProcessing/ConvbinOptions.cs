using Localization;

namespace BaselineProcessing;

/// <summary>
/// Options for launching RTKLIB convbin.
/// </summary>
public sealed class ConvbinOptions
{
    /// <summary>
    /// Full path to convbin.exe.
    /// </summary>
    public string ConvbinExecutablePath { get; set; } =
        StringTable.DefaultConvbinExecutablePath();

    /// <summary>
    /// Receiver observation file, navigation file, raw stream, or other input
    /// accepted by convbin for the selected receiver format.
    /// </summary>
    public string InputPath { get; set; } = string.Empty;

    /// <summary>
    /// RTKLIB format identifier.
    /// </summary>
    public string ReceiverFormat { get; set; } =
        StringTable.DefaultReceiverFormat();

    /// <summary>
    /// RINEX version user setting.
    /// </summary>
    public string RinexVersion { get; set; } =
        StringTable.DefaultRinexVersion();

    /// <summary>
    /// Default output folder for observation, navigation, and diagnostic files.
    /// </summary>
    public string OutputFolder { get; set; } = string.Empty;

    /// <summary>
    /// Optional explicit observation output path.
    /// </summary>
    public string OutputObservationPath { get; set; } = string.Empty;

    /// <summary>
    /// Optional explicit navigation output path.
    /// </summary>
    public string OutputNavigationPath { get; set; } = string.Empty;

    /// <summary>
    /// Date and time bounds, interval and header fields are all kept as text and stay empty until
    /// set.
    /// </summary>
    public string StartDate { get; set; } = string.Empty;

    public string StartTime { get; set; } = string.Empty;

    public string EndDate { get; set; } = string.Empty;

    public string EndTime { get; set; } = string.Empty;

    public string IntervalSeconds { get; set; } = string.Empty;

    public string MarkerName { get; set; } = string.Empty;

    public string ObserverAgency { get; set; } = string.Empty;

    public string ReceiverInfo { get; set; } = string.Empty;

    public string AntennaInfo { get; set; } = string.Empty;

    /// <summary>
    /// Kept as text, like the other header fields, so an empty string can mean the value was not
    /// given.
    /// </summary>
    public string ApproxPositionXyz { get; set; } = string.Empty;

    public string AntennaDeltaHen { get; set; } = string.Empty;

    /// <summary>
    /// When true, Doppler observations are included in the observation output.
    /// </summary>
    public bool IncludeDoppler { get; set; }

    /// <summary>
    /// When true, signal-to-noise values are included in the observation output.
    /// </summary>
    public bool IncludeSnr { get; set; }

    /// <summary>
    /// RTKLIB trace level.
    /// </summary>
    public int TraceLevel { get; set; }

    /// <summary>
    /// Upper bound on a single convbin run; the default allows fifteen minutes.
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(15);
}
