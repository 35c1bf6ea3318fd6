using Localization;
using GalriNor.App.Services.Gnss;

namespace BaselineProcessing;

/// <summary>
/// Outcome of comparing a SeltaNo result with a reference solution.
/// </summary>
public sealed class ReferenceComparison
{
    public GnssReferenceResult Reference { get; set; } = new();
    public string Status { get; set; } = StringTable.cWk();
    public bool Passed { get; set; }
    public bool SolutionMatches { get; set; }
    public string SeltaNoSolution { get; set; } = StringTable.cWk();
    /// <summary>
    /// SeltaNo values and differences stay null when that value is not available, so null is not
    /// the same as a zero difference.
    /// </summary>
    public double? SeltaNoBaselineLength { get; set; }
    public double? SeltaNoRms { get; set; }
    public double? SeltaNoRatio { get; set; }
    public double? SeltaNoRoverEcefX { get; set; }
    public double? SeltaNoRoverEcefY { get; set; }
    public double? SeltaNoRoverEcefZ { get; set; }
    public double? BaselineLengthDifference { get; set; }
    public double? RmsDifference { get; set; }
    public double? RatioDifference { get; set; }
    /// <summary>
    /// Single value for the rover coordinate difference rather than one per axis.
    /// </summary>
    public double? RoverCoordinateDifference { get; set; }
    public string Notes { get; set; } = string.Empty;
}
