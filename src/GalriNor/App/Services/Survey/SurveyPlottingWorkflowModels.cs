/*
 * Immutable records carry survey plotting settings, the outcome of a pick with optional text
 * values, and a pair of plotting and line type scale values.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Survey;

public sealed record SurveyPlottingSettings(
    bool HasCenter,
    ScPoint Center,
    double PlotScale,
    double TextFactor,
    string TbCenter,
    double DivValue,
    string CenterSource,
    string PlotScaleSource);

public sealed record SurveyPlottingPickResult(
    bool Success,
    string Message,
    string? PlotScale = null,
    string? CenterX = null,
    string? CenterY = null);

public sealed record SeltaNoLineTypeScaleSettings(
    double PlottingScale,
    double LineTypeScale);
