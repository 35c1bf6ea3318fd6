namespace Geometry;

/// <summary>
/// Prefixes of the parcel size values that corner labels carry.
/// </summary>
public static class ScCornerLabelHelper
{
    public const string ExplicitParcelSizePrefix = "ExplicitParcelSize:";
    public const string ParcelSizePrefix = "ParcelSize:";
}
