/*
 * Lists the states of a tablet CAD gesture. Ready is the default.
 */
using Avalonia.Input;

namespace GalriNor.App.Services.Input;

public enum TabletCadGestureState
{
    Ready,
    Hover,
    Down,
    Moving,
    Up,
    Pinching,
    Cancelled
}
