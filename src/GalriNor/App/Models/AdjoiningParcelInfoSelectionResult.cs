/*
 * Reports the outcome of a lot selection in one of three shapes: success with the chosen lot's
 * data, failure with a message, or a user cancel. The factory methods keep the flags consistent,
 * so at most one of Succeeded and Canceled is true, and non-success results carry empty strings
 * rather than null.
 */
namespace GalriNor.App.Models;

/// <summary>
/// Result returned by ParcelInfo-style lot selection.
/// </summary>
public sealed record AdjoiningParcelInfoSelectionResult(
    bool Succeeded,
    bool Canceled,
    string Message,
    string SelectionInfo,
    string LotNumber,
    string SelectedLotEntityId,
    string SelectedLotHandle)
{
    /// <summary>
    /// Passes each argument through unchanged, with no null or empty check.
    /// </summary>
    public static AdjoiningParcelInfoSelectionResult Success(
        string selectionInfo,
        string lotNumber,
        string selectedLotEntityId,
        string selectedLotHandle,
        string message)
        => new(
            Succeeded: true,
            Canceled: false,
            Message: message,
            SelectionInfo: selectionInfo,
            LotNumber: lotNumber,
            SelectedLotEntityId: selectedLotEntityId,
            SelectedLotHandle: selectedLotHandle);

    /// <summary>
    /// Keeps only the message and sets each lot field to string.Empty; Canceled stays false, which
    /// tells a failure apart from a cancel.
    /// </summary>
    public static AdjoiningParcelInfoSelectionResult Failure(string message)
        => new(
            Succeeded: false,
            Canceled: false,
            Message: message,
            SelectionInfo: string.Empty,
            LotNumber: string.Empty,
            SelectedLotEntityId: string.Empty,
            SelectedLotHandle: string.Empty);

    /// <summary>
    /// Takes no arguments and uses a fixed message, so callers should check the Canceled flag
    /// rather than the text.
    /// </summary>
    public static AdjoiningParcelInfoSelectionResult Cancel()
        => new(
            Succeeded: false,
            Canceled: true,
            Message: "Selection cancelled",
            SelectionInfo: string.Empty,
            LotNumber: string.Empty,
            SelectedLotEntityId: string.Empty,
            SelectedLotHandle: string.Empty);
}
