/*
 * Lists the results the import file dialog can return.
 */
namespace GalriNor.App.Models.Parcel;

public enum ImportFileDialogAction
{
    Select,
    Cancel,
    Ok
}
