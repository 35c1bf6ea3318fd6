/*
 * Static hub passing hover, button and eraser input to subscribers through events, with volatile
 * flags any thread can read without locking.
 */
namespace Core;

public static class InputEvents
{
    public static event Action<double, double, LicenseSource>? HoverChanged;
    public static event Action<ActivationStatus, bool>? ButtonChanged;
    public static event Action? EraserTouched;
    public static volatile bool IsHovering;
    public static volatile bool IsInputEnabled = true;
    public static volatile bool IsOverlayVisible = true;

    public static void RaiseHoverChanged(double x, double y, LicenseSource action)
    {
        // Set before subscribers run, so handlers already see the new value; only
        // LicenseSource.Second clears it.
        IsHovering = action != LicenseSource.Second;
        HoverChanged?.Invoke(x, y, action);
    }

    public static void RaiseButtonChanged(ActivationStatus action, bool pressed) => ButtonChanged?.Invoke(action, pressed);
    public static void RaiseEraserTouched() => EraserTouched?.Invoke();
}
