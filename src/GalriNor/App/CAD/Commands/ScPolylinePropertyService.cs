namespace GalriNor.App.CAD.Commands;

/// <summary>
/// XData of the corner labels that the insert/remove corner command writes beside a lot polyline.
/// </summary>
internal static class ScPolylinePropertyService
{
    public const string ApplicationName = nameof(ScPolylinePropertyService);
}
