using GalriNor.App.CAD.Models;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Keys the corner number label dialog reads its last settings under: the keys the main window
/// stores them under when the labels are updated.
/// </summary>
internal static class SurveyFieldAliases
{
    public const string UpdateCornerNoLabelsMode = CadXDataAppIds.UpdateCornerNoLabelsMode;
    public const string CornerLabelUpdateSource = CadXDataAppIds.UpdateCornerNoLabelsSelectionMode;
    public const string CornerLabelTargetLayer = CadXDataAppIds.UpdateCornerNoLabelsLabelLayer;
    public const string CornerLabelTextStyle = CadXDataAppIds.CenterParcelLabelTextStyle;
}
