namespace ParcelImport;

/// <summary>
/// Keys of the drawing header preferences.
/// </summary>
public static class NodHeaderConstants
{
    public const string UnitPrecision = "UnitPrecision";
}
