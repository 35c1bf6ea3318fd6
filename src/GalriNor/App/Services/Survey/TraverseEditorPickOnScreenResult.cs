/*
 * Create builds a failed, non-cancelled result that keeps only the message and snapshot, with zero
 * line and station counts, no back-sight point and an empty station list.
 */
using System;
using System.Collections.Generic;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Services.Survey;

/// <summary>Result of closing the traverse editor in pick-on-screen mode.</summary>
public sealed record TraverseEditorPickOnScreenResult(
    bool Success,
    bool Cancelled,
    string Message,
    TraverseEditorDialogSnapshot Snapshot,
    int TraverseLinesCreated,
    int TraverseStationsCreated,
    ScPoint? BackSightPoint,
    IReadOnlyList<ScPoint> StationPoints)
{
    public static TraverseEditorPickOnScreenResult Create(string message, TraverseEditorDialogSnapshot snapshot)
    {
        // A null snapshot throws here, so every result built by Create carries a snapshot.
        ArgumentNullException.ThrowIfNull(snapshot);
        // The empty array keeps StationPoints non-null for callers.
        return new TraverseEditorPickOnScreenResult(
            false,
            false,
            message,
            snapshot,
            0,
            0,
            null,
            Array.Empty<ScPoint>());
    }
}
