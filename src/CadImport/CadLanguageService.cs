using System.Globalization;

namespace CadImport;

/// <summary>
/// Texts of CAD command options, looked up by key. An unknown key answers the key itself.
/// </summary>
public static class CadLanguageService
{
    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        ["Cad.Command.Option.Break.Unsupported"] = "Only lines and polylines can be broken at intersections.",
        ["Cad.Command.Option.Break.NoIntersection"] = "No intersections were found.",
        ["Cad.Command.Option.Break.Done"] = "Broke {0} entities into {1} segments."
    };

    public static string T(string key)
        => Texts.TryGetValue(key, out string? text) ? text : key;

    public static string Format(string key, params object?[] args)
        => string.Format(CultureInfo.InvariantCulture, T(key), args);
}
