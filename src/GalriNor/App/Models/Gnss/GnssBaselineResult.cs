/*
 * Carries the outcome of processing one baseline: success flag, exit code, captured output
 * streams, command line and file paths, and solution figures such as rover and delta coordinates,
 * epoch counts, percentages and precision values. It only stores values; epoch counts are plain
 * ints defaulting to 0, while most measures are nullable so an unset value differs from zero.
 * ProcessedAt is stamped at construction, and PosSolution is left out of JSON.
 */
using System.Text.Json.Serialization;

namespace GalriNor.App.Models.Gnss
{
    public sealed class GnssBaselineResult
    {
        public bool Success { get; set; }

        public string SolutionStatus { get; set; } = string.Empty;

        public double? RoverEcefX { get; set; }

        public double? RoverEcefY { get; set; }

        public double? RoverEcefZ { get; set; }

        public double? DeltaEcefX { get; set; }

        public double? DeltaEcefY { get; set; }

        public double? DeltaEcefZ { get; set; }

        public double? Rms { get; set; }

        public double? Ratio { get; set; }

        public double? BaselineLength { get; set; }

        /// <summary>
        /// Epoch counts are non-nullable, so a result read from JSON that lacks them shows 0 epochs
        /// instead of an unknown count.
        /// </summary>
        public int EpochCount { get; set; }

        public int FixedEpochCount { get; set; }

        public int FloatEpochCount { get; set; }

        public int SingleEpochCount { get; set; }

        public double? FixedPercentage { get; set; }

        public double? FloatPercentage { get; set; }

        public double? AverageSatellites { get; set; }

        public int? CommonSatelliteCount { get; set; }

        public double? CommonObservationDurationSeconds { get; set; }

        public int? FinalQualityCode { get; set; }

        public string ProcessingProfileName { get; set; } = string.Empty;

        public string FloatReason { get; set; } = string.Empty;

        public double? Pdop { get; set; }

        public double? ResidualRms { get; set; }

        public double? OccupationDurationSeconds { get; set; }

        public double? RmsEast { get; set; }

        public double? RmsNorth { get; set; }

        public double? RmsHeight { get; set; }

        /// <summary>
        /// A plain TimeSpan, so a result that was never timed reports a zero duration.
        /// </summary>
        public TimeSpan ProcessingTime { get; set; }

        public int ExitCode { get; set; }

        public string Stdout { get; set; } = string.Empty;

        public string Stderr { get; set; } = string.Empty;

        public string ConfigPath { get; set; } = string.Empty;

        public string LogPath { get; set; } = string.Empty;

        public string OutputPosPath { get; set; } = string.Empty;

        public string StatPath { get; set; } = string.Empty;

        public string CommandLine { get; set; } = string.Empty;

        public string ErrorMessage { get; set; } = string.Empty;

        public double? StdX { get; set; }

        public double? StdY { get; set; }

        public double? StdZ { get; set; }

        public int? SatelliteCount { get; set; }

        /// <summary>
        /// Set to the UTC time the object is built; deserialization overwrites it only when the
        /// JSON carries a value.
        /// </summary>
        public DateTimeOffset ProcessedAt { get; set; } = DateTimeOffset.UtcNow;

        /// <summary>
        /// Never written to or read from JSON, so a saved and reloaded result has a null
        /// PosSolution.
        /// </summary>
        [JsonIgnore]
        public GnssPosSolution? PosSolution { get; set; }
    }
}
