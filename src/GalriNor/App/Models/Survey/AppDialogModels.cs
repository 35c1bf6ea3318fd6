/*
 * Immutable records carry a user's choices from two survey dialogs back to calling code; the
 * narrative result pairs a chosen action with a request whose defaults come from narrative service
 * constants.
 */
using System;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.Models.Survey;

/// <summary>
/// Scale, offset and date inputs stay raw strings, so parsing and validation fall to whoever
/// consumes this result.
/// </summary>
public sealed record MultiSketchPlanDialogResult(
    string Procedure,
    string ScaleMode,
    string FixedScale,
    string PaperSize,
    string ProcessMode,
    string AdjoiningTextCase,
    string OffsetMultiplier,
    string CertificationStatus,
    string DatePrepared,
    string ApprovedSurveyNo,
    string SketchPlanLocation,
    bool OpenFolderAfterProcessing,
    string BlockNo,
    bool LabelParcelNo = true,
    bool LabelArea = true,
    bool LabelClaimant = true);

public sealed record NarrativeTechnicalDescriptionDialogResult(
    NarrativeTechnicalDescriptionDialogAction Action,
    NarrativeTechnicalDescriptionRequest Request);

/// <summary>
/// Unset text fields start empty rather than null, and init-only properties allow with-expression
/// variants.
/// </summary>
public sealed record NarrativeTechnicalDescriptionRequest
{
    public string Procedure { get; init; } = NarrativeTechnicalDescriptionService.ProcedureCurve;
    public string ProcessingMode { get; init; } = NarrativeTechnicalDescriptionService.ModePerBoundaryPoint;
    public string SelectedBlock { get; init; } = string.Empty;
    public bool UseConformance { get; init; }
    public string ApprovedSurveyPlanNo { get; init; } = string.Empty;
    public string ApprovedDate { get; init; } = string.Empty;
    public string GeodeticEngineerName { get; init; } = string.Empty;
    public string PrcRegistrationNo { get; init; } = string.Empty;
    public string PrcRegistrationDate { get; init; } = string.Empty;
    public string ApprovingSignatoryName { get; init; } = string.Empty;
    public string ApprovingSignatoryPosition { get; init; } = string.Empty;
}
