/*
 * Holds the data for a terrain volume analysis. A surface selection can be flagged as included or
 * as the base surface. The result side is a VolumeAnalysisResult holding VolumeComputation
 * entries, each naming an overlay. Each computation carries section slices by station, segments
 * between station pairs with cut and fill per method, and a totals map keyed by computation
 * method.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Terrain;

public sealed record VolumeSurfaceSelection(
    Guid EntityId,
    string SurfaceName,
    string Layer,
    string DisplayColor,
    string LineStyle,
    ScTinSurface SurfaceEntity)
{
    public bool Include { get; init; }
    public bool IsBase { get; init; }

    /// <summary>
    /// CAD object handle of the selected surface. When blank,
    /// <see cref="GetHandleOrId"/> falls back to <see cref="EntityId"/>.
    /// </summary>
    public string ObjectHandle { get; init; } = string.Empty;

    /// <summary>
    /// Joins the two display fields with " / ", so a color "Red" and line style "Dashed" give "Red
    /// / Dashed".
    /// </summary>
    public string ColorStyle => $"{DisplayColor} / {LineStyle}";

    public string GetHandleOrId()
    {
        // A handle of only whitespace counts as blank. The id fallback uses the "N" format, which
        // is 32 hex digits with no hyphens.
        return !string.IsNullOrWhiteSpace(ObjectHandle)
            ? ObjectHandle
            : EntityId.ToString("N");
    }
}

public sealed class VolumeAnalysisResult
{
    public List<VolumeComputation> Computations { get; set; } = [];
    public bool HasResults => Computations.Count > 0;
}

public sealed class VolumeComputation
{
    public string OverlayId { get; set; } = string.Empty;

    public string OverlayName { get; set; } = string.Empty;

    public List<SectionVolumeSlice> Slices { get; set; } = [];
    public List<VolumeSegmentResult> Segments { get; set; } = [];
    /// <summary>
    /// The map starts with one entry for each of the three listed methods, so indexing those keys
    /// works before any totals are written, unless the setter replaces the map.
    /// </summary>
    public Dictionary<VolumeComputationMethod, VolumeTotals> Totals { get; set; } = new()
    {
        [VolumeComputationMethod.First] = new(),
        [VolumeComputationMethod.FirstAlt] = new(),
        [VolumeComputationMethod.Second] = new()
    };
}

public sealed record SectionVolumeSlice(
    double Station,
    double CutArea,
    double FillArea,
    double SectionLength,
    string BaseSurfaceName,
    string OverlaySurfaceName);

public sealed class VolumeSegmentResult
{
    public double StartStation { get; set; }
    public double EndStation { get; set; }
    /// <summary>
    /// Abs keeps the interval positive when stations run downward, so 120 to 100 gives 20.
    /// </summary>
    public double Interval => Math.Abs(EndStation - StartStation);
    public double CutAverageEndArea { get; set; }
    public double FillAverageEndArea { get; set; }
    public double CutPrismoidal { get; set; }
    public double FillPrismoidal { get; set; }
    public double CutGrid { get; set; }
    public double FillGrid { get; set; }
    /// <summary>
    /// All three net values are fill minus cut, so a positive value means net fill. For example,
    /// fill 30 and cut 50 give -20.
    /// </summary>
    public double NetAverageEndArea => FillAverageEndArea - CutAverageEndArea;
    public double NetPrismoidal => FillPrismoidal - CutPrismoidal;
    public double NetGrid => FillGrid - CutGrid;
}

public sealed record VolumeDetailSegmentRow(
    int Index,
    string Station,
    double Distance,
    double CutArea,
    double FillArea,
    double AverageArea,
    double CumulativeVolume,
    string Remarks);
