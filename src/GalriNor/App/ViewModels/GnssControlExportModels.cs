/*
 * Declares the alignment targets and modes, the conformance report layer pick targets, and the
 * kinds of GNSS control export dialog.
 */
namespace GalriNor.App.ViewModels;

public enum AlignmentTarget
{
    MoveParcel,
    MoveSurvey
}

public enum AlignmentMode
{
    ShiftOnly,
    ManualRotation,
    BestFit,
    GridConvergence
}

public enum ConformanceReportLayerPickTarget
{
    SelectLineObjects,
    SelectPolylineObjects,
    Setout,
    Stake
}

internal enum GnssControlExportDialogKind
{
    ControlCsv,
    RtkLibResult,
    Standard
}
