/*
 * Init-only options for generating an ETD, set through object initializers.
 */
namespace GalriNor.App.Models.Survey;

public sealed record GenerateEtdRequest
{
    /// <summary>
    /// Defaults to an empty string rather than null when left unset.
    /// </summary>
    public string ApprovedSurveyPlanNo { get; init; } = string.Empty;

    public DateTimeOffset ApprovedSurveyPlanDate { get; init; }

    public GenerateEtdProcedureType ProcedureType { get; init; }

    public GenerateEtdProcessingMode ProcessingMode { get; init; }

    /// <summary>
    /// Stays true unless the initializer sets it to false.
    /// </summary>
    public bool UseConformanceCorrections { get; init; } = true;
}
