namespace GalriNor.App.Models.Survey;

public enum CreateSetoutPointsCreationMethod
{
    PickPoints,
    SelectObjects,
    PickOnScreen
}

public enum CreateSetoutPointsDialogAction
{
    Create,
    Cancel
}
