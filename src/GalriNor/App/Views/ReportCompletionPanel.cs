/*
 * Builds in code the panel shown once a report is complete: a bordered card with a heading over
 * the completion message, a section listing file name, location, extra files and status, and a
 * right-aligned row of action buttons. Every changing value and each button's command is bound by
 * path to the ReportCompletionDialogViewModel set as DataContext in the constructor. As a result,
 * the builders only create and place controls and never read the view model themselves.
 * ReportsAndroidPanelFactory supplies the small controls with those bindings already attached.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Localization;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public sealed class ReportCompletionPanel : UserControl
{
    public const double PanelWidth = 640;
    public const double PanelHeight = 260;

    public ReportCompletionPanel(ReportCompletionDialogViewModel viewModel)
    {
        // All bindings created below are plain paths with no explicit source, so they resolve
        // against this view model through the inherited DataContext.
        DataContext = viewModel;
        Width = PanelWidth;
        // Top alignment keeps the panel at its natural height rather than stretching it inside a
        // taller host.
        VerticalAlignment = VerticalAlignment.Top;
        // The heading text comes from StringTable.BPI(), and the grid of content is placed in row
        // 1 of the card's layout.
        Content = BuildLayoutStackLayer(StringTable.BPI(), BuildContentColumnsLayer());
    }

    private static Grid BuildContentColumnsLayer()
    {
        // Three auto-height rows, 10 units apart, hold the message, the format section and the
        // buttons, in that order.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            RowSpacing = 10
        };

        var completionMessage = BuildTextBlock(nameof(ReportCompletionDialogViewModel.Message));
        Grid.SetRow(completionMessage, 0);
        root.Children.Add(completionMessage);

        var formatSection = BuildFormatSectionCardLayer(StringTable.gL(), BuildFormatOptionsLayer());
        Grid.SetRow(formatSection, 1);
        root.Children.Add(formatSection);

        // The four buttons appear in this order, and only the last one gets the emphasized style
        // class.
        var pickerActions = BuildCenteredCtaActionStrip(
            BuildActionButton(StringTable.Bol(), nameof(ReportCompletionDialogViewModel.OpenFileCommand)),
            BuildActionButton(StringTable.LY(), nameof(ReportCompletionDialogViewModel.OpenFolderCommand)),
            BuildActionButton(StringTable.Bom(), nameof(ReportCompletionDialogViewModel.CopyPathCommand)),
            BuildActionButton(StringTable.aB(), nameof(ReportCompletionDialogViewModel.OkCommand), emphasized: true));
        Grid.SetRow(pickerActions, 2);
        root.Children.Add(pickerActions);
        return root;
    }

    private static Grid BuildFormatOptionsLayer()
    {
        // Captions in the first column size to their text, and values take the remaining width;
        // the four rows hold file name, location, additional files and status.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 10,
            RowSpacing = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        AddHintedChoiceRow(root, 0, StringTable.aBY(), nameof(ReportCompletionDialogViewModel.FileName));
        AddHintedChoiceRow(root, 1, StringTable.aAN(), nameof(ReportCompletionDialogViewModel.Location));

        // Shows AdditionalFilesText in the value column under the location, only while
        // HasAdditionalFiles is true, with the same class StringTable.rw() as the row captions.
        var decimalError = BuildTextBlock(nameof(ReportCompletionDialogViewModel.AdditionalFilesText));
        decimalError.Classes.Add(StringTable.rw());
        decimalError.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(ReportCompletionDialogViewModel.HasAdditionalFiles)));
        Grid.SetRow(decimalError, 2);
        Grid.SetColumn(decimalError, 1);
        root.Children.Add(decimalError);

        // The status message spans both columns so it can use the full width, and it is hidden
        // unless HasStatusMessage is true.
        var helpText = BuildTextBlock(nameof(ReportCompletionDialogViewModel.StatusMessage));
        helpText.Classes.Add(StringTable.kE());
        helpText.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(ReportCompletionDialogViewModel.HasStatusMessage)));
        Grid.SetRow(helpText, 3);
        Grid.SetColumnSpan(helpText, 2);
        root.Children.Add(helpText);

        return root;
    }

    /// <summary>
    /// Puts a fixed caption in column 0 and the bound value in column 1 of the given row.
    /// </summary>
    private static void AddHintedChoiceRow(Grid root, int row, string label, string bindingPath)
    {
        var hint = BuildTextBlock(bindingPath);
        hint.HorizontalAlignment = HorizontalAlignment.Stretch;
        // MinWidth 0 with Stretch lets the value shrink to the star column's width, so a long
        // value wraps instead of widening the grid.
        hint.MinWidth = 0;
        hint.FontFamily = StringTable.dH();
        hint.FontSize = 12;
        hint.TextWrapping = TextWrapping.Wrap;
        // The tooltip is bound to the same path, so the value can also be read on hover.
        hint.Bind(ToolTip.TipProperty, new Avalonia.Data.Binding(bindingPath));

        var caption = new TextBlock { Text = label };
        caption.Classes.Add(StringTable.rw());
        // Top alignment keeps the caption level with the first line when the value wraps onto
        // several lines.
        caption.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetRow(caption, row);
        root.Children.Add(caption);

        Grid.SetRow(hint, row);
        Grid.SetColumn(hint, 1);
        root.Children.Add(hint);
    }

    private static TextBlock BuildTextBlock(string bindingPath)
    {
        return ReportsAndroidPanelFactory.CreateTextBlock(bindingPath);
    }

    /// <summary>
    /// If the row runs out of width, the buttons wrap onto further lines and stay aligned to the
    /// right.
    /// </summary>
    private static WrapPanel BuildCenteredCtaActionStrip(params Button[] buttons)
    {
        // NaN item sizes let each button keep its own measured size instead of sharing a uniform
        // cell.
        var strip = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Orientation = Orientation.Horizontal,
            ItemWidth = double.NaN,
            ItemHeight = double.NaN
        };

        foreach (var button in buttons)
        {
            // The margin is 3 units on the left, top and bottom but none on the right, so the last
            // button sits flush with the strip's right edge.
            button.Margin = new Thickness(3, 3, 0, 3);
            strip.Children.Add(button);
        }

        return strip;
    }

    private static Border BuildLayoutStackLayer(string title, Control content)
    {
        // The heading stays in the default row 0, and this places the content in row 1 beneath it.
        Grid.SetRow(content, 1);
        var border = new Border
        {
            Padding = new Thickness(14),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        border.Classes.Add(StringTable.Fq());

        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            RowSpacing = 10
        };

        var heading = new TextBlock { Text = title, FontWeight = FontWeight.SemiBold };
        heading.Classes.Add(StringTable.FS());
        layout.Children.Add(heading);
        layout.Children.Add(content);

        border.Child = layout;
        return border;
    }

    private static Border BuildFormatSectionCardLayer(string title, Control content)
    {
        // The section comes from AndroidPanelFactory with its padding changed here; the spacing is
        // changed only when the section's child is a StackPanel, and any other child keeps its own
        // layout.
        var section = AndroidPanelFactory.CreateSection(title, content);
        section.Padding = new Thickness(10);
        if (section.Child is StackPanel stack)
        {
            stack.Spacing = 5;
        }

        return section;
    }

    private static Button BuildActionButton(string text, string commandPath, bool emphasized = false)
    {
        // Only the button labelled with StringTable.aB() gets the narrower minimum width of 72;
        // every other button gets 88.
        var button = new Button
        {
            Content = text,
            MinWidth = text == StringTable.aB() ? 72 : 88,
            MinHeight = 34,
            Padding = new Thickness(10, 3)
        };
        // When emphasized is true the button gets class StringTable.BP(), otherwise
        // StringTable.IY().
        button.Classes.Add(emphasized ? StringTable.BP() : StringTable.IY());
        button.Bind(Button.CommandProperty, new Avalonia.Data.Binding(commandPath));

        // The copy-path button is recognized by its label matching StringTable.Bom(), and only
        // that button gets its visibility bound to IsCopyPathVisible.
        if (text == StringTable.Bom())
        {
            button.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(ReportCompletionDialogViewModel.IsCopyPathVisible)));
        }

        return button;
    }
}

/// <summary>
/// Creates controls with bindings already attached: the toggles and the date input bind two-way, so
/// user edits write back to the bound property, while the text block uses the default one-way
/// display binding.
/// </summary>
internal static class ReportsAndroidPanelFactory
{
    public static RadioButton CreateRadioButton(string content, string bindingPath)
    {
        var radio = new RadioButton { Content = content };
        radio.Classes.Add(StringTable.Bl());
        radio.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(bindingPath) { Mode = Avalonia.Data.BindingMode.TwoWay });
        return radio;
    }

    public static CheckBox CreateCheckBox(string content, string bindingPath)
    {
        var checkBox = new CheckBox { Content = content };
        checkBox.Classes.Add(StringTable.Bl());
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(bindingPath) { Mode = Avalonia.Data.BindingMode.TwoWay });
        return checkBox;
    }

    public static TextBlock CreateTextBlock(string bindingPath)
    {
        // Wrapping is on so that long bound text flows onto more lines.
        var block = new TextBlock { TextWrapping = TextWrapping.Wrap };
        block.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(bindingPath));
        return block;
    }

    public static Controls.CompactDateInput CreateDateInput(string bindingPath, bool isNullable)
    {
        var dateInput = new Controls.CompactDateInput
        {
            DateFormat = StringTable.wI(),
            IsNullable = isNullable
        };
        dateInput.Bind(Controls.CompactDateInput.SelectedDateProperty, new Avalonia.Data.Binding(bindingPath) { Mode = Avalonia.Data.BindingMode.TwoWay });
        return dateInput;
    }
}
