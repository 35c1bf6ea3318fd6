/*
 * Builds the export dialog's body in code and reports the user's choice through RequestClose. The
 * constructor sets the view model as DataContext, so every binding by property name resolves
 * against it. The output file box is also kept in a field, because CreateResult reads its text
 * directly. Action buttons raise RequestClose with a result built from the current path and
 * open-folder flag, and close buttons raise it with null. The save button never closes the panel;
 * it only updates the path through the injected picker.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Localization;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public sealed class Export2CadPanel : UserControl
{
    public const double PanelWidth = 900;
    public const double PanelHeight = 430;

    private readonly Export2CadDialogViewModel viewModel;
    private readonly TextBox outputFileBox;
    /// <summary>
    /// Injected picker that receives the current output path and returns the chosen path, or null
    /// or blank when nothing was chosen.
    /// </summary>
    private readonly Func<string, Task<string?>> pickOutputFileAsync;

    public Export2CadPanel(
        Export2CadDialogViewModel viewModel,
        Func<string, Task<string?>> pickOutputFileAsync)
    {
        this.viewModel = viewModel;
        this.pickOutputFileAsync = pickOutputFileAsync;
        DataContext = viewModel;
        outputFileBox = AndroidPanelFactory.CreateBoundTextBox(nameof(Export2CadDialogViewModel.OutputFilePath));
        // A zero minimum width plus stretch lets the box take whatever space the labeled row
        // leaves beside the save button.
        outputFileBox.MinWidth = 0;
        outputFileBox.HorizontalAlignment = HorizontalAlignment.Stretch;

        // Read-only preview list of fixed height 96. Horizontal scrolling is off, so the first
        // column stays at 160 and the star-sized second column fills the remaining width.
        var highlightsGrid = new DataGrid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            AutoGenerateColumns = false,
            CanUserResizeColumns = false,
            CanUserSortColumns = false,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            IsReadOnly = true,
            Height = 96,
        };
        highlightsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = StringTable.sg(),
            Binding = new Binding(nameof(Export2CadPreviewItem.EntityType)),
            Width = new DataGridLength(160),
        });
        highlightsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = StringTable.HN(),
            Binding = new Binding(nameof(Export2CadPreviewItem.LayerName)),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
        });
        // Binds by name to PreviewItems on the DataContext set above; each row shows an item's
        // EntityType and LayerName.
        highlightsGrid.Bind(DataGrid.ItemsSourceProperty, new Binding(nameof(Export2CadDialogViewModel.PreviewItems)));

        var bodyText = StringTable.UG();
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Spacing = 12,
        };
        // Two Row overloads are used here: a label, a control and an extra control resolve to the
        // labeled-field form, while a list of buttons resolves only to the button-row form.
        panel.Children.Add(Row(
            StringTable.vf(),
            ComboBox(StringTable.UJ(), StringTable.Uj()),
            ActionButton(StringTable.UK(), Export2CadDialogAction.LoadTablesRequested)));
        panel.Children.Add(Row(
            StringTable.vG(),
            outputFileBox,
            SaveButton()));
        panel.Children.Add(CheckBox(StringTable.Un(), nameof(Export2CadDialogViewModel.OpenFolderAfterExport)));
        panel.Children.Add(StatusText(StringTable.Uk(), StringTable.UL()));
        panel.Children.Add(ContentBox(StringTable.Uw(), highlightsGrid));
        panel.Children.Add(Row(
            ActionButton(StringTable.Gr(), Export2CadDialogAction.ClearLogRequested),
            ActionButton(StringTable.QF(), Export2CadDialogAction.Export, primaryAction: true),
            ActionButton(StringTable.aB(), Export2CadDialogAction.ClearLogRequested),
            CloseButton(StringTable.GR()),
            CloseButton(StringTable.BQ())));

        Content = ScrollableBox(bodyText, panel);
    }

    /// <summary>
    /// Raised once per button press, with null from a close button and otherwise a result carrying
    /// the pressed action. Subscribers do the closing; the panel never closes itself.
    /// </summary>
    public event Action<Export2CadDialogResult?>? RequestClose;

    private Button SaveButton()
    {
        var button = AndroidPanelFactory.CreateButton(StringTable.UN(), false);
        button.Click += async (_, _) => await SaveFileAsync();
        return button;
    }

    private async Task SaveFileAsync()
    {
        var path = await pickOutputFileAsync(viewModel.OutputFilePath);
        // A null or blank return, as from a cancelled picker, leaves the existing path untouched.
        if (!string.IsNullOrWhiteSpace(path))
        {
            viewModel.OutputFilePath = path;
        }
    }

    private Button ActionButton(
        string content,
        Export2CadDialogAction action,
        bool primaryAction = false)
    {
        var button = AndroidPanelFactory.CreateButton(content, primaryAction);
        // The result is built at click time, so it reflects the path and checkbox state at that
        // moment.
        button.Click += (_, _) => RequestClose?.Invoke(CreateResult(action));
        return button;
    }

    private Button CloseButton(string content)
    {
        var button = AndroidPanelFactory.CreateButton(content, false);
        button.Click += (_, _) => RequestClose?.Invoke(null);
        return button;
    }

    private Export2CadDialogResult CreateResult(Export2CadDialogAction action)
    {
        // The box text is copied into the view model first, so the returned path is exactly what
        // the box shows, and a null Text becomes an empty string. The result then reads both
        // values back from the view model.
        viewModel.OutputFilePath = outputFileBox.Text ?? string.Empty;
        return new Export2CadDialogResult(
            action,
            viewModel.OutputFilePath,
            viewModel.OpenFolderAfterExport);
    }

    private static CheckBox CheckBox(string content, string binding)
    {
        var checkBox = new CheckBox { Content = content, Classes = { StringTable.Bl() } };
        // TwoWay, so ticking the box writes OpenFolderAfterExport back, where CreateResult later
        // reads it.
        checkBox.Bind(
            ToggleButton.IsCheckedProperty,
            new Binding(binding) { Mode = BindingMode.TwoWay });
        return checkBox;
    }

    private static TextBlock StatusText(string binding, string stringFormat)
    {
        var text = new TextBlock();
        // Both the binding path and its format string come from the string table.
        text.Bind(
            TextBlock.TextProperty,
            new Binding(binding) { StringFormat = stringFormat });
        return text;
    }

    private static ComboBox ComboBox(string items, string selected) =>
        AndroidPanelFactory.CreateBoundComboBox(items, selected);

    private static StackPanel Row(params Button[] buttons) =>
        AndroidPanelFactory.CreateButtonRow(buttons);

    private static Grid Row(string label, Control control, Control? extra = null) =>
        AndroidPanelFactory.CreateLabeledField(label, control, extra);

    private static Border ScrollableBox(string header, Control content) =>
        AndroidPanelFactory.CreateScrollableSection(header, content, ScrollBarVisibility.Disabled);

    private static Border ContentBox(string header, Control content) =>
        AndroidPanelFactory.CreateSection(header, content);
}
