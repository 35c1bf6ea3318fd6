namespace ParcelImport;

/// <summary>
/// Layer names and fallback values of the deed and land lot information that LotInfoBuilder reads.
/// </summary>
public static class DeedLandConstants
{
    public const string DefaultClaimantFallback = "";
    public const string DefaultSimpleLotNumber = "1";
    public const string LayerBoundary = "LayerBoundary";
    public const string LayerLabel = "LayerLabel";
    public const string LayerMarking = "LayerMarking";
    public const string LayerOnLineToLineInside = "LayerOnLineToLineInside";
    public const string LayerOnLineToLineOutside = "LayerOnLineToLineOutside";
    public const string LayerOnLineToPoint = "LayerOnLineToPoint";
}
