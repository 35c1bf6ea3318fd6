namespace GalriNor.App.Models;

/// <summary>
/// 地標釋出對話框回傳結果。
/// </summary>
/// <param name="Options">使用者輸入選項。</param>
public sealed record GeoLabelDialogResult(GeoLabelOptions Options);
