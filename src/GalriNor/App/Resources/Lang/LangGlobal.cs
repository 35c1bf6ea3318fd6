namespace GalriNor.App.Resources.Lang;

/// <summary>
/// Command-line texts looked up by key. No translation table ships with the program, so each
/// lookup answers the English text given with its key.
/// </summary>
internal static class LangGlobal
{
    public static string Get(string key, string fallback) => fallback;

    public static string T(string key, string fallback) => Get(key, fallback);
}
