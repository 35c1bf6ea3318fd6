namespace GalriNor.App.Models.Report;

/// <summary>
/// Values stored for a traverse conversion.
/// </summary>
public static class TraverseConversionValues
{
    public const string Mode = "Mode";
    public const string SourceFormat = "SourceFormat";
    public const string SourceType = "SourceType";
    public const string TargetFormat = "TargetFormat";
    public const string TargetType = "TargetType";
}
