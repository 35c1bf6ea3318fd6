using System;
using System.Collections.Generic;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Parcel;

/// <summary>
/// Immutable result of a parcel-partition operation.
/// </summary>
public sealed record ParcelSubdivisionResult(bool Success, string Message, IReadOnlyList<ScPolyline> ResultantLots)
{
    /// <summary>
    /// A failure always carries an empty lot list, never null.
    /// </summary>
    public static ParcelSubdivisionResult Failure(string reason) => new(false, reason, Array.Empty<ScPolyline>());
}
