/*
 * Holds the outcome of one convbin run: a success flag, exit code, command line, captured standard
 * output and error, an error message, the observation and navigation paths, and the generated
 * files.
 */
namespace GalriNor.App.Services.Gnss;

/// <summary>
/// Result from a convbin attempt.
/// </summary>
public sealed class GnssConvbinResult
{
    public bool Success { get; set; }

    public int ExitCode { get; set; }

    public string CommandLine { get; set; } = string.Empty;

    public string Stdout { get; set; } = string.Empty;

    public string Stderr { get; set; } = string.Empty;

    public string ErrorMessage { get; set; } = string.Empty;

    public string ObservationPath { get; set; } = string.Empty;

    public string NavigationPath { get; set; } = string.Empty;

    public List<string> GeneratedFiles { get; set; } = [];
}
