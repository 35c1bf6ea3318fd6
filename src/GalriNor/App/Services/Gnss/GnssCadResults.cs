namespace GalriNor.App.Services.Gnss
{
    /// <summary>
    /// 図面生成結果
    /// </summary>
    public sealed record GnssCadDiagramResult(
        int StationCount,
        int CreatedEntityCount,
        bool Regenerated)
    {
    }

    /// <summary>
    /// 点データベース出力結果
    /// </summary>
    public sealed record GnssPointDatabaseExportResult(
        int PointCount,
        string PointGroupName)
    {
    }

    /// <summary>
    /// TIN 連携結果
    /// </summary>
    public sealed record GnssTinIntegrationResult(
        int PointCount,
        string PointGroupName,
        string Message)
    {
    }

    /// <summary>
    /// トラバース制御ファイル出力結果
    /// </summary>
    public sealed record GnssTraverseControlFileResult(
        bool Succeeded,
        string FilePath,
        string Message)
    {
    }

    /// <summary>
    /// 杭打ち出力結果
    /// </summary>
    public sealed record GnssStakeoutExportResult(
        string CsvPath,
        string JsonPath,
        int PointCount)
    {
    }
}
