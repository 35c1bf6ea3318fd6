/*
 * Lists the actions the title technical description dialog can return.
 */
namespace GalriNor.App.Models.Survey;

public enum TitleTechDescDialogAction
{
    Close,
    Generate,
    ConvertCoordinates,
    Export,
    RefreshBoundary,
    RefreshOct,
    Save,
    Preview,
    Print
}
