/*
 * Data shapes for a GNSS network map preview, holding no logic beyond defaults. They cover
 * stations with raw, projected, adjusted and geographic coordinates, and baselines between named
 * stations with solution quality figures. They also cover the extent used to fit the map and
 * simple title/value/detail cards. String properties start empty rather than null.
 * GnssWorkspaceTabs maps an integer tab selection, clamped into 0 to 13, to a localized title.
 */
using System.Text.Json.Serialization;

namespace GalriNor.App.Models.Gnss;

public sealed class GnssMapStationPoint
{
    public string StationName { get; set; } = string.Empty;

    public string StationType { get; set; } = string.Empty;

    /// <summary>
    /// Serialized as the enum member's name rather than its number. A station whose role is never
    /// set starts as UnknownControl.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GnssStationRole Role { get; set; } = GnssStationRole.UnknownControl;

    public string CoordinateStatus { get; set; } = string.Empty;

    public double Easting { get; set; }

    public double Northing { get; set; }

    /// <summary>
    /// These pairs can be null, unlike Easting and Northing, which always hold a number (0 if never
    /// set).
    /// </summary>
    public double? ProjectedEasting { get; set; }

    public double? ProjectedNorthing { get; set; }

    public double? AdjustedEasting { get; set; }

    public double? AdjustedNorthing { get; set; }

    public double? Latitude { get; set; }

    public double? Longitude { get; set; }

    public bool IsKnownControl { get; set; }

    public string Tooltip { get; set; } = string.Empty;
}

public sealed class GnssMapBaselineLine
{
    public string BaselineId { get; set; } = string.Empty;

    public string FromStationName { get; set; } = string.Empty;

    public string ToStationName { get; set; } = string.Empty;

    /// <summary>
    /// Endpoint coordinates are nullable, so a baseline can carry station names without positions.
    /// DistanceMeters is a separate value and is not computed from these coordinates here.
    /// </summary>
    public double? FromEasting { get; set; }

    public double? FromNorthing { get; set; }

    public double? ToEasting { get; set; }

    public double? ToNorthing { get; set; }

    public double DistanceMeters { get; set; }

    /// <summary>
    /// Starts as "Unknown" rather than empty, unlike the other string properties.
    /// </summary>
    public string SolutionStatus { get; set; } = "Unknown";

    public double? Rms { get; set; }

    public double? Ratio { get; set; }

    public string Tooltip { get; set; } = string.Empty;
}

/// <summary>
/// Every field is independently settable. Nothing in this class derives Width, Height, the centre
/// or Scale from the min and max values.
/// </summary>
public sealed class GnssVisualFitBounds
{
    public double MinEasting { get; set; }

    public double MaxEasting { get; set; }

    public double MinNorthing { get; set; }

    public double MaxNorthing { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }

    public double CenterEasting { get; set; }

    public double CenterNorthing { get; set; }

    public double Scale { get; set; }

    public int StationCount { get; set; }

    public int BaselineCount { get; set; }

    public bool IsLargeNetworkExtent { get; set; }

    public string Warning { get; set; } = string.Empty;
}

public sealed class GnssDashboardCard
{
    public string Title { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public string Detail { get; set; } = string.Empty;
}

public static class GnssWorkspaceTabs
{
    public const int TabIndex0 = 0;
    public const int TabIndex1 = 1;
    public const int TabIndex2 = 2;
    public const int TabIndex3 = 3;
    public const int TabIndex4 = 4;
    public const int TabIndex5 = 5;
    public const int TabIndex6 = 6;
    public const int TabIndex7 = 7;
    public const int TabIndex8 = 8;
    public const int TabIndex9 = 9;
    public const int TabIndex10 = 10;
    public const int TabIndex11 = 11;
    public const int TabIndex12 = 12;
    public const int TabIndex13 = 13;

    /// <summary>
    /// Out-of-range selections move to the nearest end, so -1 becomes 0 and 20 becomes 13.
    /// </summary>
    public static int ClampTabIndex(int selectedTab)
    {
        return Math.Clamp(selectedTab, TabIndex0, TabIndex13);
    }

    /// <summary>
    /// Indices 0 and 13 use the same string lookup. Because the index is clamped first, the discard
    /// arm is never reached.
    /// </summary>
    public static string GetTabTitle(int selectedTab)
    {
        return ClampTabIndex(selectedTab) switch
        {
            TabIndex0 => global::Localization.StringTable.ayF(),
            TabIndex1 => global::Localization.StringTable.GetString16822(),
            TabIndex2 => global::Localization.StringTable.GetString16823(),
            TabIndex3 => global::Localization.StringTable.GetString16824(),
            TabIndex4 => global::Localization.StringTable.GetString16825(),
            TabIndex5 => global::Localization.StringTable.GetString16826(),
            TabIndex6 => global::Localization.StringTable.GetString16827(),
            TabIndex7 => global::Localization.StringTable.GetString16828(),
            TabIndex8 => global::Localization.StringTable.GetString16829(),
            TabIndex9 => global::Localization.StringTable.GetString16830(),
            TabIndex10 => global::Localization.StringTable.GetString16831(),
            TabIndex11 => global::Localization.StringTable.GetString16840(),
            TabIndex12 => global::Localization.StringTable.ayH(),
            TabIndex13 => global::Localization.StringTable.ayF(),
            _ => global::Localization.StringTable.ayF()
        };
    }
}
