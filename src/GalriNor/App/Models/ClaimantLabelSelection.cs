/*
 * Declares the claimant label parcel kinds and the actions the claimant label dialog can return.
 */
namespace GalriNor.App.Models;

public enum ClaimantLabelParcelType
{
    Interior,
    Corner,
    ResultantLot,
    MotherLot,
    Boundary,
    Lot,
    PolylineParcel
}

public enum ClaimantLabelDialogAction
{
    Select,
    Cancel,
    Return,
    Apply,
    Get,
    Preview
}
