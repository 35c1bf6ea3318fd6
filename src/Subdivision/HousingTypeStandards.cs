/*
 * Groups road and pathway widths with block, row-house and alley length limits for a housing
 * category, and CreateDefault returns one fixed set of these values.
 */
using App.LotAdjustment;

namespace Subdivision;

public sealed record class HousingTypeStandards(
    double InterconnectingRoad,
    double MajorRoad,
    double CollectorRoad,
    double MinorRoad,
    double MotorCourt,
    double Pathwalk,
    double Alley,
    double MaxBlockLengthWithoutAlley,
    double MaxBlockLengthWithAlley,
    double MaxRowHouseLength,
    int MaxRowHouseUnits,
    double MaxAlleyPathwalkLength)
{
    /// <summary>
    /// Row houses are limited both by a length of 100 and by a count of 20 units. Blocks may run to
    /// 400 with an alley but only 250 without one.
    /// </summary>
    public static HousingTypeStandards CreateDefault(SubdivisionHousingCategory housingType)
    {
        return new HousingTypeStandards(
            InterconnectingRoad: 10.0,
            MajorRoad: 8.0,
            CollectorRoad: 8.0,
            MinorRoad: 6.5,
            MotorCourt: 6.0,
            Pathwalk: 3.0,
            Alley: 2.0,
            MaxBlockLengthWithoutAlley: 250.0,
            MaxBlockLengthWithAlley: 400.0,
            MaxRowHouseLength: 100.0,
            MaxRowHouseUnits: 20,
            MaxAlleyPathwalkLength: 60.0);
    }
}
