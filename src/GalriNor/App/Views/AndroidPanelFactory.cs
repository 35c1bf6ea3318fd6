/*
 * Builds Avalonia control trees in code: titled card sections, labeled form rows, bound text
 * boxes, bound combo boxes, command buttons and right-aligned rows of controls. Bindings are
 * created by path only, so each control resolves them against the DataContext it inherits once
 * placed in a view. Appearance comes from class names such as LoginHubCard and GhostButton, so the
 * matching styles must be defined elsewhere in the application. The pieces can nest, for example a
 * labeled field or a button row passed as the content of a section.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Data;

namespace GalriNor.App.Views;

internal static class AndroidPanelFactory
{
    /// <summary>
    /// Wraps content in a card whose header and content scroll together, because the header is the
    /// first child of the scrolled StackPanel. Vertical scrolling is always automatic, while the
    /// caller chooses horizontal scrolling.
    /// </summary>
    public static Border CreateScrollableSection(string header, Control content, ScrollBarVisibility horizontalScrollBarVisibility = ScrollBarVisibility.Auto)
    {
        var border = new Border
        {
            Classes = { "LoginHubCard" },
            Padding = new Thickness(16)
        };

        var scrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = horizontalScrollBarVisibility,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        var stackPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Spacing = 12
        };

        stackPanel.Children.Add(new TextBlock
        {
            Text = header,
            Classes = { "AccentHeaderText" },
            FontWeight = FontWeight.SemiBold
        });
        
        stackPanel.Children.Add(content);
        
        scrollViewer.Content = stackPanel;
        
        border.Child = scrollViewer;

        return border;
    }

    /// <summary>
    /// Same header-plus-content layout as CreateScrollableSection, but with no ScrollViewer, so the
    /// section never scrolls on its own. It also uses a different card class and tighter padding
    /// and spacing.
    /// </summary>
    public static Border CreateSection(string header, Control content)
    {
        var border = new Border
        {
            Classes = { "LoginPanel" },
            Padding = new Thickness(12)
        };

        var stackPanel = new StackPanel
        {
            Spacing = 8
        };

        stackPanel.Children.Add(new TextBlock
        {
            Text = header,
            Classes = { "LoginPanelTitle" },
            FontWeight = FontWeight.SemiBold
        });
        
        stackPanel.Children.Add(content);
        
        border.Child = stackPanel;

        return border;
    }

    /// <summary>
    /// Puts a label and an input in one row. The label column is fixed at 150 and the input takes
    /// the remaining width, e.g. a 500-wide grid gives the input 500-150-8=342. With an extra
    /// control, an Auto column sized to it is added on the right, so a 60-wide button leaves the
    /// input 500-150-60-16=274 after two 8-pixel gaps.
    /// </summary>
    public static Grid CreateLabeledField(string label, Control input, Control? extra = null)
    {
        var grid = new Grid
        {
            ColumnDefinitions = extra is null ? new ColumnDefinitions("150, *") : new ColumnDefinitions("150, *, Auto"),
            ColumnSpacing = 8
        };
        var text = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(text);

        // The label stays in the default column 0, and the input is moved to column 1 through the
        // attached property.
        Grid.SetColumn(input, 1);
        grid.Children.Add(input);

        if (extra is not null)
        {
            Grid.SetColumn(extra, 2);
            grid.Children.Add(extra);
        }
        return grid;
    }

    public static TextBox CreateBoundTextBox(string bindingPath)
    {
        var textBox = new TextBox();
        // TwoWay writes the user's edits back to the source property named by bindingPath.
        textBox.Bind(TextBox.TextProperty, new Binding(bindingPath, BindingMode.TwoWay));
        return textBox;
    }

    public static ComboBox CreateBoundComboBox(string itemsSourceBindingPath, string selectedItemBindingPath)
    {
        var comboBox = new ComboBox();
        // The item list is read from the source with the property's default mode, while the
        // selection is bound TwoWay so that a user's choice is written back.
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsSourceBindingPath));
        comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedItemBindingPath, BindingMode.TwoWay));
        return comboBox;
    }

    public static Button CreateCommandButton(string content, string commandBindingPath, bool isPrimary = false)
    {
        var button = CreateButton(content, isPrimary);
        // With Command bound, the button's enabled state follows the command's CanExecute.
        button.Bind(Button.CommandProperty, new Binding(commandBindingPath));
        return button;
    }

    public static Button CreateButton(string content, bool isPrimary = false)
    {
        // The minimum size keeps buttons with short labels at least 96 by 36. isPrimary only
        // chooses the style class.
        return new Button
        {
            Content = content,
            MinWidth = 96,
            MinHeight = 36,
            Padding = new Thickness(12, 4),
            Classes = { isPrimary ? "LoginButtonPrimary" : "GhostButton" }
        };
    }

    public static StackPanel CreateButtonRow(params Button[] buttons) 
        => CreateControlRow((Control[])buttons);

    public static StackPanel CreateControlRow(params Control[] controls)
    {
        // The controls are laid out horizontally against the parent's right edge, with 8-pixel
        // gaps. Calling with no controls gives an empty panel.
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        foreach (var control in controls)
        {
            panel.Children.Add(control);
        }
        return panel;
    }
}
