namespace ParcelImport;

/// <summary>
/// XData application name of the parcel metadata that ParcelLotEditor writes.
/// </summary>
public static class ScEntityMetadataRules
{
    public const string XDataNamespace = "XDataNamespace";
}
