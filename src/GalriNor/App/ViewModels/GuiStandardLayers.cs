namespace GalriNor.App.ViewModels;

/// <summary>
/// The standard survey layers a layer conversion can move objects to, in the order the dialog
/// lists them.
/// </summary>
internal static class GuiStandardLayers
{
    public const string SurveyTraverse = nameof(SurveyTraverse);
    public const string SurveyControlPoints = nameof(SurveyControlPoints);
    public const string SurveySecondaryPoints = nameof(SurveySecondaryPoints);
    public const string SurveyFootPoints = nameof(SurveyFootPoints);
    public const string SurveyTempPoints = nameof(SurveyTempPoints);
    public const string SurveyMarkerLines = nameof(SurveyMarkerLines);
}
