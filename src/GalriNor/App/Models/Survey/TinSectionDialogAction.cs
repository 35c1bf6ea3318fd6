/*
 * Lists the TIN section dialog actions across picking, sections, profiles and export. Back is
 * value 0, so it is the default.
 */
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
    Close,
    PickSectionLine,
    SelectObject,
    PickAlignment,
    GenerateSections,
    UseSection,
    CreateCadDrawings,
    PickProfileAlignment,
    Generate,
    LoadSaved,
    MultipleAlignment,
    OneStation,
    Profile,
    ProfileAlignment,
    SingleAlignment
}
