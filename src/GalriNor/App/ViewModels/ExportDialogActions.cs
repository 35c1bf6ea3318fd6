namespace GalriNor.App.ViewModels;

public enum Export2CadDialogAction
{
    Export,
    Cancel,
    Browse
}

public enum ExportToKmlDialogAction
{
    Export,
    Cancel,
    Browse,
    Preview,
    OpenFileDirectory
}

public enum ImportDwgDxfDialogMode
{
    Import,
    Preview,
    Open
}
