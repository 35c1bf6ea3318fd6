/*
 * Runs the main view's on-screen keypad and the keyboard and pointer handling around it. Keypad
 * mode cycles Auto, Pinned, Off; each change goes through SetKeypadMode and then
 * UpdateKeypadToggle, which sync the toggle button, the overlay panel and the hosted content, and
 * the view model is told of the new mode. Keypad text goes to whichever editable box
 * GetActiveInputBox picks, with heightTextBox2 taking an editor-commit path, and focus goes back
 * to the command box through ScheduleCommandBoxFocus. Press-and-hold buttons share
 * repeatingButton, isRepeating and repeatTimer, and every path that ends a press resets them
 * through StopRepeat. Function keys, Ctrl shortcuts and sketchpad keys become command strings, and
 * a pointer drag moves the editor panel.
 */
using System;
using System.Threading;
using Alignment;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Core;
using Localization;
using GalriNor.App.Services.Input;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Runs on every text change. The box text is copied into the view model before the command
        /// line executes, so the command sees the current text. The keypad is then hidden and the
        /// toggle resynced, and focus goes back to the command box.
        /// </summary>
        private void OnCommandLineTextChanged(object sender, EventArgs ba)
        {
            TextBox? bb = sender as TextBox;
            if (bb != null)
            {
                MainWindowViewModel? bc = ViewModel;
                if (bc != null)
                {
                    // A null Text becomes an empty string, so InputText is never set to null from
                    // here.
                    bc.CommandLine.InputText = bb.Text ?? string.Empty;
                }
            }
            ViewModel?.ExecuteCommandLine.Execute(null);
            ScheduleScrollToBottom();
            virtualKeypad.Hide();
            UpdateKeypadToggle();
            ScheduleCommandBoxFocus();
        }

        private void OnModeButtonClick(object sender, RoutedEventArgs ba)
        {
            // Each click moves one step around the Auto, Pinned, Off cycle.
            SetKeypadMode(NextKeypadMode(virtualKeypad.Mode));
        }

        private void OnPinToggleClick(object sender, RoutedEventArgs ba)
        {
            // A pinned keypad is switched fully Off, which the view model also records. Otherwise
            // the keypad is only hidden and its mode is kept, so Auto can bring it back later.
            if (virtualKeypad.IsPinned)
            {
                SetKeypadMode(VirtualKeypadMode.Off);
                return;
            }
            virtualKeypad.Hide();
            UpdateKeypadToggle();
        }

        /// <summary>
        /// The button's Tag names the layer to show. A button without a string Tag does nothing.
        /// </summary>
        private void OnTaggedButtonClick(object sender, RoutedEventArgs ba)
        {
            string? bb;
            Button? bc = sender as Button;
            if (bc != null)
            {
                bb = bc.Tag as string;
                if (bb != null)
                {
                    // Focus moves to the command box only when no other editable input is active,
                    // so typing into a dialog field keeps its focus.
                    SetActiveLayer(bb, GetActiveInputBox() == null);
                }
            }
        }

        private void OnToggleKeypadClick(object sender, RoutedEventArgs ba)
        {
            // Flips the current letter case and passes it on to the view model. As with layer
            // buttons, focus moves only when no other input box is active.
            ApplyKeypadLetterCase(!isKeypadUpperCase, true, GetActiveInputBox() == null);
        }

        /// <summary>
        /// Resets the keypad to the aQS layer in upper case. Neither call moves focus, and the case
        /// is not sent to the view model, because this runs from inside visibility updates.
        /// </summary>
        private void ApplyDefaultKeypadState()
        {
            SetActiveLayer(StringTable.aQS(), false);
            ApplyKeypadLetterCase(true, false, false);
        }

        /// <summary>
        /// Auto goes to Pinned, Pinned goes to Off, and Off or any other value goes back to Auto.
        /// </summary>
        private static VirtualKeypadMode NextKeypadMode(VirtualKeypadMode ba)
        {
            VirtualKeypadMode bb;
            switch (ba)
            {
                case VirtualKeypadMode.Auto:
                    bb = VirtualKeypadMode.Pinned;
                    break;
                case VirtualKeypadMode.Pinned:
                    bb = VirtualKeypadMode.Off;
                    break;
                default:
                    bb = VirtualKeypadMode.Auto;
                    break;
            }
            return bb;
        }

        /// <summary>
        /// The keypad's own mode is set first, so UpdateKeypadToggle reads the new value. The view
        /// model is told last.
        /// </summary>
        private void SetKeypadMode(VirtualKeypadMode ba)
        {
            virtualKeypad.Mode = ba;
            UpdateKeypadToggle();
            ViewModel?.SetVirtualKeypadMode(ba);
        }

        /// <summary>
        /// Keeps the toggle button, its tooltip, the overlay panel and the hosted content in step
        /// with virtualKeypad. The default layer is applied only when the runner becomes visible
        /// while the overlay is still hidden, so an open keypad keeps its current page.
        /// </summary>
        private void UpdateKeypadToggle()
        {
            bool ba;
            VirtualKeypadMode bb = virtualKeypad.Mode;
            bool bc;
            // Auto and Pinned both count as enabled for the toggle's highlight class; only Off
            // clears it.
            if (bb == VirtualKeypadMode.Auto || bb == VirtualKeypadMode.Pinned)
            {
                bc = true;
            }
            else
            {
                bc = false;
            }
            ba = bc;
            RetryButton.Classes.Set(StringTable.aRJ(), ba);
            Button be = RetryButton;
            // The tooltip is the aRj prefix followed by the mode's enum name, for example the
            // prefix then "Pinned".
            ToolTip.SetTip(be, $"{StringTable.aRj()}{virtualKeypad.Mode}");
            if (virtualKeypad.IsVisible && !OverlayBorder.IsVisible)
            {
                ApplyDefaultKeypadState();
            }
            // The false argument stops SetKeypadShown from moving focus here; callers decide
            // whether to focus.
            SetKeypadShown(virtualKeypad.IsVisible, false);
            SetContentActive(virtualKeypad.IsVisible);
        }

        /// <summary>
        /// Passes keypad visibility on to the hosted content's data context when it implements
        /// IOverlayHost. Any other content, or no content, is left unchanged.
        /// </summary>
        private void SetContentActive(bool ba)
        {
            Control? bb = contentHost.Content as Control;
            if (bb != null)
            {
                IOverlayHost? bc = bb.DataContext as IOverlayHost;
                if (bc != null)
                {
                    bc.SetVisible(ba);
                }
            }
        }

        /// <summary>
        /// Exactly one of the three layers ends up visible. A name that matches none of the three,
        /// compared case-insensitively, falls back to the aQS layer, so activeKeypadLayer always holds
        /// one of the three known names.
        /// </summary>
        private void SetActiveLayer(string ba, bool bb = true)
        {
            bool bc = string.Equals(ba, StringTable.aRK(), StringComparison.OrdinalIgnoreCase);
            bool bd = string.Equals(ba, StringTable.aQS(), StringComparison.OrdinalIgnoreCase);
            bool be = string.Equals(ba, StringTable.aRk(), StringComparison.OrdinalIgnoreCase);
            // Example: a tag equal to the aRk string in any letter case sets only be, and
            // activeKeypadLayer then stores the table's own spelling of aRk instead of the tag
            // text.
            if (!bc && !bd && !be)
            {
                bd = true;
            }
            activeKeypadLayer = (bd ? StringTable.aQS() : (be ? StringTable.aRk() : StringTable.aRK()));
            // Each pair of grids and each pair of highlighted buttons follows one flag, so the
            // visible grids and the highlighted buttons always name the same layer.
            headerGrid.IsVisible = bc;
            footerGrid.IsVisible = bd;
            commandGrid.IsVisible = be;
            primaryUniformGrid.IsVisible = bc;
            secondaryUniformGrid.IsVisible = bd;
            tertiaryUniformGrid.IsVisible = be;
            zoomOutButton.Classes.Set(StringTable.aRJ(), bc);
            cancelButton.Classes.Set(StringTable.aRJ(), bd);
            confirmButton.Classes.Set(StringTable.aRJ(), be);
            fitButton.Classes.Set(StringTable.aRJ(), bc);
            panButton.Classes.Set(StringTable.aRJ(), bd);
            windowButton.Classes.Set(StringTable.aRJ(), be);
            if (bb)
            {
                ScheduleCommandBoxFocus();
            }
        }

        /// <summary>
        /// The three flags are the new case, whether to tell the view model, and whether to move
        /// focus to the command box.
        /// </summary>
        private void ApplyKeypadLetterCase(bool ba, bool bb = true, bool bc = true)
        {
            isKeypadUpperCase = ba;
            // Only the footer grid and the secondary grid are re-cased; letter buttons in other
            // grids keep their text.
            ApplyCaseToTree(footerGrid, ba);
            ApplyCaseToTree(secondaryUniformGrid, ba);
            zoomInButton.Classes.Set(StringTable.aRJ(), !ba);
            // The zoom-in, cancel, orbit and pan buttons take fixed table strings for each case
            // instead of re-casing their own text.
            zoomInButton.Content = ba ? StringTable.aRl() : StringTable.aRL();
            cancelButton.Content = ba ? StringTable.aQS() : StringTable.aRM();
            orbitButton.Classes.Set(StringTable.aRJ(), !ba);
            orbitButton.Content = ba ? StringTable.aRN() : StringTable.aRm();
            panButton.Content = ba ? StringTable.aQS() : StringTable.aRM();
            if (bb)
            {
                MainWindowViewModel? bd = ViewModel;
                if (bd != null)
                {
                    bd.SetTabletKeypadAlphaUppercase(ba);
                }
            }
            if (bc)
            {
                ScheduleCommandBoxFocus();
            }
        }

        /// <summary>
        /// Walks a Panel's Children depth first. A control that is not a Panel ends the walk at
        /// that branch, so a button placed inside a non-Panel container such as a Border is not
        /// reached.
        /// </summary>
        private static void ApplyCaseToTree(Control ba, bool bb)
        {
            ApplyCaseToButton(ba, bb);
            Panel? bc = ba as Panel;
            if (bc == null)
            {
                return;
            }
            foreach (Control be in bc.Children)
            {
                ApplyCaseToTree(be, bb);
            }
        }

        /// <summary>
        /// Only buttons whose Tag is exactly one letter are changed. Example: Tag "a" with bb true
        /// becomes Content and Tag "A", while "1", "ab" or a null Tag are left as they are.
        /// </summary>
        private static void ApplyCaseToButton(Control ba, bool bb)
        {
            Button? bc = ba as Button;
            if (bc == null)
            {
                return;
            }
            string? bd = bc.Tag as string;
            if (bd == null || bd.Length != 1 || !char.IsLetter(bd[0]))
            {
                return;
            }
            string be = (bb ? bd.ToUpperInvariant() : bd.ToLowerInvariant());
            bc.Content = be;
            // The Tag is rewritten as well as the Content because the Tag is the text the key
            // sends, and the next pass reads it again.
            bc.Tag = be;
        }

        private void SetKeypadShown(bool ba, bool bb = true)
        {
            // Hiding ends any press-and-hold in progress, so the repeat timer does not keep firing
            // into a hidden keypad.
            if (!ba)
            {
                StopRepeat();
            }
            if (ba)
            {
                // The default layer and case are applied only on a hidden-to-shown change, so
                // showing an already open keypad keeps its current page.
                if (!OverlayBorder.IsVisible)
                {
                    ApplyDefaultKeypadState();
                }
                // The width is fitted before the overlay becomes visible.
                FitPanelWidth();
            }
            OverlayBorder.IsVisible = ba;
            if (bb)
            {
                ScheduleCommandBoxFocus();
            }
        }

        /// <summary>
        /// True pins the keypad and false turns it Off. Focus is scheduled here because
        /// SetKeypadMode does not move it.
        /// </summary>
        private void ToggleKeypadVisible(bool ba, bool bb = true)
        {
            SetKeypadMode(ba ? VirtualKeypadMode.Pinned : VirtualKeypadMode.Off);
            if (bb)
            {
                ScheduleCommandBoxFocus();
            }
        }

        private void OnKeypadButtonClick(object sender, RoutedEventArgs ba)
        {
            // Behaves like the pin toggle: it turns a pinned keypad Off and otherwise only hides
            // it.
            OnPinToggleClick(sender, ba);
        }

        /// <summary>
        /// Walks the visual tree from ba and wires the press-and-hold handlers onto every button
        /// whose Tag matches aRn, ignoring letter case.
        /// </summary>
        private void AttachButtonHandlers(Control ba)
        {
            Button? bb = ba as Button;
            if (bb != null)
            {
                string? bc = ba.Tag as string;
                if (bc != null && string.Equals(bc, StringTable.aRn(), StringComparison.OrdinalIgnoreCase))
                {
                    // Each handler is removed before it is added, so running this walk again on
                    // the same tree leaves one subscription per handler instead of stacking
                    // duplicates. The OnUnifiedNumericMuteChecked click handler is removed and not
                    // added back.
                    bb.Click -= new EventHandler<RoutedEventArgs>(this.OnUnifiedNumericMuteChecked);
                    bb.RemoveHandler<PointerPressedEventArgs>(InputElement.PointerPressedEvent, new EventHandler<PointerPressedEventArgs>(this.OnRepeatButtonPressed));
                    bb.RemoveHandler<PointerReleasedEventArgs>(InputElement.PointerReleasedEvent, new EventHandler<PointerReleasedEventArgs>(this.OnRepeatButtonPointerReleased));
                    bb.PointerCaptureLost -= new EventHandler<PointerCaptureLostEventArgs>(this.OnPointerCaptureLost);
                    bb.LostFocus -= new EventHandler<RoutedEventArgs>(this.OnButtonLostFocus);
                    bb.DetachedFromVisualTree -= new EventHandler<VisualTreeAttachmentEventArgs>(this.OnButtonDetached);
                    // Tunnel routing with handledEventsToo set to true lets these handlers see
                    // presses and releases even when the Button marks them handled.
                    bb.AddHandler<PointerPressedEventArgs>(InputElement.PointerPressedEvent, new EventHandler<PointerPressedEventArgs>(this.OnRepeatButtonPressed), RoutingStrategies.Tunnel, true);
                    bb.AddHandler<PointerReleasedEventArgs>(InputElement.PointerReleasedEvent, new EventHandler<PointerReleasedEventArgs>(this.OnRepeatButtonPointerReleased), RoutingStrategies.Tunnel, true);
                    bb.PointerCaptureLost += new EventHandler<PointerCaptureLostEventArgs>(this.OnPointerCaptureLost);
                    bb.LostFocus += new EventHandler<RoutedEventArgs>(this.OnButtonLostFocus);
                    bb.DetachedFromVisualTree += new EventHandler<VisualTreeAttachmentEventArgs>(this.OnButtonDetached);
                }
            }
            foreach (Visual bf in ba.GetVisualChildren())
            {
                Control? be = bf as Control;
                if (be != null)
                {
                    AttachButtonHandlers(be);
                }
            }
        }

        /// <summary>
        /// Starts a hold on any press except a right-button one, after clearing any earlier hold.
        /// </summary>
        private void OnRepeatButtonPressed(object sender, PointerPressedEventArgs ba)
        {
            Button? bb = sender as Button;
            if (bb == null)
            {
                return;
            }
            PointerPointProperties bc = ba.GetCurrentPoint(bb).Properties;
            if (bc.IsRightButtonPressed)
            {
                return;
            }
            StopRepeat();
            repeatingButton = bb;
            isRepeating = false;
            // Capturing the pointer keeps release and capture-lost events on this button even when
            // the pointer leaves it.
            ba.Pointer.Capture(bb);
            ba.Handled = true;
            // If a capture-lost handler ran StopRepeat during Capture, repeatingButton no longer
            // matches and no timer starts. Otherwise the timer waits RepeatInitialDelay before its
            // first tick.
            if (repeatingButton == bb)
            {
                repeatTimer.Interval = RepeatInitialDelay;
                repeatTimer.Start();
            }
        }

        /// <summary>
        /// The capture-lost, lost-focus and detached handlers stop the repeat only when their
        /// sender is the button being held, so events from other buttons leave it running.
        /// </summary>
        private void OnPointerCaptureLost(object sender, PointerCaptureLostEventArgs ba)
        {
            if (sender == repeatingButton)
            {
                StopRepeat();
            }
        }

        private void OnButtonLostFocus(object sender, RoutedEventArgs ba)
        {
            if (sender == repeatingButton)
            {
                StopRepeat();
            }
        }

        private void OnButtonDetached(object sender, VisualTreeAttachmentEventArgs ba)
        {
            if (sender == repeatingButton)
            {
                StopRepeat();
            }
        }

        /// <summary>
        /// Resets all three pieces of repeat state together; it is harmless to call when nothing is
        /// repeating.
        /// </summary>
        private void StopRepeat()
        {
            repeatTimer.Stop();
            isRepeating = false;
            repeatingButton = null;
        }

        private void OnRepeatStopRequested(object sender, EventArgs ba)
        {
            StopRepeat();
        }

        /// <summary>
        /// Only a left-button press starts a drag. It records the pointer position in this view's
        /// coordinates and the current panel offset, then captures the pointer to sidebarGrid so
        /// moves keep arriving outside it.
        /// </summary>
        private void OnDragStarted(object sender, PointerPressedEventArgs ba)
        {
            PointerPointProperties bb = ba.GetCurrentPoint(sidebarGrid).Properties;
            if (!bb.IsLeftButtonPressed)
            {
                return;
            }
            isEditorPanelDragging = true;
            touchAnchor = ba.GetPosition(this);
            editorPanelStartX = originTransform.X;
            editorPanelStartY = originTransform.Y;
            ba.Pointer.Capture(sidebarGrid);
            ba.Handled = true;
        }

        private void OnDragMoved(object sender, PointerEventArgs ba)
        {
            if (!isEditorPanelDragging)
            {
                return;
            }
            // The offset is the start position plus the pointer's total movement since the press.
            // Example: anchor (100, 50), start X=10, Y=20, pointer at (130, 45) gives a delta of
            // (30, -5), so X=40 and Y=15.
            Vector bb = ba.GetPosition(this) - touchAnchor;
            originTransform.X = editorPanelStartX + bb.X;
            originTransform.Y = editorPanelStartY + bb.Y;
            ba.Handled = true;
        }

        private void OnDragEnded(object sender, PointerReleasedEventArgs ba)
        {
            if (!isEditorPanelDragging)
            {
                return;
            }
            isEditorPanelDragging = false;
            // Releasing capture after the flag is cleared lets later pointer events reach other
            // elements.
            ba.Pointer.Capture(null);
            ba.Handled = true;
        }

        /// <summary>
        /// Returns false when no editable input box is active or the key was not applied, so the
        /// caller can try other routes such as the command box.
        /// </summary>
        private bool TryHandleInputText(string ba)
        {
            TextBox? bb = GetActiveInputBox();
            if (bb == null)
            {
                return false;
            }
            bool bc;
            // heightTextBox2 goes through the editor path, which can commit or cancel the pending
            // result instead of only editing text.
            if (bb == heightTextBox2)
            {
                if (!TryHandleSpecialKey(ba))
                {
                    return false;
                }
                // While the overlay stays open, the box stays the target and keeps focus. If a
                // commit closed the overlay, the box is released from the keypad so later keys do
                // not go to it.
                if (OverlayCanvas.IsVisible)
                {
                    activeInput = heightTextBox2;
                    heightTextBox2.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
                }
                else if (activeInput == heightTextBox2)
                {
                    activeInput = null;
                    virtualKeypad.ReleaseTarget(heightTextBox2);
                }
                // The aRO and aRo keys end input, so the keypad is hidden once either has been
                // handled.
                if (ba == StringTable.aRO() || ba == StringTable.aRo())
                {
                    bc = true;
                }
                else
                {
                    bc = false;
                }
                if (bc)
                {
                    virtualKeypad.Hide();
                    UpdateKeypadToggle();
                }
                return true;
            }
            if (!TextBoxHelper.ApplyKeyCommand(bb, ba))
            {
                return false;
            }
            activeInput = bb;
            // Focus is put back on the box because pressing a keypad button can take focus from
            // it.
            bb.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
            if (ba == StringTable.aRO() || ba == StringTable.aRo())
            {
                bc = true;
            }
            else
            {
                bc = false;
            }
            if (bc)
            {
                virtualKeypad.Hide();
                UpdateKeypadToggle();
            }
            return true;
        }

        /// <summary>
        /// Works only while the overlay is visible, a result is pending and the view is not
        /// closing; otherwise the key is not handled.
        /// </summary>
        private bool TryHandleSpecialKey(string ba)
        {
            if (!OverlayCanvas.IsVisible || pendingResult == null || isClosing)
            {
                return false;
            }
            string bb = ba;
            if (bb == StringTable.aRO())
            {
                // aRO commits the box text only when isEditorOpen is false. When it is true, the
                // key falls through to ApplyKeyCommand like any other key.
                if (!isEditorOpen)
                {
                    CommitEditor(heightTextBox2.Text ?? string.Empty);
                    return true;
                }
            }
            else if (bb == StringTable.aRo())
            {
                // aRo commits null, whatever the box holds.
                CommitEditor(null);
                return true;
            }
            return TextBoxHelper.ApplyKeyCommand(heightTextBox2, ba);
        }

        /// <summary>
        /// Tries three sources in order: the focused element, the remembered activeInput, then the
        /// keypad's own target. A source is used only if it is an editable TextBox other than the
        /// two command boxes and IsInteractiveVisible accepts it.
        /// </summary>
        private TextBox? GetActiveInputBox()
        {
            TextBox? ba = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as TextBox;
            if (TextBoxHelper.IsEditableExcept(ba, new TextBox[]
            {
                DockedCommandBox,
                FloatingCommandBox
            }) && ba != null && IsInteractiveVisible(ba))
            {
                return ba;
            }
            if (TextBoxHelper.IsEditableExcept(activeInput, new TextBox[]
            {
                DockedCommandBox,
                FloatingCommandBox
            }) && activeInput != null && IsInteractiveVisible(activeInput))
            {
                return activeInput;
            }
            TextBox? bb = virtualKeypad.ActiveInputTarget as TextBox;
            if (bb != null && TextBoxHelper.IsEditableExcept(bb, new TextBox[]
            {
                DockedCommandBox,
                FloatingCommandBox
            }) && IsInteractiveVisible(bb))
            {
                // activeInput is updated only on this third path and cleared when nothing
                // qualifies. A box found through focus is returned without being stored.
                activeInput = bb;
                return bb;
            }
            activeInput = null;
            return null;
        }

        /// <summary>
        /// Walks up from the control. Any invisible Control on the way gives false. Reaching one of
        /// the four named hosts or a picker panel gives true, and reaching the root without either
        /// gives false.
        /// </summary>
        private bool IsInteractiveVisible(Control ba)
        {
            for (Visual? bb = ba; bb != null; bb = bb.GetVisualParent())
            {
                // Visibility is checked before the host test, so a hidden host also gives false.
                if (bb is Control && !bb.IsVisible)
                {
                    return false;
                }
                if (bb != ViewportBorder && bb != dialogBorder && bb != gripBorder && bb != OverlayCanvas)
                {
                    Control? bc = bb as Control;
                    if (bc == null || !CustomPickerPanelHost.IsPickerPanel(bc))
                    {
                        continue;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles keys only while one of the two command boxes has focus, and then copies the
        /// edited text back into the view model's command line.
        /// </summary>
        private bool TryApplyTextInput(string ba, MainWindowViewModel bb)
        {
            TextBox? bc = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as TextBox;
            if (bc == null || bc != DockedCommandBox && bc != FloatingCommandBox)
            {
                return false;
            }
            if (!TextBoxHelper.ApplyKeyCommand(bc, ba))
            {
                return false;
            }
            bb.CommandLine.InputText = (bc.Text ?? string.Empty);
            ScheduleCommandBoxFocus();
            return true;
        }

        /// <summary>
        /// Ends only the first active gesture, checked in this order, and returns true. A deferred
        /// action is invoked at most once and then cleared. The editor-panel drag is cleared
        /// without running the deferred action or releasing pointer capture.
        /// </summary>
        private bool TryDismissOverlay()
        {
            if (isEditorPanelDragging)
            {
                isEditorPanelDragging = false;
                return true;
            }
            if (isCursorCaptured)
            {
                ViewModel?.CancelToolbarDrag();
                isCursorCaptured = false;
                isTapPending = false;
                activeToolbarGroup = null;
                deferredAction?.Invoke();
                deferredAction = null;
                return true;
            }
            if (isHoverActive)
            {
                CancelToolbarHold();
                deferredAction?.Invoke();
                deferredAction = null;
                return true;
            }
            if (hasCapturedPointer)
            {
                hasCapturedPointer = false;
                deferredAction?.Invoke();
                deferredAction = null;
                ViewModel?.SaveSketchpadPanelPosition();
                return true;
            }
            if (isLocationPanelDragging)
            {
                isLocationPanelDragging = false;
                deferredAction?.Invoke();
                deferredAction = null;
                ViewModel?.SaveLocationPanelPosition();
                return true;
            }
            if (isFloatBarDragging)
            {
                isFloatBarDragging = false;
                deferredAction?.Invoke();
                deferredAction = null;
                ViewModel?.NotifyStateChanged();
                return true;
            }
            return false;
        }

        /// <summary>
        /// A right-button press submits the key once, without awaiting it, and starts no repeat.
        /// </summary>
        private void OnRepeatPressStart(Button ba, string bb, PointerPressedEventArgs bc)
        {
            PointerPointProperties bd;
            PointerPoint be = bc.GetCurrentPoint(ba);
            bd = be.Properties;
            if (bd.IsRightButtonPressed)
            {
                bc.Handled = true;
                _ = SubmitInputAsync(bb);
                return;
            }
            bool bf = bd.IsLeftButtonPressed;
            if (!bf)
            {
                PointerType bg = bc.Pointer.Type;
                bool bh;
                // Touch and pen presses may not report a left button, so they count as primary
                // presses and can start a repeat.
                if (bg == PointerType.Touch || bg == PointerType.Pen)
                {
                    bh = true;
                }
                else
                {
                    bh = false;
                }
                bf = bh;
            }
            if (bf)
            {
                BeginRepeat(ba, bc.Pointer, bb, bc.GetPosition(this));
            }
        }

        /// <summary>
        /// Any earlier hold is cancelled first, so only one cancellation source is alive at a time.
        /// RunRepeatAsync is started with the new token and is not awaited, so this returns at
        /// once.
        /// </summary>
        private void BeginRepeat(Button ba, IPointer bb, string bc, Point bd)
        {
            CancelRepeat();
            isStylusHovering = false;
            toolbarToggleButton = ba;
            hoverAnchor = bd;
            hoverCancellation = new CancellationTokenSource();
            CancellationToken be = hoverCancellation.Token;
            RunRepeatAsync(ba, bb, bc, be);
        }

        private void CancelRepeat()
        {
            // Returns early when nothing is pending, which makes repeated calls cheap.
            if (hoverCancellation == null && toolbarToggleButton == null)
            {
                return;
            }
            // The button's highlight class is cleared before the token is cancelled and disposed,
            // and both fields are then nulled so a later call returns early.
            toolbarToggleButton?.Classes.Remove(StringTable.aRP());
            hoverCancellation?.Cancel();
            hoverCancellation?.Dispose();
            hoverCancellation = null;
            toolbarToggleButton = null;
            isStylusHovering = false;
        }

        /// <summary>
        /// This maps unmodified F3, F7, F8, F9 and F10 to commands. Any modifier,
        /// and any other key, yields false with an empty command.
        /// </summary>
        private static bool TryGetFunctionKeyCommand(KeyEventArgs ba, out string bb)
        {
            bb = string.Empty;
            if (ba.KeyModifiers != KeyModifiers.None)
            {
                return false;
            }
            string bc;
            switch (ba.Key)
            {
                case Key.F3:
                    bc = StringTable.aRp();
                    break;
                case Key.F7:
                    bc = StringTable.aRQ();
                    break;
                case Key.F8:
                    bc = StringTable.aRq();
                    break;
                case Key.F9:
                    bc = StringTable.aRR();
                    break;
                case Key.F10:
                    bc = StringTable.aRr();
                    break;
                default:
                    bc = string.Empty;
                    break;
            }
            bb = bc;
            // An unmapped key leaves bc empty, which gives false.
            return !string.IsNullOrWhiteSpace(bb);
        }

        /// <summary>
        /// Handled only while the sketchpad panel is visible. Ctrl shortcuts are checked first; the
        /// plain letter and bracket keys then work only with no modifiers at all.
        /// </summary>
        private bool TryHandleSketchpadKey(KeyEventArgs ba)
        {
            MainWindowViewModel? bb = ViewModel;
            if (bb == null || !bb.IsSketchpadPanelVisible)
            {
                return false;
            }
            bool bc = ba.KeyModifiers.HasFlag(KeyModifiers.Control);
            bool bd = ba.KeyModifiers.HasFlag(KeyModifiers.Shift);
            if (bc && !bd && ba.Key == Key.Z)
            {
                bb.SketchpadUndoCommand.Execute(null);
                ba.Handled = true;
                return true;
            }
            if (bc && !bd && ba.Key == Key.Y)
            {
                bb.SketchpadRedoCommand.Execute(null);
                ba.Handled = true;
                return true;
            }
            if (bc && bd && ba.Key == Key.L)
            {
                bb.ToggleSketchLayersPanelCommand.Execute(null);
                ba.Handled = true;
                return true;
            }
            if (bc && bd && ba.Key == Key.N)
            {
                bb.AddSketchLayerCommand.Execute(null);
                ba.Handled = true;
                return true;
            }

            if (ba.KeyModifiers != KeyModifiers.None)
            {
                return false;
            }
            switch (ba.Key)
            {
                case Key.B:
                    bb.SelectSketchToolCommand.Execute(StringTable.aRS());
                    break;
                case Key.M:
                    bb.SelectSketchToolCommand.Execute(StringTable.aRs());
                    break;
                case Key.C:
                    bb.SelectSketchToolCommand.Execute(StringTable.aRT());
                    break;
                case Key.F:
                    bb.SelectSketchToolCommand.Execute(StringTable.anF());
                    break;
                case Key.OemOpenBrackets:
                    // Brackets change the thickness in steps of 2, held within 1 to 18. Example:
                    // 17 plus 2 is clamped to 18, and 2 minus 2 is clamped to 1.
                    bb.SketchThickness = Math.Clamp(bb.SketchThickness - 2.0, 1.0, 18.0);
                    break;
                case Key.OemCloseBrackets:
                    bb.SketchThickness = Math.Clamp(bb.SketchThickness + 2.0, 1.0, 18.0);
                    break;
                default:
                    return false;
            }
            ba.Handled = true;
            return true;
        }

        /// <summary>
        /// Requires Control to be held and Alt not held. With Shift, Z, Y and X give an empty
        /// string and so false, while C and V map to their own Shift strings.
        /// </summary>
        private static bool TryGetAltShortcut(KeyEventArgs ba, out string bb)
        {
            bb = string.Empty;
            bool bg = ba.KeyModifiers.HasFlag(KeyModifiers.Control);
            bool bc = ba.KeyModifiers.HasFlag(KeyModifiers.Shift);
            bool bd = ba.KeyModifiers.HasFlag(KeyModifiers.Alt);
            if (!bg || bd)
            {
                return false;
            }
            string be;
            switch (ba.Key)
            {
                case Key.Z:
                    be = bc ? string.Empty : StringTable.aQT();
                    break;
                case Key.Y:
                    be = bc ? string.Empty : StringTable.aRt();
                    break;
                case Key.X:
                    be = bc ? string.Empty : StringTable.aRU();
                    break;
                case Key.C:
                    if (bc)
                    {
                        be = StringTable.aRu();
                    }
                    else
                    {
                        be = StringTable.aRV();
                    }
                    break;
                case Key.V:
                    if (bc)
                    {
                        be = StringTable.aRv();
                    }
                    else
                    {
                        be = StringTable.aRW();
                    }
                    break;
                default:
                    be = string.Empty;
                    break;
            }
            bb = be;
            return !string.IsNullOrWhiteSpace(bb);
        }

        private void OnSelectAllRequested(object sender, RoutedEventArgs ba)
        {
            TextBox bb = GetCommandInput();
            bb.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
            bb.SelectAll();
            // Marked handled so the routed event goes no further after the command box text is
            // selected.
            ba.Handled = true;
        }

        /// <summary>
        /// Picks the command input by dock side: FloatingCommandBox unless the command panel is
        /// docked right, and also when there is no view model.
        /// </summary>
        private TextBox GetCommandInput()
        {
            if (!(ViewModel?.IsCommandPanelDockedRight ?? false))
            {
                return FloatingCommandBox;
            }
            return DockedCommandBox;
        }
    }
}
