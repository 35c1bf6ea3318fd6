using System.Collections.Generic;

namespace GalriNor.App.Resources;

/// <summary>
/// Names, sidecar keys and texts of the title block and scale bar insertion. Sidecar containers
/// and keys hold the strings their writers and readers share; GetText gives the text of a message
/// key.
/// </summary>
public static class UiTextKeys
{
    // Message keys, resolved by GetText.
    public const string TitleBlockInsertionTemplatePrefix = "TitleBlockInsertionTemplatePrefix";
    public const string TitleBlockInsertionTemplateSupport = "TitleBlockInsertionTemplateSupport";
    public const string TitleBlockInsertionTemplateDwgName = "TitleBlockInsertionTemplateDwgName";

    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        [TitleBlockInsertionTemplateDwgName] = ". "
    };

    /// <summary>
    /// The text of a message key, or the key itself when it has none.
    /// </summary>
    public static string GetText(string key) => Texts.TryGetValue(key, out var text) ? text : key;

    // Sidecar containers searched for the title block name, in this order.
    public const string PrimarySidecarContainer = "TitleBlock";
    public const string DrawingSidecarContainer = "Drawing";
    public const string SurveySidecarContainer = "Survey";
    public const string PlottingSidecarContainer = "Plotting";
    public const string ProjectSidecarContainer = "Project";
    public const string LegacySidecarContainer = "TitleBlockLegacy";
    public const string GlobalSettingsDictionaryKey = "GlobalSettings";

    // Keys naming the title block; AppSettingsCamelCasePattern also names the workflow list of the
    // global settings file, AppSettingsCamelCaseKey the title block list of the registry file.
    public const string AppSettingsCamelCasePattern = "workflows";
    public const string AppSettingsCamelCaseKey = "titleBlocks";
    public const string TitleBlockNameKey = "titleBlockName";
    public const string SupportResource = "supportResource";
    public const string ResultDetailKey = "resultDetail";
    public const string IgnoredValuePrefix = "#";

    // Files and registry entry fields.
    public const string GlobalSettingsFileName = "global-settings.json";
    public const string DwgNameKey = "dwgName";
    public const string TitleBlockDescriptionKey = "tbDescription";
    public const string TemplateKey = "template";
    public const string ScaleBarDeltaX = "scaleBarDeltaX";
    public const string ScaleBarDeltaY = "scaleBarDeltaY";
    public const string ReferenceScale = "referenceScale";

    // Block names.
    public const string DefaultTitleBlockName = "TitleBlock";
    public const string SupportDrawingResourcePrefix = "ScaleBar_";
    public const string SupportDrawingResourceSuffix = "_Block";
    public const string PrimarySupportBlock = "TitleBlock_Block";
    public const string SupportTitleBlockBlockAlias = "TB_Block";
    public const string SupportResourceAlias = "SupportTitleBlock";
    public const string SupportDrawingFileNameAlias = "TitleBlock.dwg";
    public const string CanonicalWorkbookFileNameAlias = "TitleBlock.xlsx";
    public const string BuiltInTitleBlockPrefix = "BuiltInTitleBlock";
    public const string DefaultBuiltInTitleBlockName = "BuiltInTitleBlock";
    public const string LegacyTitleBlockName = "KhungTen";
    public const string TbinfoAttributeTag = "TBINFO";
    public const string ScaleBarBlockDescription = nameof(ScaleBarBlockDescription);
    public const string Neutral = "Unitless";

    // XData.
    public const string NodSeltaNoAppId = "SeltaNo";
    public const string CommandNameKey = "TitleBlock";
    public const string ScaleBarXDataTag = "ScaleBar";

    // Run record written to the sidecar.
    public const string PipelineKey = "Pipeline";
    public const string SourceReferenceKey = "SourceReference";
    public const string StandaloneSourceReference = "Standalone";
    public const string ModeKey = "Mode";
    public const string StandaloneModeValue = "Standalone";
    public const string OperationKey = "Operation";
    public const string InsertTitleBlockOperationValue = "InsertTitleBlock";
    public const string WorkflowNodeKey = "WorkflowNode";
    public const string WorkbookNameKey = "WorkbookName";
    public const string XKey = "X";
    public const string YKey = "Y";
    public const string ScaleLinearKey = "ScaleLinear";
    public const string AttributeCountKey = "AttributeCount";
    public const string BuiltInRemovedKey = "BuiltInRemoved";
    public const string ScaleBarInsertedKey = "ScaleBarInserted";
    public const string BenchmarkKey = "Benchmark";
    public const string ForeignTitleBlockColumnPlan1LightMessageText = "ColumnPlan1";
    public const string TimestampKey = "Timestamp";
    public const string T1CoordinateFormatSpecifier = "R";
    public const string Iso8601RoundTripFormatSpecifier = "O";
    public const string InvariantScaleFormat = "0.###";

    // Undo entries and result texts.
    public const string RemoveTitleBlocksUndoText = nameof(RemoveTitleBlocksUndoText);
    public const string ScaleBarUndoActionText = nameof(ScaleBarUndoActionText);
    public const string TitleBlockResultAttributeSuffix = ".";
    public const string ScaleBarSkippedByOptionsMessage = nameof(ScaleBarSkippedByOptionsMessage);
    public const string ScaleBarInsertedWithTitleBlockMessage = nameof(ScaleBarInsertedWithTitleBlockMessage);
    public const string ScaleBarNotInsertedPrefix = nameof(ScaleBarNotInsertedPrefix);
    public const string BuiltInTitleBlockCleanedPrefix = nameof(BuiltInTitleBlockCleanedPrefix);
    public const string BuiltInTitleBlockCleanedSuffix = nameof(BuiltInTitleBlockCleanedSuffix);
    public const string StaticTitleFallbackSuppressedPrefix = nameof(StaticTitleFallbackSuppressedPrefix);
    public const string StaticTitleFallbackSuppressedSuffix = nameof(StaticTitleFallbackSuppressedSuffix);

    /// <summary>
    /// Containers of the support drawing's workflow settings, and the fallback title text.
    /// </summary>
    public static class SupportDrawingSidecarMetadataKeys
    {
        public const string WorkflowContainer = "Workflow";
        public const string ActiveWorkflowContainer = "ActiveWorkflow";
        public const string GlobalSettingsContainer = "GlobalSettings";
        public const string AppSettingsContainer = "AppSettings";
        public const string Type = "TYPE";
    }

    /// <summary>
    /// The workflow registry file that lists the title block templates.
    /// </summary>
    public static class AppSettingsLocalReferences
    {
        public const string RegistryFileName = "workflow-registry.json";
    }
}
