/*
 * Lists the ways a plot scale can be picked in preferences.
 */
namespace GalriNor.App.ViewModels;

public enum PreferencesPlotScalePickMode
{
    PickFromList,
    Custom,
    DrawReflist,
    LineText,
    PickPoints,
    Polyline,
    PolylineScaleLineAndLotCenter,
    SelectPolyline
}
