using System;

namespace GalriNor.App.ViewModels;

/// <summary>
/// The answers of the tabular technical description dialog. Accepted is false when the dialog was
/// closed without OK; the values are still filled from the fields as they stood.
/// </summary>
public sealed record TabularTechDescDialogResult
{
    public bool Accepted { get; init; }
    public string ApprovedSurveyPlanNo { get; init; } = string.Empty;
    public DateTime ApprovedDate { get; init; }
    public string GeodeticEngineerName { get; init; } = string.Empty;
    public string PrcRegistrationNumber { get; init; } = string.Empty;
    public string PrcRegistrationDate { get; init; } = string.Empty;
    public string ApprovingSignatory { get; init; } = string.Empty;
    public string OfficialDesignation { get; init; } = string.Empty;
    public string Procedure { get; init; } = string.Empty;
    public string ProcessingMode { get; init; } = string.Empty;
    public string SelectedBlock { get; init; } = string.Empty;
}
