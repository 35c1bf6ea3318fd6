namespace GalriNor.App.Services.Setout;

/// <summary>
/// Keys of the setout-point export record kept in the drawing's sidecar data.
/// </summary>
public static class ExportSetoutPointsSidecarKeys
{
    /// <summary>
    /// Each key is the literal name stored in the sidecar record, so renaming a value here leaves
    /// records already written under the old name unread.
    /// </summary>
    public const string Consumer = "Consumer";
    public const string ConsumerValue = "ConsumerValue";
    public const string CoordinateStatus = "CoordinateStatus";
    public const string CoordinateStatusValue = "CoordinateStatusValue";
    public const string DecimalPlaces = "DecimalPlaces";
    public const string EndPoint = "EndPoint";
    public const string ExportMode = "ExportMode";
    public const string ExportedAtUtc = "ExportedAtUtc";
    public const string LastRuleSet = "LastRuleSet";
    public const string OpenOutputFolder = "OpenOutputFolder";
    public const string OpenWithEditorOnSave = "OpenWithEditorOnSave";
    public const string OutputDirectory = "OutputDirectory";
    public const string OutputFilePath = "OutputFilePath";
    public const string RevealOutputFolder = "RevealOutputFolder";
    public const string StartPoint = "StartPoint";
    public const string UpdateSidecarPointLabels = "UpdateSidecarPointLabels";
}
