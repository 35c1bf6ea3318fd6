namespace ParcelImport;

/// <summary>
/// XData application name of the parcel metadata that ParcelLotEditor writes.
/// </summary>
public static class ScEntityMetadataRules
{
    public static string XDataNamespace => Localization.StringTable.bLc();
}
