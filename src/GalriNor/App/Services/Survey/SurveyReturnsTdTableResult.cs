/*
 * Outcome of a TD table build, with its polyline and entity counts.
 */
namespace GalriNor.App.Services.Survey;

public sealed record SurveyReturnsTdTableResult(
    bool Success,
    string Message,
    int PolylineCount,
    int EntityCount);
