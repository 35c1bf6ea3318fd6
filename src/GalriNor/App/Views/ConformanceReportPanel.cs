/*
 * Builds a fixed-size form panel out of absolutely positioned controls and data-binds it to the
 * view model passed to the constructor. BuildPanel lays out two titled sections on a root canvas:
 * one with labels, two combo boxes, two text boxes and two command buttons, and one with two
 * action buttons and an error line. Each Add helper creates a control, applies its style classes
 * and binding, and passes it to AddControl, which pins it at a left/top offset inside its parent
 * canvas. The binding paths, style class names and font family all come from StringTable.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Localization;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public sealed class ConformanceReportPanel : UserControl
{
    /// <summary>
    /// Sections must fit inside these bounds: the first spans 20 to 498 horizontally, and the
    /// second ends at 190 + 90 = 280 vertically, below the 300 height.
    /// </summary>
    public const double PanelWidth = 522.0;
    public const double PanelHeight = 300.0;

    public ConformanceReportPanel(ConformanceReportDialogViewModel viewModel)
    {
        // DataContext is assigned before Content. The bindings built in BuildPanel have no source
        // of their own, so they resolve through the DataContext that the content inherits once
        // attached.
        DataContext = viewModel;
        Width = PanelWidth;
        Height = PanelHeight;
        Content = BuildPanel();
    }

    private static Control BuildPanel()
    {
        // ClipToBounds is false so content placed at negative offsets, such as section titles at
        // top -1, is still drawn.
        var canvas = new Canvas { Width = PanelWidth, Height = PanelHeight, ClipToBounds = false };
        var acknowledgement = AddCanvas(
            canvas,
            StringTable.ConformanceReportPanelHeader(),
            left: 20,
            top: 20,
            width: 478,
            height: 155);

        // Coordinates are relative to the section canvas, not the panel. A control at (25, 35)
        // inside a section placed at (20, 20) appears at (45, 55) on the panel.
        AddTextBlock(acknowledgement, StringTable.ConformanceReportPanelTitle(), left: 25, top: 35, width: 219, tabIndex: 0);
        AddTextBlock(acknowledgement, StringTable.ConformanceReportPanelAcknowledgementText(), left: 10, top: 68, width: 231, tabIndex: 1);
        AddTextBlock(acknowledgement, StringTable.ConformanceReportPanelCompany(), left: 28, top: 108, width: 104, tabIndex: 6);
        AddTextBlock(acknowledgement, StringTable.ConformanceReportPanelSignatory(), left: 266, top: 108, width: 76, tabIndex: 7);

        // Both combo boxes read their items from the same binding path but write their selections
        // to separate properties.
        AddComboBox(acknowledgement, StringTable.AcknowledgementText(), StringTable.SelectedAcknowledgementText(), 254, 28, 114, 12);
        AddComboBox(acknowledgement, StringTable.AcknowledgementText(), StringTable.SelectedSecondAcknowledgementText(), 254, 66, 114, 13);
        AddTextBox(acknowledgement, StringTable.CompanyName(), left: 141, top: 105, width: 114, tabIndex: 14);
        AddTextBox(acknowledgement, StringTable.AuthorisedSignatoryName(), left: 350, top: 105, width: 107, tabIndex: 15);
        AddButton(acknowledgement, StringTable.BtnOk(), StringTable.UpdateCommand(), left: 378, top: 25, width: 75, height: 32, tabIndex: 16);
        AddButton(acknowledgement, StringTable.Cancel(), StringTable.CancelCommand(), left: 378, top: 62, width: 75, height: 34, tabIndex: 17);

        // The second section's buttons use tab indices 10 and 11, which fall between the first
        // section's labels (6, 7) and its combo boxes (12, 13).
        var options = AddCanvas(canvas, StringTable.ConformanceReportPanelJobInfo(), left: 20, top: 190, width: 482, height: 90);
        AddButton(options, StringTable.ConformanceReportPanelPrimaryAction(), StringTable.PrimaryActionCommand(), left: 91, top: 29, width: 150, height: 40, tabIndex: 10, isPrimary: true);
        AddButton(options, StringTable.ConformanceReportPanelSecondaryAction(), StringTable.SecondaryActionCommand(), left: 254, top: 29, width: 139, height: 40, tabIndex: 11);
        AddErrorSummary(options);

        // The border wraps the canvas with zero padding so the canvas origin stays at the panel's
        // top-left corner.
        var border = new Border { Width = PanelWidth, Height = PanelHeight, Padding = new Thickness(0), Child = canvas };
        border.Classes.Add(StringTable.ConformanceReportPanel());
        return border;
    }

    /// <summary>
    /// The inner canvas is returned so callers can place controls in it. The section border is
    /// added before any other child so it sits lowest in the canvas's drawing order, and the title
    /// is pinned at (15, -1) so it sits on the border's top edge.
    /// </summary>
    private static Canvas AddCanvas(Canvas parent, string title, double left, double top, double width, double height)
    {
        var panel = new Canvas { Width = width, Height = height, ClipToBounds = false };
        var sectionBorder = new Border { Width = width, Height = height };
        sectionBorder.Classes.Add(StringTable.FormSectionBorder());
        panel.Children.Add(sectionBorder);
        var titleBlock = new TextBlock { Text = title };
        titleBlock.Classes.Add(StringTable.FormSectionTitle());
        titleBlock.Classes.Add(StringTable.FormSectionHeaderLabel());
        AddControl(panel, titleBlock, 15, -1);
        AddControl(parent, panel, left, top);
        return panel;
    }

    private static void AddTextBlock(Canvas canvas, string text, double left, double top, double width, int tabIndex)
    {
        // The label gets a fixed height of 20 with centered vertical alignment, so it lines up
        // with the 27-high fields placed about 3 units above it.
        var textBlock = new TextBlock { Text = text, Width = width, Height = 20, FontFamily = StringTable.InterFontFamily(), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TabIndex = tabIndex };
        textBlock.Classes.Add(StringTable.ControlLabel());
        AddControl(canvas, textBlock, left, top);
    }

    private static void AddComboBox(Canvas canvas, string itemsBinding, string selectedBinding, double left, double top, double width, int tabIndex)
    {
        var comboBox = new ComboBox { Width = width, Height = 27, MinHeight = 27, FontFamily = StringTable.InterFontFamily(), FontSize = 12, Padding = new Thickness(5, 2), TabIndex = tabIndex };
        comboBox.Classes.Add(StringTable.ControlField());
        // Default mode defers to the ItemsSource property's own default direction.
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new Avalonia.Data.Binding(itemsBinding) { Mode = Avalonia.Data.BindingMode.Default });
        // TwoWay mode writes the user's choice back to the view model's property.
        comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Avalonia.Data.Binding(selectedBinding) { Mode = Avalonia.Data.BindingMode.TwoWay });
        AddControl(canvas, comboBox, left, top);
    }

    private static void AddTextBox(Canvas canvas, string textBinding, double left, double top, double width, int tabIndex)
    {
        var textBox = new TextBox { Width = width, Height = 27, MinHeight = 27, FontFamily = StringTable.InterFontFamily(), FontSize = 12, Padding = new Thickness(5, 2), TabIndex = tabIndex };
        textBox.Classes.Add(StringTable.ControlField());
        // TwoWay mode sends typed text back to the view model.
        textBox.Bind(TextBox.TextProperty, new Avalonia.Data.Binding(textBinding) { Mode = Avalonia.Data.BindingMode.TwoWay });
        AddControl(canvas, textBox, left, top);
    }

    private static void AddButton(Canvas canvas, string content, string commandBinding, double left, double top, double width, double height, int tabIndex, bool isPrimary = false)
    {
        // Setting MinWidth and MinHeight to the requested size keeps the button from being laid
        // out smaller than its given size. Primary buttons get 13-point bold text and the primary
        // style class; all others use 12-point normal text and the toolbar style class.
        var button = new Button { Content = content, Width = width, Height = height, MinWidth = width, MinHeight = height, FontFamily = StringTable.InterFontFamily(), FontSize = isPrimary ? 13 : 12, FontWeight = isPrimary ? FontWeight.Bold : FontWeight.Normal, Padding = new Thickness(0), TabIndex = tabIndex };
        button.Classes.Add(isPrimary ? StringTable.PrimaryButtonValue() : StringTable.ToolBarButton());
        button.Bind(Button.CommandProperty, new Avalonia.Data.Binding(commandBinding) { Mode = Avalonia.Data.BindingMode.Default });
        AddControl(canvas, button, left, top);
    }

    private static void AddErrorSummary(Canvas canvas)
    {
        // Error text is trimmed with an ellipsis at 450 wide. At top 72 its 18-unit height ends
        // exactly at the 90-unit section bottom.
        var errorSummary = new TextBlock { Width = 450, Height = 18, FontFamily = StringTable.InterFontFamily(), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        errorSummary.Classes.Add(StringTable.ControlLabel());
        errorSummary.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(StringTable.ErrorSummary()) { Mode = Avalonia.Data.BindingMode.Default });
        AddControl(canvas, errorSummary, 15, 72);
    }

    /// <summary>
    /// Every control is positioned through Canvas.Left and Canvas.Top, measured from its parent
    /// canvas's top-left corner.
    /// </summary>
    private static void AddControl(Canvas parent, Control child, double left, double top)
    {
        Canvas.SetLeft(child, left);
        Canvas.SetTop(child, top);
        parent.Children.Add(child);
    }
}
