namespace GalriNor.App.Models.Gnss;

/// <summary>
/// GNSS 세션 단위 분류 결과를 저장하는 모델입니다.
/// </summary>
public sealed class GnssSession
{
    /// <summary>
    /// Defaults to an empty string, so consumers can read it without a null check even before
    /// classification runs.
    /// </summary>
    public string SessionName { get; set; } = string.Empty;

    public string SessionType { get; set; } = "Unknown";

    public DateTimeOffset StartTime { get; set; }

    public DateTimeOffset EndTime { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null, so a session with no stations enumerates as zero
    /// items.
    /// </summary>
    public List<string> OccupiedStations { get; set; } = new();

    public List<GnssSessionOverlap> ValidOverlaps { get; set; } = new();
}

/// <summary>
/// 세션 내부의 관측국 쌍 겹침 정보를 저장합니다.
/// </summary>
public sealed class GnssSessionOverlap
{
    public string FromStationName { get; set; } = string.Empty;

    public string ToStationName { get; set; } = string.Empty;

    public DateTimeOffset StartTime { get; set; }

    public DateTimeOffset EndTime { get; set; }

    /// <summary>
    /// Stored separately from Start/End, so nothing shown keeps it equal to EndTime minus
    /// StartTime.
    /// </summary>
    public double DurationSeconds { get; set; }

    public string Status { get; set; } = "Unknown";
}
