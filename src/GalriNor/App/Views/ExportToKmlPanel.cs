/*
 * Builds a KML export dialog panel in code, with every input bound by property name to the
 * ExportToKmlDialogViewModel that is set as its DataContext. The constructor assembles a grid with
 * the output group across the top, the imagery and content groups side by side below it, and a
 * footer with status text and action buttons. The browse button opens a save-file picker and
 * writes the chosen path and a status message back into the model. Each action button goes through
 * HandleAction, which either raises RequestClose or writes an error to the model's StatusText and
 * leaves the panel open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Localization;
using GalriNor.App.ViewModels;
using System;
using System.Threading.Tasks;

namespace GalriNor.App.Views;

/// <summary>导出 KML 页面体验</summary>
public sealed class ExportToKmlPanel : UserControl
{
    /// <summary>
    /// The same instance serves as the DataContext for all bindings and is also read and written
    /// directly by the save picker and HandleAction.
    /// </summary>
    private readonly ExportToKmlDialogViewModel model;
    /// <summary>
    /// Never blank after construction: it provides the suggested file name in the save picker and
    /// is passed to BuildExportOptions.
    /// </summary>
    private readonly string currentProjectName;
    public const double DialogWidth = 920;
    public const double DialogHeight = 492;
    /// <summary>
    /// Raised only by HandleAction, through a null-conditional invoke, so with no subscriber an
    /// action does nothing visible beyond any status text.
    /// </summary>
    public event Action<ExportToKmlDialogResult>? RequestClose;
    /// <summary>
    /// Wired to OnSaveClicked rather than HandleAction, so browsing only updates the path and never
    /// closes the dialog.
    /// </summary>
    private Button CreateBrowseButton()
    {
        var button = AndroidPanelFactory.CreateButton(StringTable.UN(), false);
        button.MinWidth = 84;
        button.Click += this.OnSaveClicked;
        return button;
    }
    public ExportToKmlPanel(ExportToKmlDialogViewModel model, string currentProjectName = "Untitled")
    {
        this.model = model;
        // A null, empty or whitespace name, such as "  ", is replaced by StringTable.ug(), so
        // later code can concatenate it without checks.
        this.currentProjectName = string.IsNullOrWhiteSpace(currentProjectName) ? StringTable.ug() : currentProjectName;
        // Set before building controls; each binding created below names a view-model property and
        // resolves it through this inherited DataContext.
        this.DataContext = model;
        // Bound to LayerOptions and SelectedLayer, with its enabled state following
        // IsLayerSelectionEnabled; the output section later places it in row 1, column 2.
        var languageComboBox = CreateComboBox(nameof(ExportToKmlDialogViewModel.LayerOptions), nameof(ExportToKmlDialogViewModel.SelectedLayer));
        languageComboBox.Bind(InputElement.IsEnabledProperty, new Binding(nameof(ExportToKmlDialogViewModel.IsLayerSelectionEnabled), BindingMode.Default));
        var folderPathBox = CreateTextBox(nameof(ExportToKmlDialogViewModel.OutputFilePath));
        // A zero minimum width plus Stretch lets the path box fill, and shrink with, the star
        // column of the output grid.
        folderPathBox.MinWidth = 0;
        folderPathBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The output group goes in row 0 across both columns, and imagery and content share row 1;
        // the footer assigns itself to row 3 and both columns inside CreateFooter.
        var content = new Grid
        {
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            RowSpacing = 14,
            ColumnSpacing = 14,
            Margin = new Thickness(14)
        };
        content.Children.Add(CreateGroupBox(StringTable.uq(), this.CreateOutputSection(folderPathBox, languageComboBox), 0, 0, 2));
        content.Children.Add(CreateGroupBox(StringTable.uY(), this.CreateImagerySection(), 1, 0));
        content.Children.Add(CreateGroupBox(StringTable.VH(), this.CreateContentSection(), 1, 1));
        content.Children.Add(this.CreateFooter());
        var border = new Border
        {
            Padding = new Thickness(0),
            Child = content
        };
        border.Classes.Add(StringTable.Fq());
        this.Content = border;
    }
    /// <summary>
    /// The suggested name comes from the current path when one exists; otherwise it is the project
    /// name plus StringTable.bIM(). For "/data/site.kml" the picker is offered "site.kml", starting
    /// in "/data".
    /// </summary>
    private async Task ShowSaveDialogAsync()
    {
        var suggestedFileName = string.IsNullOrWhiteSpace(this.model.OutputFilePath)
            ? this.currentProjectName + StringTable.bIM()
            : System.IO.Path.GetFileName(this.model.OutputFilePath);
        // Path.GetDirectoryName returns null for a null or empty path, so with no path yet the
        // picker gets no start folder.
        var startFolderPath = System.IO.Path.GetDirectoryName(this.model.OutputFilePath);
        // Two file-type entries of the same kind are offered, with StringTable.bIM() as the
        // default extension and a 760 by 560 picker size.
        var outputFilePath = await CustomPickerPanelHost.SaveFileAsync(
            this,
            StringTable.dMQ(),
            suggestedFileName,
            startFolderPath,
            [
                new(SaveAsFileTypeKind.E, StringTable.dqp(), StringTable.bIL()),
                new(SaveAsFileTypeKind.E, StringTable.dqQ(), StringTable.bIM())
            ],
            SaveAsFileTypeKind.E,
            StringTable.bIM(),
            760,
            560);
        // A cancelled picker, or one that returns an empty or whitespace path, leaves both the
        // path and the status text unchanged.
        if (!string.IsNullOrWhiteSpace(outputFilePath))
        {
            this.model.OutputFilePath = outputFilePath;
            this.model.StatusText = StringTable.dMR() + outputFilePath;
        }
    }
    /// <summary>
    /// Each button's handler captures its own action value, so all five buttons share HandleAction;
    /// isDefault is passed straight to the factory.
    /// </summary>
    private Button CreateActionButton(string text, ExportToKmlDialogAction action, bool isDefault = false)
    {
        var button = AndroidPanelFactory.CreateButton(text, isDefault);
        button.Click += (_, _) => this.HandleAction(action);
        return button;
    }
    /// <summary>
    /// Validate and Preview skip the key check but, like Export, still build the options and raise
    /// RequestClose with them on success.
    /// </summary>
    private void HandleAction(ExportToKmlDialogAction action)
    {
        // RequestPdf and Cancel close the dialog without validating anything and pass a null request, so
        // the receiver must not expect options for these two.
        if (action is ExportToKmlDialogAction.RequestPdf or ExportToKmlDialogAction.Cancel)
        {
            this.RequestClose?.Invoke(new ExportToKmlDialogResult(action, null));
            return;
        }
        // Only Export checks the imagery key first; a key error stops here, and the export
        // options are not built.
        if (action == ExportToKmlDialogAction.Export && !this.model.ValidateSentinelHubKey(out var selectionError))
        {
            this.model.StatusText = selectionError;
            return;
        }
        // On failure the error goes to StatusText, which the footer shows, and the dialog stays
        // open so the user can correct the input.
        if (!this.model.BuildExportOptions(this.currentProjectName, out var request, out var requestError))
        {
            this.model.StatusText = requestError;
            return;
        }
        this.RequestClose?.Invoke(new ExportToKmlDialogResult(action, request));
    }
    /// <summary>
    /// Row 0 holds a label, the stretching path box and the browse button; row 1 holds a label, the
    /// scope combo and the passed-in layer combo, each combo 210 wide.
    /// </summary>
    private Control CreateOutputSection(TextBox folderPathBox, ComboBox languageComboBox)
    {
        var folderBox = CreateComboBox(nameof(ExportToKmlDialogViewModel.ScopeOptions), nameof(ExportToKmlDialogViewModel.ExportScope));
        folderBox.Width = 210;
        languageComboBox.Width = 210;
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            RowSpacing = 10,
            ColumnSpacing = 10
        };
        AddLabel(grid, StringTable.uN(), 0, 0);
        AddToGrid(grid, folderPathBox, 0, 1);
        AddToGrid(grid, this.CreateBrowseButton(), 0, 2);
        AddLabel(grid, StringTable.un(), 1, 0);
        AddToGrid(grid, folderBox, 1, 1);
        AddToGrid(grid, languageComboBox, 1, 2);
        return grid;
    }
    /// <summary>
    /// Four label and combo rows are followed by a fifth row for the key, whose label and text box
    /// both follow IsSentinelHubKeyVisible.
    /// </summary>
    private Control CreateImagerySection()
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            RowSpacing = 10,
            ColumnSpacing = 10
        };
        AddLabel(grid, StringTable.uR(), 0, 0);
        AddToGrid(grid, CreateComboBox(nameof(ExportToKmlDialogViewModel.ProjectionOptions), nameof(ExportToKmlDialogViewModel.Projection)), 0, 1);
        AddLabel(grid, StringTable.uS(), 1, 0);
        AddToGrid(grid, CreateComboBox(nameof(ExportToKmlDialogViewModel.DatumOptions), nameof(ExportToKmlDialogViewModel.Datum)), 1, 1);
        AddLabel(grid, StringTable.uT(), 2, 0);
        AddToGrid(grid, CreateComboBox(nameof(ExportToKmlDialogViewModel.ZoneOptions), nameof(ExportToKmlDialogViewModel.Zone)), 2, 1);
        AddLabel(grid, StringTable.uU(), 3, 0);
        AddToGrid(grid, CreateComboBox(nameof(ExportToKmlDialogViewModel.ImagerySourceOptions), nameof(ExportToKmlDialogViewModel.SelectedImagerySource)), 3, 1);
        var detailsLabel = new TextBlock
        {
            Text = StringTable.uW()
        };
        detailsLabel.Classes.Add(StringTable.rw());
        detailsLabel.VerticalAlignment = VerticalAlignment.Center;
        // The label and the key box are bound to the same flag, so they appear and disappear
        // together as the imagery source changes in the model.
        detailsLabel.Bind(Visual.IsVisibleProperty, new Binding(nameof(ExportToKmlDialogViewModel.IsSentinelHubKeyVisible), BindingMode.Default));
        AddToGrid(grid, detailsLabel, 4, 0);
        var formatBox = CreateTextBox(nameof(ExportToKmlDialogViewModel.SentinelHubApiKey));
        formatBox.Watermark = StringTable.ux();
        formatBox.Bind(Visual.IsVisibleProperty, new Binding(nameof(ExportToKmlDialogViewModel.IsSentinelHubKeyVisible), BindingMode.Default));
        AddToGrid(grid, formatBox, 4, 1);
        return grid;
    }
    /// <summary>
    /// The four checkboxes are stacked in column 0, and a grid of style settings sits in column 1;
    /// line and fill colour both draw from the same ColorOptions list.
    /// </summary>
    private Control CreateContentSection()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 18
        };
        var objectsPanel = new StackPanel { Spacing = 4 };
        objectsPanel.Children.Add(CreateCheckBox(StringTable.uy(), nameof(ExportToKmlDialogViewModel.IncludeLabels)));
        objectsPanel.Children.Add(CreateCheckBox(StringTable.uz(), nameof(ExportToKmlDialogViewModel.IncludeLotNames)));
        objectsPanel.Children.Add(CreateCheckBox(StringTable.Va(), nameof(ExportToKmlDialogViewModel.IncludeClaimantNames)));
        objectsPanel.Children.Add(CreateCheckBox(StringTable.Vb(), nameof(ExportToKmlDialogViewModel.IncludeOpenGeometry)));
        var stylePanel = new Grid
        {
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            RowSpacing = 10,
            ColumnSpacing = 10
        };
        AddLabel(stylePanel, StringTable.Vc(), 0, 0);
        AddToGrid(stylePanel, CreateComboBox(nameof(ExportToKmlDialogViewModel.ColorOptions), nameof(ExportToKmlDialogViewModel.LineColor)), 0, 1);
        AddLabel(stylePanel, StringTable.VE(), 1, 0);
        AddToGrid(stylePanel, CreateComboBox(nameof(ExportToKmlDialogViewModel.ColorOptions), nameof(ExportToKmlDialogViewModel.FillColor)), 1, 1);
        AddLabel(stylePanel, StringTable.VF(), 2, 0);
        // LineWidth and FillOpacity are entered as free text through bound text boxes, not through
        // combos.
        AddToGrid(stylePanel, CreateTextBox(nameof(ExportToKmlDialogViewModel.LineWidth)), 2, 1);
        AddLabel(stylePanel, StringTable.VG(), 3, 0);
        AddToGrid(stylePanel, CreateTextBox(nameof(ExportToKmlDialogViewModel.FillOpacity)), 3, 1);
        grid.Children.Add(objectsPanel);
        Grid.SetColumn(stylePanel, 1);
        grid.Children.Add(stylePanel);
        return grid;
    }
    /// <summary>
    /// The status text takes the star column, with no wrapping and an ellipsis, so a long path
    /// cannot push the buttons out of view.
    /// </summary>
    private Control CreateFooter()
    {
        var footer = new Grid
        {
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto) },
            ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12
        };
        Grid.SetRow(footer, 3);
        Grid.SetColumnSpan(footer, 2);
        var footerText = CreateTextBlock(nameof(ExportToKmlDialogViewModel.StatusText));
        footerText.TextWrapping = TextWrapping.NoWrap;
        footerText.TextTrimming = TextTrimming.CharacterEllipsis;
        footerText.VerticalAlignment = VerticalAlignment.Center;
        footerText.Classes.Add(StringTable.rw());
        footer.Children.Add(footerText);
        // Validate is created as the default button; RequestPdf and Cancel close the dialog with
        // no request, as handled in HandleAction.
        var actions = CreateButtonRow(
            CreateActionButton(StringTable.NT(), GalriNor.App.ViewModels.ExportToKmlDialogAction.Validate, true),
            CreateActionButton(StringTable.VI(), GalriNor.App.ViewModels.ExportToKmlDialogAction.Preview),
            CreateActionButton(StringTable.Vi(), GalriNor.App.ViewModels.ExportToKmlDialogAction.Export),
            CreateActionButton(StringTable.VJ(), GalriNor.App.ViewModels.ExportToKmlDialogAction.RequestPdf),
            CreateActionButton(StringTable.BQ(), GalriNor.App.ViewModels.ExportToKmlDialogAction.Cancel));
        Grid.SetColumn(actions, 1);
        footer.Children.Add(actions);
        return footer;
    }
    /// <summary>
    /// The title TextBlock sits in the same grid cell as the bordered content, and its -8 top
    /// margin lifts it onto the border's top edge. Column span is only set when it exceeds 1.
    /// </summary>
    private static Border CreateGroupBox(string title, Control content, int row, int column, int span = 1)
    {
        var stack = new Grid();
        stack.Children.Add(new Border
        {
            Classes = { StringTable.FT() },
            Padding = new Thickness(16, 18, 16, 14),
            Child = content
        });
        stack.Children.Add(new TextBlock
        {
            Text = title,
            Classes = { StringTable.Bk() },
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(12, -8, 0, 0),
            Padding = new Thickness(4, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        });
        var border = new Border { Child = stack };
        Grid.SetRow(border, row);
        Grid.SetColumn(border, column);
        if (span > 1)
        {
            Grid.SetColumnSpan(border, span);
        }
        return border;
    }
    private static void AddLabel(Grid grid, string text, int row, int column)
    {
        var label = new TextBlock
        {
            Text = text,
            Classes = { StringTable.rw() },
            VerticalAlignment = VerticalAlignment.Center
        };
        AddToGrid(grid, label, row, column);
    }
    /// <summary>
    /// Every control placed here is vertically centred, which replaces any vertical alignment the
    /// caller set earlier.
    /// </summary>
    private static void AddToGrid(Grid grid, Control control, int row, int column)
    {
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        grid.Children.Add(control);
    }
    /// <summary>
    /// Callers pass a view-model property name, such as IncludeLabels, as the second argument.
    /// </summary>
    private static CheckBox CreateCheckBox(string title, string subtitle)
    {
        return ReportsAndroidPanelFactory.CreateCheckBox(title, subtitle);
    }
    /// <summary>
    /// Callers pass the name of the view-model property the box is bound to.
    /// </summary>
    private static TextBox CreateTextBox(string watermark)
    {
        return AndroidPanelFactory.CreateBoundTextBox(watermark);
    }
    /// <summary>
    /// Callers pass the options-list property name first and the selected-value property name
    /// second.
    /// </summary>
    private static ComboBox CreateComboBox(string currentValue, string displayText)
    {
        return AndroidPanelFactory.CreateBoundComboBox(currentValue, displayText);
    }
    private static TextBlock CreateTextBlock(string text)
    {
        return ReportsAndroidPanelFactory.CreateTextBlock(text);
    }
    private static StackPanel CreateButtonRow(params Button[] buttons)
    {
        return AndroidPanelFactory.CreateButtonRow(buttons);
    }
    /// <summary>
    /// The click returns at the await; the model's path and status change only after the picker
    /// finishes.
    /// </summary>
    private async void OnSaveClicked(object? sender, RoutedEventArgs e)
    {
        await this.ShowSaveDialogAsync();
    }
}
