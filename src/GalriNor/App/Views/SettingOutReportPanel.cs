/*
 * Lays out the setting-out report dialog in code. It has a range choice, report and field-notes
 * paths with browse buttons, an open-folder option, a status line, and Export and Cancel. Every
 * control comes from the ReportsAndroidPanelFactory and AndroidPanelFactory aliases at the bottom,
 * which receive names of SettingOutReportDialogViewModel properties and commands. The panel keeps
 * no reference to the view model and has no event handlers, so its behaviour is carried only by
 * what those names are tied to against the DataContext.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public sealed class SettingOutReportPanel : UserControl
{
    /// <summary>
    /// Fixed pixel size applied in the constructor.
    /// </summary>
    public const double DefaultWidth = 700;
    public const double DefaultHeight = 430;

    public SettingOutReportPanel(SettingOutReportDialogViewModel viewModel)
    {
        DataContext = viewModel;
        Width = DefaultWidth;
        Height = DefaultHeight;
        Content = BuildContent();
    }

    private static Control BuildContent()
    {
        // Row 4 is star-sized so the status text absorbs spare height and the Export/Cancel row
        // stays at the bottom.
        var form = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto"),
            RowSpacing = 12
        };

        // The title takes row 0 by default, since it gets no Grid.Row.
        form.Children.Add(new TextBlock { Text = "Setting Out Report", Classes = { "app-section-title" }, FontWeight = Avalonia.Media.FontWeight.SemiBold });

        // Each radio button gets its own bool property name instead of a shared group value.
        var range = new StackPanel { Spacing = 8 };
        range.Children.Add(RadioButton("Automatic", nameof(SettingOutReportDialogViewModel.IsAutomaticSelected)));
        range.Children.Add(RadioButton("Manual", nameof(SettingOutReportDialogViewModel.IsManualSelected)));
        var rangeSection = Section("Report Range", range);
        Grid.SetRow(rangeSection, 1);
        form.Children.Add(rangeSection);

        // The label column is Auto, so it fits the longer label, "Field notes". The text box
        // column takes the rest and the browse column fits the button. Because both rows share
        // these columns, they line up.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            RowSpacing = 8,
            ColumnSpacing = 8
        };
        // Row 0 is the report file and row 1 the field notes file; each row's button browses for
        // its own file.
        AddRangeRow(grid, 0, "Report", nameof(SettingOutReportDialogViewModel.OutputFilePath), "Report file", nameof(SettingOutReportDialogViewModel.BrowseReportCommand));
        AddRangeRow(grid, 1, "Field notes", nameof(SettingOutReportDialogViewModel.FieldNotesFilePath), "Field notes file", nameof(SettingOutReportDialogViewModel.BrowseFieldNotesCommand));
        Grid.SetRow(grid, 2);
        form.Children.Add(grid);

        // This check box sits in row 3, directly under the two file paths.
        var addNorthing = CheckBox("Open folder after export", nameof(SettingOutReportDialogViewModel.OpenFolderAfterExport));
        Grid.SetRow(addNorthing, 3);
        form.Children.Add(addNorthing);

        var details = Label(nameof(SettingOutReportDialogViewModel.StatusMessage));
        // Top alignment keeps the status text under the checkbox rather than centred in the
        // stretched row.
        details.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetRow(details, 4);
        form.Children.Add(details);

        // Export passes true for isDefault and Cancel uses the default false.
        var actions = Buttons(
            Button("Export", nameof(SettingOutReportDialogViewModel.ExportCommand), true),
            Button("Cancel", nameof(SettingOutReportDialogViewModel.CancelCommand)));
        Grid.SetRow(actions, 5);
        form.Children.Add(actions);

        return new Border
        {
            Classes = { "app-rail-card" },
            Padding = new Avalonia.Thickness(16),
            Child = form
        };
    }

    /// <summary>
    /// Places the label, the bound text box and the browse button in columns 0, 1 and 2 of the
    /// given row. The watermark is the hint shown while the box is empty.
    /// </summary>
    private static void AddRangeRow(Grid grid, int row, string label, string valueBinding, string watermark, string commandBinding)
    {
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(text);
        Grid.SetRow(text, row);

        var value = Textbox(valueBinding);
        value.Watermark = watermark;
        value.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);

        // Button text is the same for both rows; only the bound command differs.
        var button = Button("Browse...", commandBinding);
        // A 96-pixel minimum keeps both browse buttons the same width.
        button.MinWidth = 96;
        Grid.SetRow(button, row);
        Grid.SetColumn(button, 2);
        grid.Children.Add(button);
    }

    /// <summary>
    /// Thin aliases so the layout code reads as a list of controls. Radio button, check box and
    /// text block come from ReportsAndroidPanelFactory, and the rest from AndroidPanelFactory.
    /// </summary>
    private static RadioButton RadioButton(string text, string binding) => ReportsAndroidPanelFactory.CreateRadioButton(text, binding);
    private static CheckBox CheckBox(string text, string binding) => ReportsAndroidPanelFactory.CreateCheckBox(text, binding);
    private static TextBox Textbox(string binding) => AndroidPanelFactory.CreateBoundTextBox(binding);
    private static TextBlock Label(string binding) => ReportsAndroidPanelFactory.CreateTextBlock(binding);
    private static Button Button(string text, string command, bool isDefault = false) => AndroidPanelFactory.CreateCommandButton(text, command, isDefault);
    private static StackPanel Buttons(params Button[] buttons) => AndroidPanelFactory.CreateButtonRow(buttons);
    private static Border Section(string title, Control content) => AndroidPanelFactory.CreateSection(title, content);
}
