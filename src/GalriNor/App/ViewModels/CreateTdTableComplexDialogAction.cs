/*
 * Lists the actions the complex Td table dialog can return. Close is the default.
 */
namespace GalriNor.App.ViewModels;

public enum CreateTdTableComplexDialogAction
{
    Close,
    SelectBoundary,
    PickVertices,
    Generate,
    InsertTable,
    Export,
    Import,
    Preview,
    Preferences,
    Insert,
    Apply,
    Ok,
    Cancel
}
