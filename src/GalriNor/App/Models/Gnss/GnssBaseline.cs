/*
 * Holds one baseline between two named stations: enable flag, time window, measured deltas,
 * quality figures, file paths, ordering and dependency fields, and an optional nested result. The
 * class only stores values with defaults, and its one JSON rule is that BaselineType is written by
 * enum name.
 */
using System.Text.Json.Serialization;

namespace GalriNor.App.Models.Gnss
{
    public sealed class GnssBaseline
    {
        /// <summary>
        /// Each new instance gets a fresh Guid string, and a deserializer that sets Id replaces it,
        /// so an identifier lasts across a save and reload only if it was written out.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        public bool IsEnabled { get; set; } = true;

        public string FromStationName { get; set; } = string.Empty;

        public string ToStationName { get; set; } = string.Empty;

        public DateTimeOffset? StartTime { get; set; }

        public DateTimeOffset? EndTime { get; set; }

        /// <summary>
        /// Null here and in the other nullable numbers means no value was set, which stays distinct
        /// from a real 0.
        /// </summary>
        public double? OverlapDurationSeconds { get; set; }

        public double? BaselineLength { get; set; }

        public double? DeltaX { get; set; }

        public double? DeltaY { get; set; }

        public double? DeltaZ { get; set; }

        public double? DeltaEasting { get; set; }

        public double? DeltaNorthing { get; set; }

        public double? DeltaHeight { get; set; }

        /// <summary>
        /// The "-" placeholder, also used by QcStatus and Status, is the starting text instead of
        /// an empty string.
        /// </summary>
        public string SolutionType { get; set; } = "-";

        public double? FixedPercentage { get; set; }

        public double? Rms { get; set; }

        public double? Ratio { get; set; }

        public int? SatellitesUsed { get; set; }

        public double? Pdop { get; set; }

        public double? ResidualRms { get; set; }

        public string QcStatus { get; set; } = "-";

        public string ProcessingLog { get; set; } = string.Empty;

        public string ConfigPath { get; set; } = string.Empty;

        public string LogPath { get; set; } = string.Empty;

        public string OutputPosPath { get; set; } = string.Empty;

        public string StatPath { get; set; } = string.Empty;

        public int ProcessingOrder { get; set; } = 0;

        public string DependsOnStationName { get; set; } = string.Empty;

        public bool IsBlocked { get; set; } = false;

        /// <summary>
        /// Written to JSON as the enum member name, not its number; a new baseline starts as
        /// Invalid until code assigns another type.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public GnssBaselineType BaselineType { get; set; } = GnssBaselineType.Invalid;

        /// <summary>
        /// Null until a result object is attached.
        /// </summary>
        public GnssBaselineResult? Result { get; set; }

        public string Status { get; set; } = "-";
    }
}
