/*
 * Hosts the app's dialogs either as normal modal windows owned by DialogOwner or as embedded
 * overlays inside this view, chosen by IsMobileEnvironment or ShouldShowKeypad. The per-feature
 * Show methods build a view model binder or closure whose Subscribe and Unsubscribe hook the
 * dialog's close request to the close callback. The window path lifts a Window's content into a
 * ContentControl host and hands it to ShowControlDialog or ShowControlDialogWhenVisible. The
 * canvas helpers keep the CAD canvas's hit testing and the overlay's position in step while an
 * embedded dialog is open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Core;
using ParcelImport;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.ViewModels;
using GalriNor.App.Services.Licensing;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{

    private async Task ShowLicenseDashboard(ViewModels.LicenseDashboardViewModel vm)
    {
        // Refreshes the command enabled states before the dashboard binds, so it opens showing
        // current state.
        vm.UpdateCommandStates();
        try
        {
            var binder = new LicenseDashboardBinder { ViewModel = vm };
            // On mobile the dialog is built with the parameterless constructor and the view model
            // is set as DataContext, because only its content is shown, inside a resizable host;
            // the result is ignored.
            if (IsMobileEnvironment())
            {
                await ShowWindowContentDialog<object?>(
                    "License Management",
                    new LicenseDashboardDialog { DataContext = vm },
                    binder.Subscribe,
                    binder.Unsubscribe,
                    true,
                    false);
                return;
            }

            await new LicenseDashboardDialog(vm).ShowDialog(DialogOwner);
        }
        catch (Exception exception)
        {
            // Any failure while building or showing the dialog is reported through
            // ShowCommandError instead of reaching the caller.
            ShowCommandError("License Management", exception);
        }
    }

    private async Task<LicenseStartupReminderResult> ShowLicenseStartupReminder(
        ReminderMessage status)
    {
        try
        {
            var dialog = new LicenseStartupReminderDialog(status);
            if (IsMobileEnvironment())
            {
                // On mobile the attach and detach actions are empty, so these methods keep no
                // reference to the close callback.
                return await ShowWindowContentDialog<LicenseStartupReminderResult>(
                    status.Title,
                    dialog,
                    _ => { },
                    _ => { },
                    false,
                    false);
            }

            // A modal closed without a result, for example by the window's close button, yields
            // null, which is turned into Dismiss.
            return await dialog.ShowDialog<LicenseStartupReminderResult?>(DialogOwner)
                ?? LicenseStartupReminderResult.Dismiss;
        }
        catch (Exception exception)
        {
            ShowCommandError("License Reminder", exception);
            // A failure also counts as Dismiss, so callers always get a value.
            return LicenseStartupReminderResult.Dismiss;
        }
    }

    private async Task<Models.ClaimantLabelDialogResult?> ShowClaimantLabelDialog(
        ViewModels.ClaimantLabelManualViewModel vm)
    {
        var binder = new ClaimantLabelManualBinder { ViewModel = vm };
        if (IsMobileEnvironment())
        {
            // On mobile a panel is used instead of a window, sized 520 by 620, resizable and with
            // the title bar hidden; it is embedded only when the viewport is visible.
            return await ShowControlDialogWhenVisible<Models.ClaimantLabelDialogResult>(
                "Claimant label",
                new ClaimantLabelManualPanel(vm),
                binder.Subscribe,
                binder.Unsubscribe,
                new Size(520, 620),
                true,
                true,
                false,
                false);
        }

        return await new ClaimantLabelManualDialog(vm).ShowDialog<Models.ClaimantLabelDialogResult?>(DialogOwner);
    }

    private async Task<CAD.Annotation.PointCoordinateLabelDialogResult?> ShowLabelPointCoordinatesDialog(
        ViewModels.LabelPointCoordinatesDialogViewModel vm)
    {
        var binder = new LabelPointCoordinatesDialogBinder { ViewModel = vm };
        if (IsMobileEnvironment())
        {
            // Same pattern as the claimant label dialog: a content control bound to the view
            // model, 500 by 600, resizable, with the title bar hidden.
            return await ShowControlDialogWhenVisible<CAD.Annotation.PointCoordinateLabelDialogResult>(
                "Label point coordinates",
                new LabelPointCoordinatesDialogContent { DataContext = vm },
                binder.Subscribe,
                binder.Unsubscribe,
                new Size(500, 600),
                true,
                true,
                false,
                false);
        }

        return await new LabelPointCoordinatesDialog(vm).ShowDialog<CAD.Annotation.PointCoordinateLabelDialogResult?>(DialogOwner);
    }

    private async Task<Models.GeoLabelDialogResult?> ShowGeoLabelDialog(
        ViewModels.GeoLabelDialogViewModel vm)
    {
        var closure = new GeoLabelClosure { ViewModel = vm };
        if (IsMobileEnvironment())
        {
            return await ShowWindowContentDialog<Models.GeoLabelDialogResult>(
                "Geo labels",
                new GeoLabelDialog { DataContext = vm },
                closure.Subscribe,
                closure.Unsubscribe,
                false,
                false);
        }

        return await new GeoLabelDialog(vm).ShowDialog<Models.GeoLabelDialogResult?>(DialogOwner);
    }

    private Task<AdjustmentSuggestion?> ShowResultantAreaSuggestionDialogAsync(IReadOnlyList<AdjustmentSuggestion> candidates)
    {
        var vm = new ResultantAreaSuggestionDialogViewModel(candidates);
        var view = new ResultantAreaSuggestionPanel(vm);
        // Holds the exact delegate added to RequestClose so the detach step can remove that same
        // instance; it stays null if attach never ran, and detach then does nothing.
        Action<AdjustmentSuggestion?>? forwardHandler = null;

        // Unlike the dialogs above, this one always goes through ShowControlDialog with no mobile
        // check, at 720 by 720, resizable and with the title bar hidden.
        return ShowControlDialog<AdjustmentSuggestion?>(
            "Resultant area suggestions",
            view,
            close =>
            {
                forwardHandler = suggestion => close(suggestion);
                vm.RequestClose += forwardHandler;
            },
            _ =>
            {
                if (forwardHandler != null)
                {
                    vm.RequestClose -= forwardHandler;
                }
            },
            new Size(720, 720),
            true,
            true,
            false,
            false);
    }

    private void SuspendCanvasHitTest()
    {
        if (!ShouldShowKeypad())
        {
            return;
        }

        // isOverlayOpen caches the canvas's hit-test state from before the first suspend; null
        // means nothing is cached.
        var hitTestVisible = isOverlayOpen;

        // Only the first suspend records the state, so a second suspend does not overwrite the
        // original true with the false set below.
        if (hitTestVisible == null)
        {
            hitTestVisible = cadCanvas.IsHitTestVisible;
            isOverlayOpen = hitTestVisible;
        }

        cadCanvas.IsHitTestVisible = false;
    }

    private void RestoreCanvasHitTest()
    {
        if (!ShouldShowKeypad())
        {
            return;
        }

        // Without a cached value there was no matching suspend, so the canvas is left as it is.
        if (isOverlayOpen == null)
        {
            return;
        }

        cadCanvas.IsHitTestVisible = isOverlayOpen.Value;
        // Clearing the cache lets the next suspend record a fresh state.
        isOverlayOpen = null;
    }

    private Task<TResult> ShowWindowDialog<TResult>(
        Avalonia.Controls.Window window,
        string title,
        Action<Action<TResult>> attachClose,
        Action<Action<TResult>> detachClose)
    {
        // Outside keypad mode the window is shown as a real modal and gets its opened handler
        // attached; the title and close actions are not used on that path.
        if (!ShouldShowKeypad())
        {
            AttachOpenedHandler(window);
            return window.ShowDialog<TResult>(DialogOwner);
        }

        return ShowWindowContentDialog<TResult>(title, window, attachClose, detachClose, false, false);
    }

    private Task<TResult> ShowWindowContentDialog<TResult>(
        string title,
        Avalonia.Controls.Window window,
        Action<Action<TResult>> attachClose,
        Action<Action<TResult>> detachClose,
        bool resizable = false,
        bool hideTitleBar = false)
    {
        // A window whose content is not a Control cannot be embedded, so the method returns
        // default(TResult) at once without showing anything.
        if (window.Content is not Control content)
        {
            return Task.FromResult<TResult>(default!);
        }

        // The content is detached from the window first, since a control can have only one parent
        // and is about to be placed in the host.
        window.Content = null;

        if (content.DataContext == null)
        {
            // Content that inherited its DataContext from the window would lose it once detached,
            // so the window's DataContext is copied onto it.
            content.DataContext = window.DataContext;
        }

        var host = new ContentControl
        {
            Content = content,
            DataContext = window.DataContext,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        // The window's styles are copied onto the host so that styles declared on the window still
        // reach the moved content.
        foreach (var style in window.Styles)
        {
            host.Styles.Add(style);
        }

        // An explicit window Width and Height win, but only when both are valid; otherwise the
        // content's measured size is used.
        Size? size = IsValidDimension(window.Width) && IsValidDimension(window.Height)
            ? new Size(window.Width, window.Height)
            : MeasureControlSize(content);

        return ShowControlDialog<TResult>(title, host, attachClose, detachClose, size, resizable, hideTitleBar, false, false);
    }

    /// <summary>
    /// Same steps as ShowWindowContentDialog, except that the final call goes through
    /// ShowControlDialogWhenVisible, which embeds only while the viewport is visible.
    /// </summary>
    private Task<TResult> ShowWindowContentDialogSized<TResult>(
        string title,
        Avalonia.Controls.Window window,
        Action<Action<TResult>> attachClose,
        Action<Action<TResult>> detachClose,
        bool resizable = false,
        bool hideTitleBar = false)
    {
        if (window.Content is not Control content)
        {
            return Task.FromResult<TResult>(default!);
        }

        window.Content = null;

        if (content.DataContext == null)
        {
            content.DataContext = window.DataContext;
        }

        var host = new ContentControl
        {
            Content = content,
            DataContext = window.DataContext,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        foreach (var style in window.Styles)
        {
            host.Styles.Add(style);
        }

        Size? size = IsValidDimension(window.Width) && IsValidDimension(window.Height)
            ? new Size(window.Width, window.Height)
            : MeasureControlSize(content);

        return ShowControlDialogWhenVisible<TResult>(title, host, attachClose, detachClose, size, resizable, hideTitleBar, false, false);
    }

    private Task<TResult> ShowControlDialog<TResult>(
        string title,
        Control content,
        Action<Action<TResult>> attachClose,
        Action<Action<TResult>> detachClose,
        Size? size = default,
        bool resizable = false,
        bool hideTitleBar = false,
        bool centered = false)
    {
        // Forwards to the overload that also takes closeable, passing false.
        return ShowControlDialog<TResult>(title, content, attachClose, detachClose, size, resizable, hideTitleBar, centered, false);
    }

    private Task<TResult> ShowControlDialogWhenVisible<TResult>(
        string title,
        Control content,
        Action<Action<TResult>> attachClose,
        Action<Action<TResult>> detachClose,
        Size? size = default,
        bool resizable = false,
        bool hideTitleBar = false,
        bool centered = false,
        bool closeable = false)
    {
        // Embedding needs keypad mode and a visible ViewportBorder; on that path the closeable
        // flag is not passed on.
        if (ShouldShowKeypad() && ViewportBorder.IsVisible)
        {
            return ShowEmbeddedControlDialog<TResult>(title, content, attachClose, detachClose, size, resizable, hideTitleBar, centered);
        }

        return ShowControlDialog<TResult>(title, content, attachClose, detachClose, size, resizable, hideTitleBar, centered, closeable);
    }

    private Task<object?> ShowWindowMessageDialog(
        string title,
        Avalonia.Controls.Window window,
        Action<Action>? attachClose = null,
        Action<Action>? detachClose = null)
    {
        Action? closeCallback = null;

        return ShowWindowContentDialog<object?>(
            title,
            window,
            close =>
            {
                // Adapts the caller's parameterless close action to the typed callback by closing
                // with a null result.
                closeCallback = () => close(null);
                attachClose?.Invoke(closeCallback);
            },
            _ =>
            {
                // Detach receives the same closeCallback instance that attach handed out, so the
                // caller can unhook it; if attach never ran, nothing is detached.
                if (closeCallback != null)
                {
                    detachClose?.Invoke(closeCallback);
                }
            },
            false,
            false);
    }

    private Task<object?> ShowControlMessageDialog(
        string title,
        Control content,
        Action<Action>? attachClose = null,
        Action<Action>? detachClose = null,
        Size? size = default,
        bool resizable = false,
        bool hideTitleBar = false)
    {
        Action? closeCallback = null;

        return ShowControlDialog<object?>(
            title,
            content,
            close =>
            {
                // Same adaptation as ShowWindowMessageDialog, but for a bare control with an
                // optional size and resizing.
                closeCallback = () => close(null);
                attachClose?.Invoke(closeCallback);
            },
            _ =>
            {
                if (closeCallback != null)
                {
                    detachClose?.Invoke(closeCallback);
                }
            },
            size,
            resizable,
            hideTitleBar,
            false,
            false);
    }

    private void SetOverlayDimmed(bool dimmed)
    {
        if (!ShouldShowKeypad())
        {
            return;
        }

        // Dimming makes OverlayGrid fully transparent and lets pointer input pass through it;
        // undimming restores both.
        OverlayGrid.Opacity = dimmed ? 0 : 1;
        OverlayGrid.IsHitTestVisible = !dimmed;
    }

    private void CenterLabelOnCanvas()
    {
        // Layout is applied first so that the canvas bounds and overlay size read below are
        // current.
        ApplyLayout(false);

        var canvasWidth = SurfaceCanvas.Bounds.Width;
        var canvasHeight = SurfaceCanvas.Bounds.Height;
        var overlayWidth = GetOverlayWidth();
        var overlayHeight = GetOverlayHeight();

        // Before the first layout pass, or with a zero-sized overlay, the position cannot be
        // computed, so the overlay is left where it is.
        if (canvasWidth <= 0 || canvasHeight <= 0 || overlayWidth <= 0 || overlayHeight <= 0)
        {
            return;
        }

        var canvasSize = new Size(canvasWidth, canvasHeight);
        var overlaySize = new Size(overlayWidth, overlayHeight);

        // When centering, the centered point is pushed in to at least the margin and then clamped,
        // e.g. with a 1000 by 800 canvas, a 400 by 300 overlay and margins of 16 it lands at (300,
        // 250), while a 1000-wide overlay on an 800-wide canvas gives X = max(16, -100) = 16.
        // Otherwise anchorLayout picks the point for the active command.
        var position = centerOnCanvas
            ? anchorLayout.ClampToBounds(
                new Point(
                    Math.Max(centerMargin.Left, (canvasWidth - overlayWidth) / 2),
                    Math.Max(centerMargin.Top, (canvasHeight - overlayHeight) / 2)),
                canvasSize,
                overlaySize,
                centerMargin)
            : anchorLayout.ResolvePoint(activeCommandName, canvasSize, overlaySize, centerMargin);

        MoveOverlay(position.X, position.Y);
    }
}
