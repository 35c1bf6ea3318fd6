namespace ParcelImport;

/// <summary>
/// Layer names of the parcel, pin and land comment entities that ParcelLotEditor works on.
/// </summary>
public static class CadDocumentLayerService
{
    public const string LandCommentCalcLayer = "LandCommentCalcLayer";
    public const string LandCommentDisplayLayer = "LandCommentDisplayLayer";
    public const string LandCommentLayer = "LandCommentLayer";
    public const string LandCommentLeaderLayer = "LandCommentLeaderLayer";
    public const string ParcelLayer = "ParcelLayer";
    public const string PinLayer = "PinLayer";
}
