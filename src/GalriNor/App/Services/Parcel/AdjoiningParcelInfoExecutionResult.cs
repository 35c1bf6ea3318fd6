/*
 * Carries the outcome of loading adjoining parcel data: a success flag, a message, the selected
 * lot polyline, its lot number and four counts. The Succeed and Fail factories set the flag for
 * each case and fill in the remaining fields, so callers need not build the positional constructor
 * by hand.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Parcel;

/// <summary>
/// Stores the result of adjoining parcel data load.
/// </summary>
public sealed record AdjoiningParcelInfoExecutionResult(
    bool Succeeded,
    string Message,
    ScPolyline? SelectedLot,
    string LotNumber,
    int AdjoiningSegmentCount,
    int ParcelLabelCount,
    int CornerLabelCount,
    int CornerMonumentCount)
{
    /// <summary>
    /// Creates a successful result.
    /// </summary>
    public static AdjoiningParcelInfoExecutionResult Succeed(
        ScPolyline SelectedLot,
        string LotNumber,
        int AdjoiningSegmentCount,
        int ParcelLabelCount,
        int CornerLabelCount,
        int CornerMonumentCount,
        string Message)
    {
        // Succeed takes the message as its last argument, but the record stores it second, so the
        // arguments are reordered here and Succeeded is set to true.
        return new AdjoiningParcelInfoExecutionResult(
            true,
            Message,
            SelectedLot,
            LotNumber,
            AdjoiningSegmentCount,
            ParcelLabelCount,
            CornerLabelCount,
            CornerMonumentCount);
    }

    /// <summary>
    /// Creates a failed result.
    /// </summary>
    public static AdjoiningParcelInfoExecutionResult Fail(string Message)
    {
        // A failure keeps only the message; the lot is null, the lot number empty and all four
        // counts zero, so these fields hold no data when Succeeded is false.
        return new AdjoiningParcelInfoExecutionResult(
            false,
            Message,
            null,
            string.Empty,
            0,
            0,
            0,
            0);
    }
}
