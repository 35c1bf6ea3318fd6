namespace GalriNor.App.CAD.Models;

/// <summary>
/// Keys of the line type scale values in a drawing's sidecar data, written by the commands that
/// draw scaled line types and read back by PlotScaleCalculator.
/// </summary>
public static class SeltaNoLineTypeScaleService
{
    public const string DictionaryName = "LineTypeScale";
    public const string KeySurveyDrawingScale = "SurveyDrawingScale";
    public const string KeyCalculatedLineTypeScale = "CalculatedLineTypeScale";
}

public static class CadNodSidecarKeys
{
    public const string PlottingScale = nameof(PlottingScale);
    public const string LineTypeScale = nameof(LineTypeScale);
}

public static class CadLineTypeScaleSidecarManager
{
    /// <summary>Value set that holds the line type scale settings last used.</summary>
    public const string SaveSettingsDictionaryName = "LineTypeScaleSettings";
}
