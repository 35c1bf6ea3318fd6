namespace GalriNor.App.Models;

public enum FilePickerSelectionKind
{
    Selected,
    Cancelled
}
