namespace GalriNor.App.Services.Project;

/// <summary>
/// Marker of the entities that carry reactor data; the project summary counts them as
/// "ReactorData entries".
/// </summary>
internal static class WorkspaceCoordinateCompatibility
{
    public const string LayerMarker = "ReactorData";
}
