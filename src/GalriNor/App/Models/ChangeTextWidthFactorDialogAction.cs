/*
 * Two dialog results; Apply takes value one, after None at zero.
 */
namespace GalriNor.App.Models;

public enum ChangeTextWidthFactorDialogAction
{
    None = 0,
    Apply
}
