namespace GalriNor.App;

/// <summary>
/// Texts of the cross-section settings looked up by key. Their text is not in the source, so each
/// entry answers its key.
/// </summary>
internal static class CrossSectionSettingsTexts
{
    public static string Get(string key) => key;
}
