namespace CadImport
{
    /// <summary>
    /// Layers of the survey plan: boundaries, corner monuments and their labels, adjoining parcel
    /// lines and signatures.
    /// </summary>
    public static class CadLayerNames
    {
        public const string Boundary = "BOUNDARY";
        public const string BoundaryPostSurvey = "BOUNDARY_POST_SURVEY";
        public const string AdjoiningParcelLines = "ADJOINING_PARCEL_LINES";
        public const string CornerMonuments = "CORNER_MONUMENTS";
        public const string BoundaryCornerMonuments = "BOUNDARY_CORNER_MONUMENTS";
        public const string NeighborMonuments = "NEIGHBOR_MONUMENTS";
        public const string WipeoutSurrogate = "WIPEOUT_SURROGATE";
        public const string CornerMonumentLabelPrefix = "CORNER_LABEL_";
        public const string CornerLabelsText = "CORNER_LABELS_TEXT";
        public const string CornerLabelsNew = "CORNER_LABELS_NEW";
        public const string CornerLabelsAcquired = "CORNER_LABELS_ACQUIRED";
        public const string CornerLabelsStyle = "CORNER_LABELS";
        public const string Signatures = "SIGNATURES";
        public const string SurveyPlanLineworkNamespace = "SURVEY_PLAN_LINEWORK";
    }
}

namespace GalriNor.App.CAD.Layout
{
    /// <summary>
    /// Sidecar keys and namespaces the survey plan update reads its scale settings from and writes
    /// its last-run values to.
    /// </summary>
    public static class CadNodTemplateKeys
    {
        public const string PlotScale = "PlotScale";
        public const string CornerLabelScaleMode = "CornerLabelScaleMode";
        public const string LabelScaleMode = "LabelScaleMode";
        public const string TextScaleMode = "TextScaleMode";
        public const string DrawingScaleModeValue = "DrawingScale";

        public const string PlottingNamespace = "SURVEY_PLAN_PLOTTING";
        public const string SurveyPlanLineworkNamespace = "SURVEY_PLAN_LINEWORK_UPDATE";
        public const string CornerLabelNamespace = "SURVEY_PLAN_CORNER_LABELS";
        public const string TitleBlockNamespace = "SURVEY_PLAN_TITLE_BLOCK";

        public const string SourceApp = "SourceApp";
        public const string LastUpdateVersion = "LastUpdateVersion";
        public const string LastUpdateTitleBlockFound = "LastUpdateTitleBlockFound";
        public const string LastUpdateTitleBlockReferences = "LastUpdateTitleBlockReferences";
        public const string LastUpdateAttributesUpdated = "LastUpdateAttributesUpdated";
        public const string LastUpdateMissingAttributeCount = "LastUpdateMissingAttributeCount";
        public const string LastUpdateMissingAttributeTags = "LastUpdateMissingAttributeTags";
        public const string LastUpdateTextEntities = "LastUpdateTextEntities";
        public const string LastUpdateCircleEntities = "LastUpdateCircleEntities";
        public const string LastUpdateAdjoiningParcelLines = "LastUpdateAdjoiningParcelLines";
        public const string LastUpdateAdjoiningParcelLabels = "LastUpdateAdjoiningParcelLabels";
        public const string LastUpdateCornerMonuments = "LastUpdateCornerMonuments";
        public const string LastUpdateBoundaryCornerMonuments = "LastUpdateBoundaryCornerMonuments";
        public const string LastUpdateWipeoutSurrogates = "LastUpdateWipeoutSurrogates";
        public const string LastUpdateCornerLabels = "LastUpdateCornerLabels";
        public const string LastUpdateCornerLabelHeight = "LastUpdateCornerLabelHeight";
        public const string LastUpdateCornerLabelOffset = "LastUpdateCornerLabelOffset";
        public const string LastUpdateCornerLabelLayer = "LastUpdateCornerLabelLayer";
        public const string LastUpdateCornerLabelLinetypeScale = "LastUpdateCornerLabelLinetypeScale";
    }

    /// <summary>
    /// The plotting namespace written by the plot settings.
    /// </summary>
    public static class SurveyPlottingDefaults
    {
        public const string PlottingNamespace = "PLOTTING";
    }
}

namespace GalriNor.App.CAD.Blocks
{
    /// <summary>
    /// Title block layers and keys; the layer keys double as sidecar keys naming the title block.
    /// </summary>
    public static class TitleBlockKeys
    {
        public const string TitleBlockLayer = "TitleBlockLayer";
        public const string Layer = "Layer";
        public const string CadDraftingTitleBlockLayer = "CadDraftingTitleBlockLayer";
        public const string SourceDrawingLayer = "SourceDrawingLayer";
        public const string SourceDrawingBreaklineLayer = "SourceDrawingBreaklineLayer";
        public const string UpdateTitleLayer = "UpdateTitleLayer";
        public const string SourceDwgLayer = "SourceDwgLayer";
        public const string DwgLayer = "DwgLayer";
        public const string LastUpdateUtc = "LastUpdateUtc";
        public const string EpicUpdateNamespace = "EPIC_UPDATE";
    }

    /// <summary>
    /// Names of the survey plan's structured data: the XData application of template title
    /// blocks and of corner labels.
    /// </summary>
    public static class CadSurveyPlanStructuredDataNames
    {
        public const string SourceApplicationName = "SurveyPlan";
        public const string CornerLabelApplicationName = "SurveyPlanCornerLabel";
    }
}

namespace GalriNor.App.CAD.Boundaries
{
    /// <summary>
    /// Colours of the survey plan update; Background is also the linetype of what it draws.
    /// </summary>
    public static class CadLayerColors
    {
        public const string Active = "Red";
        public const string Monuments = "Yellow";
        public const string Good = "Green";
        public const string Background = "ByLayer";
    }

    /// <summary>
    /// The font of labels on existing monuments.
    /// </summary>
    public static class CadTextStyleNames
    {
        public const string ExistingMonumentLabelFont = "Arial";
    }
}

namespace GalriNor.App.CAD.BlockReferences
{
    /// <summary>
    /// Who wrote a survey plan update, and which version.
    /// </summary>
    public static class CadNodVersionInfo
    {
        public const string SourceApp = "Survey plan update";
        public const string Main = "1";
    }
}

namespace GalriNor.App.CAD.Curves
{
    /// <summary>
    /// File extension of saved block drawings.
    /// </summary>
    public static class FormatRegistry
    {
        public const string BlockFileExtension = ".blk";
    }
}

namespace GalriNor.App.CAD.Shapes
{
    /// <summary>
    /// The sidecar dictionary of product values.
    /// </summary>
    public static class CadNodDataService
    {
        public const string ProductDictionaryName = "Product";
    }
}

namespace SeltaNo.Core.XData
{
    /// <summary>
    /// The font style given to attributes rebuilt from template title blocks.
    /// </summary>
    public static class TitleBlockAttributeState
    {
        public const string VisibleFlag = "Regular";
    }
}
