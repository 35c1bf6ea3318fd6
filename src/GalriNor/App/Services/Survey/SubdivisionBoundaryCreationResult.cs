/*
 * Carries the outcome of creating a subdivision boundary: a success flag, a message and the traced
 * area.
 */
namespace GalriNor.App.Services.Survey;

public sealed record SubdivisionBoundaryCreationResult(
    bool Success,
    string Message,
    double AreaSqm = 0);
