/*
 * Lists the actions the CreateCornerMon dialog can report back.
 */
namespace GalriNor.App.Models;

public enum CreateCornerMonDialogAction
{
    Select,
    Cancel,
    Migrate,
    Preferences,
    Close,
    Ok,
    OpenScalePreferences
}
