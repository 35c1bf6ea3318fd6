/*
 * Two plain models with no behaviour: one holds the conditions for a CORS download run, and the
 * other is one row per downloaded file. Any checking or status change is done by the code that
 * sets their properties.
 */
namespace GalriNor.App.Models.Gnss;

/// <summary>
/// GNSS CORS 다운로드 실행 조건을 저장하는 모델입니다.
/// </summary>
public sealed class GnssCorsDownloadSettings
{
    public string SourceName { get; set; } = "(N)GII CORS";

    public string StationId { get; set; } = string.Empty;

    /// <summary>
    /// The date is stored as text, not as a date. It defaults to the local date at the moment the
    /// object is created, formatted as yyyy-MM-dd.
    /// </summary>
    public string ObservationDate { get; set; } = DateTime.Today.ToString("yyyy-MM-dd");

    public int DurationHours { get; set; } = 24;

    public bool IncludeObservationFile { get; set; } = true;

    public bool IncludeBroadcastNavigation { get; set; } = true;

    public bool IncludePreciseOrbitClock { get; set; } = false;

    public string OutputFolder { get; set; } = string.Empty;
}

/// <summary>
/// GNSS CORS 다운로드 결과 파일 1건을 표시/저장하는 모델입니다.
/// </summary>
public sealed class GnssDownloadedFile
{
    public bool Use { get; set; } = true;

    public string SourceName { get; set; } = string.Empty;

    public string StationId { get; set; } = string.Empty;

    public string FileKind { get; set; } = "Unknown";

    public string FilePath { get; set; } = string.Empty;

    public string Status { get; set; } = "Pending";

    public DateTimeOffset? DownloadedAt { get; set; }

    public string Message { get; set; } = string.Empty;
}
