namespace ParcelImport;

/// <summary>
/// Messages of the lot information tools.
/// </summary>
public static class LotInfoMessageCatalog
{
    public const string LwSingleShotClosedPolylineRequired = "LwSingleShotClosedPolylineRequired";
}
