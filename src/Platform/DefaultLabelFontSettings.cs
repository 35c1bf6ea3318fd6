namespace Platform;

/// <summary>
/// Default label font family and the folder that font files are searched in.
/// </summary>
public static class DefaultLabelFontSettings
{
    public const string FontFamily = "Arial";
    public const string FontSearchDirectory = "Fonts";
}
