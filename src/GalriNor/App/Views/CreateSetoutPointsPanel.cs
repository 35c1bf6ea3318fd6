/*
 * Builds the set-out creation form as a fixed tree of Avalonia controls, and every value and
 * command reaches the view model through bindings on the DataContext. The constructor stacks a
 * starting-number field, a card with two mode options, a settings card with two size rows, a
 * wrapping status line and a button row. It then wraps that stack in a padded frame. The static
 * helpers keep no state, and each call returns a new control. Binding paths are written with
 * nameof, so renaming a view-model member without updating them fails at compile time instead of
 * leaving a dead binding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Localization;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// Builds the set-out point creation panel entirely in code; every text comes from StringTable and
/// every binding path names a view-model member.
/// </summary>
public sealed class CreateSetoutPointsPanel : UserControl
{
    /// <summary>
    /// Size constants for whatever hosts the panel; nothing inside this class reads them.
    /// </summary>
    public const double CreatePanelWidth = 460;
    public const double CreatePanelHeight = 470;

    public CreateSetoutPointsPanel(CreateSetoutPointsDialogViewModel viewModel)
    {
        // Every path-only Binding created below resolves against this object, which the child
        // controls inherit as their DataContext.
        DataContext = viewModel;

        StackPanel content = new()
        {
            Spacing = 10
        };
        content.Children.Add(CreateData(StringTable.Pp(), CreateInput(nameof(CreateSetoutPointsDialogViewModel.StartingPointNumber))));
        StackPanel modeOptions = new()
        {
            Spacing = 6
        };
        // These two radios get no GroupName, so Avalonia groups them by their shared parent panel:
        // checking one unchecks the other, and the TwoWay bindings push both changes to
        // IsPickPoints and IsSelectObjects.
        modeOptions.Children.Add(CreateRadio(StringTable.PR(), nameof(CreateSetoutPointsDialogViewModel.IsPickPoints)));
        modeOptions.Children.Add(CreateRadio(StringTable.NT(), nameof(CreateSetoutPointsDialogViewModel.IsSelectObjects)));
        content.Children.Add(CreateCard(StringTable.Pq(), modeOptions));
        content.Children.Add(CreateSettingsGrid());
        content.Children.Add(CreateDescription(nameof(CreateSetoutPointsDialogViewModel.StatusText)));
        // Only the Create button passes isDefault as true to the factory; Cancel keeps the default
        // false.
        content.Children.Add(CreateActionRow(
            CreateButton(StringTable.Pk(), nameof(CreateSetoutPointsDialogViewModel.CreateCommand), true),
            CreateButton(StringTable.GR(), nameof(CreateSetoutPointsDialogViewModel.CancelCommand))));

        Content = CreateCardFrame(content);
    }

    private static Border CreateSettingsGrid()
    {
        string title = StringTable.Ps();
        StackPanel panel = new()
        {
            Spacing = 12
        };
        // Both rows use the same layout and differ only in label, bound paths and group name.
        panel.Children.Add(CreateGridRow(StringTable.PT(), nameof(CreateSetoutPointsDialogViewModel.IsCircleDiameterPlotScale), nameof(CreateSetoutPointsDialogViewModel.IsCircleDiameterOverride), nameof(CreateSetoutPointsDialogViewModel.CircleDiameterOverride), StringTable.Pt()));
        panel.Children.Add(CreateGridRow(StringTable.PX(), nameof(CreateSetoutPointsDialogViewModel.IsTextSizePlotScale), nameof(CreateSetoutPointsDialogViewModel.IsTextSizeOverride), nameof(CreateSetoutPointsDialogViewModel.TextSizeOverride), StringTable.Px()));

        return CreateCard(title, panel);
    }

    /// <summary>
    /// Builds one row: a bold label above two radios bound to primaryPath and primaryEnabledPath,
    /// then the distancePath box and a unit label. The box is enabled only while the
    /// primaryEnabledPath value is true, so in the circle row the override number can be typed only
    /// while IsCircleDiameterOverride is checked. Both rows show the same MarkerSizeUnit text.
    /// </summary>
    private static Control CreateGridRow(string primaryLabel, string primaryPath, string primaryEnabledPath, string distancePath, string groupName)
    {
        TextBox spacingBox = CreateInput(distancePath);
        spacingBox.Width = 96;
        spacingBox.Bind(InputElement.IsEnabledProperty, new Binding(primaryEnabledPath));

        TextBlock unitsText = new()
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        unitsText.Bind(TextBlock.TextProperty, new Binding(nameof(CreateSetoutPointsDialogViewModel.MarkerSizeUnit)));

        StackPanel rowPanel = new()
        {
            Spacing = 6
        };
        rowPanel.Children.Add(new TextBlock
        {
            Text = primaryLabel,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold
        });
        StackPanel rowInputs = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        rowInputs.Children.Add(CreateRadio(StringTable.PU(), primaryPath, groupName));
        rowInputs.Children.Add(CreateRadio(StringTable.PV(), primaryEnabledPath, groupName));
        rowInputs.Children.Add(spacingBox);
        rowInputs.Children.Add(unitsText);
        rowPanel.Children.Add(rowInputs);

        return rowPanel;
    }

    /// <summary>
    /// Overload without a group name; it relies on Avalonia grouping radios by their shared parent.
    /// </summary>
    private static RadioButton CreateRadio(string content, string path)
    {
        RadioButton radioButton = new()
        {
            Content = content
        };
        radioButton.Classes.Add(StringTable.Bl());
        radioButton.Bind(ToggleButton.IsCheckedProperty, new Binding(path)
        {
            Mode = BindingMode.TwoWay
        });
        return radioButton;
    }

    private static RadioButton CreateRadio(string content, string path, string groupName)
    {
        RadioButton radioButton = new()
        {
            Content = content
        };
        radioButton.Classes.Add(StringTable.Bl());
        // An explicit GroupName groups radios by name, not by parent. If both rows passed the same
        // name, all four radios in the settings card would exclude one another.
        radioButton.GroupName = groupName;
        radioButton.Bind(ToggleButton.IsCheckedProperty, new Binding(path)
        {
            Mode = BindingMode.TwoWay
        });
        return radioButton;
    }

    /// <summary>
    /// Shows whatever the bound path holds; wrapping keeps long status text inside the panel's
    /// width instead of widening the layout.
    /// </summary>
    private static TextBlock CreateDescription(string path)
    {
        TextBlock textBlock = new()
        {
            FontSize = 12,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        textBlock.Bind(TextBlock.TextProperty, new Binding(path));
        return textBlock;
    }

    /// <summary>
    /// Takes the box from AndroidPanelFactory.CreateBoundTextBox and then overrides its minimum
    /// height and font size to match this panel.
    /// </summary>
    private static TextBox CreateInput(string path)
    {
        TextBox input = AndroidPanelFactory.CreateBoundTextBox(path);
        input.MinHeight = 34;
        input.FontSize = 13;
        return input;
    }

    /// <summary>
    /// Gets the command-bound button from the factory, then sets a 34 minimum height and 12 by 3
    /// padding.
    /// </summary>
    private static Button CreateButton(string label, string commandName, bool isDefault = false)
    {
        Button button = AndroidPanelFactory.CreateCommandButton(label, commandName, isDefault);
        button.MinHeight = 34;
        button.Padding = new Thickness(12, 3);
        return button;
    }

    private static StackPanel CreateActionRow(params Button[] buttons)
    {
        return AndroidPanelFactory.CreateButtonRow(buttons);
    }

    /// <summary>
    /// Replaces the factory grid's columns with Auto then Star, so the label keeps its natural
    /// width and the input fills the rest. The label styling applies only when the first child is a
    /// TextBlock; with no children or another type it is skipped, and NoWrap keeps the label on one
    /// line.
    /// </summary>
    private static Grid CreateData(string label, Control content)
    {
        Grid grid = AndroidPanelFactory.CreateLabeledField(label, content, null);
        grid.ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) };
        if (grid.Children.Count > 0 && grid.Children[0] is TextBlock textBlock)
        {
            textBlock.FontSize = 13;
            textBlock.TextWrapping = TextWrapping.NoWrap;
        }

        return grid;
    }

    /// <summary>
    /// Outer frame with two StringTable style classes and 16 units of padding;
    /// ExportSetoutPointsPanel's frame uses the same classes with 12.
    /// </summary>
    private static Border CreateCardFrame(Control content)
    {
        Border card = new();
        card.Classes.Add(StringTable.Fq());
        card.Classes.Add(StringTable.FR());
        card.Padding = new Thickness(16);
        card.Child = content;

        return card;
    }

    private static Border CreateCard(string title, Control content)
    {
        return AndroidPanelFactory.CreateSection(title, content);
    }
}
