using Workflows;

namespace GalriNor.App.Services.Plotting;

/// <summary>
/// Represents the outcome of printer readiness validation.
/// </summary>
public sealed record PrintValidationResult(
    bool IsAvailable,
    string Message,
    PrinterCapabilities Capabilities)
{
    /// <summary>
    /// Creates a successful validation result for a printer.
    /// </summary>
    /// <param name="capabilities">Printer capabilities.</param>
    /// <returns>Successful validation result.</returns>
    public static PrintValidationResult Success(PrinterCapabilities capabilities)
        => new(true, string.Empty, capabilities);

    /// <summary>
    /// Creates a failed validation result for a printer name only.
    /// </summary>
    /// <param name="printerName">Printer name.</param>
    /// <param name="message">Failure message.</param>
    /// <returns>Failed validation result.</returns>
    public static PrintValidationResult Failure(string printerName, string message)
        => new(false, message, PrinterCapabilities.Create(printerName, message));

    /// <summary>
    /// Creates a failed validation result with capability data.
    /// </summary>
    /// <param name="capabilities">Printer capabilities.</param>
    /// <param name="message">Failure message.</param>
    /// <returns>Failed validation result.</returns>
    public static PrintValidationResult Failure(PrinterCapabilities capabilities, string message)
        => new(false, message, capabilities);
}
