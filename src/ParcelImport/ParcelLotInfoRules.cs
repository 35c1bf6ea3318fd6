namespace ParcelImport;

/// <summary>
/// Keys and formats of the lot information that ParcelLotEditor writes to the drawing's sidecar data.
/// </summary>
public static class ParcelLotInfoRules
{
    /// <summary>
    /// At most three decimals, trailing zeros dropped: 12.34567 gives "12.346", 12.5 gives "12.5",
    /// 12.0 gives "12".
    /// </summary>
    public const string AreaFormat = "0.###";
    public const string KeyBlockNo = "KeyBlockNo";
    public const string KeyClaimant = "KeyClaimant";
    public const string KeyEntityId = "KeyEntityId";
    public const string KeyHandle = "KeyHandle";
    public const string KeyLastUpdate = "KeyLastUpdate";
    public const string KeyLayerName = "KeyLayerName";
    public const string KeyLotNo = "KeyLotNo";
    public const string KeyLotNumber = "KeyLotNumber";
    public const string KeyScArea = "KeyScArea";
    public const string KeyScBlockNumber = "KeyScBlockNumber";
    public const string KeyScClaimant = "KeyScClaimant";
    public const string KeyScFeatureClass = "KeyScFeatureClass";
    public const string KeyScIFeatureClass = "KeyScIFeatureClass";
    public const string KeyScLayerName = "KeyScLayerName";
    public const string KeyScLotNumber = "KeyScLotNumber";
    public const string KeyScObjectCount = "KeyScObjectCount";
    public const string KeyScPriorityNo = "KeyScPriorityNo";
    public const string KeyValueDataSection = "KeyValueDataSection";
    public const string KeyXDataApplication = "KeyXDataApplication";
    /// <summary>
    /// "O" is the .NET round-trip pattern: it keeps the fractional seconds and the offset or kind,
    /// so the text parses back to the same value.
    /// </summary>
    public const string LastUpdateFormat = "O";
    /// <summary>
    /// A property evaluated on every read, not a constant, so it cannot appear where a compile-time
    /// constant is required, such as a case label or attribute argument.
    /// </summary>
    public static string NodApplicationName => Localization.StringTable.ZU();
    public const string NodSectionMultiLeasing = "NodSectionMultiLeasing";
    public const string NodSectionParceles = "NodSectionParceles";
    public const string NodSectionParcels = "NodSectionParcels";
    public const string ValueCadLot = "ValueCadLot";
}
