namespace GalriNor.App.Controls.Gnss;

/// <summary>
/// Texts that the compass plot of the GNSS preamble draws.
/// </summary>
internal static class GnssPreambleUiTextFormatter
{
    public const string NoCompassText = nameof(NoCompassText);

    public const string NorthCompactText = "N";

    public const string EastCompactText = "E";
}

/// <summary>
/// Keys of the constellation labels of the satellite bar chart.
/// </summary>
internal enum CombinedTextKey
{
    CommonGpsCode,
    GnssGlonass,
    CommonGalileo,
    GnssBeidou
}

/// <summary>
/// Constellation labels of the GNSS controls.
/// </summary>
internal static class CombinedTextResources
{
    public static string Get(CombinedTextKey key) => key switch
    {
        CombinedTextKey.CommonGpsCode => "GPS",
        CombinedTextKey.GnssGlonass => "GLONASS",
        CombinedTextKey.CommonGalileo => "Galileo",
        CombinedTextKey.GnssBeidou => "BeiDou",
        _ => key.ToString()
    };
}
