namespace GalriNor.App.Models;

public enum ClaimantLabelParcelType
{
    Interior,
    Corner
}

public enum ClaimantLabelDialogAction
{
    Select,
    Cancel,
    Return
}
