/*
 * Holds summary figures for a run of epochs: epoch counts by solution type, satellite counts,
 * occupation time, and east, north and height spreads.
 */
namespace GalriNor.App.Models.Gnss;

public sealed class GnssEpochStatistics
{
    public int EpochCount { get; set; }

    public int FixedEpochCount { get; set; }

    public int FloatEpochCount { get; set; }

    public int SingleEpochCount { get; set; }

    /// <summary>
    /// Percentages are plain doubles unrelated to the counts here, so whoever fills this object
    /// must keep them consistent.
    /// </summary>
    public double FixedPercentage { get; set; }

    public double FloatPercentage { get; set; }

    /// <summary>
    /// Satellite figures are doubles, so the average can hold a fraction.
    /// </summary>
    public double AverageSatellites { get; set; }

    public double MinimumSatellites { get; set; }

    public double MaximumSatellites { get; set; }

    public double LastSatellites { get; set; }

    public double OccupationDurationSeconds { get; set; }

    public double RmsEast { get; set; }

    public double RmsNorth { get; set; }

    public double RmsHeight { get; set; }

    public double MeanEast { get; set; }

    public double MeanNorth { get; set; }

    public double MeanHeight { get; set; }

    public double MinEast { get; set; }

    public double MaxEast { get; set; }

    public double MinNorth { get; set; }

    public double MaxNorth { get; set; }

    public double MinHeight { get; set; }

    public double MaxHeight { get; set; }

    /// <summary>
    /// LastRatio is the only nullable value, so it can stay absent while the other figures default
    /// to zero.
    /// </summary>
    public double? LastRatio { get; set; }
}
