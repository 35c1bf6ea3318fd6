namespace GalriNor.App.Models.Survey;

/// <summary>
/// What the lot description dialog asks for: the survey and approval data printed on the pages,
/// the signatories, the procedure and form, and the line limits and text heights of the lot
/// number and claimant blocks. Every value is kept as entered.
/// </summary>
public sealed record LotDescriptionRequest
{
    public string SurveyNumber { get; init; } = string.Empty;
    public string CaseNumber { get; init; } = string.Empty;
    public string Zone { get; init; } = string.Empty;
    public string RuralCode { get; init; } = string.Empty;
    public string Barangay { get; init; } = string.Empty;
    public string MunicipalityCity { get; init; } = string.Empty;
    public string Province { get; init; } = string.Empty;
    public string DateSurveyed { get; init; } = string.Empty;
    public string DateApproved { get; init; } = string.Empty;
    public string PreparedBy { get; init; } = string.Empty;
    public string CheckedBy { get; init; } = string.Empty;
    public string CheckedByPosition { get; init; } = string.Empty;
    public string ApprovedBy { get; init; } = string.Empty;
    public string ApprovedByPosition { get; init; } = string.Empty;
    public string Procedure { get; init; } = string.Empty;
    public string FormType { get; init; } = string.Empty;
    public string LotNumberLines { get; init; } = string.Empty;
    public string LotNumberTextHeight { get; init; } = string.Empty;
    public string ClaimantLines { get; init; } = string.Empty;
    public string ClaimantTextHeight { get; init; } = string.Empty;
}
