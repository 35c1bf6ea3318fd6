/*
 * Absolute-positioning helpers that build Avalonia controls for a settings panel drawn on a
 * Canvas. Each Add method creates a styled control, binds it by a path string, and passes it to
 * PlaceControl, which sets the left and top coordinates and appends the control to the canvas. The
 * bindings resolve against whatever DataContext the canvas inherits, so the caller supplies only
 * property or command names. The matching Create methods return an unplaced control for callers
 * that want to position it themselves.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

internal static class MoreSettingsPanelFactory
{
    public static Canvas CreateCanvas(double width, double height)
    {
        var canvas = new Canvas();
        canvas.Width = width;
        canvas.Height = height;
        return canvas;
    }

    public static TextBlock CreateLabel(string text, double width)
    {
        var label = new TextBlock { Text = text };
        label.Width = width;
        label.FontSize = 12;
        label.Classes.Add(UiStyles.CharcoalTextClass);
        return label;
    }

    public static void AddSectionHeader(Canvas panel, string text, double left, double top, double width, double height)
    {
        var border = new Border { Width = width, Height = height };
        border.Classes.Add(UiStyles.TopGroupBorderClass);
        border.Classes.Add(UiStyles.GroupBorderClass);
        // The border is added before the heading text, so the text comes later in Children and is
        // drawn over the frame. The text is shifted 12 right and 9 up so it sits across the top
        // edge; a section at (10, 40) puts its heading at (22, 31).
        PlaceControl(panel, border, left, top);
        PlaceControl(
            panel,
            new TextBlock
            {
                Text = text,
                Classes = { UiStyles.GroupHeaderTextClass },
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Padding = new Thickness(5, 0)
            },
            left + 12,
            top - 9);
    }

    public static void AddLabel(Canvas panel, string text, double left, double top, double width)
    {
        var label = CreateLabel(text, width);
        // A fixed 20-unit height with centred alignment keeps labels in line with the 26–28 unit
        // input rows beside them.
        label.Height = 20;
        label.VerticalAlignment = VerticalAlignment.Center;
        PlaceControl(panel, label, left, top);
    }

    public static void AddBoundText(Canvas panel, string binding, double left, double top, double width, bool bold = false)
    {
        var text = new TextBlock { Width = width, FontSize = 12, FontWeight = bold ? FontWeight.Bold : FontWeight.Normal };
        text.Classes.Add(UiStyles.CharcoalValueClass);
        // This binding uses the default mode, so the text only shows the source value and never
        // writes back. The path resolves against the inherited DataContext.
        text.Bind(TextBlock.TextProperty, new Binding(binding));
        PlaceControl(panel, text, left, top);
    }

    public static void AddTextBox(Canvas panel, string binding, double left, double top, double width)
    {
        var textBox = CreateTextBox(binding, width, 26);
        PlaceControl(panel, textBox, left, top);
    }

    public static TextBox CreateTextBox(string binding, double width, double height)
    {
        var textBox = new TextBox
        {
            Width = width > 0 ? width : double.NaN,
            Height = height,
            MinHeight = height,
            FontSize = 12,
            Padding = new Thickness(4, 1)
        };
        textBox.Classes.Add(UiStyles.AndroidPopupFieldClass);
        // The binding is two-way, so typed text is written back to the source property named by
        // the binding path.
        textBox.Bind(TextBox.TextProperty, new Binding(binding, BindingMode.TwoWay));
        return textBox;
    }

    public static void AddComboBox(Canvas panel, string items, string selected, double left, double top, double width)
    {
        var combo = new ComboBox
        {
            Width = width,
            Height = 28,
            MinHeight = 28,
            FontSize = 12,
            Padding = new Thickness(4, 1)
        };
        combo.Classes.Add(UiStyles.AndroidPopupFieldClass);
        // The items source is bound before the selection, so the list exists when the two-way
        // SelectedItem binding pushes its initial value.
        combo.Bind(ItemsControl.ItemsSourceProperty, new Binding(items));
        combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selected, BindingMode.TwoWay));
        PlaceControl(panel, combo, left, top);
    }

    public static void AddRadioButton(Canvas panel, string label, string binding, double left, double top)
    {
        var toggle = new RadioButton { Content = label, Height = 24, MinHeight = 24, FontSize = 12 };
        toggle.Classes.Add(UiStyles.TopToggleClass);
        // The two-way IsChecked binding writes the toggle's checked state back to the bound
        // property.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(binding, BindingMode.TwoWay));
        PlaceControl(panel, toggle, left, top);
    }

    public static void AddButton(Canvas panel, string content, string binding, double left, double top, double width, double height, string classes) =>
        PlaceControl(panel, CreateButton(content, binding, width, height, classes), left, top);

    public static Button CreateButton(string content, string binding, double width, double height, string classes)
    {
        // MinWidth and MinHeight are set equal to Width and Height so the button keeps its size
        // and styles cannot shrink it.
        var button = new Button { Content = content, Width = width, Height = height, MinWidth = width, MinHeight = height };
        button.FontSize = 12;
        button.Padding = new Thickness(4, 0);
        // The classes argument is added as a single entry in Classes.
        button.Classes.Add(classes);
        // Content is plain text, and the click action comes entirely from the command found at the
        // binding path.
        button.Bind(Button.CommandProperty, new Binding(binding));
        return button;
    }

    /// <summary>
    /// Canvas.SetLeft and Canvas.SetTop are attached properties, so they can be set before the
    /// control is added. The order in which controls are added sets which one draws on top.
    /// </summary>
    public static void PlaceControl(Canvas panel, Control control, double left, double top)
    {
        Canvas.SetLeft(control, left);
        Canvas.SetTop(control, top);
        panel.Children.Add(control);
    }
}
