/*
 * Data holders for a demo run of an rnx2rtkp executable on a sample folder. GnssDemoRunOptions
 * carries the folders, the executable path and a timeout. GnssDemoProcessExecutionResult holds
 * what one process run returned. GnssDemoRunResult gathers the command line, the output, the
 * parsed position and base coordinates, and compares them against a GnssDemoExpectedResult through
 * a GnssDemoComparisonResult.
 */
using BaselineProcessing;
using GalriNor.App.Models.Gnss;

namespace GalriNor.App.Services.Gnss;

public sealed class GnssDemoRunOptions
{
    public string SampleFolder { get; set; }
    public string OutputFolder { get; set; }
    public string Rnx2RtkpExecutablePath { get; set; }
    /// <summary>
    /// This is 60 seconds unless the caller sets another value.
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(60);
}

public sealed class GnssDemoRunResult
{
    /// <summary>
    /// Success and Pass are separate flags, so a run can complete without its position falling
    /// within the expected tolerances.
    /// </summary>
    public bool Success { get; set; }
    public bool Pass { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;

    public string SampleFolder { get; set; } = string.Empty;
    public string OutputFolder { get; set; } = string.Empty;
    public string PosPath { get; set; } = string.Empty;
    public string CommandLine { get; set; } = string.Empty;

    public string Stdout { get; set; } = string.Empty;
    public string Stderr { get; set; } = string.Empty;
    public int ExitCode { get; set; }
    public TimeSpan Elapsed { get; set; }

    /// <summary>
    /// This stays null until a position has been parsed into it.
    /// </summary>
    public EpochSummary? ParsedPosition { get; set; }
    public GnssDemoExpectedResult Expected { get; set; } = new();
    public GnssDemoComparisonResult Comparison { get; set; } = new();

    public List<string> Warnings { get; } = new();

    public double BaseEcefX { get; set; }
    public double BaseEcefY { get; set; }
    public double BaseEcefZ { get; set; }

    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double EllipsoidalHeight { get; set; }

    public double? Rms { get; set; }
    public double? Ratio { get; set; }
    public double BaselineLength { get; set; }
    /// <summary>
    /// This starts as the Unknown enum member's name, so it reads as a status label even before any
    /// solution is set.
    /// </summary>
    public string SolutionStatus { get; set; } = GnssSolutionStatus.Unknown.ToString();
}

public sealed class GnssDemoExpectedResult
{
    public string RoverStationName { get; set; } = "Kershov";
    public string BaseStationName { get; set; } = "Khmelnytskyi";

    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double EllipsoidalHeight { get; set; }

    /// <summary>
    /// Tolerances are in metres: 2 cm horizontally and 5 cm vertically.
    /// </summary>
    public double HorizontalToleranceMeters { get; set; } = 0.02;
    public double VerticalToleranceMeters { get; set; } = 0.05;
}

public sealed class GnssDemoComparisonResult
{
    public bool Passed { get; set; }
    public double HorizontalErrorMeters { get; set; }
    public double VerticalErrorMeters { get; set; }
}

public sealed class GnssDemoProcessExecutionResult
{
    public int ExitCode { get; set; }
    public string Stdout { get; set; } = string.Empty;
    public string Stderr { get; set; } = string.Empty;
    public bool TimedOut { get; set; }
    /// <summary>
    /// This has no initializer, unlike the output strings, so it stays null unless a start failure
    /// sets it.
    /// </summary>
    public string StartError { get; set; }
}
