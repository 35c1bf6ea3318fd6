using System.Globalization;

namespace GalriNor.App;

/// <summary>
/// Facts about the running app that views choose their texts by.
/// </summary>
internal static class AppRuntime
{
    /// <summary>
    /// True when the UI culture is Indonesian; the views that carry Indonesian texts show them then.
    /// </summary>
    public static bool Indonesian => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "id";

    /// <summary>
    /// Shown in place of a value that is missing.
    /// </summary>
    public const string EmptyValue = "-";

    public static string Unknown => nameof(Unknown);
}
