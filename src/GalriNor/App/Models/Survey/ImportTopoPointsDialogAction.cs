/*
 * Holds the import or cancel outcome of the topo points import dialog.
 */
namespace GalriNor.App.Models.Survey;

public enum ImportTopoPointsDialogAction
{
    Import,
    Cancel
}
