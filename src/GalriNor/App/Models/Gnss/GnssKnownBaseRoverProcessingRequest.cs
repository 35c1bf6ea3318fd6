/*
 * Gathers the inputs for processing a rover against a known base: the project, station names,
 * observation and navigation file paths, the output folder, antenna data and optional base
 * coordinates.
 */
using Localization;

namespace GalriNor.App.Models.Gnss;

public sealed class GnssKnownBaseRoverProcessingRequest
{
    public GnssProject Project { get; set; } = new();

    /// <summary>
    /// Station names default to values from StringTable, while file paths and antenna types default
    /// to empty.
    /// </summary>
    public string BaseStationName { get; set; } = StringTable.DbH();

    public string RoverStationName { get; set; } = StringTable.Dbg();

    public string BaseObservationFilePath { get; set; } = string.Empty;

    public string RoverObservationFilePath { get; set; } = string.Empty;

    public string NavigationFilePath { get; set; } = string.Empty;

    public string OutputFolder { get; set; } = string.Empty;

    public double BaseAntennaHeight { get; set; }

    public string BaseAntennaType { get; set; } = string.Empty;

    public double RoverAntennaHeight { get; set; }

    public string RoverAntennaType { get; set; } = string.Empty;

    /// <summary>
    /// Base position can be given as latitude, longitude and height or as ECEF X, Y and Z; all are
    /// nullable, so none is required.
    /// </summary>
    public double? BaseLatitude { get; set; }

    public double? BaseLongitude { get; set; }

    public double? BaseEllipsoidalHeight { get; set; }

    public double? BaseEcefX { get; set; }

    public double? BaseEcefY { get; set; }

    public double? BaseEcefZ { get; set; }
}
