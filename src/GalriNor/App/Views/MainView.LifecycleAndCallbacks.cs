/*
 * Connects the MainView control's lifecycle and input events to its view model and drawing canvas.
 * Attach, open and resize handlers run keypad, layout and reload work, and the detach handler
 * unsubscribes the stylus, back-navigation, picker-panel and window-deactivation handlers. Canvas
 * callbacks pass picks, hovers, selections and edits to the view model, invalidating the canvas
 * where a selection changes. Stylus events are posted to the UI thread, and hover moves are merged
 * through shared position fields and a pending flag. Small helpers open file prompts with fixed
 * titles, resize floating panels, and route focus and the virtual keypad.
 */
using System;
using System.Threading.Tasks;
using Alignment;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Core;
using Geometry;
using Platform;
using global::GalriNor.App.CAD.Entities;
using global::GalriNor.App.ViewModels;
using global::GalriNor.App.Models.Survey;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    private static readonly Size SmallDialogSize = new(380, 140);
    private static readonly Size WatermarkExportDialogExpandedMinSize = new(520, 156);

    private static readonly Size LargeDialogSize = new(304, 208);
    private static readonly TimeSpan RepeatInitialDelay = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan RepeatInterval = TimeSpan.FromMilliseconds(60);
    private static readonly TimeSpan AutoHideDelay = TimeSpan.FromSeconds(30);

    private void OnViewAttached(object? sender, EventArgs e)
    {
        UpdateKeypadToggle();
    }

    private void OnRootSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        FitPanelWidth();
    }

    private void OnPanelSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ApplyLayout(true);
    }

    private void OnViewOpened(object? sender, EventArgs e)
    {
        ApplyViewModel();
        ReloadAsync();
    }

    private void OnViewDetached(object? sender, RoutedEventArgs e)
    {
        StopRepeat();
        // Each handler removed here is detached from its event source; one left attached would
        // keep calling into this view after it leaves the visual tree.
        BackNavigation.BackRequested -= ConfirmExitAsync;
        InputEvents.HoverChanged -= QueueWorldPointer;
        InputEvents.ButtonChanged -= HandleStylusButton;
        InputEvents.EraserTouched -= HandleStylusEraser;
        CustomPickerPanelHost.PanelOpened -= QueueControlRefresh;
        CustomPickerPanelHost.PanelClosing -= ReleaseKeypadTarget;
        HideToolbarTooltip();
        // The top level may be null or may not be a Window, so the deactivation handler is removed
        // only when the host is a Window.
        Window? app = TopLevel.GetTopLevel(this) as Window;
        if (app is not null)
        {
            app.Deactivated -= OnRepeatStopRequested;
        }
    }

    private void ForwardPointPicked(ScPoint location)
    {
        // The picked point updates the coordinate text first, then the track elevation dialog and
        // its view model; the null-conditional calls skip any of them that is not open.
        ViewModel?.UpdateCoordinateText(location);
        trackElevationDialog?.HandlePointPicked(location);
        trackElevationViewModel?.UpdateElevation(location);
    }

    private void ForwardPointHovered(ScPoint p)
    {
        ViewModel?.UpdateHoverPreview(p);
    }

    /// <summary>
    /// The selection changes without a layout pass, so the canvas is invalidated explicitly to
    /// repaint.
    /// </summary>
    private void ForwardPointChanged(ScPoint point, PickModifierKeys options)
    {
        ViewModel?.PerformSelectionAt(point, options);
        cadCanvas.InvalidateVisual();
    }

    private void ForwardSegmentChanged(ScPoint originalPoint, ScPoint newPoint, PickModifierKeys options)
    {
        ViewModel?.CompleteSelectionBox(originalPoint, newPoint, options);
        cadCanvas.InvalidateVisual();
    }

    private void ForwardTextChanged(ScText text)
    {
        ViewModel?.OnTextEditRequested(text);
    }

    private void ForwardBlockSelected(ScBlockReference blockRef)
    {
        // The edit is started and not awaited, so this callback returns at once while the
        // attribute edit continues.
        _ = ViewModel?.EditBlockAttributesCoreAsync(blockRef);
    }

    private void RefreshSummary()
    {
        ViewModel?.RefreshViewState();
    }

    private void ResetSelection()
    {
        ViewModel?.RefreshViewState();
    }

    private void ClearSketch()
    {
        ViewModel?.ClearSketchpad();
    }

    private void CommitChanges()
    {
        ViewModel?.CommitChanges();
    }

    private void RebuildPreview()
    {
        ViewModel?.RefreshViewState();
    }

    private void ApplyQueuedStylusHover()
    {
        // The flag is cleared before the update runs, so a move that arrives during the update
        // posts a fresh update rather than being dropped.
        isStylusPending = false;
        UpdateHoverTarget(stylusWorldX, stylusWorldY, stylusAction);
    }

    /// <summary>
    /// Stylus hover: the latest world position is kept and one update is queued; later moves
    /// before it runs only replace the position.
    /// </summary>
    private void QueueWorldPointer(double worldX, double worldY, LicenseSource action)
    {
        stylusWorldX = worldX;
        stylusWorldY = worldY;
        // The action is stored by name, and UpdateHoverTarget compares it with
        // nameof(LicenseSource.Second).
        stylusAction = action.ToString();
        // If three moves arrive before the dispatcher runs, only the first posts an update, and
        // that update uses the third move's position.
        if (isStylusPending)
        {
            return;
        }

        isStylusPending = true;
        Dispatcher.UIThread.Post(ApplyQueuedStylusHover);
    }

    /// <summary>
    /// The hover preview follows the stylus while it hovers; when it leaves the screen the hover
    /// state is cleared.
    /// </summary>
    private void UpdateHoverTarget(double worldX, double worldY, string? action)
    {
        // Any action other than Second counts as hovering; Second clears the hover preview
        // instead.
        isStylusHovering = action != nameof(LicenseSource.Second);
        if (!isStylusHovering)
        {
            ViewModel?.ClearHoverAndRefresh();
            return;
        }

        // World coordinates are narrowed to float, and z is fixed at 0 for the preview point.
        ViewModel?.UpdateHoverPreview(new ScPoint((float)worldX, (float)worldY, 0f));
    }

    /// <summary>
    /// A pressed stylus button ends the hover preview, so the pen acts on the drawing directly.
    /// </summary>
    private void HandleStylusButton(ActivationStatus button, bool pressed)
    {
        // Work is posted to the UI thread because it changes view state and the view model; a
        // button release (pressed false) changes nothing.
        Dispatcher.UIThread.Post(() =>
        {
            if (pressed)
            {
                isStylusHovering = false;
                ViewModel?.ClearHoverAndRefresh();
            }
        });
    }

    /// <summary>
    /// The eraser end of the stylus clears the hover preview.
    /// </summary>
    private void HandleStylusEraser()
    {
        // Unlike a button event, any eraser touch clears the hover, with no pressed check.
        Dispatcher.UIThread.Post(() =>
        {
            isStylusHovering = false;
            ViewModel?.ClearHoverAndRefresh();
        });
    }

    private void HideToolbarTooltip()
    {
        if (toolbarTooltipPopup is not null)
        {
            toolbarTooltipPopup.IsOpen = false;
        }
    }

    private Task<string?> PromptTimestampedNameAsync(string? text)
    {
        string title = "Report";
        // The name ends with the current local time as 14 digits (year, month, day, hour, minute,
        // second), so repeated exports get different default names.
        string fileName = $"Report {DateTime.Now:yyyyMMddHHmmss}.csv";
        return SaveCsvOrTextFileAsync(title, fileName, text);
    }

    private Task<string?> PromptDefaultFolderAsync()
    {
        return PickFieldDataFileAsync("Drawing");
    }

    private Task<string?> PromptTimestampedPathAsync(string? text)
    {
        string title = "Assigned Points";
        string fileName = $"Assigned Points {DateTime.Now:yyyyMMddHHmmss}.csv";
        return SaveCsvOrTextFileAsync(title, fileName, text);
    }

    private Task<string?> PromptDefaultPathAsync()
    {
        return PickFieldDataFileAsync("GeoPAK TIN (.tin), Civil 3D DEM (.dem), or CSV (.csv)");
    }

    private Task<string?> PromptSetoutPathAsync()
    {
        return PickFieldDataFileAsync("СЃРєР°С‡Р°С‚СЊ points csv РґР»СЏ stake out");
    }

    private (float Width, float Height) GetCanvasSize()
    {
        return ((float)cadCanvas.Bounds.Width, (float)cadCanvas.Bounds.Height);
    }

    private void RedrawCanvas()
    {
        cadCanvas.Redraw();
    }

    private bool TryInvokePendingAction()
    {
        // The pending action runs only while the viewport border is visible, and focus then
        // returns to the command box; false tells the caller that nothing ran.
        if (pendingRefreshAction is not null && ViewportBorder.IsVisible)
        {
            pendingRefreshAction.Invoke();
            ScheduleCommandBoxFocus();
            return true;
        }

        return false;
    }

    private void ActivateDialogWindow()
    {
        objectPropertiesWindow?.Activate();
    }

    private void OnDialogWindowClosed(object? sender, EventArgs e)
    {
        // Dropping the reference makes the later null-conditional Activate calls do nothing
        // instead of reaching a closed window.
        objectPropertiesWindow = null;
    }

    private void ActivateOwnerWindow()
    {
        objectPropertiesWindow?.Activate();
    }

    private void UpdateLocationPanelSize()
    {
        // With ?? false, a null view model counts as a hidden panel, so ViewModel is non-null
        // inside the branch.
        if (ViewModel?.IsLocationPanelVisible ?? false)
        {
            ViewModel.ShowLocationPanel(gripBorder.Bounds.Width, gripBorder.Bounds.Height);
        }
    }

    private void UpdateSketchpadPanelSize()
    {
        if (ViewModel?.IsSketchpadPanelVisible ?? false)
        {
            // Both the sketchpad dialog and its float bar are sized from the current bounds of
            // their borders.
            ViewModel.DragSketchpadPanel(dialogBorder.Bounds.Width, dialogBorder.Bounds.Height);
            ViewModel.ShowSketchFloatBar(toolbarBorder.Bounds.Width, toolbarBorder.Bounds.Height);
        }
    }

    private void RefreshCanvas()
    {
        ViewModel?.RefreshViewState();
        cadCanvas.InvalidateVisual();
    }

    private void FocusLengthInput()
    {
        // Focusing is skipped while the overlay canvas is hidden.
        if (!OverlayCanvas.IsVisible)
        {
            return;
        }

        heightTextBox2.Focus();
        // The caret is moved to the end of the text before the whole text is selected;
        // FocusDefaultTarget is then called last.
        heightTextBox2.CaretIndex = heightTextBox2.Text?.Length ?? 0;
        heightTextBox2.SelectAll();
        FocusDefaultTarget();
    }

    internal static Size GetPartitionDialogSize(PartitionDialogViewModel viewModel)
    {
        // The width is fixed at 500, and only the height follows the view model.
        return new Size(500, viewModel.DialogHeight);
    }

    private void FocusContentHost()
    {
        ApplyLayout(false);
        if (contentHost.Content is Control content)
        {
            content.Focus();
        }
    }

    private bool IsEditableNonCommandTextBox(TextBox textBox)
    {
        // The docked and floating command boxes are passed as exclusions, so only other editable
        // text boxes match.
        return TextBoxHelper.IsEditableExcept(textBox, new TextBox[] { DockedCommandBox, FloatingCommandBox });
    }

    private void HandleEscapeKey()
    {
        // Escape leaves the keypad as it is when the focused text box needs the keypad, or when
        // focus is anywhere inside the property grid.
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox focusedTextBox &&
            RequiresKeypad(focusedTextBox))
        {
            return;
        }

        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is Control focusedControl &&
            propertyGrid is not null &&
            IsDescendantOf(focusedControl, propertyGrid))
        {
            return;
        }

        // Otherwise the active input is cleared, and the keypad is shown only if raw input is
        // still awaited; the toggle then reflects the result.
        activeInput = null;
        if (IsAwaitingRawInput())
        {
            virtualKeypad.Show();
        }
        else
        {
            virtualKeypad.Hide();
        }

        UpdateKeypadToggle();
    }

    private void ActivatePanelWindow()
    {
        surveyInfoDialog?.Activate();
    }

    private bool IsPickerPanelControl(Control control)
    {
        // The overlay border never counts as a picker panel, even if the host would classify it as
        // one.
        return !ReferenceEquals(control, OverlayBorder) && CustomPickerPanelHost.IsPickerPanel(control);
    }

    private void ShowPanel()
    {
        // Toolbar and drag state are reset, the overlay is dimmed and canvas hit testing is
        // suspended before the viewport is made visible and hit-testable, so pointer input reaches
        // the panel and not the canvas.
        isToolbarVisible = false;
        isOverlayDragging = false;
        SetOverlayDimmed(true);
        SuspendCanvasHitTest();
        ViewportBorder.IsVisible = true;
        ViewportBorder.IsHitTestVisible = true;
        ApplyLayout(false);
        if (contentHost.Content is Control content)
        {
            content.Focus();
        }
    }

    private Task<string?> PromptPathAsync(string? path)
    {
        // A null path becomes an empty string, so the prompt always starts with text.
        return PromptForTextAsync(path ?? string.Empty, "Path");
    }
}
