/*
 * States whether the virtual keypad is automatic, pinned or off.
 */
using Avalonia.Input;

namespace GalriNor.App.Services.Input;

public enum VirtualKeypadMode
{
    Auto,
    Pinned,
    Off
}
