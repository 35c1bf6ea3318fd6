namespace GalriNor.App.Services.Terrain;

/// <summary>
/// Section name and meta keys of the TIN surface record in the drawing's sidecar data.
/// </summary>
public static class TinSurfaceSidecarService
{
    public const string CreateTinSurfaceSectionName = "CreateTinSurface";
    public const string MetaProducerModuleKey = "meta:producerModule";
}
