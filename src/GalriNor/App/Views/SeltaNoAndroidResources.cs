using System.Collections.Generic;

namespace GalriNor.App.Views;

/// <summary>
/// Texts of the SeltaNo Android panels looked up by key. Their text is not in the source, so each
/// entry answers its key.
/// </summary>
internal static class SeltaNoAndroidResources
{
    public static IReadOnlyDictionary<string, string> Strings { get; } = new KeyTable();

    private sealed class KeyTable : IReadOnlyDictionary<string, string>
    {
        public string this[string key] => key;

        public IEnumerable<string> Keys => System.Array.Empty<string>();

        public IEnumerable<string> Values => System.Array.Empty<string>();

        public int Count => 0;

        public bool ContainsKey(string key) => true;

        public bool TryGetValue(string key, out string value)
        {
            value = key;
            return true;
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
            => ((IEnumerable<KeyValuePair<string, string>>)System.Array.Empty<KeyValuePair<string, string>>()).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
