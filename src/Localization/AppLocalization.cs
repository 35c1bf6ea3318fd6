namespace GalriNor.App.Localization;

/// <summary>
/// Texts of the location providers, the rescale diagram and the temporary NOD layer, looked up by
/// name or key. Their text is not in the source, so each entry answers its own name or key.
/// </summary>
public static class AppLocalization
{
    public static TextCatalog Current { get; } = new();

    public static class Settings
    {
        public const string LocationProviderUnsupported = nameof(LocationProviderUnsupported);
        public const string MockLocationProviderName = nameof(MockLocationProviderName);
        public const string NodTempLayerName = nameof(NodTempLayerName);
        public const string NodTempLineType = "Continuous";
        public const string UsbGnssNoFix = nameof(UsbGnssNoFix);
        public const string UsbGnssNoSentences = nameof(UsbGnssNoSentences);
        public const string UsbGnssOpenFailed = nameof(UsbGnssOpenFailed);
        public const string UsbGnssPortNotSelected = nameof(UsbGnssPortNotSelected);
        public const string UsbLocationProviderName = nameof(UsbLocationProviderName);
    }

    public static class Messages
    {
        public const string UsbGnssOpenedPrefix = nameof(UsbGnssOpenedPrefix) + " ";
        public const string UsbGnssOpenedSuffix = "";
    }

    /// <summary>
    /// Looks a text up by its dotted key; the key itself is the answer.
    /// </summary>
    public sealed class TextCatalog
    {
        public string this[string key] => key;
    }
}
