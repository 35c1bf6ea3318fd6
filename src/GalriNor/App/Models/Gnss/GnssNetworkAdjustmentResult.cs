/*
 * Records the outcome of a GNSS network adjustment: station, baseline and observation counts,
 * lists of adjusted stations, residuals, comparisons and ellipses, quality figures, warnings and a
 * summary.
 */
using System.Text.Json.Serialization;

namespace GalriNor.App.Models.Gnss;

public sealed class GnssNetworkAdjustmentResult
{
    /// <summary>
    /// The timestamp defaults to the UTC time at construction, so a result carries a time even if
    /// never set.
    /// </summary>
    public DateTimeOffset AdjustedAt { get; set; } = DateTimeOffset.UtcNow;

    public bool Success { get; set; }

    /// <summary>
    /// Mode is written to JSON as its enum name rather than a number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GnssAdjustmentMode Mode { get; set; } = GnssAdjustmentMode.ConstrainedNetwork;

    public int FixedControlCount { get; set; }

    public int UnknownControlCount { get; set; }

    public int BaselineCount { get; set; }

    public int ObservationCount { get; set; }

    public int UnknownComponentCount { get; set; }

    public int DegreesOfFreedom { get; set; }

    public int Redundancy { get; set; }

    /// <summary>
    /// Lists start empty rather than null, so callers can add to them directly.
    /// </summary>
    public List<GnssAdjustedStation> Stations { get; set; } = [];

    public List<GnssBaselineResidual> Residuals { get; set; } = [];

    public List<GnssCoordinateComparison> CoordinateComparisons { get; set; } = [];

    public List<string> Warnings { get; set; } = [];

    /// <summary>
    /// These figures are nullable, so a result can leave them unset.
    /// </summary>
    public double? UnitWeightStdDev { get; set; }

    public double? ClosureError { get; set; }

    public double? HorizontalMisclosure { get; set; }

    public double? VerticalMisclosure { get; set; }

    public List<GnssErrorEllipse> ErrorEllipses { get; set; } = [];

    public bool PassedQc { get; set; }

    public string Summary { get; set; } = string.Empty;
}
