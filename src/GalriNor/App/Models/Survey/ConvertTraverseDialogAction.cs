/*
 * Lists the actions the convert traverse dialog can return. Import is the default.
 */
namespace GalriNor.App.Models.Survey;

public enum ConvertTraverseDialogAction
{
    Import,
    ExportCsv,
    Cancel,
    ApplyPresets,
    Back,
    Continue,
    CreateProfile,
    EditBackSight,
    ShowCalculation
}
