namespace GalriNor.App.ViewModels;

/// <summary>
/// Property names of the field notes cover configuration file: an entries array whose items
/// carry a drawing name and a description.
/// </summary>
internal static class CoverConfigurationFields
{
    public const string Entries = "entries";
    public const string DrawingName = "drawingName";
    public const string Description = "description";
}

/// <summary>
/// The mapping file object types a drawing routine offers: the line type offers line objects, the
/// text type text objects. They are the two entries of MappingFileService.ObjectTypeNames.
/// </summary>
internal static class DrawingRoutineCatalog
{
    public static string LineType => global::Localization.StringTable.aUy();

    public static string TextType => global::Localization.StringTable.VW();
}
