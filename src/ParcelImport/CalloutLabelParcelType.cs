/*
 * Holds string constants for parcel-related labels plus ParcelSide, numbered explicitly 0 to 3.
 * Every constant's text equals its member name except CornerMotherLot, CornerResultantLot and
 * TempBoundary. Code that compares text must therefore use the constants' values, not their names.
 */
namespace ParcelImport;

public static class ParcelLabels
{
    public const string Parcel = "Parcel";
    public const string MotherLot = "MotherLot";
    public const string ResultantLot = "ResultantLot";
    public const string ConsolidationBoundary = "ConsolidationBoundary";
    public const string RoadLot = "RoadLot";
    public const string Alley = "Alley";
    public const string Easement = "Easement";
    public const string TieLine = "TieLine";
    public const string ConstructionLine = "ConstructionLine";
    public const string TempLine = "TempLine";
    public const string Boundary = "Boundary";
    public const string TitleBlock = "TitleBlock";
    public const string AdjoiningParcelLine = "AdjoiningParcelLine";
    public const string AdjoiningParcelNo = "AdjoiningParcelNo";
    public const string Claimant = "Claimant";
    public const string Area = "Area";
    public const string CornerMon = "CornerMon";
    public const string CornerNo = "CornerNo";
    /// <summary>
    /// The value carries a Corno_ prefix instead of the member name; CornerResultantLot below
    /// follows the same pattern.
    /// </summary>
    public const string CornerMotherLot = "Corno_MotherLot";
    public const string CornerResultantLot = "Corno_ResultantLot";
    public const string ParcelNo = "ParcelNo";
    public const string LotPolygon = "LotPolygon";
    /// <summary>
    /// The value starts with a lowercase t, so a case-sensitive comparison with TempBoundary
    /// spelled as the member name will not match.
    /// </summary>
    public const string TempBoundary = "tempBoundary";
    public const string SubLine = "SubLine";
}

public enum ParcelSide
{
    Left = 0,
    Right = 1,
    Front = 2,
    Rear = 3,
}
