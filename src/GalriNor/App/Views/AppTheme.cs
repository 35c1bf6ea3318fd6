namespace GalriNor.App.Views;

/// <summary>
/// Style class names that the views put on the text they build in code.
/// </summary>
internal static class AppTheme
{
    /// <summary>
    /// Labels and hints shown in the muted text colour.
    /// </summary>
    public const string SubduedTextClass = "SubduedText";

    /// <summary>
    /// Values and messages shown in the main text colour.
    /// </summary>
    public const string PrimaryTextClass = "PrimaryText";
}
