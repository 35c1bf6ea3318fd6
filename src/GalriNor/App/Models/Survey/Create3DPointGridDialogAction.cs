/*
 * Lists the results of the 3D point grid dialog. Create is the default.
 */
namespace GalriNor.App.Models.Survey;

public enum Create3DPointGridDialogAction
{
    Create,
    Cancel,
    Close,
    Save
}
