namespace GalriNor.App.ViewModels;

public enum Export2CadDialogAction
{
    Export,
    Cancel,
    Browse,
    Append,
    ClearLogRequested,
    ExportDwg,
    ExportDxf,
    ExportRequested,
    LoadTablesRequested,
    SaveAndOpen,
    SelectObjects
}

public enum ExportToKmlDialogAction
{
    Export,
    Cancel,
    Browse,
    Preview,
    OpenFileDirectory,
    A,
    B,
    C,
    CopyShareableLink,
    OpenInViewer,
    RequestPdf,
    Validate,
    a,
    b
}

public enum ImportDwgDxfDialogMode
{
    Import,
    Preview,
    Open,
    AppFile
}
