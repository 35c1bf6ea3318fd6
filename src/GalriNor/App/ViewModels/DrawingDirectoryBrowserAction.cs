namespace GalriNor.App.ViewModels;

public enum DrawingDirectoryBrowserAction
{
    Open,
    Cancel,
    Browse
}
