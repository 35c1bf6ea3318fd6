/*
 * Lists the actions the convert layer dialog can return.
 */
namespace GalriNor.App.ViewModels;

public enum ConvertLayerDialogAction
{
    Convert,
    Cancel,
    Close,
    Create,
    SelectObjects
}
