namespace Platform;

/// <summary>
/// Color names that LayerStandards reads and writes: the English names, their Chinese forms and the ACI number suffix.
/// </summary>
public static class CadColorPalette
{
    /// <summary>
    /// Starts with a space, so a colour number 7 reads "7 (ACI)".
    /// </summary>
    public const string AciColorSuffix = " (ACI)";
    /// <summary>
    /// Black and light gray have only Chinese forms here; there are no English constants for them.
    /// </summary>
    public const string BlackChinese = "黑";
    public const string Blue = "Blue";
    public const string BlueChinese = "蓝";
    public const string ByBlockChinese = "随块";
    public const string ByBlockName = "ByBlock";
    public const string ByLayerChinese = "随层";
    public const string ByLayerName = "ByLayer";
    public const string Cyan = "Cyan";
    public const string CyanChinese = "青";
    public const string DarkGray = "DarkGray";
    public const string DarkGrayChinese = "深灰";
    public const string Gray = "Gray";
    public const string GrayAltChinese = "暗灰";
    public const string GrayChinese = "灰";
    public const string Green = "Green";
    public const string GreenChinese = "绿";
    public const string LightGrayChinese = "浅灰";
    public const string Magenta = "Magenta";
    public const string MagentaChinese = "洋红";
    public const string Red = "Red";
    public const string RedChinese = "红";
    public const string White = "White";
    public const string WhiteChinese = "白";
    public const string Yellow = "Yellow";
    public const string YellowChinese = "黄";
}
