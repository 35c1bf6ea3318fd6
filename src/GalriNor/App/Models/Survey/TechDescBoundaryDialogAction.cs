/*
 * Lists the actions the technical description boundary dialog can return. Close is the default.
 */
namespace GalriNor.App.Models.Survey;

public enum TechDescBoundaryDialogAction
{
    Close,
    SelectBoundary,
    PickVertices,
    ChooseMigration,
    BuildSurveyReticule,
    DrawBoundary,
    PickOnScreen,
    UseCurrentBoundary,
    ValidateSkeleton
}
