namespace ParcelImport;

/// <summary>
/// Line type names of the lines the parcel partition draws.
/// </summary>
public static class DrawingLinetypeNames
{
    public const string Continuous = "Continuous";
}
