/*
 * Holds one epoch's ECEF position, status, satellite count, deviations and ratio for display; the
 * status starts as the placeholder that unknown quality codes also get.
 */
namespace BaselineProcessing;

public sealed class EpochSummary
{
    public double EcefX { get; set; }

    public double EcefY { get; set; }

    public double EcefZ { get; set; }

    public string SolutionStatus { get; set; } = "????";

    public int? SatelliteCount { get; set; }

    public double? StdX { get; set; }

    public double? StdY { get; set; }

    public double? StdZ { get; set; }

    public double? Rms { get; set; }

    public double? Ratio { get; set; }
}
