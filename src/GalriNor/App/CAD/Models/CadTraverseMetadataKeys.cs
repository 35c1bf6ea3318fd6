namespace GalriNor.App.CAD.Models;

/// <summary>
/// Keys of the traverse record kept in the drawing's sidecar data.
/// </summary>
public static class CadTraverseMetadataKeys
{
    /// <summary>
    /// Each value is the key text stored in the record. The strings, not the constant names, have
    /// to stay fixed, or fields in records already saved are no longer found.
    /// </summary>
    public const string AdjustmentMethod = "AdjustmentMethod";
    public const string AppName = "AppName";
    public const string BackSightEasting = "BackSightEasting";
    public const string BackSightEastingPrimary = "BackSightEastingPrimary";
    public const string BackSightNorthing = "BackSightNorthing";
    public const string BackSightNorthingPrimary = "BackSightNorthingPrimary";
    public const string DialogAction = "DialogAction";
    public const string DialogResult = "DialogResult";
    public const string ErrorEasting = "ErrorEasting";
    public const string ErrorNorthing = "ErrorNorthing";
    public const string FieldMethod = "FieldMethod";
    public const string InsertionScale = "InsertionScale";
    public const string IntersectionResult = "IntersectionResult";
    public const string LastUpdated = "LastUpdated";
    public const string LinearError = "LinearError";
    public const string LoopNumber = "LoopNumber";
    public const string ModelNode = "ModelNode";
    public const string ObservationOffsetAction = "ObservationOffsetAction";
    public const string RegisteredApplication = "RegisteredApplication";
    public const string RowCount = "RowCount";
    /// <summary>
    /// The row keys are kept as a prefix and separate suffixes. How they combine into a stored key
    /// is decided by the code that reads and writes them.
    /// </summary>
    public const string RowPrefix = "RowPrefix";
    public const string RowSuffixAzimuth = "RowSuffixAzimuth";
    public const string RowSuffixDistance = "RowSuffixDistance";
    public const string RowSuffixEasting = "RowSuffixEasting";
    public const string RowSuffixNorthing = "RowSuffixNorthing";
    public const string RowSuffixStationObserved = "RowSuffixStationObserved";
    public const string RowSuffixStationOccupied = "RowSuffixStationOccupied";
    public const string SetoutMethod = "SetoutMethod";
    public const string StartingEasting = "StartingEasting";
    public const string StartingNorthing = "StartingNorthing";
    public const string StartingTraverseNumber = "StartingTraverseNumber";
    public const string TotalLength = "TotalLength";
    /// <summary>
    /// LastUpdated and UpdatedUtc are separate keys, so a value stored under one is not found by a
    /// read of the other.
    /// </summary>
    public const string UpdatedUtc = "UpdatedUtc";
    public const string WorkbookType = "WorkbookType";
}
