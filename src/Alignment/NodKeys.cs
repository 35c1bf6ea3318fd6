namespace Alignment;

/// <summary>
/// Keys of the drawing values the certification reads, and the lot data files it loads.
/// </summary>
public static class NodKeys
{
    // Text layout.
    public const string TextHeight = "TextHeight";
    public const string LineSpacingFactor = "LineSpacingFactor";
    public const string DistancePrecision = "DistancePrecision";

    // Title and boundary block.
    public const string NodTitleText = "NodTitleText";
    public const string BoundaryTitleText = "BoundaryTitleText";
    public const string BoundaryText = "BoundaryText";
    public const string BoundaryTitleBlock = "BoundaryTitleBlock";
    public const string BoundaryTech = "BoundaryTech";

    // Plan and people.
    public const string PlanType = "PlanType";
    public const string TractType = "TractType";
    public const string Tract = "Tract";
    public const string Surveyor = "Surveyor";
    public const string SurveyorCompany = "SurveyorCompany";
    public const string Engineer = "Engineer";
    public const string ReportDocument = "ReportDocument";
    public const string WorkFolder = "WorkFolder";

    // Lot data: file names on disk and the sidecar keys that embed the same data. NodFile is the
    // name the read errors give the embedded source.
    public const string SurveyDataJsonFile = "SurveyData.json";
    public const string SurveyDataBoundaryJsonFile = "SurveyDataBoundary.json";
    public const string SurveyData = "SurveyData";
    public const string SurveyDataBoundary = "SurveyDataBoundary";
    public const string NodFile = "NodSidecar";
}
