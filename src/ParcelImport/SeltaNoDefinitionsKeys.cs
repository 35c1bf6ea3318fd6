namespace ParcelImport;

/// <summary>
/// Keys of the lot definition rows that LotInfoBuilder writes to the drawing's sidecar data.
/// </summary>
public static class SeltaNoDefinitionsKeys
{
    public const string Area = "Area";
    /// <summary>
    /// The same pattern as ParcelLotInfoRules.AreaFormat: 1234.5 gives "1234.5", 0.12345 gives
    /// "0.123".
    /// </summary>
    public const string AreaFormat = "0.###";
    public const string BlockNumber = "BlockNumber";
    public const string BlockNumberCamel = "BlockNumberCamel";
    public const string Claimant = "Claimant";
    public const string EntityId = "EntityId";
    public const string Handle = "Handle";
    public const string LastUpdatedUtc = "LastUpdatedUtc";
    public const string LayerName = "LayerName";
    public const string LotData = "LotData";
    public const string LotInfo = "LotInfo";
    public const string LotNumber = "LotNumber";
    public const string LotNumberCamel = "LotNumberCamel";
    public const string ObjectCount = "ObjectCount";
    public const string ParcelDefinitions = "ParcelDefinitions";
    public const string ParcelLayer = "ParcelLayer";
    public const string PriorityNumber = "PriorityNumber";
    public const string Procedure = "Procedure";
    public const string SchemaVersion = "SchemaVersion";
    public const string SchemaVersionCamel = "SchemaVersionCamel";
    /// <summary>
    /// Equal to ParcelXDataSchema.CurrentVersion but a separate constant; changing one does not
    /// change the other.
    /// </summary>
    public const string SchemaVersionValue = "1";
    public const string XdataApplication = "XdataApplication";
}
