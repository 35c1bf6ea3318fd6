namespace GalriNor.App.Models.Editing;

/// <summary>
/// Layers, colours and sidecar keys of the survey diagram template: the resultant lot layer,
/// the layer of the rescaled inset, and the metadata the template stores about the lot.
/// </summary>
public static class SurveyDiagramTemplate
{
    public const string ResultantLot = "ResultantLot";
    public static string ResultantCadEntities => global::Localization.StringTable.Cns();
    public const string ResultantColorRgb = "#FF0000";
    public const string ResultantTextColorRgb = "#FF0000";

    public const string ExtraMetadataKey = "SurveyDiagramTemplate";
    public const string ResultantCenterXMetadata = "ResultantCenterX";
    public const string ResultantCenterYMetadata = "ResultantCenterY";
    public const string ResultantAreaMetadata = "ResultantArea";
    public const string PlotScaleMetadata = "PlotScale";
}

/// <summary>
/// Layer and linetype ids of the template drawing: existing and easement contours, the scope
/// layer, the definition points, and the dashed linetype of the inset.
/// </summary>
public static class SeltaNoTemplateIds
{
    public const string Layer2002 = "2002";
    public const string Layer2006 = "2006";
    public const string Layer1003 = "1003";
    public const string Definition = "Definition";
    public const string Linetype147 = "DASHED";
}
