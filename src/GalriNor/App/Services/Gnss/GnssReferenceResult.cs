using BaselineProcessing;
using GalriNor.App.Models.Gnss;

namespace GalriNor.App.Services.Gnss;

/// <summary>
/// Reference solution of a dataset that SeltaNo results are checked against, with the names of
/// the files it came from.
/// </summary>
public sealed class GnssReferenceResult
{
    /// <summary>
    /// Number format shared by the reference values and the comparison summaries.
    /// </summary>
    public const string NumberFormat = "0.0000";

    public string DatasetName { get; set; } = string.Empty;
    public string Solution { get; set; } = string.Empty;
    public int EpochCount { get; set; }
    public double FixedPercentage { get; set; }
    public double RMS { get; set; }
    public double Ratio { get; set; }
    public double BaselineLength { get; set; }
    /// <summary>
    /// Both coordinates start as zeroed points rather than null.
    /// </summary>
    public EcefPoint RoverCoordinate { get; set; } = new();
    public EcefPoint ReferenceBaseCoordinate { get; set; } = new();
    public string TimeOfLastEpoch { get; set; } = string.Empty;
    public string ReferencePosFile { get; set; } = string.Empty;
    public string ReferenceStatFile { get; set; } = string.Empty;
    public string ReferenceSummaryFile { get; set; } = string.Empty;
}
