namespace Workflows;

/// <summary>
/// Describes the capabilities and availability state of one printer.
/// </summary>
public sealed record PrinterCapabilities(
    string PrinterName,
    bool IsValid,
    string Status,
    bool SupportsColor,
    int MaximumCopies,
    bool IsOfflineOrUnavailable)
{
    /// <summary>
    /// Creates an invalid capability record with a user-facing message.
    /// </summary>
    /// <param name="printerName">Requested printer name.</param>
    /// <param name="message">Validation message.</param>
    /// <returns>Invalid printer capability record.</returns>
    public static PrinterCapabilities Create(string printerName, string message)
        => new(printerName, false, message, false, 1, true);
}
