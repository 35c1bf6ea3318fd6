using App.Validation;
using CadImport;

namespace Alignment;

/// <summary>
/// Layers that hold the traverse and sideshot survey, and the block they are gathered into; the
/// block name is the one TravSideShotExploder explodes again.
/// </summary>
public static class SurveyLayout
{
    public const string SideshotBlockName = TravSideShotExploder.TravSideShotBlockName;
    public const string SideshotLayerName = SurveyWorkflowDefaults.SideshotLayerName;
    public const string BaselineLayerName = "Traverse";
    public const string ControlPointLayerName = "ControlPoint";
    public const string PreviewLayerName = "TraversePreview";
}
