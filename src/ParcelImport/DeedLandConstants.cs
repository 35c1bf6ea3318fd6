namespace ParcelImport;

/// <summary>
/// Layer names and fallback values of the deed and land lot information that LotInfoBuilder reads.
/// </summary>
public static class DeedLandConstants
{
    public const string DefaultClaimantFallback = "";
    public const string DefaultSimpleLotNumber = "1";
    public static string LayerBoundary => Localization.StringTable.jG();
    public static string LayerLabel => Localization.StringTable.jF();
    public static string LayerMarking => Localization.StringTable.jq();
    public static string LayerOnLineToLineInside => Localization.StringTable.jI();
    public static string LayerOnLineToLineOutside => Localization.StringTable.jJ();
    public static string LayerOnLineToPoint => Localization.StringTable.jH();
}
