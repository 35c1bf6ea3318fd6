namespace BussinessLogic;

/// <summary>
/// Texts of the parcel import dialog looked up by key. Their text is not in the source, so each
/// entry answers its key.
/// </summary>
internal static class Localization
{
    public static string L(string key) => key;

    /// <summary>
    /// The entry of the prefix key followed by the value, as in a file-type label.
    /// </summary>
    public static string PrefixedValue(string prefixKey, string value) => $"{L(prefixKey)} {value}";
}
