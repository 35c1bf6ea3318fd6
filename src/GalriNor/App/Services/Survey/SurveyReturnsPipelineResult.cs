/*
 * Outcome of a survey returns run: status, message, per-step results, messages and outputs.
 */
namespace GalriNor.App.Services.Survey;

public sealed record SurveyReturnsPipelineResult(
    bool Success,
    string Message,
    IReadOnlyList<Subdivision.MeasurementResult> Steps,
    IReadOnlyList<string> Messages,
    string OutputFolder,
    IReadOnlyList<string>? OutputPaths = null);
