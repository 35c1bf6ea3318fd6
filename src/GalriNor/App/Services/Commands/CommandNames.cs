namespace GalriNor.App.Services.Commands;

/// <summary>
/// Names typed on the command line for the app commands that take them from here, upper case like
/// the other app command names.
/// </summary>
internal static class CommandNames
{
    public const string AppSettings = "APPSETTINGS";
    public const string SystemSettings = "SYSTEMSETTINGS";
    public const string OpenAppSettings = "OPENAPPSETTINGS";
    public const string OpenSystemSettings = "OPENSYSTEMSETTINGS";
    public const string BatchPrintBlocks = "BATCHPRINTBLOCKS";
    public const string BatchPrintBlocksAlias = "BATCHPRINTBLOCKSALIAS";
    public const string BlkTraSideshot = "BLKTRASIDESHOT";
    public const string About = "ABOUT";
}
