namespace GalriNor.App.Models;

public enum ClaimantLabelParcelType
{
    Interior,
    Corner,
    ResultantLot,
    MotherLot
}

public enum ClaimantLabelDialogAction
{
    Select,
    Cancel,
    Return,
    Apply,
    Get
}
