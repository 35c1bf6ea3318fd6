/*
 * Provides the dialogs and the in-canvas editor that MainView shows: save-changes prompts, a
 * settings panel built by reflection, and the inline text editor overlay. The two save prompts
 * pass fixed catalog strings to ShowSaveChangesDialogAsync. BuildSaveChangesPromptLayout lays out
 * a message, a caller-supplied detail block and three buttons that report the picked
 * SaveChangesChoice through a callback. BuildPropertyPanel turns a settings object's command
 * properties into buttons and its simple read-write properties into two-way bound controls.
 * BeginMTextEditAsync resets the shared editor fields and controls, flags the edited entity,
 * places the overlay through PositionTextEditOverlay and returns the task of a new
 * TaskCompletionSource kept in pendingResult.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalriNor.App.Constants;
using GalriNor.App.CAD.Services;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// The detail text is the document's display name; title, prompt and button labels are the same
    /// as in PromptSaveChanges.
    /// </summary>
    private Task<SaveChangesChoice> PromptSaveForOpenDocument(CadOpenDocument document)
    {
        return ShowSaveChangesDialogAsync(
            CadMessageCatalog.SaveChangesTitle,
            CadMessageCatalog.SaveChangesToDrawingPrompt,
            document.DisplayName,
            CadMessageCatalog.SaveAction,
            CadMessageCatalog.DontSaveAction);
    }

    private Task<SaveChangesChoice> PromptSaveChanges(int index)
    {
        // index is the number of open documents with unsaved changes.
        return ShowSaveChangesDialogAsync(
            CadMessageCatalog.SaveChangesTitle,
            CadMessageCatalog.SaveChangesToDrawingPrompt,
            index.ToString(System.Globalization.CultureInfo.CurrentCulture),
            CadMessageCatalog.SaveAction,
            CadMessageCatalog.DontSaveAction);
    }

    /// <summary>
    /// The message and detailBlock stack in row 0 and the buttons go to row 2, so the row
    /// definitions taken from CadRenderDefaults must define at least three rows for that placement
    /// to hold.
    /// </summary>
    private static Control BuildSaveChangesPromptLayout(string message, TextBlock detailBlock, Action<SaveChangesChoice> onChoice)
    {
        var messageBlock = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap
        };
        messageBlock.Classes.Add(CadMessageCatalog.DialogCaption);
        messageBlock.FontSize = 15;
        messageBlock.FontWeight = FontWeight.SemiBold;

        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(messageBlock);
        content.Children.Add(detailBlock);

        var choiceRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };

        // Buttons appear as Save, Don't Save, Cancel, and only Save is flagged as the default.
        foreach (var (label, isDefault, choice) in new[]
        {
            (CadMessageCatalog.SaveAction, true, SaveChangesChoice.Save),
            (CadMessageCatalog.DontSaveAction, false, SaveChangesChoice.DontSave),
            (CadMessageCatalog.CancelAction, false, SaveChangesChoice.Cancel)
        })
        {
            // Don't Save gets a fixed 104; the others get 8 per character with an 86 minimum, so a
            // 4-letter label gives max(86, 32) = 86 and a 12-letter one gives 96.
            var button = CreateDialogButton(
            label,
            isDefault,
            label.Equals(CadMessageCatalog.DontSaveAction, StringComparison.Ordinal) ? 104 : Math.Max(86, label.Length * 8));
            var selectedChoice = choice;
            // When onChoice is null the null-conditional call makes the click do nothing.
            button.Click += (_, _) => onChoice?.Invoke(selectedChoice);

            choiceRow.Children.Add(button);
        }

        var grid = new Grid
        {
            Margin = new Thickness(16),
            RowDefinitions = new RowDefinitions(CadRenderDefaults.InitialMTextEditorRowDefinitions)
        };
        grid.Children.Add(content);
        grid.Children.Add(choiceRow);
        Grid.SetRow(choiceRow, 2);

        return grid;
    }

    private Task<bool> ConfirmAsync(string title, string message)
    {
        return ShowConformanceConfirmAsync(title, message);
    }

    /// <summary>
    /// isDefault only adds the accent style class; minWidth defaults to 86 when not given.
    /// </summary>
    private static Button CreateDialogButton(string text, bool isDefault = false, double minWidth = 86d)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = minWidth,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        if (isDefault)
        {
            button.Classes.Add(CadMessageCatalog.AccentButtonClass);
        }

        return button;
    }

    /// <summary>
    /// Bindings below use bare property names as paths, and they resolve against settings only
    /// because the returned border gets settings as its DataContext.
    /// </summary>
    private static Control BuildPropertyPanel(string title, object settings)
    {
        var rows = new StackPanel { Spacing = 8 };
        var actionRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };

        foreach (var property in settings.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            // Command properties become buttons even when they have no setter; a property whose
            // current value is null is skipped.
            if (typeof(ICommand).IsAssignableFrom(property.PropertyType))
            {
                if (property.GetValue(settings) is not ICommand command)
                {
                    continue;
                }

                // A name ending in the catalog's command suffix is shown without it, then split
                // into words for the label.
                var commandName = property.Name.EndsWith(CadMessageCatalog.CommandPropertySuffix, StringComparison.Ordinal)
                    ? property.Name[..^CadMessageCatalog.CommandPropertySuffix.Length]
                    : property.Name;
                // The primary check uses the full property name, suffix included.
                var actionButton = CreateDialogButton(SplitPascalCase(commandName), IsPrimaryActionName(property.Name), 86);
                actionButton.Command = command;
                actionRow.Children.Add(actionButton);
                continue;
            }

            // Only properties with both a getter and a setter become fields, and fields stop once
            // 28 rows exist; commands are handled before this check, so they are not capped.
            if (!property.CanRead || !property.CanWrite || rows.Children.Count >= 28)
            {
                continue;
            }

            // Unwrapping Nullable<T> gives bool? and int? the same controls as bool and int.
            var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (propertyType == typeof(bool))
            {
                var checkBox = new CheckBox { Content = SplitPascalCase(property.Name) };
                checkBox.Classes.Add(CadMessageCatalog.DialogCheckBox);
                // Two-way binding writes checkbox changes straight back into the settings
                // property.
                checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding(property.Name, BindingMode.TwoWay));
                rows.Children.Add(checkBox);
            }
            else if (
                propertyType == typeof(string) ||
                propertyType == typeof(int) ||
                propertyType == typeof(short) ||
                propertyType == typeof(double) ||
                propertyType == typeof(decimal))
            {
                // string, int, short, double and decimal share one text-box field; any other type,
                // such as float, long or an enum, gets no row.
                rows.Children.Add(AndroidPanelFactory.CreateLabeledField(
                    SplitPascalCase(property.Name),
                    AndroidPanelFactory.CreateBoundTextBox(property.Name),
                    null));
            }
        }

        // With no fields, a hint fills the rows panel so it is never empty.
        if (rows.Children.Count == 0)
        {
            rows.Children.Add(new TextBlock
            {
                Text = CadMessageCatalog.DialogNoEditableSettings,
                Classes = { CadMessageCatalog.DialogHint },
                TextWrapping = TextWrapping.Wrap
            });
        }

        // This hint is added to rows, not actionRow, so it appears above the still-empty action
        // row.
        if (actionRow.Children.Count == 0)
        {
            rows.Children.Add(new TextBlock
            {
                Text = CadMessageCatalog.DialogNoActionsAvailable,
                Classes = { CadMessageCatalog.DialogHint },
                TextWrapping = TextWrapping.Wrap
            });
        }

        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(rows);
        content.Children.Add(actionRow);

        // The ScrollViewer lets a long list of up to 28 fields scroll inside the section.
        var border = AndroidPanelFactory.CreateScrollableSection(title, new ScrollViewer { Content = content }, ScrollBarVisibility.Auto);
        border.DataContext = settings;
        return border;
    }

    /// <summary>
    /// Matching is a case-insensitive substring test, so any name that merely contains one of these
    /// catalog words anywhere counts as primary.
    /// </summary>
    private static bool IsPrimaryActionName(string propertyName)
        => propertyName.Contains(CadMessageCatalog.OkActionName, StringComparison.OrdinalIgnoreCase) ||
           propertyName.Contains(CadMessageCatalog.AddActionName, StringComparison.OrdinalIgnoreCase) ||
           propertyName.Contains(CadMessageCatalog.AcceptActionName, StringComparison.OrdinalIgnoreCase) ||
           propertyName.Contains(CadMessageCatalog.SaveActionName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A space goes before an uppercase letter whose previous character is neither uppercase nor
    /// whitespace: "LineSpacingFactor" becomes "Line Spacing Factor", "DPIScale" stays unchanged
    /// because each capital follows a capital, and "Layer2Name" becomes "Layer2 Name".
    /// </summary>
    private static string SplitPascalCase(string propertyName)
    {
        // Null, empty or whitespace-only names give an empty label; otherwise the first character
        // is copied unchanged.
        if (string.IsNullOrWhiteSpace(propertyName))
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder();
        builder.Append(propertyName[0]);
        for (var index = 1; index < propertyName.Length; index++)
        {
            var current = propertyName[index];
            var previous = propertyName[index - 1];
            if (char.IsUpper(current) && !char.IsWhiteSpace(previous) && !char.IsUpper(previous))
            {
                builder.Append(' ');
            }

            builder.Append(current);
        }

        return builder.ToString();
    }

    /// <summary>
    /// The two corners become a minimum-corner origin and positive sizes: start (10,20) and end
    /// (4,50) give origin (4,20), width 6 and height 30; height is the text height, passed as
    /// fallbackHeight because no entity is being edited.
    /// </summary>
    private Task<MTextEditorResult> ShowMTextEditorInBoundsAsync(ScPoint start, ScPoint end, float height, string initialText)
    {
        // The 1-unit floor keeps a click with identical corners from producing a zero-size box.
        var width = MathF.Max(MathF.Abs(end.X - start.X), 1f);
        var actualHeight = MathF.Max(MathF.Abs(end.Y - start.Y), 1f);
        var worldRect = new ScPoint(MathF.Min(start.X, end.X), MathF.Min(start.Y, end.Y), 0f);
        return BeginMTextEditAsync(worldRect, width, actualHeight, initialText ?? string.Empty, true, null, height);
    }

    private Task<MTextEditorResult> BeginMTextEditAsync(
        ScPoint worldBounds,
        float worldWidth,
        float worldHeight,
        string initialText,
        bool isMultiLine,
        ScText editedText,
        float? fallbackHeight = null)
    {
        // CommitEditor(null) runs before the shared editor fields are overwritten; the catch block
        // uses the same call to recover.
        CommitEditor(null);
        // isSuspended stays true for the whole setup and is cleared in finally even when setup
        // throws.
        isSuspended = true;

        try
        {
            // RunContinuationsAsynchronously stops code awaiting the result from running inline on
            // whatever thread completes the source.
            pendingResult = new TaskCompletionSource<MTextEditorResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // isEditorOpen follows isMultiLine, so a single-line edit leaves it false.
            isEditorOpen = isMultiLine;
            isClosing = false;
            activeText = editedText;
            activeMText = editedText as ScMText;
            insertionPoint = worldBounds;
            editorWorldWidth = worldWidth;
            editorWorldHeight = worldHeight;
            // An edited entity's own height wins unfloored; otherwise fallbackHeight or 12 is
            // floored at 0.001, so a fallback of 0 becomes 0.001.
            originalTextHeight = editedText?.Height
                ?? MathF.Max(fallbackHeight ?? 12f, 0.001f);
            baseTextHeight = originalTextHeight;
            if (activeText is not null)
            {
                // The entity is flagged and the canvas invalidated so the change is redrawn at
                // once.
                activeText.IsRenderSuppressed = true;
                cadCanvas.InvalidateVisual();
            }
            // Formats are cloned, so edits in the editor do not change the entity's own format
            // objects.
            paragraphFormats.Clear();
            if (activeMText is not null)
            {
                paragraphFormats.AddRange(
                    activeMText.ParagraphFormats.Select(format => format.Clone()));
            }

            // Creates paragraph 0 when missing, because GetParagraphFormat(0) below reads it.
            GetOrCreateParagraphFormat(0);
            // Programmatic combo changes are wrapped in isTextUndoPending, and finally clears the
            // flag even if a setter throws.
            isTextUndoPending = true;
            try
            {
                spacingPresetCombo.SelectedIndex = 2;
                layerComboBox.SelectedIndex = 0;
            }
            finally
            {
                isTextUndoPending = false;
            }
            heightTextBox2.Text = initialText;
            heightTextBox2.AcceptsReturn = isMultiLine;
            heightTextBox2.TextWrapping = isMultiLine ? TextWrapping.Wrap : TextWrapping.NoWrap;
            leftBorder.IsVisible = isMultiLine;
            inputGrid.IsVisible = isMultiLine;
            contentGrid.RowDefinitions = new RowDefinitions(isMultiLine
                ? CadRenderDefaults.DefaultInlineEditorRowDefinitions
                : CadRenderDefaults.DefaultDialogRowDefinitions);
            editorBorder.MinHeight = 0;
            editorBorder.MinWidth = 0;
            // After the reset above, the spacing and height presets are selected again from
            // paragraph 0 and the base height.
            var paragraphFormat = GetParagraphFormat(0);
            isTextUndoPending = true;
            try
            {
                SelectSpacingPreset(paragraphFormat.LineSpacingFactor);
                layerComboBox.SelectedIndex = 0;
                SelectHeightPreset(baseTextHeight);
                UpdateHeightText(baseTextHeight);
            }
            finally
            {
                isTextUndoPending = false;
            }
            heightTextBox2.TextAlignment = ToTextAlignment(paragraphFormat.Alignment);
            // Indents pad only multi-line editing; single-line editing has no horizontal padding.
            heightTextBox2.Padding = new Thickness(
                isMultiLine ? paragraphFormat.LeftIndent : 0f, 0,
                isMultiLine ? paragraphFormat.RightIndent : 0f, 0);

            // PositionTextEditOverlay sets TextAlignment again from the placement, replacing the
            // paragraph alignment set just above.
            PositionTextEditOverlay(worldBounds, worldWidth, worldHeight, isMultiLine, editedText, fallbackHeight);

            OverlayCanvas.IsVisible = true;
            OverlayCanvas.IsHitTestVisible = true;

            // Background priority runs the focus call after pending higher-priority work such as
            // layout of the newly shown overlay.
            Dispatcher.UIThread.Post(FocusLengthInput, DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            // Failure is logged with the exception message and CommitEditor(null) runs again
            // before the finally clears isSuspended.
            ViewModel?.CommandLineService.Record(CadMessageCatalog.FailedToOpenInlineMTextEditor + ex.Message);
            CommitEditor(null);
        }
        finally
        {
            isSuspended = false;
        }

        // If pendingResult is null here, callers receive an already completed task holding null.
        return pendingResult?.Task ?? Task.FromResult<MTextEditorResult>(null!);
    }

    private void PositionTextEditOverlay(
        ScPoint worldBounds,
        float worldWidth,
        float worldHeight,
        bool isMultiLine,
        ScText? editedText,
        float? fallbackHeight)
    {
        // Without a ViewModel the overlay keeps its previous position and size.
        if (ViewModel is null)
        {
            return;
        }

        TextEditOverlayPlacement placement;
        if (editedText is not null)
        {
            // An existing entity supplies its own placement; new text is placed from the bounds
            // and the current text style.
            placement = TextEditOverlayPlacementCalculator.FromTextEntity(editedText, ViewModel.Engine.Viewport);
        }
        else
        {
            // Font height falls back from fallbackHeight to the current style height when
            // positive, then to 12.
            var fallbackFontHeight = fallbackHeight
                ?? (ViewModel.Engine.TextStyles.CurrentStyle.Height > 0
                    ? ViewModel.Engine.TextStyles.CurrentStyle.Height
                    : 12f);

            placement = TextEditOverlayPlacementCalculator.FromPointAndStyle(
                worldBounds,
                worldWidth,
                worldHeight,
                fallbackFontHeight,
                ViewModel.Engine.TextStyles.CurrentStyle,
                ViewModel.Engine.Viewport);
        }

        // Width stays between 16 and the canvas width minus 24: canvas 400 and placement 500 give
        // 376; the Max keeps the range valid on canvases narrower than 40.
        var width = Math.Clamp(placement.Width, 16d, Math.Max(16d, cadCanvas.Bounds.Width - 24d));
        var formattingToolbarHeight = CalculateChoiceListHeight(isMultiLine, width);
        // The upper bound subtracts the toolbar height so the text area plus toolbar still fits on
        // the canvas, but never below the lower bound; the toolbar height is then added back so the
        // border covers both.
        var minHeight = Math.Max(placement.LineHeight, 16d);
        // For example, canvas height 300, toolbar 84, placement 400 and line height 20 clamp to
        // 300 - 84 - 24 = 192, and adding the toolbar gives 276.
        var height = Math.Clamp(placement.Height, minHeight, Math.Max(minHeight, cadCanvas.Bounds.Height - formattingToolbarHeight - 24d)) + formattingToolbarHeight;
        var left = Math.Clamp(placement.Left, 8d, Math.Max(8d, cadCanvas.Bounds.Width - width - 8d));
        // Top moves up by the toolbar height so the toolbar sits above the text area, then both
        // left and top keep an 8-unit margin inside the canvas.
        var top = Math.Clamp(placement.Top - formattingToolbarHeight, 8d, Math.Max(8d, cadCanvas.Bounds.Height - height - 8d));

        Canvas.SetLeft(editorBorder, left);
        Canvas.SetTop(editorBorder, top);
        editorBorder.Width = width;
        editorBorder.Height = height;
        heightTextBox2.FontSize = placement.FontSize;
        heightTextBox2.LineHeight = placement.LineHeight;
        heightTextBox2.FontFamily = placement.FontFamily;
        heightTextBox2.TextAlignment = placement.TextAlignment;
        editorBorder.RenderTransformOrigin = RelativePoint.TopLeft;
        // Rotations within 0.001 degrees count as none; otherwise the border turns about its
        // top-left corner, set just above.
        editorBorder.RenderTransform = Math.Abs(placement.RotationDegrees) <= 0.001
            ? null
            : new RotateTransform(placement.RotationDegrees);
    }

    /// <summary>
    /// Single-line editing has no toolbar; otherwise rows = ceil(720 / width), at least 1, times 30
    /// plus 24: width 376 gives 2 rows and 84, width 800 gives 1 row and 54.
    /// </summary>
    private static double CalculateChoiceListHeight(bool isMultiLine, double width)
    {
        if (!isMultiLine)
        {
            return 0;
        }

        return Math.Max(1, (int)Math.Ceiling(720d / Math.Max(1d, width))) * 30d + 24d;
    }

    private Task<string?> ShowChoiceDialogAsync(string title, IEnumerable<string> values, string selectedValue)
    {
        return ShowChoiceDialogCoreAsync(title, values, selectedValue, null, false);
    }
}
