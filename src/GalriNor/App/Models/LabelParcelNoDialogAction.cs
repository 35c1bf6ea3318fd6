namespace GalriNor.App.Models;

public enum LabelParcelNoDialogAction
{
    Select,
    Cancel,
    Migrate
}
