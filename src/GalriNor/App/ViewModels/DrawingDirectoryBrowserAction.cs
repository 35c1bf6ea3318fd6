/*
 * Lists the actions the drawing directory browser can return.
 */
namespace GalriNor.App.ViewModels;

public enum DrawingDirectoryBrowserAction
{
    Open,
    Cancel,
    Browse,
    LoadScalc1,
    LoadScalc1ViaImport,
    OpenCad
}
