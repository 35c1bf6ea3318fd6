namespace GalriNor.App.Models;

/// <summary>
/// Outcome of asking about unsaved changes before a destructive
/// action (open another project, create a new one,
/// or close the app).
/// </summary>
public enum SaveChangesChoice
{
    Save,
    DontSave,
    Cancel,
    Yes,
    Discard,
    DoNotSave
}
