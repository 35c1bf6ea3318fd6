namespace GalriNor.App.Models.Survey;

/// <summary>
/// Outcome of a workflow that the survey returns dialog starts: whether the drawing changed and
/// the message to show.
/// </summary>
public sealed record SurveyReturnsChildWorkflowResult(bool Changed, string Message);
