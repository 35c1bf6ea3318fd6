/*
 * Carries one epoch of a position solution as settable properties, stored in GnssPosSolution's
 * epoch list.
 */
namespace GalriNor.App.Models.Gnss;

public sealed class GnssEpochSolution
{
    /// <summary>
    /// Time and quality fields are nullable so an epoch can omit them, while the ECEF coordinates
    /// default to zero.
    /// </summary>
    public int? GpstWeek { get; set; }

    public double? GpstSeconds { get; set; }

    public string TimeText { get; set; } = string.Empty;

    public double EcefX { get; set; }

    public double EcefY { get; set; }

    public double EcefZ { get; set; }

    public int? QualityCode { get; set; }

    public int? SatelliteCount { get; set; }

    public string SolutionStatus { get; set; } = string.Empty;

    public double? Ratio { get; set; }

    public double? StdX { get; set; }

    public double? StdY { get; set; }

    public double? StdZ { get; set; }

    public double? Rms { get; set; }
}
