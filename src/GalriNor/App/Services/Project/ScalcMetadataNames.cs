namespace GalriNor.App.Services.Project;

/// <summary>
/// Keys of the project metadata that the project reader fills from the project file.
/// </summary>
internal static class ScalcMetadataNames
{
    public const string SchemaVersion = nameof(SchemaVersion);
    public const string Units = nameof(Units);
    public const string DrawingUnits = nameof(DrawingUnits);
}
