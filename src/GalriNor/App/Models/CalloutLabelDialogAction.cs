/*
 * Dialog results; Apply follows None at zero and so takes value one.
 */
namespace GalriNor.App.Models;

public enum CalloutLabelDialogAction
{
    None = 0,
    Apply
}
