/*
 * Lists the actions the raindrop dialog can return. Close is the default.
 */
namespace GalriNor.App.Models.Survey;

public enum RaindropDialogAction
{
    Close,
    InitiatePoint,
    Cancel,
    Run
}
