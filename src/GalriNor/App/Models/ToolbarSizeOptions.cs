namespace GalriNor.App.Models;

/// <summary>Toolbar size a new settings file starts with; the settings dialog falls back to it too.</summary>
public static class ToolbarSizeOptions
{
    public const string Default = "Small";
}

/// <summary>Colour names that the project file writes for new layers.</summary>
public static class CadColorNames
{
    public const string White = "White";
}
