/*
 * Models what is taken from a RINEX observation file: identity, antenna details, approximate ECEF
 * position and observation time span, plus a validity flag and a list of warnings. Antenna type
 * and serial appear both directly and inside AntennaInfo, and nothing here keeps the two copies in
 * agreement.
 */
namespace GalriNor.App.Models.Gnss;

/// <summary>
/// RINEX 관측파일의 안테나/좌표 정보를 저장하는 모델입니다.
/// </summary>
public sealed class GnssRinexFile
{
    public string FilePath { get; set; } = string.Empty;

    public string MarkerName { get; set; } = string.Empty;

    public string ReceiverType { get; set; } = string.Empty;

    public string AntennaType { get; set; } = string.Empty;

    public string AntennaSerial { get; set; } = string.Empty;

    public GnssAntennaInfo AntennaInfo { get; set; } = new();

    /// <summary>
    /// The three ECEF coordinates are nullable and set one by one, so a consumer should check each
    /// of them before using a position.
    /// </summary>
    public double? ApproxEcefX { get; set; }

    public double? ApproxEcefY { get; set; }

    public double? ApproxEcefZ { get; set; }

    public DateTimeOffset? ObservationStart { get; set; }

    public DateTimeOffset? ObservationEnd { get; set; }

    public double? ObservationIntervalSeconds { get; set; }

    public string ObservationTimeSource { get; set; } = string.Empty;

    public bool IsValidObservationFile { get; set; }

    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// RINEX 안테나 정보를 저장하는 모델입니다.
/// </summary>
public sealed class GnssAntennaInfo
{
    public string AntennaType { get; set; } = string.Empty;

    public string AntennaSerial { get; set; } = string.Empty;

    /// <summary>
    /// These offsets are nullable so that a missing value can be told apart from a real zero
    /// offset.
    /// </summary>
    public double? DeltaH { get; set; }

    public double? DeltaE { get; set; }

    public double? DeltaN { get; set; }
}
