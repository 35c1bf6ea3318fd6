/*
 * Holds the inspection and conversion result for one imported GNSS source file. The observation
 * start and end are stored as offsets and also exposed as UTC text for display. The two text
 * properties are marked to be skipped by System.Text.Json, so only the raw offsets are serialized.
 * The text is rebuilt from them on every read.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace GalriNor.App.Models.Gnss;

/// <summary>
/// GNSS 원본 import 파일의 검사/정비 결과를 저장하는 모델입니다.
/// </summary>
public sealed class GnssImportFile
{
    public bool Use { get; set; } = true;

    public string SourcePath { get; set; } = string.Empty;

    public string FileKind { get; set; } = "Unknown";

    public string ReceiverFormat { get; set; } = "Unknown";

    public string OutputObservationPath { get; set; } = string.Empty;

    public string OutputNavigationPath { get; set; } = string.Empty;

    public string MarkerName { get; set; } = string.Empty;

    public string ReceiverType { get; set; } = string.Empty;

    public string AntennaType { get; set; } = string.Empty;

    public string Status { get; set; } = "Pending";

    public string ErrorMessage { get; set; } = string.Empty;

    public DateTimeOffset? ConvertedAt { get; set; }

    public DateTimeOffset? ObservationStart { get; set; }

    public DateTimeOffset? ObservationEnd { get; set; }

    public double? ObservationIntervalSeconds { get; set; }

    public string ObservationTimeSource { get; set; } = string.Empty;

    [JsonIgnore]
    public string ObservationStartText => FormatObservationTimeUtc(ObservationStart);

    [JsonIgnore]
    public string ObservationEndText => FormatObservationTimeUtc(ObservationEnd);

    public List<string> GeneratedFiles { get; set; } = new();

    /// <summary>
    /// A missing time gives an empty string. Otherwise the value is first converted to UTC, so
    /// 09:30:00 at offset +09:00 prints as 00:30:00 UTC. The invariant culture keeps the digits and
    /// separators the same whatever the user's locale.
    /// </summary>
    private static string FormatObservationTimeUtc(DateTimeOffset? value)
    {
        if (value is null)
        {
            return string.Empty;
        }

        return value.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);
    }
}
