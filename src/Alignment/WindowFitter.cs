using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App.Views;

namespace Alignment;

/// <summary>
/// Keeps windows on-screen when their content is larger than the current screen's
/// working area. The fit only changes the rendered layout transform and the window size,
/// and is re-evaluated when the window's scaling changes.
/// </summary>
public static class WindowFitter
{
    /// <summary>
    /// Guards against registering the class handler twice, which would fit every window twice per
    /// load. It has no locking, so the first call should come from the UI thread.
    /// </summary>
    private static bool initialized;

    public static void Initialize()
    {
        if (initialized)
            return;
        initialized = true;

        // Add a class handler so every new Window gets the fit applied at Loaded time.
        // Window content is fully measured by then, so we can read its desired size
        // against the current screen working area and apply a fit ratio.
        Control.LoadedEvent.AddClassHandler(
            typeof(Window),
            (sender, _) =>
            {
                if (sender is Window window)
                    OnWindowLoaded(window);
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            handledEventsToo: false);
    }

    /// <summary>
    /// Per-window state. CachedSize holds the unscaled measure, IsFitting blocks re-entry while a
    /// fit is in progress, and IsFitted makes sure the scaling handler is attached only once.
    /// </summary>
    private sealed class WindowFitState
    {
        public System.Nullable<Avalonia.Size> CachedSize;
        public bool IsFitting;
        public bool IsFitted;
    }

    /// <summary>
    /// Weak keys let closed windows be collected without removing their entries by hand.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, WindowFitState> fitStates = new();

    private static void OnWindowLoaded(Window window)
    {
        // Loaded can fire more than once (for example when a window is re-shown), so the
        // subscription is guarded while the fit itself runs every time.
        var state = fitStates.GetOrCreateValue(window);
        if (!state.IsFitted)
        {
            state.IsFitted = true;

            // Watch for future scaling changes too (snapping between displays of different
            // scaling factors mid-session) so the fit re-evaluates rather than freezing
            // the window at whatever scale was active at Loaded time.
            window.ScalingChanged += (_, _) => TryFitWindow(window);
        }

        TryFitWindow(window);
    }

    /// <summary>
    /// A failed fit is logged, not rethrown, so one bad window cannot break loading or a scaling
    /// change.
    /// </summary>
    private static void TryFitWindow(Window window)
    {
        try
        {
            FitWindow(window);
        }
        catch (Exception ex)
        {
            CloudSync2.AppLogger.LogException(
                ex,
                Localization.StringTable.bjd() + window.GetType().Name + Localization.StringTable.aRH());
        }
    }

    private static void FitWindow(Window window)
    {
        // The main window and maximized/full-screen windows keep their own sizing.
        if (window is MainWindow ||
            window.WindowState is WindowState.FullScreen or WindowState.Maximized)
            return;

        // Falls back to the primary screen when the window's own screen is unknown. With no screen
        // at all, no fit happens.
        var screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
        if (screen is null)
            return;
        FitToArea(window, screen.WorkingArea, screen.Scaling);
    }

    internal static void FitToArea(
        Window window,
        PixelRect workArea,
        double scaling)
    {
        // WorkingArea is in device pixels with OS-reserved areas (menu bar, taskbar,
        // dock) already excluded. Convert to logical for ratio math.
        var scale = scaling > 0 ? scaling : 1;
        // Example: a 2880-px-wide working area at scaling 2 gives 1440 logical px.
        double workWLogical = workArea.Width / scale;
        double workHLogical = workArea.Height / scale;

        // Bail early if the work area is empty.
        if (workWLogical <= 0 || workHLogical <= 0) return;

        // Outer "breathing room" margins so the window doesn't touch the dock/taskbar.
        const double outerMargin = 16.0;

        double maxWLogical = workWLogical - outerMargin;
        double maxHLogical = workHLogical - outerMargin;
        if (maxWLogical <= 0 || maxHLogical <= 0) return;
        if (window.Content is not Control content) return;
        // The layout changes below can raise events that re-enter this method; this flag stops
        // that recursion.
        var fitState = fitStates.GetOrCreateValue(window);
        if (fitState.IsFitting) return;

        // After the first fit, the content is the transform host, so the measured control is its
        // child, the original content.
        Control fitControl = content is LayoutTransformControl lt && lt.Child is not null
            ? lt.Child
            : content;

        var desiredSize = MeasureFitSize(window, fitControl, fitState);
        if (desiredSize.Width <= 0 || desiredSize.Height <= 0) return;

        // Account for the non-client area (title bar, borders) around the client area.
        var nonClientSize = GetNonClientSize(window);
        // A floor of 1 keeps the ratio positive and finite even when the chrome fills the whole
        // area.
        double maxWClientLogical = Math.Max(1, maxWLogical - nonClientSize.Width);
        double maxHClientLogical = Math.Max(1, maxHLogical - nonClientSize.Height);

        // Capped at 1, so windows are only ever shrunk, never enlarged. Example: a 1000 px high
        // client against 700 px available gives 0.7.
        double ratio = Math.Min(1.0,
                               Math.Min(maxWClientLogical / desiredSize.Width,
                                        maxHClientLogical / desiredSize.Height));
        // Never shrink the UI below half size; on very small displays the window
        // simply overflows instead.
        const double MinimumUiRatio = 0.5;
        ratio = Math.Max(ratio, MinimumUiRatio);

        fitState.IsFitting = true;
        try
        {
            // Treats ratios within 0.1% of 1 as no shrink, which avoids applying a near-identity
            // transform because of rounding.
            if (ratio >= 0.999)
            {
                // No shrink needed - drop any prior fit transform so the original
                // rendering is restored when this window moves to a bigger display.
                RestoreOriginalSize(window, content, fitControl, desiredSize);
            }
            else
            {
                ApplyFit(window, content, fitControl, desiredSize, ratio, workArea, scale);
            }
        }
        finally
        {
            fitState.IsFitting = false;
        }
    }

    private static Avalonia.Size MeasureFitSize(Window window, Control fitControl, WindowFitState state)
    {
        // The size is cached before any transform is applied, so later re-fits ratio against the
        // original size. Re-measuring the already-shrunk content would compound the shrink.
        if (state.CachedSize is { } cached)
            return cached;

        var explicitWidth = window.Width;
        var explicitHeight = window.Height;
        var hasExplicitWidth = !double.IsNaN(explicitWidth) && explicitWidth > 0;
        var hasExplicitHeight = !double.IsNaN(explicitHeight) && explicitHeight > 0;

        // Height is always left unbounded so the content reports its full natural height. Width is
        // bounded only when the window sets one.
        var constraint = new Size(
            hasExplicitWidth ? explicitWidth : double.PositiveInfinity,
            double.PositiveInfinity);

        fitControl.Measure(constraint);
        var desired = fitControl.DesiredSize;
        // Forces a normal layout pass afterwards, so the one-off measure with this constraint does
        // not stay in effect.
        fitControl.InvalidateMeasure();

        var width = hasExplicitWidth
            ? explicitWidth
            : desired.Width > 0 ? desired.Width : window.Bounds.Width;
        var height = hasExplicitHeight
            ? explicitHeight
            : desired.Height > 0 ? desired.Height : window.Bounds.Height;

        if (!double.IsNaN(window.MinWidth) && window.MinWidth > width)
            width = window.MinWidth;
        if (!double.IsNaN(window.MinHeight) && window.MinHeight > height)
            height = window.MinHeight;

        var measured = new Size(width, height);
        // A zero or negative result is not cached, so a later load can measure again once the
        // layout is ready.
        if (width > 0 && height > 0)
            state.CachedSize = measured;

        return measured;
    }

    private static Size GetNonClientSize(Window window)
    {
        // FrameSize - ClientSize gives the non-client area (title bar, borders, etc.).
        var fs = window.FrameSize;
        if (fs is { } frame)
        {
            // FrameSize is compared directly with the logical ClientSize, and the result is used
            // as logical px.
            double nonWDevPx = frame.Width - window.ClientSize.Width;
            double nonHDevPx = frame.Height - window.ClientSize.Height;
            // Sanity-clamp: never let an unrealistic FrameSize value distort the maths.
            if (nonWDevPx is >= 0 and < 200 && nonHDevPx is >= 0 and < 200)
                return new Size(nonWDevPx, nonHDevPx);
        }

        // Fallback title bar height in logical px.
        return new Size(0, 32);
    }

    private static void ApplyFit(Window window, Control outerContent, Control fitControl, Size preFitDesiredSize,
                              double ratio, PixelRect workArea, double scaling)
    {
        var host = outerContent as LayoutTransformControl ?? CreateTransformHost(window, fitControl);
        host.LayoutTransform = new ScaleTransform(ratio, ratio);

        // Rounded up so the scaled content is never clipped by a fractional pixel.
        double scWidth = Math.Ceiling(preFitDesiredSize.Width * ratio);
        double scHeight = Math.Ceiling(preFitDesiredSize.Height * ratio);

        // Clamp MinWidth/MinHeight so they never exceed the scaled size.
        if (!double.IsNaN(window.MinWidth) && window.MinWidth > scWidth)
            window.MinWidth = scWidth;
        if (!double.IsNaN(window.MinHeight) && window.MinHeight > scHeight)
            window.MinHeight = scHeight;

        // Manual sizing stops SizeToContent from growing the window back to the unscaled content
        // size.
        window.SizeToContent = SizeToContent.Manual;
        window.Width = scWidth;
        window.Height = scHeight;

        KeepOnScreen(window, workArea, scaling, scWidth, scHeight);
    }

    private static LayoutTransformControl CreateTransformHost(Window window, Control fitControl)
    {
        // The content is detached first because a control cannot have two parents at once.
        window.Content = null;

        var host = new LayoutTransformControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = fitControl
        };

        window.Content = host;
        return host;
    }

