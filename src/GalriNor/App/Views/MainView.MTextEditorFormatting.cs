/*
 * Runs the in-place multiline text editor overlay, plus the command-line scrolling, focus and
 * pointer hit tests around it. Formatting is stored per paragraph in paragraphFormats, keyed by a
 * paragraph index counted from the newlines before the caret in heightTextBox2. The justification,
 * indent, line-spacing and paragraph-preset handlers update that entry and mirror it onto
 * heightTextBox2. The height box and preset combo feed ApplyTextHeight, with isSyncingUi stopping
 * their programmatic updates from re-entering the handlers. CommitEditor ends the session: it
 * completes pendingResult with the text, cloned formats and baseTextHeight, or with null on
 * cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Localization;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    private void OnCommandLinePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to the property named by StringTable.aRw() trigger a scroll; every other
        // property change is ignored.
        if (e.PropertyName == StringTable.aRw())
        {
            ScheduleScrollToBottom();
        }
    }

    private void ScheduleScrollToBottom()
    {
        // Queued at Background priority rather than run inline, so it runs after the layout work
        // already pending and the viewers' Extent already includes the new content.
        Dispatcher.UIThread.Post(ScrollBothViewersToBottom, DispatcherPriority.Background);
    }

    private static void ScrollToBottom(ScrollViewer scrollViewer)
    {
        // Clamped at zero so short content never gives a negative offset: an extent of 500 and a
        // viewport of 600 give 0, not -100.
        var offset = Math.Max(0d, scrollViewer.Extent.Height - scrollViewer.Viewport.Height);
        scrollViewer.Offset = new Vector(0d, offset);
    }

    private void ScheduleCommandBoxFocus()
    {
        Dispatcher.UIThread.Post(FocusCommandBox, DispatcherPriority.Background);
    }

    private void ActivateEditor(TextBox? target = null)
    {
        // Clears any half-finished activation state before focusing, so a later focus change is
        // not treated as part of an earlier activation.
        ScheduleKeypadHide();
        activeInput = null;
        isActivating = false;

        if (target is null)
        {
            // With no explicit target, the box that matches the current docking of the command
            // panel is chosen: DockedCommandBox when docked right, otherwise FloatingCommandBox.
            target = ViewModel?.IsCommandPanelDockedRight == true ? DockedCommandBox : FloatingCommandBox;
        }

        // Keep keyboard focus in the command input after prompt updates.
        target.Focus(NavigationMethod.Unspecified);
        // Moves the caret to the end so typing appends to the existing text; null text counts as
        // length 0.
        target.CaretIndex = target.Text?.Length ?? 0;
        virtualKeypad.Show();
        UpdateKeypadToggle();
    }

    private bool IsAwaitingRawInput()
    {
        var cm = ViewModel?.CommandManager;
        if (cm == null)
        {
            return false;
        }

        // Raw input is accepted either when the command manager asks for it directly, or when it
        // awaits a point and is not in any object-selection, pick or window-pick mode.
        return cm.AcceptsRawTextInput
               || (cm.IsAwaitingCommandPoint && !cm.IsSelectingObjects && !cm.IsPickingObject && !cm.IsPickingWindow);
    }

    private void OnPlaceholderClick(object? sender, RoutedEventArgs e)
    {
    }

    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape always cancels: a null text restores the original height and yields a null
        // result.
        if (e.Key == Key.Escape)
        {
            CommitEditor(null);
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter)
            return;

        // Ctrl+Enter commits while the editor is open, and a plain Enter commits only when
        // isEditorOpen is false; a plain Enter in an open editor is left unhandled.
        if (!isEditorOpen || e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            CommitEditor(heightTextBox2.Text ?? string.Empty);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Closes the in-place text editor. A null text means cancel and restores the text's earlier
    /// height; a non-null text commits it along with cloned paragraph formats and the current base
    /// height. The isClosing guard drops nested calls made while a close is already running.
    /// </summary>
    private void CommitEditor(string? text)
    {
        // A close already in progress owns the state, so a nested call from events raised during
        // it returns at once.
        if (isClosing)
        {
            return;
        }

        // With no pending completion there is nobody to answer, so this only hides the overlay and
        // un-suppresses the drawn text. The height is always restored here, even if an edit was
        // under way.
        if (pendingResult == null)
        {
            OverlayCanvas.IsVisible = false;
            OverlayCanvas.IsHitTestVisible = false;
            if (ReferenceEquals(activeInput, heightTextBox2))
            {
                activeInput = null;
            }
            if (activeText != null)
            {
                activeText.SetHeight(originalTextHeight);
                activeText.IsRenderSuppressed = false;
                activeText = null;
                activeMText = null;
                cadCanvas.InvalidateVisual();
            }

            return;
        }

        isClosing = true;
        try
        {
            // Taken into a local and the field cleared first, so any re-entrant CommitEditor call
            // sees no pending result and takes the hide-only branch.
            var completion = pendingResult;
            pendingResult = null;
            OverlayCanvas.IsVisible = false;
            OverlayCanvas.IsHitTestVisible = false;
            if (ReferenceEquals(activeInput, heightTextBox2))
            {
                activeInput = null;
            }

            if (activeText != null)
            {
                // On commit the height set during editing is left in place. Only a cancel reverts
                // it to originalTextHeight.
                if (text == null)
                {
                    activeText.SetHeight(originalTextHeight);
                }
                activeText.IsRenderSuppressed = false;
            }

            // Each format is cloned into a new list, so the result does not share the
            // paragraphFormats list that later edits change; a cancel yields null instead.
            MTextEditorResult? result = text != null
                ? new MTextEditorResult(
                    text,
                    new ReadOnlyCollection<CadMTextParagraphFormat>(paragraphFormats.Select(p => p.Clone()).ToList()),
                    baseTextHeight)
                : null;

            // Reset state before completing to avoid re-entrancy.
            heightTextBox2.Text = string.Empty;
            // Everything is reset before TrySetResult, so code resumed by the completion sees a
            // closed editor with empty inputs and no preset selected.
            isEditorOpen = false;
            activeText = null;
            activeMText = null;
            editorBorder.RenderTransform = null;
            heightTextBox.Text = string.Empty;
            heightPresetCombo.SelectedIndex = -1;
            // TrySetResult is used so that a completion already finished elsewhere does not throw
            // here.
            completion.TrySetResult(result);
            cadCanvas.InvalidateVisual();
        }
        catch (Exception ex)
        {
            // Any failure is written to the command line instead of propagating out of the UI
            // event; the finally block still clears isClosing.
            ViewModel?.CommandLineService.Record("MTEXT editor error: " + ex.Message);
        }
        finally
        {
            isClosing = false;
        }
    }

    private void OnJustifyLeftClick(object? sender, RoutedEventArgs e)
    {
        ApplyJustification(TextHorizontalJustification.Left);
        e.Handled = true;
    }

    private void OnJustifyCenterClick(object? sender, RoutedEventArgs e)
    {
        ApplyJustification(TextHorizontalJustification.Center);
        e.Handled = true;
    }

    private void OnJustifyRightClick(object? sender, RoutedEventArgs e)
    {
        ApplyJustification(TextHorizontalJustification.Right);
        e.Handled = true;
    }

    private void OnJustifyAlignedClick(object? sender, RoutedEventArgs e)
    {
        ApplyJustification(TextHorizontalJustification.Aligned);
        e.Handled = true;
    }

    private void OnJustifyFitClick(object? sender, RoutedEventArgs e)
    {
        ApplyJustification(TextHorizontalJustification.Fit);
        e.Handled = true;
    }

    private void OnIndentIncreaseClick(object? sender, RoutedEventArgs e)
    {
        // The indent changes by one unit per click; ApplyIndent clamps the result at zero.
        ApplyIndent(1.0f);
        e.Handled = true;
    }

    private void OnIndentDecreaseClick(object? sender, RoutedEventArgs e)
    {
        ApplyIndent(-1.0f);
        e.Handled = true;
    }

    private void OnLineSpacingSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Ignored unless the overlay is visible and the editor is open; isTextUndoPending also
        // drops selection changes raised while another paragraph update is running.
        if (OverlayCanvas == null || heightTextBox2 == null
            || !OverlayCanvas.IsVisible || !isEditorOpen || isTextUndoPending)
        {
            return;
        }

        if (sender is not ComboBox comboBox)
        {
            return;
        }

        // The item's content text is the spacing factor itself, parsed with the invariant culture;
        // items that don't parse are ignored, but the event is still marked handled.
        if (comboBox.SelectedItem is ComboBoxItem selectedItem
            && selectedItem.Content is { } selectedContent
            && float.TryParse(selectedContent.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var factor))
        {
            var paragraphIndex = GetCurrentParagraphIndex();
            var format = GetOrCreateParagraphFormat(paragraphIndex);
            // Clamped to 0.1 so a zero or negative entry cannot collapse the lines; an item of 0
            // is stored as 0.1.
            format.LineSpacingFactor = MathF.Max(0.1f, factor);
            UpdateLineHeight(format.LineSpacingFactor);
            heightTextBox2.Focus(NavigationMethod.Unspecified);
        }

        e.Handled = true;
    }

    private void OnHeightPresetChanged(object? sender, SelectionChangedEventArgs e)
    {
        // isSyncingUi is true while SelectHeightPreset changes the selection itself, so that
        // change is not applied again as a user choice.
        if (!CanEditText() || isSyncingUi)
        {
            return;
        }

        if (sender is not ComboBox comboBox || comboBox.SelectedItem is not ComboBoxItem selectedItem)
        {
            return;
        }

        if (selectedItem.Content is not { } selectedContent
            || !TryParsePositiveFloat(selectedContent.ToString(), out var value))
        {
            return;
        }

        // A preset choice rewrites heightTextBox and returns focus to the editor.
        ApplyTextHeight(value, true, true);
        e.Handled = true;
    }

    private void OnHeightTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (!CanEditText() || isSyncingUi)
        {
            return;
        }

        if (sender is not TextBox textBox || !TryParsePositiveFloat(textBox.Text, out var value))
        {
            return;
        }

        // syncInput is false so the height box is not rewritten while the user is still typing in
        // it, and focus stays in the height box.
        ApplyTextHeight(value, false, false);
    }

    private void OnHeightKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CommitEditor(null);
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter with a non-positive or unparsable value is swallowed without changing the height.
        if (sender is TextBox textBox && TryParsePositiveFloat(textBox.Text, out var value))
        {
            ApplyTextHeight(value, true, true);
        }

        e.Handled = true;
    }

    private bool IsPointerOverEditorBorder(PointerEventArgs e) =>
        IsPointerInsideControl(e, editorBorder);

    private bool IsPointerOverHandles(PointerEventArgs e)
    {
        // The first check catches events raised inside one of the borders; the geometric checks
        // below also catch pointers over those areas when the source is elsewhere.
        if (IsEventFromControl(e, OverlayBorder)
            || IsEventFromControl(e, contentBorder)
            || IsEventFromControl(e, LoadingBorder)
            || IsEventFromControl(e, ResultBorder))
        {
            return true;
        }

        return IsPointerInsideControl(e, OverlayBorder)
               || IsPointerOverRightHandle(e)
               || IsPointerInsideControl(e, contentBorder)
               || IsPointerInsideControl(e, LoadingBorder)
               || IsPointerInsideControl(e, ResultBorder);
    }

    private bool IsPointerOverRightHandle(PointerEventArgs e)
    {
        if (!OverlayBorder.IsVisible)
            return false;

        var gridWidth = RootGrid.Bounds.Width;
        var gridHeight = RootGrid.Bounds.Height;

        if (!IsValidDimension(gridWidth) || !IsValidDimension(gridHeight))
            return false;

        // The size is taken from the first candidate FirstValidValue accepts, in this order:
        // explicit size, laid-out bounds, desired size, minimum size.
        var width = FirstValidValue(new[]
        {
            OverlayBorder.Width, OverlayBorder.Bounds.Width, OverlayBorder.DesiredSize.Width, OverlayBorder.MinWidth
        });
        var height = FirstValidValue(new[]
        {
            OverlayBorder.Height, OverlayBorder.Bounds.Height, OverlayBorder.DesiredSize.Height, OverlayBorder.MinHeight
        });

        if (!IsValidDimension(width) || !IsValidDimension(height))
            return false;

        var ptLocal = e.GetPosition(RootGrid);
        // Placement is worked out from the grid, not from the border's bounds: right-aligned minus
        // its right margin and vertically centred, both offset by originTransform. Grid 1000x800,
        // margin 10, origin (0,0) and border 40x200 give left 950 and top 300.
        var left = gridWidth - OverlayBorder.Margin.Right + originTransform.X - width;
        var top = (gridHeight - height) / 2d + originTransform.Y;
        // The hit area is widened by 12 on every side, so 950..990 becomes 938..1002.
        var expanded = new Rect(left - 12d, top - 12d, width + 24d, height + 24d);

        return expanded.Contains(ptLocal);
    }

    private static bool IsEventFromControl(RoutedEventArgs e, Control control)
    {
        // A hidden control never matches; otherwise the walk goes up the visual parents from the
        // event source until it reaches the control or the root.
        if (!control.IsVisible || e.Source is not Visual source)
        {
            return false;
        }

        for (var visual = source; visual != null; visual = visual.GetVisualParent())
        {
            if (ReferenceEquals(visual, control))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsDescendantOf(Control control, Control ancestor)
    {
        // The walk starts at the control itself, so a control counts as its own descendant.
        for (Visual? visual = control; visual != null; visual = visual.GetVisualParent())
        {
            if (ReferenceEquals(visual, ancestor))
            {
                return true;
            }
        }

        return false;
    }

    private bool IsControlOverHandles(Control control)
    {
        return IsDescendantOf(control, OverlayBorder)
               || IsDescendantOf(control, contentBorder)
               || IsDescendantOf(control, LoadingBorder)
               || IsDescendantOf(control, ResultBorder);
    }

    private bool IsPointerInsideControl(PointerEventArgs e, Control button)
    {
        // Hidden or zero-sized controls cannot contain the pointer.
        if (!button.IsVisible || button.Bounds.Width <= 0d || button.Bounds.Height <= 0d)
        {
            return false;
        }

        var root = this;
        // TranslatePoint gives no value when the two visuals share no common root; the check then
        // falls through to the button-relative test below.
        var topLeft = button.TranslatePoint(default, root);

        if (topLeft.HasValue)
        {
            var topLeftV = topLeft.GetValueOrDefault();
            var ptLocal = e.GetPosition(root);
            var hull = new Rect(topLeftV, button.Bounds.Size);

            if (hull.Contains(ptLocal))
            {
                return true;
            }
        }

        var ptButton = e.GetPosition(button);

        // The fallback compares the pointer position relative to the button with its size,
        // including the edges.
        if (ptButton.X >= 0
            && ptButton.Y >= 0
            && ptButton.X <= button.Bounds.Width
            && ptButton.Y <= button.Bounds.Height)
        {
            return true;
        }

        return false;
    }

    private void OnParagraphPresetChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (OverlayCanvas == null || heightTextBox2 == null
            || !OverlayCanvas.IsVisible || !isEditorOpen || isTextUndoPending)
        {
            return;
        }

        // Index 0 is the resting entry, so selecting it or clearing the selection does nothing.
        if (sender is not ComboBox comboBox || comboBox.SelectedIndex <= 0)
        {
            return;
        }

        // Set before resetting SelectedIndex to 0, so the SelectionChanged raised by that reset
        // returns at the guard above.
        isTextUndoPending = true;
        try
        {
            var paragraphIndex = GetCurrentParagraphIndex();
            // The paragraph's format is dropped and recreated, which resets it to the defaults
            // GetOrCreateParagraphFormat gives, Left alignment included; the editor is then
            // re-styled from those values.
            paragraphFormats.RemoveAll(p => p.ParagraphIndex == paragraphIndex);
            var format = GetOrCreateParagraphFormat(paragraphIndex);
            heightTextBox2.TextAlignment = ToTextAlignment(format.Alignment);
            heightTextBox2.Padding = new Thickness(format.LeftIndent, 0d, format.RightIndent, 0d);
            UpdateLineHeight(format.LineSpacingFactor);
            comboBox.SelectedIndex = 0;
            heightTextBox2.Focus(NavigationMethod.Unspecified);
        }
        finally
        {
            isTextUndoPending = false;
        }

        e.Handled = true;
    }

    private void ApplyJustification(TextHorizontalJustification alignment)
    {
        if (!OverlayCanvas.IsVisible || !isEditorOpen || isTextUndoPending)
        {
            return;
        }

        isTextUndoPending = true;
        try
        {
            var paragraphIndex = GetCurrentParagraphIndex();
            var format = GetOrCreateParagraphFormat(paragraphIndex);
            // The text box is only touched when the alignment really changes; focus is restored
            // either way so clicking the toolbar doesn't leave the editor.
            if (format.Alignment != alignment)
            {
                format.Alignment = alignment;
                heightTextBox2.TextAlignment = ToTextAlignment(alignment);
            }

            heightTextBox2.Focus(NavigationMethod.Unspecified);
        }
        finally
        {
            isTextUndoPending = false;
        }
    }

    private void ApplyIndent(float delta)
    {
        if (!OverlayCanvas.IsVisible || !isEditorOpen || isTextUndoPending)
        {
            return;
        }

        isTextUndoPending = true;
        try
        {
            var paragraphIndex = GetCurrentParagraphIndex();
            var format = GetOrCreateParagraphFormat(paragraphIndex);
            // Indents cannot go below zero: a left indent of 0.5 decreased by 1 becomes 0, not
            // -0.5.
            var newIndent = MathF.Max(0.0f, format.LeftIndent + delta);
            // Changes under 0.001 count as no change, so repeated decreases at zero leave the
            // padding alone.
            if (MathF.Abs(format.LeftIndent - newIndent) > 0.001f)
            {
                format.LeftIndent = newIndent;
                heightTextBox2.Padding = new Thickness(format.LeftIndent, 0d, format.RightIndent, 0d);
            }

            heightTextBox2.Focus(NavigationMethod.Unspecified);
        }
        finally
        {
            isTextUndoPending = false;
        }
    }

    private void UpdateLineHeight(float lineSpacingFactor)
    {
        var factor = MathF.Max(0.1f, lineSpacingFactor);
        // With a view model the line height follows the world text height at the current zoom:
        // height 2.5, factor 1.5 and ZoomScale 4 give 15. Without one, the box's own font size is
        // scaled instead.
        double lineHeight = ViewModel != null
            ? baseTextHeight * factor * ViewModel.Engine.Viewport.ZoomScale
            : heightTextBox2.FontSize * factor;
        // At least 1 so a tiny height or zoom never gives the text box a zero or negative line
        // height.
        heightTextBox2.LineHeight = Math.Max(lineHeight, 1.0);
    }

    private bool CanEditText() => OverlayCanvas != null && heightTextBox2 != null
        && OverlayCanvas.IsVisible
        && isEditorOpen
        && !isClosing
        && !isSuspended
        && !isTextUndoPending;

    private void ApplyTextHeight(float value, bool syncInput, bool focusInput)
    {
        if (!CanEditText())
            return;

        // The height is floored at 0.001. A change of 0.0001 or less counts as no change, so only
        // focus is handled, and preset and overlay updates that would feed back here are skipped.
        var height = MathF.Max(value, 0.001f);
        if (MathF.Abs(baseTextHeight - height) <= 0.0001f)
        {
            if (focusInput)
            {
                heightTextBox2.Focus(NavigationMethod.Unspecified);
            }

            return;
        }

        baseTextHeight = height;
        if (activeText != null)
        {
            activeText.SetHeight(height);
        }

        if (syncInput)
        {
            UpdateHeightText(height);
        }

        SelectHeightPreset(height);
        // The overlay is placed again at the same insertion point and world size so its on-screen
        // scale matches the new height.
        PositionTextEditOverlay(
            insertionPoint,
            editorWorldWidth,
            editorWorldHeight,
            true,
            activeText,
            height);

        // The line height depends on baseTextHeight, so it must be recomputed after the assignment
        // above.
        UpdateLineHeight(GetParagraphFormat(GetCurrentParagraphIndex()).LineSpacingFactor);
        cadCanvas.InvalidateVisual();

        if (focusInput)
        {
            heightTextBox2.Focus(NavigationMethod.Unspecified);
        }
    }

    private void UpdateHeightText(float height)
    {
        isSyncingUi = true;
        try
        {
            // Invariant culture matches the parse in TryParsePositiveFloat, so the value written
            // here reads back the same.
            heightTextBox.Text = height.ToString(CultureInfo.InvariantCulture);
        }
        finally
        {
            isSyncingUi = false;
        }
    }

    private void SelectHeightPreset(float height)
    {
        isSyncingUi = true;
        try
        {
            for (var index = 0; index < heightPresetCombo.Items.Count; index++)
            {
                // A preset matches when its parsed value is within 0.001 of the height; items that
                // don't parse are skipped.
                if (heightPresetCombo.Items[index] is not ComboBoxItem item
                    || item.Content is not { } itemContent
                    || !TryParsePositiveFloat(itemContent.ToString(), out var value)
                    || MathF.Abs(value - height) > 0.001f)
                {
                    continue;
                }

                heightPresetCombo.SelectedIndex = index;
                return;
            }

            // With no matching preset the selection is cleared rather than left on a stale entry.
            heightPresetCombo.SelectedIndex = -1;
        }
        finally
        {
            isSyncingUi = false;
        }
    }

    private static bool TryParsePositiveFloat(string? text, out float value)
    {
        // Zero and negative values are rejected along with unparsable text.
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && value > 0.0f;
    }

    private void SelectSpacingPreset(float value)
    {
        var normalized = MathF.Max(0.1f, value);
        for (var index = 0; index < spacingPresetCombo.Items.Count; index++)
        {
            if (spacingPresetCombo.Items[index] is not ComboBoxItem item
                || item.Content is not { } itemContent
                || !float.TryParse(itemContent.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var itemValue)
                || MathF.Abs(itemValue - normalized) > 0.001f)
            {
                continue;
            }

            spacingPresetCombo.SelectedIndex = index;
            return;
        }

        // With no matching item the combo falls back to index 2.
        spacingPresetCombo.SelectedIndex = 2;
    }

    private CadMTextParagraphFormat GetOrCreateParagraphFormat(int paragraphIndex)
    {
        // Negative indices are folded into paragraph 0.
        var normalized = Math.Max(0, paragraphIndex);
        var existing = paragraphFormats.FirstOrDefault(p => p.ParagraphIndex == normalized);
        if (existing is not null)
        {
            return existing;
        }

        existing = new CadMTextParagraphFormat
        {
            ParagraphIndex = normalized,
            Alignment = TextHorizontalJustification.Left
        };
        paragraphFormats.Add(existing);
        // The list is re-sorted after each insertion, so it stays ordered by ParagraphIndex
        // whatever order paragraphs are first touched in.
        paragraphFormats.Sort((left, right) => left.ParagraphIndex.CompareTo(right.ParagraphIndex));
        return existing;
    }

    /// <summary>
    /// Like GetOrCreateParagraphFormat, this adds a default entry when the paragraph has none.
    /// </summary>
    private CadMTextParagraphFormat GetParagraphFormat(int paragraphIndex) => GetOrCreateParagraphFormat(paragraphIndex);

    private int GetCurrentParagraphIndex()
    {
        var text = heightTextBox2.Text ?? string.Empty;
        // The caret is clamped to the text length. The index is the count of '\n' before the
        // caret: in "ab\ncd\nef" a caret at 4 passes one newline, so paragraph 1.
        var caretIndex = Math.Clamp(heightTextBox2.CaretIndex, 0, text.Length);
        var paragraphIndex = 0;
        for (var i = 0; i < caretIndex; i++)
        {
            if (text[i] == '\n')
            {
                paragraphIndex++;
            }
        }

        return paragraphIndex;
    }

    private void UpdateParagraphFormat(int paragraphIndex, CadMTextParagraphFormat format)
    {
        // Without a bound MText object or a view model nothing is written, so the engine is not
        // marked dirty.
        if (activeMText == null || ViewModel == null)
        {
            return;
        }

        activeMText.SetParagraphFormat(paragraphIndex, format);
        ViewModel.Engine.MarkDirty();
        cadCanvas.InvalidateVisual();
    }

    /// <summary>
    /// The text box has no justify or fit mode, so Aligned and Fit are shown left-aligned; Middle
    /// is shown like Center.
    /// </summary>
    private static TextAlignment ToTextAlignment(TextHorizontalJustification alignment) =>
        alignment switch
        {
            TextHorizontalJustification.Center or TextHorizontalJustification.Middle => TextAlignment.Center,
            TextHorizontalJustification.Right => TextAlignment.Right,
            TextHorizontalJustification.Aligned or TextHorizontalJustification.Fit => TextAlignment.Left,
            _ => TextAlignment.Left
        };
}
