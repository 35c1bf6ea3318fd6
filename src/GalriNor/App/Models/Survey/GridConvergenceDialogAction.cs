/*
 * Lists the actions the grid convergence dialog can return. Save is value 0 and so the default,
 * while None is value 17.
 */
namespace GalriNor.App.Models.Survey;

public enum GridConvergenceDialogAction
{
    Save,
    Close,
    BackupSave,
    SaveDataAs,
    OpenDataSavingOptions,
    ViewFiles,
    ViewDataSavingOptions,
    TiePointFromCollector,
    BasePointFromDrawing,
    Calculate,
    ApplyRotation,
    CopyResult,
    ApplyToImportedGeometry,
    ApplyToSelectedGeometry,
    ApplyToSidecarGeometry,
    Cancel,
    KeepGnssPreprocessOpen,
    None,
    SaveOnly
}
