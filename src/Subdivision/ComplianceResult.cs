/*
 * Carries a subdivision's inputs and required areas, and derives density, percentages, the
 * saleable limit and compliance from them on every read. A caller sets the gross area, counts and
 * regulation type before the required areas, because density and every percent figure read those
 * fields. Compliance compares the actual road-lot, alley and non-saleable areas against the
 * required total.
 */
using System;
using App.LotAdjustment;

namespace Subdivision;

public sealed class ComplianceResult
{
    public double GrossAreaHectares { get; set; }

    public double GrossAreaSqm => GrossAreaHectares * 10000.0;

    public int NumberOfLots { get; set; }

    public int NumberOfDwellingUnits { get; set; }

    public double AverageLotSizeSqm { get; set; }

    public LotCountInputMethod InputMethod { get; set; }

    public SubdivisionHousingCategory HousingType { get; set; }

    public SubdivisionRegulationType RegulationType { get; set; }

    public double Density
    {
        get
        {
            if (GrossAreaHectares <= 0) return 0;
            // Dwelling units take precedence, and lots are counted only when units are zero or
            // negative. Example: 2 ha, 0 units and 50 lots give 25 per hectare.
            int count = NumberOfDwellingUnits > 0 ? NumberOfDwellingUnits : NumberOfLots;
            return count / GrossAreaHectares;
        }
    }

    public double RequiredParksPlaygroundSqm { get; set; }

    public double RequiredCommunityFacilitiesSqm { get; set; }

    public double RequiredOpenSpaceSqm { get; set; }

    public double EstimatedRoadAreaSqm { get; set; }

    public double ActualRoadLotAreaSqm { get; set; }

    public double ActualAlleyAreaSqm { get; set; }

    public double ActualNonSaleableAreaSqm { get; set; }

    public double TotalRequiredNonSaleableSqm
    {
        get
        {
            double total = RequiredParksPlaygroundSqm + RequiredCommunityFacilitiesSqm + EstimatedRoadAreaSqm;
            // Under First regulation the sum is raised to at least 30% of gross. Example: 20,000
            // sqm with parks 1,400 and road 3,000 sums to 4,400, but 6,000 is returned.
            return RegulationType == SubdivisionRegulationType.First
                ? Math.Max(total, GrossAreaSqm * 0.30)
                : total;
        }
    }

    public double MaximumSaleableSqm
    {
        get
        {
            // Under First regulation the saleable area is also capped at 70% of gross.
            return RegulationType == SubdivisionRegulationType.First
                ? Math.Min(GrossAreaSqm - TotalRequiredNonSaleableSqm, GrossAreaSqm * 0.70)
                : GrossAreaSqm - TotalRequiredNonSaleableSqm;
        }
    }

    public double ParksPlaygroundPercent => CalculatePercent(RequiredParksPlaygroundSqm);

    public double CommunityFacilitiesPercent => CalculatePercent(RequiredCommunityFacilitiesSqm);

    public double OpenSpacePercent => CalculatePercent(RequiredOpenSpaceSqm);

    public double RoadPercent => CalculatePercent(EstimatedRoadAreaSqm);

    public double NonSaleablePercent => CalculatePercent(TotalRequiredNonSaleableSqm);

    public double SaleablePercent => 100.0 - NonSaleablePercent;

    public double TotalActualNonSaleableSqm => ActualRoadLotAreaSqm + ActualAlleyAreaSqm + ActualNonSaleableAreaSqm;

    public bool IsCompliant => TotalActualNonSaleableSqm >= TotalRequiredNonSaleableSqm;

    public double DeficiencySqm => Math.Max(0.0, TotalRequiredNonSaleableSqm - TotalActualNonSaleableSqm);

    public double ExcessSqm => Math.Max(0.0, TotalActualNonSaleableSqm - TotalRequiredNonSaleableSqm);

    private double CalculatePercent(double area)
    {
        // A zero or negative gross area yields 0 instead of a division by zero, so every percent
        // property then reads 0 and SaleablePercent reads 100.
        if (GrossAreaSqm <= 0) return 0.0;
        return (area / GrossAreaSqm) * 100.0;
    }
}
