namespace GalriNor.App.Models.Survey;

/// <summary>
/// Pairs the chosen action with the request, so a cancel still carries the folder and procedure
/// that were entered.
/// </summary>
public sealed record SurveyReturnsDialogResult(SurveyReturnsDialogAction Action, SurveyReturnsRequest Request);
