/*
 * Holds the close or confirm outcome of the UpdateCornerNoLabels dialog.
 */
namespace GalriNor.App.Models;

public enum UpdateCornerNoLabelsDialogAction
{
    Close,
    Confirm
}
