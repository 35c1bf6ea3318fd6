namespace Subdivision;

/// <summary>
/// Data Model for Calculation Summary
/// </summary>
public sealed record SubdivisionLayout(
    string GrossArea,
    string HousingType,
    string NumberOfLots,
    string AverageLotSize,
    string DwellingUnits,
    string Density,
    string Regulation,
    string RequiredParks,
    string RequiredParksPercent,
    string RequiredCommunity,
    string RequiredCommunityPercent,
    string RequiredOpenSpace,
    string RequiredOpenSpacePercent,
    string RequiredRoads,
    string RequiredRoadsPercent,
    string RequiredTotal,
    string RequiredTotalPercent,
    string RequiredSaleable,
    string RequiredSaleablePercent,
    string ActualRoadLot,
    string ActualAlley,
    string ActualNonSaleable,
    string ComplianceStatus,
    string Difference,
    string InterconnectingRoad,
    string MajorRoad,
    string MinorRoad,
    string Alley,
    string MaxBlockNoAlley,
    string MaxBlockWithAlley,
    string MaxRowHouse,
    string MaxAlleyLength
);
