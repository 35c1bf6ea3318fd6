using Localization;

namespace GalriNor.App.Services.Commands;

/// <summary>
/// Names typed on the command line for the app commands that take them from here, string-table
/// entries like the other app command names.
/// </summary>
internal static class CommandNames
{
    public static string AppSettings => StringTable.GetString4924();
    public static string SystemSettings => StringTable.GetString16730();
    public static string OpenAppSettings => StringTable.GetString16731();
    public static string OpenSystemSettings => StringTable.GetString16732();
    public static string BatchPrintBlocks => StringTable.BatchPrintBlocksName();
    public static string BatchPrintBlocksAlias => StringTable.BatchPrintBlocksAlias();
    public static string BlkTraSideshot => StringTable.BlkTraSideshotName();
    public static string About => StringTable.AboutName();
}
