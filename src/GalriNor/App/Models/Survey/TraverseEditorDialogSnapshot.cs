/*
 * Immutable capture of the editor's option flags, its coordinate, length and error fields (all
 * held as strings), and its rows.
 */
using System.Collections.Generic;

namespace GalriNor.App.Models.Survey;

/// <summary>
/// Record equality compares Rows by list reference, so two snapshots holding equal rows in
/// different lists are not equal.
/// </summary>
public sealed record TraverseEditorDialogSnapshot(
    bool ByTraverse,
    bool SetAlongBoundary,
    bool Encoding,
    bool PickOnScreen,
    bool CompassAdjustment,
    bool TransitAdjustment,
    string LoopNumber,
    string StartingTraverseNumber,
    string StartingNorthing,
    string StartingEasting,
    string BackSightNorthing,
    string BackSightEasting,
    string TotalLength,
    string ErrorNorthing,
    string ErrorEasting,
    string LinearError,
    IReadOnlyList<TraverseEditorRowSnapshot> Rows);
