// Stand-in for StringTable's loader and its encoded data, neither of which is in the source. It
// decodes nothing and guesses no text: each entry is a placeholder made from its index alone, the
// same on every call and different for every index. Placeholders are upper-case letters only (no
// '_', '.', braces, slashes or digits), so they stay inert where the code uses an entry as a
// format, a regular expression, a path part or a key.
namespace Localization;

internal partial class StringTable
{
    private const string PlaceholderLetters = "ABCGIJLNOPQRSTUVWXYZ";

    static StringTable()
    {
        Cache = new string[EntryCount];
    }

    internal static string LoadString(int index, int start, int count)
    {
        var letters = new System.Text.StringBuilder();
        for (int rest = index + 1; rest > 0; rest = (rest - 1) / PlaceholderLetters.Length)
            letters.Insert(0, PlaceholderLetters[(rest - 1) % PlaceholderLetters.Length]);
        return Cache[index] = "Q" + letters;
    }

    private static string awuk(int index, int start, int count) => LoadString(index, start, count);

    public static string Text(string key) => Cache[TextKeys[key]] ?? LoadString(TextKeys[key], 0, 0);

    private static string Compose(string entry, object[] values) => string.Join(" ", new object[] { entry }.Concat(values));
}
