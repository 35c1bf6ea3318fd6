namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Block name and attribute tags of exported survey point blocks, read back when a command picks
/// such a block. Tags are compared ignoring case.
/// </summary>
internal static class SurveyPointExportService
{
    public const string DefaultBlockName = "SURVEY_POINT";
    public const string PointNumberAttributeTag = "POINT_NUMBER";
    public const string LegacyNameAttributeTag = "NAME";
    public const string ExplicitIdAttributeTag = "POINT_ID";
    public const string LegacyIdAttributeTag = "ID";
    public const string ExportPointIdAttributeTag = "PID";
    public const string ExportPointNumberAttributeTag = "PNO";
    public const string DescriptionAttributeTag = "DESCRIPTION";
    public const string CodeAttributeTag = "CODE";
    public const string ExportDescriptionAttributeTag = "DESC";
    public const string ElevationAttributeTag = "ELEVATION";
    public const string ProcAttributeTag = "PROC";
    public const string LegacyElevationAttributeTag = "ELEV";
    public const string ExportElevationAttributeTag = "Z";
}

/// <summary>
/// Keys of the "key=value" items that point blocks carry in their XData; CreatePointsCommand
/// writes them and the pick commands read them.
/// </summary>
internal static class SurveyXDataService
{
    public const string KeyValueSeparator = "=";
    public const string PointId = "Name";
    public const string Description = "Code";
    public const string Elevation = "Elevation";
    public const string PointZ = "PointZ";
}
