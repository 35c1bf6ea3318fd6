/*
 * Lists file picker outcomes and targets. Directory is an alias of Folder, so the two compare
 * equal.
 */
namespace GalriNor.App.Models;

public enum FilePickerSelectionKind
{
    Selected,
    Cancelled,
    Any,
    File,
    Folder,
    Directory = Folder
}
