namespace GalriNor.App.Models;

/// <summary>
/// 插入/移除解析圖形頂點對話框回傳結果。
/// </summary>
/// <param name="Action">使用者選擇的操作模式。</param>
public sealed record InsertRemoveCornerActionDialogResult(InsertRemoveCornerAction Action);
