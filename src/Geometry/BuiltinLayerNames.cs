namespace Geometry;

/// <summary>
/// Layer names of the parcel number and area labels and of the road and alley lots.
/// </summary>
public static class BuiltinLayerNames
{
    public const string Alley = "Alley";
    public const string AreaLabel = "AreaLabel";
    public static string Parcel => Localization.StringTable.Wz();
    public const string Road = "Road";
}
