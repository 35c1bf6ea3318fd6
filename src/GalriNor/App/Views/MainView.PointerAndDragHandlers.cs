/*
 * Handles pointer and tap input in MainView that does not draw on the canvas: dragging three
 * floating panels (the sketch float bar, the sketchpad panel and the location panel), dragging
 * toolbar groups by mouse or by touch/pen long-press, editing layer names, and a popup that lets
 * the user pick among overlapping polylines. Every panel drag follows the same steps: the press
 * records the pointer position in cadCanvas coordinates, the panel's start position from the view
 * model and its size, then captures the pointer. Each move sends start plus delta to the view
 * model, and the release clears the flag and persists the position. One deferredAction field,
 * shared by all drags and holds, holds the capture release and is invoked and cleared on release.
 * The canvas-level move and release handlers forward to whichever drag flag is set, checking them
 * in a fixed order. AttachTrayCoordinator must run before the tray and popup receive events, and
 * DetachTrayCoordinator undoes it.
 */
using Alignment;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CadImport;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Keeps references to the coordinator and command manager so DetachTrayCoordinator can remove
    /// the same handlers later; pair every call with a detach, since attaching twice would
    /// subscribe each handler twice.
    /// </summary>
    private void AttachTrayCoordinator(MainWindowViewModel vm)
    {
        PolylineSelectionTrayCoordinator c = vm.PolylineSelectionTrayCoordinator;
        // The tray gets a fresh view model that wraps the coordinator on each attach.
        selectionTray.DataContext =
            new PolylineSelectionTrayViewModel(c);
        c.ActiveChanged += OnTrayActiveChanged;
        c.StateChanged += OnTrayStateChanged;
        trayCoordinator = c;
        vm.CommandManager
            .PolylineDisambiguationRequested += OnPolylineDisambiguationRequested;
        cadInputController = vm.CommandManager;
    }

    /// <summary>
    /// Works when nothing was attached: the null checks skip unsubscription, and the popup and tray
    /// are still hidden and the tray's DataContext cleared.
    /// </summary>
    private void DetachTrayCoordinator()
    {
        if (trayCoordinator != null)
        {
            trayCoordinator.ActiveChanged -=
                OnTrayActiveChanged;
            trayCoordinator.StateChanged -=
                OnTrayStateChanged;
            trayCoordinator = null;
        }

        if (cadInputController != null)
        {
            cadInputController
                .PolylineDisambiguationRequested -=
                OnPolylineDisambiguationRequested;
            cadInputController = null;
        }

        HideCandidatePopup();
        selectionTray.IsVisible = false;
        selectionTray.DataContext = null;
    }

    /// <summary>
    /// Only deactivation is handled here; the tray is shown later by OnTrayStateChanged, once a
    /// polyline has been selected.
    /// </summary>
    private void OnTrayActiveChanged(bool isActive)
    {
        if (!isActive)
        {
            selectionTray.IsVisible = false;
            HideCandidatePopup();
        }
    }

    /// <summary>
    /// Redraws the canvas on every state change, then shows the tray only when the coordinator is
    /// active, has at least one selected polyline, and the tray is not already visible.
    /// </summary>
    private void OnTrayStateChanged()
    {
        cadCanvas.InvalidateVisual();
        MainWindowViewModel? vm = ViewModel;
        if (vm == null)
            return;
        PolylineSelectionTrayCoordinator c =
            vm.PolylineSelectionTrayCoordinator;
        if (!c.IsActive || c.SelectedPolylines.Count <= 0)
            return;
        if (selectionTray.IsVisible)
            return;
        selectionTray.IsVisible = true;
        // Positioning is posted rather than called, so it runs on a later dispatcher pass after
        // the tray's visibility change has been processed.
        Dispatcher.UIThread.Post(
            selectionTray.UpdatePosition,
            DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Rebuilds the popup for each request: closes it, clears old buttons, adds one button per
    /// candidate, then positions and reopens it. An empty candidate list returns early and leaves
    /// any open popup as it is.
    /// </summary>
    private void OnPolylineDisambiguationRequested(
        object? sender,
        PickCandidatesEventArgs e)
    {
        MainWindowViewModel? vm = ViewModel;
        if (vm == null || e.Candidates.Count == 0)
            return;

        PolylineSelectionTrayCoordinator coordinator =
            vm.PolylineSelectionTrayCoordinator;
        Popup popup = EnsureCandidatePopup();
        popup.IsOpen = false;
        candidatePanel.Children.Clear();

        foreach (ScPolyline pl in e.Candidates)
        {
            // The button label is the prefix followed by the coordinator's index for that
            // polyline; a candidate at index 2 shows prefix + "2".
            int layerNumber = coordinator.IndexOfPolyline(pl);
            // Each button's click handler keeps its own candidate through this local.
            ScPolyline captured = pl;
            Button btn = new Button
            {
                Content = StringTable.CandidateLayerButtonPrefix() + layerNumber.ToString(),
                Focusable = false,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment =
                    Avalonia.Layout.HorizontalAlignment.Left,
            };
            // The popup closes only when the attach succeeds; otherwise it stays open so another
            // candidate can be picked.
            btn.Click += delegate
            {
                if (coordinator.TryAttachByLayerDisambiguation(captured))
                {
                    HideCandidatePopup();
                }
            };
            candidatePanel.Children.Add(btn);
        }

        PositionPopup(popup, e.WorldPoint);
        popup.IsOpen = true;
    }

    /// <summary>
    /// Converts the world point to canvas pixels and offsets it 6 px down and right. The result is
    /// passed to ClampToBounds together with the canvas size, the popup's measured size and the
    /// margin. Example: a point mapping to (100, 50) asks for a top-left of (106, 56) before
    /// clamping.
    /// </summary>
    private void PositionPopup(Popup popup, ScPoint worldPoint)
    {
        MainWindowViewModel? vm = ViewModel;
        if (vm == null)
            return;

        Control? child = popup.Child;
        if (child == null)
            return;

        SKPoint screen = vm.Engine.Viewport.WorldToScreen(worldPoint);
        // Measuring with unlimited space gives the popup's natural size before it opens; without
        // it, DesiredSize could be zero or left over from an earlier measure.
        child.Measure(Avalonia.Size.Infinity);
        Avalonia.Size desired = child.DesiredSize;

        Point desiredTopLeft = new Point(
            screen.X + 6f,
            screen.Y + 6f);
        Avalonia.Size overlaySize = cadCanvas.Bounds.Size;
        Point clampedTopLeft = candidatePopupLayout.ClampToBounds(
            desiredTopLeft,
            overlaySize,
            desired,
            candidatePopupMargin);

        // The top-left anchor with bottom-right gravity makes the offsets count from the canvas's
        // top-left corner, so the clamped canvas point becomes the popup's top-left directly.
        popup.PlacementTarget = cadCanvas;
        popup.Placement = PlacementMode.AnchorAndGravity;
        popup.PlacementAnchor = PopupAnchor.TopLeft;
        popup.PlacementGravity = PopupGravity.BottomRight;
        popup.HorizontalOffset = clampedTopLeft.X;
        popup.VerticalOffset = clampedTopLeft.Y;
    }

    /// <summary>
    /// Builds the candidate popup on first use and reuses it afterwards; candidatePanel is assigned
    /// here and nowhere else in this file, so it is only valid once this has run.
    /// </summary>
    private Popup EnsureCandidatePopup()
    {
        if (candidatePopup != null)
            return candidatePopup;

        candidatePanel = new StackPanel
        {
            Spacing = 2,
        };
        Border frame = new Border
        {
            Padding = new Thickness(6),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = candidatePanel,
        };
        // Background and border come from dynamic resources, so they follow resource changes after
        // the popup is built.
        frame[!Border.BackgroundProperty] =
            new DynamicResourceExtension(StringTable.PanelBackgroundResourceKey());
        frame[!Border.BorderBrushProperty] =
            new DynamicResourceExtension(StringTable.PanelBorderResourceKey());

        // Light dismiss closes the popup when the user clicks outside it.
        candidatePopup = new Popup
        {
            Child = frame,
            Placement = PlacementMode.AnchorAndGravity,
            IsLightDismissEnabled = true,
            Focusable = false,
        };
        // Adding the popup to RootGrid gives it a parent in this view, which the dynamic resource
        // lookups above rely on.
        RootGrid.Children.Add(candidatePopup);
        return candidatePopup;
    }

    private void HideCandidatePopup()
    {
        // Does nothing if the popup was never created or is already closed.
        if (candidatePopup?.IsOpen == true)
            candidatePopup.IsOpen = false;
    }

    /// <summary>
    /// If TryReactivateSurveyInfoDialog succeeds the window stays open; only otherwise is the host window
    /// closed.
    /// </summary>
    private void CloseHostWindow()
    {
        if (TryReactivateSurveyInfoDialog())
        {
            isTextEditing = false;
            return;
        }

        // The flag is set before Close is called, so code that runs during closing sees it set.
        isTextEditing = true;
        // If the top level is not a Window, nothing is closed.
        if (TopLevel.GetTopLevel(this) is Window window)
            window.Close();
    }

    /// <summary>
    /// Does nothing while ViewportBorder is hidden. Otherwise it stores the minimap's canvas
    /// position, the surface size, the overlay size and centerMargin in anchorLayout under the
    /// active command name.
    /// </summary>
    private void RepositionOverlay()
    {
        if (!ViewportBorder.IsVisible)
            return;

        anchorLayout.Store(
            activeCommandName,
            new Point(
                Canvas.GetLeft(minimapBorder),
                Canvas.GetTop(minimapBorder)),
            new Avalonia.Size(
                SurfaceCanvas.Bounds.Width,
                SurfaceCanvas.Bounds.Height),
            new Avalonia.Size(
                GetOverlayWidth(),
                GetOverlayHeight()),
            centerMargin);
    }

    private void InvalidateCanvasVisual()
    {
        cadCanvas.InvalidateVisual();
    }

    /// <summary>
    /// Each property name is checked on its own. The sketchpad branch returns early, but it comes
    /// last, so no other branch is skipped.
    /// </summary>
    private void OnViewModelPropertyChanged(
        object? sender,
        PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.VirtualKeypadMode))
        {
            MainWindowViewModel? vm = ViewModel;
            if (vm != null)
            {
                virtualKeypad.Mode = vm.VirtualKeypadMode;
                UpdateKeypadToggle();
            }
        }

        if (e.PropertyName == nameof(MainWindowViewModel.TabletKeypadAlphaUppercase))
        {
            MainWindowViewModel? vm = ViewModel;
            if (vm != null)
            {
                ApplyKeypadLetterCase(
                    vm.TabletKeypadAlphaUppercase,
                    false,
                    false);
            }
        }

        if (e.PropertyName == nameof(MainWindowViewModel.IsLocationPanelVisible))
        {
            if (ViewModel?.IsLocationPanelVisible == true)
            {
                // Size updates are posted at Background priority so they run after the visibility
                // change has been applied, not inside the property notification.
                Dispatcher.UIThread.Post(
                    UpdateLocationPanelSize,
                    DispatcherPriority.Background);
            }
        }

        if (e.PropertyName == nameof(MainWindowViewModel.IsSketchpadPanelVisible))
        {
            if (ViewModel?.IsSketchpadPanelVisible != true)
                return;

            Dispatcher.UIThread.Post(
                UpdateSketchpadPanelSize,
                DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Starts a float bar drag only for a left-button press from a Control while a view model
    /// exists. It records the press point in canvas coordinates, the bar's start position and the
    /// toolbar's size.
    /// </summary>
    private void OnFloatBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        PointerPointProperties properties = e.GetCurrentPoint(this).Properties;
        if (!properties.IsLeftButtonPressed)
            return;

        Control? handle = sender as Control;
        if (handle == null)
            return;

        MainWindowViewModel? vm = ViewModel;
        if (vm == null)
            return;

        isFloatBarDragging = true;
        floatBarPressPosition = e.GetPosition(cadCanvas);
        floatBarStartX = vm.SketchFloatBarLeft;
        floatBarStartY = vm.SketchFloatBarTop;
        floatBarWidth = toolbarBorder.Bounds.Width;
        floatBarHeight = toolbarBorder.Bounds.Height;
        // Capturing the pointer on the handle keeps move and release events coming while the
        // pointer leaves it.
        e.Pointer.Capture(handle);
        // deferredAction is one field shared by every drag and hold here; starting another drag
        // overwrites it, and each release invokes and clears it.
        deferredAction = () => e.Pointer.Capture(null);
        e.Handled = true;
    }

    private void OnFloatBarPointerMoved(object? sender, PointerEventArgs e)
    {
        MoveFloatBar(e);
    }

    private void OnFloatBarPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        ReleaseFloatBar(e);
    }

    /// <summary>
    /// The new position is start plus total delta since the press, not a running sum. Example:
    /// start (40, 30), press at (100, 100), pointer at (130, 90) gives PlaceSketchFloatBar(70, 20,
    /// width, height).
    /// </summary>
    private void MoveFloatBar(PointerEventArgs e)
    {
        if (!isFloatBarDragging)
            return;

        Vector delta = e.GetPosition(cadCanvas) - floatBarPressPosition;
        MainWindowViewModel? vm = ViewModel;
        vm?.PlaceSketchFloatBar(
            floatBarStartX + delta.X,
            floatBarStartY + delta.Y,
            floatBarWidth,
            floatBarHeight);
        e.Handled = true;
    }

    /// <summary>
    /// Both this handle's release handler and the canvas release handler route here; clearing the
    /// flag first makes a second call return at the guard.
    /// </summary>
    private void ReleaseFloatBar(PointerReleasedEventArgs e)
    {
        if (!isFloatBarDragging)
            return;

        isFloatBarDragging = false;
        deferredAction?.Invoke();
        deferredAction = null;
        MainWindowViewModel? vm = ViewModel;
        vm?.NotifyStateChanged();
        e.Handled = true;
    }

    /// <summary>
    /// Same drag pattern as the float bar, using hasCapturedPointer and dialogBorder's size.
    /// </summary>
    private void OnSketchpadPointerPressed(
        object? sender,
        PointerPressedEventArgs e)
    {
        PointerPointProperties properties = e.GetCurrentPoint(this).Properties;
        if (!properties.IsLeftButtonPressed)
            return;

        Control? handle = sender as Control;
        if (handle == null)
            return;

        MainWindowViewModel? vm = ViewModel;
        if (vm == null)
            return;

        hasCapturedPointer = true;
        pointerDownPosition = e.GetPosition(cadCanvas);
        sketchpadPanelStartX = vm.SketchpadPanelLeft;
        sketchpadPanelStartY = vm.SketchpadPanelTop;
        _sketchpadPanelDragWidth = dialogBorder.Bounds.Width;
        _sketchpadPanelDragHeight = dialogBorder.Bounds.Height;
        e.Pointer.Capture(handle);
        deferredAction = () => e.Pointer.Capture(null);
        e.Handled = true;
    }

    private void OnSketchpadPointerMoved(
        object? sender,
        PointerEventArgs e)
    {
        MoveSketchpadPanel(e);
    }

    private void OnSketchpadPointerReleased(
        object? sender,
        PointerReleasedEventArgs e)
    {
        ReleaseSketchpadPanel(e);
    }

    /// <summary>
    /// First cancels a pending repeat once the pointer has moved 8 px or more from hoverAnchor,
    /// unless the stylus is hovering. Then it forwards to at most one active drag, checked in
    /// order: sketchpad, location panel, float bar, toolbar drag, hold.
    /// </summary>
    private void OnCanvasPointerMoved(object? sender, PointerEventArgs e)
    {
        if (hoverCancellation != null && !isStylusHovering)
        {
            Vector move = e.GetPosition(this) - hoverAnchor;
            // Example: anchor (10, 10) and pointer (15, 16) is about 7.8 px, so the repeat
            // continues; (16, 16) is about 8.5 px, so it is cancelled.
            if (move.Length >= 8d)
                CancelRepeat();
        }

        if (hasCapturedPointer)
        {
            MoveSketchpadPanel(e);
            return;
        }

        if (isLocationPanelDragging)
        {
            MoveLocationPanel(e);
            return;
        }

        if (isFloatBarDragging)
        {
            MoveFloatBar(e);
            return;
        }

        if (isCursorCaptured)
        {
            MoveToolbarGroupDrag(e);
            return;
        }

        if (isHoverActive)
            CancelToolbarHoldIfMoved(e);
    }

    /// <summary>
    /// Runs several checks in order. A tagged repeat button starts repeating. A visible
    /// ViewportBorder schedules the keypad hide. Presses on either command box activate that editor
    /// and stop. Presses on the canvas clear the keypad target. Finally, a pending overlay editor
    /// is committed.
    /// </summary>
    private void OnCanvasPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        Control? source = e.Source as Control;
        if (source != null)
        {
            Control? repeatHost = FindAncestorWithClass(source, StringTable.RepeatButtonClassName());
            if (repeatHost is Button button)
            {
                string? tag = repeatHost.Tag as string;
                if (tag != null && !string.IsNullOrWhiteSpace(tag))
                    OnRepeatPressStart(button, tag, e);
            }
        }

        if (ViewportBorder.IsVisible)
            ScheduleKeypadHide();

        // Both the event source and the pointer's position are checked, so a press inside the
        // box's area counts even when the source is another element.
        if (IsEventFromControl(e, FloatingCommandBox)
            || IsPointerInsideControl(e, FloatingCommandBox))
        {
            ActivateEditor(FloatingCommandBox);
            return;
        }

        if (IsEventFromControl(e, DockedCommandBox)
            || IsPointerInsideControl(e, DockedCommandBox))
        {
            ActivateEditor(DockedCommandBox);
            return;
        }

        if (IsEventFromControl(e, cadCanvas))
        {
            activeInput = null;
            virtualKeypad.ReleaseTarget(null);
            // The keypad stays visible only while raw input is awaited.
            if (IsAwaitingRawInput())
                virtualKeypad.Show();
            else
                virtualKeypad.Hide();
            UpdateKeypadToggle();
        }

        // Committing needs a visible overlay and a pending result, and the view must be neither
        // closing nor suspended.
        if (!OverlayCanvas.IsVisible || pendingResult == null || isClosing || isSuspended)
            return;

        if (IsPointerOverEditorBorder(e) || IsPointerOverHandles(e))
            return;

        if (!IsEventFromControl(e, cadCanvas))
            return;

        // A null text is committed as an empty string, and the press is marked handled so later
        // routed handlers ignore it.
        CommitEditor(heightTextBox2.Text ?? string.Empty);
        e.Handled = true;
    }

    /// <summary>
    /// Every release cancels any repeat first, then ends at most one drag in the same order as the
    /// move handler. If only a hold is pending, it is cancelled and the capture released.
    /// </summary>
    private void OnCanvasPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        CancelRepeat();

        if (hasCapturedPointer)
        {
            ReleaseSketchpadPanel(e);
            return;
        }

        if (isLocationPanelDragging)
        {
            ReleaseLocationPanel(e);
            return;
        }

        if (isFloatBarDragging)
        {
            ReleaseFloatBar(e);
            return;
        }

        if (isCursorCaptured)
        {
            ReleaseToolbarGroupDrag(e);
            return;
        }

        if (isHoverActive)
        {
            CancelToolbarHold();
            deferredAction?.Invoke();
            deferredAction = null;
            e.Handled = true;
        }
    }

    private void MoveSketchpadPanel(PointerEventArgs e)
    {
        if (!hasCapturedPointer)
            return;

        // Same start-plus-delta placement as the float bar, measured from pointerDownPosition.
        Vector delta = e.GetPosition(cadCanvas) - pointerDownPosition;
        MainWindowViewModel? vm = ViewModel;
        vm?.PlaceSketchpadPanel(
            sketchpadPanelStartX + delta.X,
            sketchpadPanelStartY + delta.Y,
            _sketchpadPanelDragWidth,
            _sketchpadPanelDragHeight);
        e.Handled = true;
    }

    private void ReleaseSketchpadPanel(PointerReleasedEventArgs e)
    {
        if (!hasCapturedPointer)
            return;

        hasCapturedPointer = false;
        deferredAction?.Invoke();
        deferredAction = null;
        MainWindowViewModel? vm = ViewModel;
        // The sketchpad position is saved only when a drag actually ends.
        vm?.SaveSketchpadPanelPosition();
        e.Handled = true;
    }

    /// <summary>
    /// Dragging the location panel uses the isLocationPanelDragging flag, lastPointerPosition and
    /// the locationPanel fields to store the press position, start position and panel size.
    /// </summary>
    private void OnLocationPanelPointerPressed(
        object? sender,
        PointerPressedEventArgs e)
    {
        PointerPointProperties properties = e.GetCurrentPoint(this).Properties;
        if (!properties.IsLeftButtonPressed)
            return;

        Control? handle = sender as Control;
        if (handle == null)
            return;

        MainWindowViewModel? vm = ViewModel;
        if (vm == null)
            return;

        isLocationPanelDragging = true;
        lastPointerPosition = e.GetPosition(cadCanvas);
        locationPanelStartX = vm.LocationPanelLeft;
        locationPanelStartY = vm.LocationPanelTop;
        // The panel size is read from gripBorder at press time and reused for every move of this
        // drag.
        locationPanelWidth = gripBorder.Bounds.Width;
        locationPanelHeight = gripBorder.Bounds.Height;
        e.Pointer.Capture(handle);
        deferredAction = () => e.Pointer.Capture(null);
        e.Handled = true;
    }

    private void OnLocationPanelPointerMoved(
        object? sender,
        PointerEventArgs e)
    {
        MoveLocationPanel(e);
    }

    private void OnLocationPanelPointerReleased(
        object? sender,
        PointerReleasedEventArgs e)
    {
        ReleaseLocationPanel(e);
    }

    private void MoveLocationPanel(PointerEventArgs e)
    {
        if (!isLocationPanelDragging)
            return;

        // Delta is measured from the press point, so lastPointerPosition stays fixed for the whole
        // drag.
        Vector delta = e.GetPosition(cadCanvas) - lastPointerPosition;
        MainWindowViewModel? vm = ViewModel;
        vm?.PlaceLocationPanel(
            locationPanelStartX + delta.X,
            locationPanelStartY + delta.Y,
            locationPanelWidth,
            locationPanelHeight);
        e.Handled = true;
    }

    private void ReleaseLocationPanel(PointerReleasedEventArgs e)
    {
        if (!isLocationPanelDragging)
            return;

        isLocationPanelDragging = false;
        deferredAction?.Invoke();
        deferredAction = null;
        MainWindowViewModel? vm = ViewModel;
        vm?.SaveLocationPanelPosition();
        e.Handled = true;
    }

    private void OnLayerRowTapped(
        object? sender,
        TappedEventArgs e)
    {
        Control? source = sender as Control;
        if (source == null)
            return;

        SketchLayerRow? row = source.DataContext as SketchLayerRow;
        if (row == null)
            return;

        // Puts the row in edit mode first; the TextBox search is posted so it runs after the row's
        // visuals update for editing, and it quietly does nothing if no TextBox is found.
        row.BeginNameEdit();
        Dispatcher.UIThread.Post(() =>
        {
            TextBox? textBox = source.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
            if (textBox == null)
                return;
            textBox.Focus();
            textBox.SelectAll();
        });
        e.Handled = true;
    }

    /// <summary>
    /// Commits only while the row is still editing, so losing focus after Enter or Escape has ended
    /// the edit does not commit again.
    /// </summary>
    private void OnLayerNameLostFocus(object? sender, RoutedEventArgs e)
    {
        Control? source = sender as Control;
        if (source == null)
            return;

        SketchLayerRow? row = source.DataContext as SketchLayerRow;
        if (row == null || !row.IsEditingName)
            return;

        row.CommitName();
    }

    /// <summary>
    /// Enter commits and Escape cancels, both marked handled; other keys pass through.
    /// </summary>
    private void OnLayerNameKeyDown(object? sender, KeyEventArgs e)
    {
        Control? source = sender as Control;
        if (source == null)
            return;

        SketchLayerRow? row = source.DataContext as SketchLayerRow;
        if (row == null)
            return;

        if (e.Key == Key.Enter)
        {
            row.CommitName();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            row.CancelNameEdit();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Starts a drag on any left press from a group row, except on mobile, where toolbar edit mode
    /// must be visible.
    /// </summary>
    private void OnToolbarGroupPressed(
        object? sender,
        PointerPressedEventArgs e)
    {
        PointerPointProperties properties = e.GetCurrentPoint(this).Properties;
        if (!properties.IsLeftButtonPressed)
            return;

        Control? source = sender as Control;
        if (source == null)
            return;

        ToolbarGroupViewModel? group = source.DataContext as ToolbarGroupViewModel;
        if (group == null)
            return;

        if (IsMobileEnvironment())
        {
            if (ViewModel?.IsToolbarEditModeVisible != true)
                return;
        }

        BeginToolbarGroupDrag(source, group, e);
    }

    /// <summary>
    /// Always requires toolbar edit mode. Touch and pen start a long-press hold, while other
    /// pointers drag at once.
    /// </summary>
    private void DispatchToolbarGroupPress(
        object? sender,
        PointerPressedEventArgs e)
    {
        PointerPoint point = e.GetCurrentPoint(this);
        PointerPointProperties properties = point.Properties;
        if (!properties.IsLeftButtonPressed)
            return;
        if (ViewModel?.IsToolbarEditModeVisible != true)
            return;

        Control? source = sender as Control;
        if (source == null)
            return;

        ToolbarGroupViewModel? group = source.DataContext as ToolbarGroupViewModel;
        if (group == null)
            return;

        PointerType pointerType = e.Pointer.Type;
        if (pointerType == PointerType.Touch || pointerType == PointerType.Pen)
        {
            BeginToolbarGroupHold(source, group, e);
            return;
        }

        BeginToolbarGroupDrag(source, group, e);
    }

    /// <summary>
    /// Cancels any pending hold, then records the press point in view coordinates. The view model
    /// gets the pointer in canvas coordinates, the offset inside the drag root (the nearest
    /// ancestor with the drag-root class, else the source) and that root's size.
    /// </summary>
    private void BeginToolbarGroupDrag(
        Control source,
        ToolbarGroupViewModel group,
        PointerEventArgs e)
    {
        CancelToolbarHold();

        isCursorCaptured = true;
        isTapPending = false;
        activeToolbarGroup = group;
        stylusDownPosition = e.GetPosition(this);
        stylusLastPosition = stylusDownPosition;
        Control dragRoot = FindAncestorWithClass(source, StringTable.ToolbarGroupDragRootClassName())
            ?? source;
        Point pointerView = e.GetPosition(cadCanvas);
        Point pointerOnButton = e.GetPosition(dragRoot);
        ViewModel?.BeginToolbarDrag(
            group.Id,
            pointerView.X,
            pointerView.Y,
            pointerOnButton.X,
            pointerOnButton.Y,
            dragRoot.Bounds.Width,
            dragRoot.Bounds.Height);
        // Capture goes to this view rather than the source, so MainView's move and release
        // handlers receive the rest of the drag.
        e.Pointer.Capture(this);
        deferredAction = () => e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>
    /// Cancels any previous hold, creates a new token source and records hoverPosition, then
    /// captures the pointer. The same measurements as a drag are taken at press time and handed to
    /// RunToolbarGroupDragAsync, which is started without awaiting; CancelToolbarHold cancels it
    /// through the token.
    /// </summary>
    private void BeginToolbarGroupHold(
        Control source,
        ToolbarGroupViewModel group,
        PointerEventArgs e)
    {
        CancelToolbarHold();

        longPressCancellation = new CancellationTokenSource();
        CancellationToken cancellationToken =
            longPressCancellation.Token;
        isHoverActive = true;
        hoverPosition = e.GetPosition(this);
        e.Pointer.Capture(this);
        deferredAction = () => e.Pointer.Capture(null);
        e.Handled = true;

        Point pointerView = e.GetPosition(cadCanvas);
        Control measureRoot = FindAncestorWithClass(source, StringTable.ToolbarGroupDragRootClassName())
            ?? source;
        Point pointerOnButton = e.GetPosition(measureRoot);
        double buttonW = measureRoot.Bounds.Width;
        double buttonH = measureRoot.Bounds.Height;

        _ = RunToolbarGroupDragAsync(
            group,
            pointerView,
            pointerOnButton,
            buttonW,
            buttonH,
            cancellationToken);
    }

    private void OnToolbarDragMoved(object? sender, PointerEventArgs e)
    {
        MoveToolbarGroupDrag(e);
    }

    /// <summary>
    /// During a hold, movement only checks the cancel distance; otherwise it moves a drag.
    /// </summary>
    private void OnToolbarHoldOrDragMoved(object? sender, PointerEventArgs e)
    {
        if (isHoverActive)
        {
            CancelToolbarHoldIfMoved(e);
            return;
        }

        MoveToolbarGroupDrag(e);
    }

    private void OnToolbarDragReleased(object? sender, PointerReleasedEventArgs e)
    {
        ReleaseToolbarGroupDrag(e);
    }

    /// <summary>
    /// Releasing during a hold cancels it and releases capture without ending any drag.
    /// </summary>
    private void OnToolbarHoldOrDragReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (isHoverActive)
        {
            CancelToolbarHold();
            deferredAction?.Invoke();
            deferredAction = null;
            e.Handled = true;
            return;
        }

        ReleaseToolbarGroupDrag(e);
    }

    /// <summary>
    /// Moving 8 px or more from the hold's start cancels the hold and releases capture; the event
    /// is marked handled either way.
    /// </summary>
    private void CancelToolbarHoldIfMoved(PointerEventArgs e)
    {
        Vector move = e.GetPosition(this) - hoverPosition;
        if (move.Length >= 8d)
        {
            CancelToolbarHold();
            deferredAction?.Invoke();
            deferredAction = null;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Moves under 5 px from the press are ignored until the first one reaches 5 px. After that
    /// isTapPending stays true and every move updates the drag. Example: press at (0, 0), pointer
    /// at (3, 4) is exactly 5 px, so the drag begins.
    /// </summary>
    private void MoveToolbarGroupDrag(PointerEventArgs e)
    {
        if (!isCursorCaptured || activeToolbarGroup == null)
            return;

        MainWindowViewModel? vm = ViewModel;
        if (vm == null)
            return;

        Point position = e.GetPosition(this);
        Vector delta = position - stylusDownPosition;
        stylusLastPosition = position;
        if (!isTapPending && delta.Length < 5d)
            return;

        isTapPending = true;
        Point pointerView = e.GetPosition(cadCanvas);
        vm.UpdateToolbarDrag(pointerView.X, pointerView.Y);
        e.Handled = true;
    }

    private void ReleaseToolbarGroupDrag(PointerReleasedEventArgs e)
    {
        if (!isCursorCaptured || activeToolbarGroup == null)
            return;

        MainWindowViewModel? vm = ViewModel;
        if (vm == null)
            return;

        // The view model ends the drag before the local state is cleared and capture is released.
        vm.EndToolbarDrag();
        isCursorCaptured = false;
        isTapPending = false;
        activeToolbarGroup = null;
        deferredAction?.Invoke();
        deferredAction = null;
        e.Handled = true;
    }

    /// <summary>
    /// Returns at once when no hold is pending. Otherwise it cancels and disposes the token source
    /// and nulls it, so later calls do nothing.
    /// </summary>
    private void CancelToolbarHold()
    {
        if (!isHoverActive && longPressCancellation == null)
            return;

        isHoverActive = false;
        longPressCancellation?.Cancel();
        longPressCancellation?.Dispose();
        longPressCancellation = null;
    }
}
