namespace GalriNor.App.CAD.Models;

/// <summary>
/// Keys of the setting-out record kept in the drawing's sidecar data.
/// </summary>
public static class CadSetoutMetadataKeys
{
    public const string AppName = "AppName";
    public const string DialogMethod = "DialogMethod";
    public const string ModelNode = "ModelNode";
    public const string Output = "Output";
    public const string RequestedOutput = "RequestedOutput";
    public const string SelectedSettingPointMethod = "SelectedSettingPointMethod";
    public const string SettingPointAction = "SettingPointAction";
    public const string SettingPointCommand = "SettingPointCommand";
    public const string WorkbookType = "WorkbookType";
}
