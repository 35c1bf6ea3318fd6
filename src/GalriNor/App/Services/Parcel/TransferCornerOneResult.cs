/*
 * Holds the outcome of a corner transfer; the two factory methods fix the success flag and keep
 * Message and Messages consistent with each other.
 */
using Localization;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Parcel;

public sealed record TransferCornerOneResult(
    bool Succeeded,
    string Message,
    ScPolyline? Polyline,
    int OriginalVertexIndex,
    int ErasedLabelCount,
    int RelabeledCount,
    IReadOnlyList<string> Messages)
{
    public static TransferCornerOneResult CreateSuccess(
        ScPolyline transferred,
        int originalVertexIndex,
        int erasedLabelCount,
        int relabeledCount,
        IReadOnlyList<string> messages) =>
        new(true, StringTable.TransferredCornerChanged(), transferred, originalVertexIndex, erasedLabelCount, relabeledCount, messages);

    /// <summary>
    /// A failure carries no polyline, uses -1 as the vertex index so it cannot be read as vertex 0,
    /// and repeats the message as the single entry of Messages.
    /// </summary>
    public static TransferCornerOneResult CreateFailure(string message) =>
        new(false, message, null, -1, 0, 0, [message]);
}
