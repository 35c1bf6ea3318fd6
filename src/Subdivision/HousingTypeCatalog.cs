/*
 * Builds a ComplianceResult from the gross area, counts and housing category, and holds the
 * percentage rules for the required parks, community facility, open space and road areas.
 * CreatePlan may first derive the lot count from the average lot size, then maps the category to a
 * regulation type and fills the required areas using the density the result computes. The other
 * methods classify a lot size and convert categories to and from StringTable labels.
 */
using System;
using App.LotAdjustment;
using System.Collections.Generic;
using Collections;
using Localization;

namespace Subdivision;

public sealed class HousingTypeCatalog
{
    public static readonly IReadOnlyList<string> HousingTypeLabels = new ArrayReadOnlyList<string>(new string[]
    {
        StringTable.CachedString12912(),
        StringTable.CachedString12913(),
        StringTable.CachedString12914()
    });

    public ComplianceResult CreatePlan(
        double grossAreaHectares,
        int lotCount,
        int dwellingUnits,
        SubdivisionHousingCategory housingType,
        LotCountInputMethod inputMethod,
        double averageLotSize)
    {
        // With the FirstAlt input method and a positive average lot size, the lot count passed in
        // is replaced by one derived from the area. The reserved share is 30% for category First
        // and 25% otherwise.
        if (inputMethod == LotCountInputMethod.FirstAlt && averageLotSize > 0)
        {
            double buffer = housingType == SubdivisionHousingCategory.First ? 0.30 : 0.25;
            lotCount = CalculateLotCount(grossAreaHectares * 10000.0, averageLotSize, buffer);
        }

        // The result is filled in before the area calls below because they read its GrossAreaSqm
        // and Density. Only category First maps to First regulation; FirstAlt and Second both map
        // to FirstAlt.
        var info = new ComplianceResult
        {
            GrossAreaHectares = grossAreaHectares,
            NumberOfLots = lotCount,
            NumberOfDwellingUnits = dwellingUnits,
            AverageLotSizeSqm = averageLotSize,
            InputMethod = inputMethod,
            HousingType = housingType,
            RegulationType = housingType == SubdivisionHousingCategory.First ? SubdivisionRegulationType.First : SubdivisionRegulationType.FirstAlt
        };

        // Calculate areas
        info.RequiredParksPlaygroundSqm = CalculateParksPlaygroundSqm(info.GrossAreaSqm, info.Density, info.RegulationType);
        info.RequiredCommunityFacilitiesSqm = CalculateCommunityFacilitiesSqm(info.GrossAreaSqm, info.Density, info.RegulationType);
        info.RequiredOpenSpaceSqm = CalculateOpenSpaceSqm(info.GrossAreaSqm, info.RegulationType);
        info.EstimatedRoadAreaSqm = CalculateRoadAreaSqm(info.GrossAreaSqm, housingType);

        return info;
    }

    public int CalculateLotCount(double grossAreaSqm, double averageLotSizeSqm, double bufferPercent = 0.30)
    {
        if (averageLotSizeSqm <= 0) return 0;
        // The buffer share of the gross area is set aside before dividing, and the quotient is
        // floored. Example: 20,000 sqm, a 0.30 buffer and 100 sqm lots give 140.
        return (int)Math.Floor(grossAreaSqm * (1.0 - bufferPercent) / averageLotSizeSqm);
    }

    public double CalculateParksPlaygroundSqm(double grossAreaSqm, double density, SubdivisionRegulationType reg)
    {
        double percent;
        if (reg == SubdivisionRegulationType.First)
        {
            // First regulation steps at densities 20 and 65, giving 3.5%, 7% or 9% of gross.
            if (density <= 20) percent = 3.5;
            else if (density <= 65) percent = 7.0;
            else percent = 9.0;
        }
        else
        {
            // Above 225, one point is added for each started 10 units. Example: density 240 gives
            // 9 + ceil(1.5) = 11%.
            if (density <= 150) percent = 3.5;
            else if (density <= 160) percent = 4.0;
            else if (density <= 175) percent = 5.0;
            else if (density <= 200) percent = 6.0;
            else if (density <= 225) percent = 7.0;
            else percent = 9.0 + Math.Ceiling((density - 225.0) / 10.0);
        }

        double area = grossAreaSqm * (percent / 100.0);
        // FirstAlt regulation never returns less than 100 sqm. Example: 2,000 sqm at 3.5% is 70
        // and is raised to 100.
        if (reg == SubdivisionRegulationType.FirstAlt && area < 100) return 100;
        return area;
    }

    public double CalculateCommunityFacilitiesSqm(double grossAreaSqm, double density, SubdivisionRegulationType reg)
    {
        // Only FirstAlt regulation requires these areas, at 1%, 1.5% or 2% of gross as density
        // passes 150 and 225.
        if (reg != SubdivisionRegulationType.FirstAlt) return 0;

        double percent;
        if (density <= 150) percent = 1.0;
        else if (density <= 225) percent = 1.5;
        else percent = 2.0;

        return grossAreaSqm * (percent / 100.0);
    }

    public double CalculateOpenSpaceSqm(double grossAreaSqm, SubdivisionRegulationType reg)
    {
        if (reg != SubdivisionRegulationType.First) return 0;
        return grossAreaSqm * 0.30;
    }

    public double CalculateRoadAreaSqm(double grossAreaSqm, SubdivisionHousingCategory housingType)
    {
        double percent;
        switch (housingType)
        {
            case SubdivisionHousingCategory.First:
                percent = 0.15;
                break;
            case SubdivisionHousingCategory.FirstAlt:
                percent = 0.18;
                break;
            case SubdivisionHousingCategory.Second:
                percent = 0.20;
                break;
            // Any category outside the three named values uses the same 15% as First.
            default:
                percent = 0.15;
                break;
        }

        return grossAreaSqm * percent;
    }

    public SubdivisionHousingCategory ClassifyHousingType(double averageLotSizeSqm)
    {
        // The thresholds are inclusive: 20 sqm is First and 65 sqm is FirstAlt.
        if (averageLotSizeSqm <= 20) return SubdivisionHousingCategory.First;
        if (averageLotSizeSqm <= 65) return SubdivisionHousingCategory.FirstAlt;
        return SubdivisionHousingCategory.Second;
    }

    public string GetHousingTypeLabel(SubdivisionHousingCategory type)
    {
        // Labels are found by position in HousingTypeLabels, and an unlisted category yields an
        // empty string.
        return type switch
        {
            SubdivisionHousingCategory.First => HousingTypeLabels[0],
            SubdivisionHousingCategory.FirstAlt => HousingTypeLabels[1],
            SubdivisionHousingCategory.Second => HousingTypeLabels[2],
            _ => string.Empty
        };
    }

    public SubdivisionHousingCategory ParseHousingType(string? s)
    {
        // Null is treated as an empty string. The prefixes are tested case-insensitively in order,
        // the first match wins, and input that matches neither returns First.
        string val = s ?? string.Empty;
        if (val.StartsWith(StringTable.CachedString12910(), StringComparison.OrdinalIgnoreCase)) return SubdivisionHousingCategory.FirstAlt;
        if (val.StartsWith(StringTable.CachedString12911(), StringComparison.OrdinalIgnoreCase)) return SubdivisionHousingCategory.Second;
        return SubdivisionHousingCategory.First;
    }
}
