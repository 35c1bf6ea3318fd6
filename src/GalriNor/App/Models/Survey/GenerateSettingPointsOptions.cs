/*
 * Declares the methods and dialog actions for generating setting points.
 */
namespace GalriNor.App.Models.Survey;

public enum GenerateSettingPointsMethod
{
    NearestFromTraverseStation,
    ManualSelection
}

public enum GenerateSettingPointsDialogAction
{
    Generate,
    Cancel,
    Clear,
    Ok,
    Output
}
