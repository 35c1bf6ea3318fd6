/*
 * Carries the outcome of a rescale build: either the produced entities together with the scale
 * values used, or a failure message.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Survey;

public sealed record RescaleDiagramResult(
    bool Succeeded,
    IReadOnlyList<ScEntity> Entities,
    string? Message,
    double PlotScale,
    double TextFactor,
    double GeometryScaleFactor,
    double TextHeight)
{
    /// <summary>
    /// A failure carries no entities and zero in every numeric field, so Succeeded has to be
    /// checked before those values are used.
    /// </summary>
    public static RescaleDiagramResult Failure(string message) => new(false, Array.Empty<ScEntity>(), message, 0, 0, 0, 0);
}
