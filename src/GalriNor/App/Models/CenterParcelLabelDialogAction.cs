/*
 * Dialog results; Label follows the explicit None and so takes value one.
 */
namespace GalriNor.App.Models;

public enum CenterParcelLabelDialogAction
{
    None = 0,
    Label
}
