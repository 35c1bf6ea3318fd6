/*
 * Holds the source, detected and created counts plus a message.
 */
namespace GalriNor.App.Services.Parcel;
public sealed record ScMultiBPolyExecutionResult(
    int SourceCount,
    int DetectedCount,
    int CreatedCount,
    string Message);
