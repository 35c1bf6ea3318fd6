using Localization;

namespace GalriNor.App.CAD;

/// <summary>
/// Where the plot settings of a drawing are kept in its sidecar data: the plot section and the
/// drawing-scale key are the ones the plot scale commands write.
/// </summary>
public static class MapLayoutSettings
{
    public static string SidecarSection => StringTable.pl();
    public static string DrawScaleKey => StringTable.cp();
    public const string PaperSheetSizeKey = "PaperSheetSize";
}
