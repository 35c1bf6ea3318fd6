/*
 * Builds breakline polylines from point lists and tags each one with extended data. Both creation
 * paths normalize a BreaklineCreationOptions record and copy the points, giving any point with
 * zero Z the default elevation. They then set the line-type scale and attach the XData from
 * BuildXData. BuildXData normalizes its input itself, so it can also be called directly.
 */
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.Services.Terrain;

public sealed class BreaklineService
{
    /// <summary>
    /// Fixed option set exposed through PluginDefaultOptions; the same instance is returned on
    /// every read.
    /// </summary>
    private static readonly BreaklineCreationOptions PluginDefaults = new BreaklineCreationOptions(
        "0",
        "Default",
        false,
        0d,
        "ByLayer",
        -1f,
        1f);

    public static BreaklineCreationOptions PluginDefaultOptions => PluginDefaults;

    public ScPolyline CreateBreakline(IEnumerable<ScPoint> points, string layerName, double defaultElevation = 0, bool closed = false)
    {
        // Wraps the layer name and default elevation in an options record whose remaining values
        // are fixed, then defers to the options-based path.
        return CreateBreaklineFromOptions(
            points,
            new BreaklineCreationOptions(
                layerName,
                "ByLayer",
                true,
                defaultElevation,
                "ByLayer",
                -1f,
                1f),
            closed);
    }

    public ScPolyline CreateBreaklineFromOptions(IEnumerable<ScPoint> points, BreaklineCreationOptions options, bool closed = false)
    {
        var normalized = options.Normalized();
        // A point counts as unelevated when |Z| ≤ 1e-9. So a point at Z 0.0000000005 takes the
        // default elevation, while Z -0.5 is kept as given.
        var polyline = new ScPolyline(
            points.Select(point => new ScPoint(
                point.PreciseX,
                point.PreciseY,
                Math.Abs(point.PreciseZ) <= 1e-9 ? normalized.DefaultElevation : point.PreciseZ)).ToList(),
            normalized.LayerName,
            normalized.ColorName,
            normalized.LineTypeName,
            normalized.LineWeight,
            closed);
        polyline.SetLineTypeScale(normalized.LineTypeScale);
        polyline.SetXData(BuildXData(normalized));
        return polyline;
    }

    public static CadXData BuildXData(BreaklineCreationOptions options)
    {
        var normalized = options.Normalized();
        return new CadXData
        {
            ApplicationName = "SCS.BREAKLINE",
            Items =
            [
                CadXDataItem.FromString($"TIN:{normalized.IsTinable}"),
                CadXDataItem.FromString("Visible"),
                CadXDataItem.FromString($"CreatedAt:{DateTime.Now:O}")
            ]
        };
    }
}
