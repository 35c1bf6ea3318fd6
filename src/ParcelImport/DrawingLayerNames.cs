namespace ParcelImport;

/// <summary>
/// Layer names of the lines the parcel partition draws.
/// </summary>
public static class DrawingLayerNames
{
    public const string LotLine = "LotLine";
}
