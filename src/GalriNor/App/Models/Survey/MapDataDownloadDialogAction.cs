namespace GalriNor.App.Models.Survey;

public enum MapDataDownloadDialogAction
{
    Close,
    ConvertCoordinate,
    DownloadMapData
}
