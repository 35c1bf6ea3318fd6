/*
 * Reports whether a save succeeded, together with a message, a count of updates and the updated
 * polylines.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Parcel;

public sealed record ParcelDatabaseSaveResult(
    bool Succeeded,
    string Message,
    int UpdatedCount,
    IReadOnlyList<ScPolyline> UpdatedEntities)
{
    /// <summary>
    /// Failures carry a zero count and an empty, non-null entity list, so callers can iterate
    /// without null checks.
    /// </summary>
    public static ParcelDatabaseSaveResult Failure(string message) =>
        new(false, message, 0, Array.Empty<ScPolyline>());
}
