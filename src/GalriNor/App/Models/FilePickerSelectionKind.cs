namespace GalriNor.App.Models;

public enum FilePickerSelectionKind
{
    Selected,
    Cancelled,
    Any,
    Directory,
    File,
    Folder
}
