/*
 * Lists the actions the 3D TIN view dialog can return.
 */
namespace GalriNor.App.Models.Survey;

public enum ViewTin3dDialogAction
{
    Close,
    Export,
    Plot,
    Cancel
}
