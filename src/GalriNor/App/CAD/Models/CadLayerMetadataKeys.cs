namespace GalriNor.App.CAD.Models;

/// <summary>
/// Drawing metadata keys whose values name folders to search for sidecar files, in search order.
/// </summary>
public static class CadLayerMetadataKeys
{
    public static readonly IReadOnlyList<string> SidecarDirectoryLookup = ["ProjectDirectory"];
}
