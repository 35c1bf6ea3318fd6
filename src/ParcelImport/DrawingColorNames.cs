namespace ParcelImport;

/// <summary>
/// Colours of the lines the parcel partition draws.
/// </summary>
public static class DrawingColorNames
{
    public const string LotLine = "7 White";
}
