/*
 * Declares the export scope, what happens after export, and the dialog actions for setout points.
 * None is the default post-export action.
 */
namespace GalriNor.App.Models.Survey;

public enum ExportSetoutPointsMode
{
    All,
    Range
}

public enum ExportSetoutPointsPostExportAction
{
    None,
    ViewCoordinateData,
    ViewFiles,
    OpenFileDirectory,
    OpenContainingDirectory,
    OpenFile,
    SendBluetooth
}

public enum ExportSetoutPointsDialogAction
{
    Export,
    Cancel,
    Preview,
    SelectPoints,
    Browse,
    OpenFolder,
    BluetoothSend
}
