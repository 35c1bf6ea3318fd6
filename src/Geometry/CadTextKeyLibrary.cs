namespace Geometry;

/// <summary>
/// Layer names, text keys and settings of the claimant table that TableClaimantDrawer draws.
/// </summary>
public static class CadTextKeyLibrary
{
    public const string CadTextKeyPrefix = "CadTextKeyPrefix";
    public const string cl = "cl";
    public const string cs = "cs";
    public const string TableClaimantClearUndoName = "TableClaimantClearUndoName";
    /// <summary>
    /// Continuous exists in every DWG drawing, so this name needs no linetype to be loaded.
    /// </summary>
    public const string TableGridLineType = "Continuous";
    public const string TableLayerColor = "7 White";
    /// <summary>
    /// Each of these constants holds its own identifier as its value.
    /// </summary>
    public const string 圖層_分割後地號 = "圖層_分割後地號";
    public const string 圖層_巷道地號 = "圖層_巷道地號";
    public const string 圖層_標註_文字 = "圖層_標註_文字";
    public const string 圖層_標註_文字_內容 = "圖層_標註_文字_內容";
    public const string 圖層_標註_文字_標題 = "圖層_標註_文字_標題";
    public const string 圖層_母地號 = "圖層_母地號";
    public const string 圖層_註釋 = "圖層_註釋";
    public const string 圖層_道路地號 = "圖層_道路地號";
    public const string 地號 = "地號";
    public const string 標註文字 = "標註文字";
    public const string 權利者姓名 = "權利者姓名";
    public const string 空白 = "";
}
