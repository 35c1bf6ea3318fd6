/*
 * Five parcel kinds for callout labels, with ResultantLot first at zero.
 */
namespace GalriNor.App.Models;

public enum CalloutLabelParcelType
{
    ResultantLot,
    MotherLot,
    BlockLot,
    RoadLot,
    Alley
}
