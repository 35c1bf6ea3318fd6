/*
 * Holds the measured road-lot, alley and other non-saleable areas of a subdivision, and sums them
 * into combined and total figures.
 */
namespace Subdivision;

public sealed record class ActualAreas(
    double RoadLotAreaSqm,
    double AlleyAreaSqm,
    double NonSaleableAreaSqm,
    double ParkPlaygroundAreaSqm,
    double CommunityFacilitiesAreaSqm)
{
    public double CombinedNonSaleableAreaSqm => NonSaleableAreaSqm + ParkPlaygroundAreaSqm + CommunityFacilitiesAreaSqm;

    public double TotalActualNonSaleableSqm => RoadLotAreaSqm + AlleyAreaSqm + CombinedNonSaleableAreaSqm;
}
