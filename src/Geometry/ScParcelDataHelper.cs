namespace Geometry;

/// <summary>
/// Prefixes of the link values that tie a parcel label to its parcel.
/// </summary>
public static class ScParcelDataHelper
{
    public const string LinkPrefix = "Link:";
    public const string LotLinkPrefix = "LotLink:";
    public const string ParcelLinkPrefix = "ParcelLink:";
}
