/*
 * Holds the close, migrate or cancel outcome of the lot description dialog.
 */
namespace GalriNor.App.Models.Survey;

public enum LotDescriptionDialogAction
{
    Close,
    Migrate,
    Cancel
}
