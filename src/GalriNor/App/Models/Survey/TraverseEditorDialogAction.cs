/*
 * Lists the actions the traverse editor dialog can return, from migration and coordinate import or
 * export to editing, saving and reloading.
 */
namespace GalriNor.App.Models.Survey;

public enum TraverseEditorDialogAction
{
    Close,
    Migrate,
    ImportTraverseCoordinates,
    ExportTraverseCoordinates,
    OpenSelectedFiles,
    OpenFileDirectory,
    InsertOrUpdateTable,
    OpenAreaComputationSheet,
    Cancel,
    Pick,
    PickStartingPoint,
    PickBackSight,
    Refresh,
    Recalculate,
    Edit,
    TraverseCoordinates,
    Save,
    Reload
}
