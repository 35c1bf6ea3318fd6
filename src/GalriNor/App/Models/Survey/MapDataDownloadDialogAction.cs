/*
 * Lists the actions the map data download dialog can return.
 */
namespace GalriNor.App.Models.Survey;

public enum MapDataDownloadDialogAction
{
    Close,
    ConvertCoordinate,
    DownloadMapData,
    Cancel,
    Continue,
    Download,
    DownloadAndInsert,
    RefineArea
}
