namespace Geometry;

/// <summary>
/// Layer names of the standard parcel and label layers.
/// </summary>
public static class ScStandardCadLayerManager
{
    public const string MarcLots = "MarcLots";
    public const string MarcParcelPolys = "MarcParcelPolys";
    public const string ParcelLabels = "ParcelLabels";
}
