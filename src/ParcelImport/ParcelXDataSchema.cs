namespace ParcelImport;

/// <summary>
/// Field names and schema version of the partition record kept on a partitioned parcel.
/// </summary>
public static class ParcelXDataSchema
{
    /// <summary>
    /// Stored as text in FieldSchemaVersion; keep it a string so a record read back compares with
    /// it as text.
    /// </summary>
    public const string CurrentVersion = "1";
    public const string FieldAdjustmentAddsArea = "FieldAdjustmentAddsArea";
    public const string FieldAdjustmentArea = "FieldAdjustmentArea";
    public const string FieldAreaPerPortion = "FieldAreaPerPortion";
    public const string FieldNumberOfPortions = "FieldNumberOfPortions";
    public const string FieldPartitionComplexDirection = "FieldPartitionComplexDirection";
    public const string FieldPartitionComplexMethod = "FieldPartitionComplexMethod";
    public const string FieldPartitionDirection = "FieldPartitionDirection";
    public const string FieldPartitionMode = "FieldPartitionMode";
    public const string FieldPartitionOperation = "FieldPartitionOperation";
    public const string FieldPartitionTimestampUtc = "FieldPartitionTimestampUtc";
    public const string FieldSchemaVersion = "FieldSchemaVersion";
    public const string FieldSourceAdjustmentArea = "FieldSourceAdjustmentArea";
    public const string FieldSourceParcelHandle = "FieldSourceParcelHandle";
    public const string FieldSourceParcelId = "FieldSourceParcelId";
    public const string FieldSourceTargetArea = "FieldSourceTargetArea";
}
