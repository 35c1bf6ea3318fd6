namespace GalriNor.App.Services.UI;

/// <summary>
/// エクスポート完了ダイアログから開くファイル操作の結果。
/// </summary>
/// <param name="Succeeded">ファイルを開けた場合は<see langword="true"/>。</param>
/// <param name="Message">表示用メッセージ。</param>
public sealed record ExportCompletionOpenFilesResult(bool Succeeded, string Message)
{
    /// <summary>開けた場合の結果。</summary>
    public static ExportCompletionOpenFilesResult CreateSuccess(string showSuccessMessage) => new(true, showSuccessMessage);

    /// <summary>開けなかった場合の結果。</summary>
    public static ExportCompletionOpenFilesResult CreateFailure(string showErrorMessage) => new(false, showErrorMessage);
}
