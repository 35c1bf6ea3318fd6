namespace GalriNor.App.Models.Survey;

public enum TinSectionDialogAction
{
    Back,
    PickAlign,
    SelectAlign,
    PickPoints,
    SelectPoints,
    Export,
    Import,
    Create,
    ViewProfile,
    Close
}
