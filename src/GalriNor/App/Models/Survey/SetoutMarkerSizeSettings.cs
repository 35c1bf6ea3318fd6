/*
 * Sizing for setout markers: the circle diameter and the text size each have a mode and an
 * override value.
 */
namespace GalriNor.App.Models.Survey;

public sealed record SetoutMarkerSizeSettings(
    SetoutMarkerSizeMode CircleDiameterMode,
    double CircleDiameterOverride,
    SetoutMarkerSizeMode TextSizeMode,
    double TextSizeOverride)
{
    /// <summary>
    /// PlotScaleDefaults returns this one cached instance, with PlotScale for both modes and 0 for
    /// both overrides.
    /// </summary>
    private static readonly SetoutMarkerSizeSettings _plotScaleDefaults = new(
        SetoutMarkerSizeMode.PlotScale,
        0,
        SetoutMarkerSizeMode.PlotScale,
        0);

    public static SetoutMarkerSizeSettings PlotScaleDefaults => _plotScaleDefaults;
}
