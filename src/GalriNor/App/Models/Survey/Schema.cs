namespace GalriNor.App.Models.Survey;

/// <summary>
/// Table types, roles, hosts and schema names stamped into the sidecar records of the technical
/// description, lot description, narrative, multi-sketch and survey-returns tables.
/// </summary>
public static class Schema
{
    /// <summary>
    /// The version is stamped as the text "1", so readers compare strings rather than numbers.
    /// </summary>
    public const string SchemaVersion = "1";
    /// <summary>
    /// The year, month and day are zero-padded and joined by dashes, so stamped dates sort
    /// correctly as text.
    /// </summary>
    public const string DisplayDateFormat = "yyyy-MM-dd";
    /// <summary>
    /// Each value is stamped into sidecar records exactly as written. Changing one stops records
    /// already written from matching.
    /// </summary>
    public const string ClosedPolylinePlanGeometry = "ClosedPolylinePlanGeometry";
    public const string ConformanceNarrativeHost = "ConformanceNarrativeHost";
    public const string ConformanceNarrativeKind = "ConformanceNarrativeKind";
    public const string ConformanceNarrativeSchema = "ConformanceNarrativeSchema";
    public const string ConformanceNarrativeTableRole = "ConformanceNarrativeTableRole";
    public const string CreateTdTableKind = "CreateTdTableKind";
    public const string CreateTdTableRole = "CreateTdTableRole";
    public const string DefaultTabularTableType = "DefaultTabularTableType";
    /// <summary>
    /// DrawingModelSpace and GenerationModelSpace are distinct values, so records carrying one do
    /// not match a check for the other.
    /// </summary>
    public const string DrawingModelSpace = "DrawingModelSpace";
    public const string GenerateEtdTextTableType = "GenerateEtdTextTableType";
    public const string GenerationModelSpace = "GenerationModelSpace";
    public const string LotDescriptionHost = "LotDescriptionHost";
    public const string LotDescriptionMetadataTable = "LotDescriptionMetadataTable";
    public const string LotDescriptionTableRole = "LotDescriptionTableRole";
    public const string LotDescriptionTableType = "LotDescriptionTableType";
    /// <summary>
    /// The batch and single process modes are separate strings stamped into the record.
    /// </summary>
    public const string MultiSketchBatchProcessMode = "MultiSketchBatchProcessMode";
    public const string MultiSketchHost = "MultiSketchHost";
    public const string MultiSketchMetadataTable = "MultiSketchMetadataTable";
    public const string MultiSketchPrTableRole = "MultiSketchPrTableRole";
    public const string MultiSketchRegularTableRole = "MultiSketchRegularTableRole";
    public const string MultiSketchSchema = "MultiSketchSchema";
    public const string MultiSketchSingleProcessMode = "MultiSketchSingleProcessMode";
    public const string MultiSketchTableType = "MultiSketchTableType";
    public const string NarrativeMetaDataTable = "NarrativeMetaDataTable";
    public const string NarrativeSchema = "NarrativeSchema";
    public const string NarrativeTable = "NarrativeTable";
    public const string NarrativeTableRole = "NarrativeTableRole";
    public const string SurveyReturnsHost = "SurveyReturnsHost";
    public const string SurveyReturnsMetadataTable = "SurveyReturnsMetadataTable";
    public const string SurveyReturnsSchema = "SurveyReturnsSchema";
    public const string SurveyReturnsTableRole = "SurveyReturnsTableRole";
    public const string SurveyReturnsTableType = "SurveyReturnsTableType";
    public const string TabularTechDescTableRole = "TabularTechDescTableRole";
    public const string TdDescribableHostSide = "TdDescribableHostSide";
}
