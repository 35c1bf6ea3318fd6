namespace Subdivision;

/// <summary>
/// Keys and default values of the table text settings that TitleTableBuilder reads.
/// </summary>
public static class CoordinateTableService
{
    public const string HeightTextDefault = "1000";
    public const string HeightTextKey = "HeightTextKey";
    public const string ScaleViewDefault = "2";
    public const string ScaleViewKey = "ScaleViewKey";
    public const string SurveyProfileName = "SurveyProfileName";
}
