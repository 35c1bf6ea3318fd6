namespace GalriNor.App.Resources.Lang;

/// <summary>
/// Status texts of the main window. Their text is not in the source, so each entry holds its own
/// name.
/// </summary>
internal static class AppLang
{
    public const string Main_SelectionCleared = nameof(Main_SelectionCleared);
}
