/*
 * Holds the diagram rescale dialog's choices as one immutable value, copied by value and compared
 * field by field.
 */
namespace GalriNor.App.Models.Survey
{
    public readonly record struct RescaleDiagramDialogResult(
        RescaleDiagramSourceMode SourceMode,
        double RescaleFactor,
        string SourceLayerName,
        string TargetLayerName,
        double PlotScale,
        double TextFactor,
        bool CreateBoundingCircle,
        bool CreateScaleText,
        bool ScaleTextAndBlocks,
        bool PreserveLayerStyleOptions,
        bool MakeTargetLayerCurrent);
}
