/*
 * Builds the traverse report dialog as one vertical stack inside a titled card. The stack holds a
 * range section with the automatic and manual choice and status text, an output section with the
 * report path, browse button and open-folder option, and then Export and Cancel. Controls come
 * from the same factory aliases as the setting-out panel and receive TraverseReportDialogViewModel
 * member names. The view model is only set as the DataContext.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public sealed class TraverseReportPanel : UserControl
{
    public TraverseReportPanel(TraverseReportDialogViewModel viewModel)
    {
        DataContext = viewModel;
        const string title = "Traverse Report";
        var form = new StackPanel { Spacing = 12 };

        // The two radio buttons bind to separate bool properties; the view model clears one when
        // the other is set.
        form.Children.Add(Section("Report Range", new StackPanel
        {
            Spacing = 8,
            Children =
            {
                RadioButton("Automatic", nameof(TraverseReportDialogViewModel.IsAutomaticSelected)),
                RadioButton("Manual", nameof(TraverseReportDialogViewModel.IsManualSelected)),
                Label(nameof(TraverseReportDialogViewModel.StatusMessage))
            }
        }));

        // Row keeps the label, path box and browse button on one line. Browse passes false
        // explicitly, which is the default.
        form.Children.Add(Section("Output", new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Row("Report", Textbox(nameof(TraverseReportDialogViewModel.OutputFilePath)), Button("Browse...", nameof(TraverseReportDialogViewModel.BrowseCommand), false)),
                CheckBox("Open folder after export", nameof(TraverseReportDialogViewModel.OpenFolderAfterExport))
            }
        }));

        // Export is the one created with isDefault true.
        form.Children.Add(Buttons(
            Button("Export", nameof(TraverseReportDialogViewModel.ExportCommand), true),
            Button("Cancel", nameof(TraverseReportDialogViewModel.CancelCommand))));

        // No Width or Height is set, so this panel sizes to its content, unlike the two fixed-size
        // panels.
        Content = Dialog(title, form);
    }

    private static RadioButton RadioButton(string text, string binding) => ReportsAndroidPanelFactory.CreateRadioButton(text, binding);
    private static CheckBox CheckBox(string text, string binding) => ReportsAndroidPanelFactory.CreateCheckBox(text, binding);
    private static TextBox Textbox(string binding) => AndroidPanelFactory.CreateBoundTextBox(binding);
    private static TextBlock Label(string binding) => ReportsAndroidPanelFactory.CreateTextBlock(binding);
    private static Button Button(string text, string command, bool isDefault = false) => AndroidPanelFactory.CreateCommandButton(text, command, isDefault);
    private static StackPanel Buttons(params Button[] buttons) => AndroidPanelFactory.CreateButtonRow(buttons);
    private static Grid Row(string label, Control field, Control? extra = null) => AndroidPanelFactory.CreateLabeledField(label, field, extra);
    private static Border Section(string title, Control content) => AndroidPanelFactory.CreateSection(title, content);

    /// <summary>
    /// The heading and content stack with the same 12-pixel spacing as the form, inside a card
    /// border padded by 16 pixels.
    /// </summary>
    private static Border Dialog(string title, Control content)
    {
        var border = new Border { Classes = { "app-rail-card" }, Padding = new Avalonia.Thickness(16) };
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = title, Classes = { "app-section-title" }, FontWeight = Avalonia.Media.FontWeight.SemiBold });
        panel.Children.Add(content);
        border.Child = panel;
        return border;
    }
}