    /// <summary>
    /// Removes any fit transform, puts the original content back and restores the
    /// window to its measured size.
    /// </summary>
    private static void RestoreOriginalSize(Window window, Control outerContent, Control fitControl, Size desiredSize)
    {
        // Only windows that went through ApplyFit have a host to remove; others are left as they
        // are.
        if (outerContent is not LayoutTransformControl host) return;

        host.LayoutTransform = null;
        // Detaching the child from the host lets it be set back as the window's content.
        host.Child = null;
        window.Content = fitControl;
        window.Width = desiredSize.Width;
        window.Height = desiredSize.Height;
    }

    /// <summary>
    /// Final safety net: translate the window's position upward/leftward so the
    /// bottom-right corner never disappears off the work area.
    /// </summary>
    private static void KeepOnScreen(Window window, PixelRect workArea, double scaling,
                              double scaledDesiredLogical, double scaledDesiredLogicalHeight)
    {
        // Window position and WorkingArea use device pixels; convert the logical
        // scaled dims to device pixels.
        int scaledWDevPx = (int)Math.Ceiling(scaledDesiredLogical * scaling);
        int scaledHDevPx = (int)Math.Ceiling(scaledDesiredLogicalHeight * scaling);

        var pos = window.Position;
        // Pulls the window left until its right edge is inside the area, but never past the left
        // edge. If the window is wider than the area, the left edge wins.
        int sx = Math.Max(workArea.X, Math.Min(pos.X, workArea.Right - scaledWDevPx));
        int sy = Math.Max(workArea.Y, Math.Min(pos.Y, workArea.Bottom - scaledHDevPx));
        if (sx != pos.X || sy != pos.Y)
            window.Position = new PixelPoint(sx, sy);
    }
}
