namespace LicenseGuard;

/// <summary>
/// Keys, layer names and tags of the parcel records that ParcelSurveyService keeps in the drawing's sidecar data.
/// </summary>
public static class ParcelKeys
{
    public const string AdfnLotArea = "AdfnLotArea";
    public const string AdfnLotNo = "AdfnLotNo";
    public const string AdfnLotNoTag = "AdfnLotNoTag";
    /// <summary>
    /// This is read from LotInfoContract on each access, so it cannot be used where a constant is
    /// required.
    /// </summary>
    public static string App => ParcelImport.LotInfoContract.LegacyApplicationName;
    /// <summary>
    /// This is a literal key, separate from App, which holds the legacy application name.
    /// </summary>
    public const string Application = "Application";
    public const string Area = "Area";
    public const string Block = "Block";
    public const string BlockLayer = "BlockLayer";
    public const string BlockNumber = "BlockNumber";
    public const string BlockNumberProperty = "BlockNumberProperty";
    public const string BlockProperty = "BlockProperty";
    public const string BlockTag = "BlockTag";
    /// <summary>
    /// This is a single hyphen-minus, character code 45.
    /// </summary>
    public const string Char45 = "-";
    public const string Claimant = "Claimant";
    public const string ClaimLayer = "ClaimLayer";
    /// <summary>
    /// This holds two quote characters, unlike QuoteChar's one.
    /// </summary>
    public const string DoubleQuoteChar = "\"\"";
    public const string Handle = "Handle";
    public const string HektarAmount = "HektarAmount";
    public const string Id = "Id";
    public const string Layer = "Layer";
    public const string LayerProperty = "LayerProperty";
    public const string Lot = "Lot";
    public const string LotCapital = "LotCapital";
    public const string LotCapitalTag = "LotCapitalTag";
    public const string LotLayer = "LotLayer";
    public const string LotPrefix = "LotPrefix";
    public const string LotTag = "LotTag";
    public const string Name = "Name";
    /// <summary>
    /// This comes from the string table on each access, not a literal like the keys around it.
    /// </summary>
    public static string NodApplicationName => Localization.StringTable.ZU();
    public const string ObjectCount = "ObjectCount";
    public const string ParcelApp = "ParcelApp";
    public const string ParcelAppTag = "ParcelAppTag";
    public const string ParcelBoundaryLayer = "ParcelBoundaryLayer";
    public const string ParcelDatabase = "ParcelDatabase";
    public const string ParcelLayer = "ParcelLayer";
    public const string ParcelLayerProperty = "ParcelLayerProperty";
    public const string ParcelNo = "ParcelNo";
    public const string Parcels = "Parcels";
    public const string ParcelsTag = "ParcelsTag";
    public const string PriorityNumber = "PriorityNumber";
    public const string QuoteChar = "\"";
    public const string Saved = "Saved";
    public const string SavedAtUtc = "SavedAtUtc";
    public const string SelectedRowCount = "SelectedRowCount";
    public const string SnapshotSavedAtUtc = "SnapshotSavedAtUtc";
    public const string SubdivisionLayer = "SubdivisionLayer";
    public const string SurveyLayer = "SurveyLayer";
    /// <summary>
    /// This matches bool.TrueString, the text that true.ToString() gives.
    /// </summary>
    public const string True = "True";
}
