namespace GalriNor.App.Views;

/// <summary>
/// Font of the SeltaNo Android panels: the theme's default font.
/// </summary>
internal static class SeltaNoAndroidTheme
{
    public const string FontFamilyName = "$Default";
}
