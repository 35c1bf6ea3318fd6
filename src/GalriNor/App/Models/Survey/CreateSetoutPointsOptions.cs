/*
 * Declares the creation methods and dialog results for creating setout points.
 */
namespace GalriNor.App.Models.Survey;

public enum CreateSetoutPointsCreationMethod
{
    PickPoints,
    SelectObjects
}

public enum CreateSetoutPointsDialogAction
{
    Create,
    Cancel
}
