namespace GalriNor.App.Models.Survey;

/// <summary>
/// What the Survey Returns dialog asks the pipeline for: where the report files go and which
/// procedure the returns follow. The procedure is stored in the drawing's sidecar and read back as
/// the dialog's starting choice, where a missing value means the simple procedure.
/// </summary>
public sealed class SurveyReturnsRequest
{
    public static string SimpleProcedure => global::Localization.StringTable.Wg();

    public const string ComplexProcedure = "Complex";

    public string ReportFilesLocation { get; init; } = string.Empty;

    public string ProcedureType { get; init; } = SimpleProcedure;
}
