namespace ParcelImport;

/// <summary>
/// Application name and value prefixes of the lot information XData that LotInfoBuilder reads.
/// </summary>
public static class LotInfoContract
{
    public const string AppTag = "AppTag";
    public const string BlockDefaultPrefix = "BlockDefaultPrefix";
    public const string BlockPrefix = "BlockPrefix";
    public const string BlockSimplePrefix = "BlockSimplePrefix";
    public static string LegacyApplicationName => Localization.StringTable.bLc();
    public const string LegacyLotNumberPrefix = "LegacyLotNumberPrefix";
    public const string ParcelProcedurePrefix = "ParcelProcedurePrefix";
    public const string ParcelProcPrefix = "ParcelProcPrefix";
    public const string ProcPrefix = "ProcPrefix";
    // The prefix ParcelSurveyService stores the block value under, so the block written there is read back here.
    public static string ProcXDataPrefix => Localization.StringTable.CachedText12326();
}
