/*
 * Declares the actions for the Export2Cad and KML export dialogs, and the modes of the DWG/DXF
 * import dialog.
 */
namespace GalriNor.App.ViewModels;

public enum Export2CadDialogAction
{
    Export,
    Cancel,
    Browse,
    Append,
    ClearLogRequested,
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
    CopyShareableLink,
    OpenInViewer,
    RequestPdf,
    Validate
}

public enum ImportDwgDxfDialogMode
{
    Import,
    Preview,
    Open,
    AppFile
}
