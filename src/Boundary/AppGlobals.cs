namespace Boundary;

/// <summary>
/// Layer names, sidecar keys and fixed values of the lot description run.
/// </summary>
public static class AppGlobals
{
    public const string APPLICATION_NAME = "GalriNor";
    public const string TRUE_TEXT = "true";
    public const string FALSE_TEXT = "false";
    public const string COORDINATE_FORMAT = "F4";
    public const string TIMESTAMP_FORMAT = "O";

    // Layers.
    public const string LOT_DESCRIPTION_LAYER = "LOT_DESCRIPTION";
    public const string LOT_DESCRIPTION_INPUT_LAYER = "LOT_DESCRIPTION_INPUT";
    public const string BLOCK_LOT_PAGE_OUTPUT_LAYER = "BLOCK_LOT_PAGE";
    public const string BLOCK_BUILDER_INPUT_LAYER = "BLOCK_BUILDER_INPUT";
    public const string EXISTING_TITLE_BOUNDARY_LAYER = "EXISTING_TITLE_BOUNDARY";
    public const string TITLE_METADATA_LAYER = "TITLE_METADATA";
    public const string SURVEY_METADATA_LAYER = "SURVEY_METADATA";
    public const string PROJECT_METADATA_LAYER = "PROJECT_METADATA";
    public const string LS_METADATA_LAYER = "LS_METADATA";
    public const string LS_LEGACY_VTC_REFERENCE_LAYER = "LS_VTC_REFERENCE";
    public const string LS_LEGACY_VTC_LINE_LAYER = "LS_VTC_LINE";
    public const string LS_LEGACY_VTC_DATA_OVERLAY_LAYER = "LS_VTC_DATA_OVERLAY";
    public const string LS_LEGACY_VTC_LOT_LAYER = "LS_VTC_LOT";
    public const string LOT_PATTERN_LAYER_1 = "LOT_PATTERN_1";
    public const string LOT_PATTERN_LAYER_2 = "LOT_PATTERN_2";
    public const string LOT_PATTERN_LAYER_3 = "LOT_PATTERN_3";
    public const string LOT_PATTERN_LAYER_4 = "LOT_PATTERN_4";
    public const string LOT_PATTERN_LAYER_5 = "LOT_PATTERN_5";
    public const string LOT_PATTERN_LAYER_6 = "LOT_PATTERN_6";
    public const string LAYER_COLOR_WHITE = "White";
    public const string LAYER_LINETYPE_CONTINUOUS = "Continuous";
    public const string BLOCK_DRAWING_OUTPUT_DELETE_TAG = "LotDescriptionOutput";

    // Procedures and pattern labels.
    public const string BLOCK_BUILDER_PROCEDURE_STRATA = "Strata";
    public const string STRATA_LOT_PATTERN_LABEL = nameof(STRATA_LOT_PATTERN_LABEL);
    public const string STANDARD_LOT_PATTERN_LABEL = nameof(STANDARD_LOT_PATTERN_LABEL);

    // Boundary correction data next to the drawing.
    public const string LDC_DRAWING_DATA_FOLDER_NAME = "LdcData";
    public const string LDC_DRAWING_DATA_FILE_EXTENSION = ".ldc.json";
    public const string LDC_CANDIDATE_KEY_SEPARATOR = "|";
    public const string LDC_UNKNOWN_VALUE = "unknown";
    public const string LDC_ROOT_SOURCE_LOCATION = "root";
    public const string TITLE_BLOCK_METADATA_REQUEST_SOURCE = "request";
    public const string LDC_DRAWING_DIRECTORY_REQUIRED_MESSAGE = nameof(LDC_DRAWING_DIRECTORY_REQUIRED_MESSAGE);
    public const string LDC_METADATA_IDENTITY_LABEL = nameof(LDC_METADATA_IDENTITY_LABEL);
    public const string LDC_METADATA_CONSTRUCT_DATE_TIME_LABEL = nameof(LDC_METADATA_CONSTRUCT_DATE_TIME_LABEL);
    public const string LDC_METADATA_UTILITY_LABEL = nameof(LDC_METADATA_UTILITY_LABEL);

    // Sidecar keys.
    public const string KEY_BLOCK_RELEVANCE_CONFORMANCE_ENABLED = "BlockRelevanceConformanceEnabled";
    public const string KEY_CONSTRUCT_DATE_TIME = "ConstructDateTime";
    public const string KEY_UTILITY = "Utility";
    public const string KEY_UTILITY_LEGACY = "UtilityName";
    public const string KEY_APPROVAL_PROCEDURE = "ApprovalProcedure";
    public const string KEY_SOURCE_APPLICATION = "SourceApplication";
    public const string KEY_OPERATION = "Operation";
    public const string KEY_SIDECAR_KIND = "SidecarKind";
    public const string KEY_SIDECAR_LAYER = "SidecarLayer";
    public const string KEY_SIDECAR_VERSION = "SidecarVersion";
    public const string KEY_OUTPUT_KIND = "OutputKind";
    public const string KEY_INSERTION_X = "InsertionX";
    public const string KEY_INSERTION_Y = "InsertionY";
    public const string KEY_LOTS_PROCESSED = "LotsProcessed";
    public const string KEY_PAGES_GENERATED = "PagesGenerated";
    public const string KEY_ENTITIES_GENERATED = "EntitiesGenerated";
    public const string KEY_TEMPLATE_FILE_NAME = "TemplateFileName";
    public const string KEY_LDC_ENABLED = "LdcEnabled";
    public const string KEY_APPLIED_CONFORMANCE_CORRECTIONS = "AppliedConformanceCorrections";
    public const string KEY_WRITTEN_BY = "WrittenBy";
    public const string KEY_SCHEMA_VERSION = "SchemaVersion";
    public const string KEY_UPDATED_UTC = "UpdatedUtc";

    // Sidecar values.
    public const string LOT_DESCRIPTION_OPERATION = "LotDescription";
    public const string SIDECAR_KIND_LOT_DESCRIPTION = "LotDescription";
    public const string LOT_DESCRIPTION_OUTPUT_KIND = "LotDescriptionPages";
    public const string LOT_DESCRIPTION_SIDECAR_VERSION = "1";
    public const string SIDECAR_SCHEMA_VERSION = "1";

    // Request fields stored with the run.
    public const string JSON_PROPERTY_SURVEY_NUMBER = "SurveyNumber";
    public const string JSON_PROPERTY_DATE_APPROVED = "DateApproved";
    public const string JSON_PROPERTY_DATE_SURVEYED = "DateSurveyed";
    public const string JSON_PROPERTY_CASE_NUMBER = "CaseNumber";
    public const string JSON_PROPERTY_PROCEDURE = "Procedure";
    public const string JSON_PROPERTY_FORM_TYPE = "FormType";
    public const string JSON_PROPERTY_CLAIMANT_LINES = "ClaimantLines";
    public const string JSON_PROPERTY_CLAIMANT_TEXT_HEIGHT = "ClaimantTextHeight";
    public const string JSON_PROPERTY_LOT_NUMBER_LINES = "LotNumberLines";
    public const string JSON_PROPERTY_LOT_NUMBER_TEXT_HEIGHT = "LotNumberTextHeight";
}
