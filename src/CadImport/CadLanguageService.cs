using System.Globalization;

namespace CadImport;

/// <summary>
/// Texts of CAD command options, looked up by key. An unknown key answers the key itself.
/// </summary>
public static class CadLanguageService
{
    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
    };

    public static string T(string key)
        => Texts.TryGetValue(key, out string? text) ? text : key;

    public static string Format(string key, params object?[] args)
        => string.Format(CultureInfo.InvariantCulture, T(key), args);
}
