namespace GalriNor.App.ViewModels;

public enum EditLotInfoDialogAction
{
    Save,
    Cancel
}

public enum LotInfoDialogAction
{
    Close,
    Edit
}

public enum LotInfoTextPickTarget
{
    LotNumber,
    Claimant
}
