namespace GalriNor.App.Services.Localization;

/// <summary>
/// Texts of the plot preview looked up by key. Their text is not in the source, so each key
/// answers itself.
/// </summary>
public sealed class LocalizationManager
{
    public static LocalizationManager Default { get; } = new();

    public string GetLocalizedString(string key) => key;
}
