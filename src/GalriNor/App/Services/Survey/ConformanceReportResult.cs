using System.Collections.Generic;

namespace GalriNor.App.Services.Survey;
/// <summary>
/// 出来形照合レポートの結果を示す。
/// </summary>
public sealed record ConformanceReportResult(
    bool Success,
    string Message,
    string SetoutLayer = "",
    string StakeLayer = "",
    int SetoutPointCount = 0,
    int StakePointCount = 0,
    int MatchedCount = 0,
    int FailedToleranceCount = 0,
    string OutputPath = "",
    string DocumentPath = "",
    IReadOnlyList<string>? ReportLines = null,
    IReadOnlyList<string>? Diagnostics = null)
{
    /// <summary>
    /// 失敗結果を生成する
    /// </summary>
    public static ConformanceReportResult Failure(
        string message,
        string setoutLayer = "",
        string stakeLayer = "",
        int setoutPointCount = 0,
        int stakePointCount = 0,
        IReadOnlyList<string>? diagnostics = null) => new(
            false,
            message,
            setoutLayer,
            stakeLayer,
            setoutPointCount,
            stakePointCount,
            0,
            0,
            string.Empty,
            string.Empty,
            null,
            diagnostics);
}
