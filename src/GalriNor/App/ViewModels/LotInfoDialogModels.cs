/*
 * Declares the actions of the lot info and edit lot info dialogs, and which text a pick fills.
 */
namespace GalriNor.App.ViewModels;

public enum EditLotInfoDialogAction
{
    Save,
    Cancel,
    Select,
    Update
}

public enum LotInfoDialogAction
{
    Close,
    Edit,
    Accept,
    PickText
}

public enum LotInfoTextPickTarget
{
    LotNumber,
    Claimant
}
