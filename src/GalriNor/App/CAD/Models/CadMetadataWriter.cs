namespace GalriNor.App.CAD.Models;

/// <summary>
/// Key names and the registered application name of the survey records written to the drawing's
/// sidecar data.
/// </summary>
public static class CadMetadataWriter
{
    public const string AppNameKey = "AppName";
    public const string ModelNodeKey = "ModelNode";
    public const string SettingPointAction = "SettingPointAction";
    public const string SettingPointCommand = "SettingPointCommand";
    public const string SettingPointUpdateKey = "SettingPointUpdate";
    public const string SurveyorToolsAppName = "SurveyorTools";

    // Picked coordinates are stored as plain round-trip numbers.
    public const string BriefcaseLatitudePrefix = "";
    public const string BriefcaseLongitudePrefix = "";
}
