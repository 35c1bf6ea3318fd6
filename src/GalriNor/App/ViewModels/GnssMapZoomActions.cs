namespace GalriNor.App.ViewModels;

/// <summary>
/// Ids of the zoom requests the GNSS view model hands its map through MapZoomActionId.
/// </summary>
internal static class GnssMapZoomActions
{
    public const string ZoomIn = nameof(ZoomIn);
    public const string ZoomOut = nameof(ZoomOut);
    public const string ResetScale = nameof(ResetScale);
}
