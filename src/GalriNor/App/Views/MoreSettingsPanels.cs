/*
 * Builds the settings dialogs in code from Avalonia controls. Each panel's constructor makes the
 * view model passed in its DataContext, and the controls below it take their bindings and commands
 * by property and command names from that view model type, using nameof. Two of the panels use
 * flowing stack and grid layouts wrapped in titled cards: the coordinate converter and the options
 * launcher. Most of the others place their controls at fixed coordinates on a canvas built by
 * MoreSettingsPanelFactory, and their Width and Height match that canvas. The sketch plan
 * certification panel builds a scrolling list instead, with a template that produces one editor
 * per row object.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// Lays out a decimal-degree field and a DMS field with their labels, a status line, and a row of
/// convert, copy and cancel buttons, all inside a titled card.
/// </summary>
public sealed class DmsDecimalConverterPanel : UserControl
{
    /// <summary>
    /// The view model becomes the DataContext before any control is built, so every name-based
    /// binding below resolves against it. The same instance is captured by the Copy lambda, which
    /// reads it directly instead of through a binding.
    /// </summary>
    public DmsDecimalConverterPanel(DmsDecimalConverterDialogViewModel viewModel)
    {
        DataContext = viewModel;

        // Column 0 is a fixed 150 wide for the labels, and column 1 stretches to hold the text
        // boxes. Row 0 holds the decimal pair and row 1 holds the DMS pair.
        Grid conversionGrid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("150,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 8,
            ColumnSpacing = 10
        };
        // Grid row and column default to 0, so this label needs no Grid.Set calls and lands in the
        // top-left cell.
        conversionGrid.Children.Add(new TextBlock { Text = "Decimal degrees", Classes = { "label" }, VerticalAlignment = VerticalAlignment.Center });
        TextBox decimalDegreesTextBox = AndroidPanelFactory.CreateBoundTextBox(nameof(DmsDecimalConverterDialogViewModel.DecimalValue));
        decimalDegreesTextBox.Watermark = "0.000000";
        // Only the column is set here; the row stays 0, which puts the box beside the decimal
        // label.
        Grid.SetColumn(decimalDegreesTextBox, 1);
        conversionGrid.Children.Add(decimalDegreesTextBox);
        TextBlock dmsLabel = new() { Text = "DMS (DDD-MM-SSSsss)", Classes = { "label" }, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(dmsLabel, 1);
        conversionGrid.Children.Add(dmsLabel);
        TextBox dmsTextBox = AndroidPanelFactory.CreateBoundTextBox(nameof(DmsDecimalConverterDialogViewModel.DmsValue));
        dmsTextBox.Watermark = "0-00-00.000";
        // Both attached properties are set, so this box sits in row 1, column 1, under the decimal
        // box.
        Grid.SetRow(dmsTextBox, 1);
        Grid.SetColumn(dmsTextBox, 1);
        conversionGrid.Children.Add(dmsTextBox);

        TextBlock validationMessage = SeltaNoAndroidPanelHelpers.CreateWrappedText(nameof(DmsDecimalConverterDialogViewModel.StatusText));
        // The message is shown only while HasStatus is true, so an empty message takes
        // no space in the stack.
        validationMessage.Bind(Visual.IsVisibleProperty, new Binding(nameof(DmsDecimalConverterDialogViewModel.HasStatus)));

        StackPanel body = new() { Spacing = 12 };
        body.Children.Add(conversionGrid);
        body.Children.Add(validationMessage);
        // Copy reads the view model's values at click time and joins them with a tab, so "14.5"
        // and "14-30-00.000" become "14.5\t14-30-00.000". If the panel has no top level or no
        // clipboard, the ?. chain yields null and the ?? supplies a completed task, so the click
        // does nothing.
        body.Children.Add(AndroidPanelFactory.CreateControlRow(new Control[]
        {
            AndroidPanelFactory.CreateCommandButton("DMS -> Decimal", nameof(DmsDecimalConverterDialogViewModel.ConvertDmsToDecimalCommand), false),
            AndroidPanelFactory.CreateCommandButton("Decimal -> DMS", nameof(DmsDecimalConverterDialogViewModel.ConvertDecimalToDmsCommand), false),
            SeltaNoAndroidPanelHelpers.CreateAsyncButton("Copy", () => TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(viewModel.DecimalValue + "\t" + viewModel.DmsValue) ?? System.Threading.Tasks.Task.CompletedTask),
            AndroidPanelFactory.CreateCommandButton("Cancel", nameof(DmsDecimalConverterDialogViewModel.CloseCommand), false)
        }));

        // The card is the panel's only content; the grid, message and button row all sit inside it
        // in stack order.
        Content = SeltaNoAndroidPanelHelpers.CreateCard("DMS <-> Decimal Degree Conversion", body);
    }
}

/// <summary>
/// Shows one button for each launcher option, followed by a Cancel button.
/// </summary>
public sealed class MoreSettingsLauncherPanel : UserControl
{
    public MoreSettingsLauncherPanel(MoreSettingsLauncherDialogViewModel viewModel)
    {
        DataContext = viewModel;

        StackPanel optionPanel = new() { Spacing = 8 };
        // Options is read once, when the panel is built, and is not bound. A later change to the
        // collection adds or removes no buttons.
        foreach (MoreSettingsLauncherOption option in viewModel.Options)
        {
            Button button = AndroidPanelFactory.CreateButton(option.Label, false);
            // All option buttons share the same OpenOptionCommand. The option object passed as
            // CommandParameter is what tells the command which entry was picked.
            button.Command = viewModel.OpenOptionCommand;
            button.CommandParameter = option;
            button.HorizontalAlignment = HorizontalAlignment.Left;
            optionPanel.Children.Add(button);
        }

        // The title comes from the localization string table, while the Cancel text is a fixed
        // string.
        Content = WrapWithTitle(
            global::Localization.StringTable.MoreSettingsTitle(),
            new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    optionPanel,
                    CreateActionPanel(CreateButton("Cancel", nameof(MoreSettingsLauncherDialogViewModel.CloseCommand), false))
                }
            });
    }

    /// <summary>
    /// Forwards its arguments unchanged to AndroidPanelFactory. isDefault defaults to false, and
    /// the one caller passes false explicitly.
    /// </summary>
    private static Button CreateButton(string content, string commandName, bool isDefault = false)
    {
        return AndroidPanelFactory.CreateCommandButton(content, commandName, isDefault);
    }

    /// <summary>
    /// The params array lets callers list buttons inline; this file passes a single Cancel button.
    /// </summary>
    private static StackPanel CreateActionPanel(params Button[] buttons)
    {
        return AndroidPanelFactory.CreateButtonRow(buttons);
    }

    /// <summary>
    /// Wraps the body in the same card helper the converter panel uses, so both dialogs share one
    /// look.
    /// </summary>
    private static Border WrapWithTitle(string title, Control body)
    {
        return SeltaNoAndroidPanelHelpers.CreateCard(title, body);
    }
}

/// <summary>
/// Edits the title block settings on a fixed 470 by 455 canvas, with grouped text fields, three
/// template radio buttons, a combo box with a Delete button, and OK and Cancel.
/// </summary>
public sealed class StandardTitleBlocksPanel : UserControl
{
    public StandardTitleBlocksPanel(StandardTitleBlocksDialogViewModel viewModel)
    {
        DataContext = viewModel;
        // These sizes match the 470 by 455 passed to CreateCanvas, so a change to one must be made
        // to the other.
        Width = 470;
        Height = 455;
        Content = CreateCanvas();
    }

    /// <summary>
    /// Static and given no view model. The bindings it creates work only because the canvas becomes
    /// the panel's Content and inherits the panel's DataContext.
    /// </summary>
    private static Control CreateCanvas()
    {
        Canvas canvas = MoreSettingsPanelFactory.CreateCanvas(470, 455);
        // Each section header is followed by the controls that sit inside it. The headers go down
        // the canvas with a 10 gap: 18 + 80 = 98 and the next header starts at 108, and 194/204,
        // 256/266 and 318/328 follow the same pattern.
        MoreSettingsPanelFactory.AddSectionHeader(canvas, "Title block", 24, 18, 422, 80);
        MoreSettingsPanelFactory.AddLabel(canvas, "Left:", 36, 41, 130);
        MoreSettingsPanelFactory.AddTextBox(canvas, nameof(StandardTitleBlocksDialogViewModel.DrawingName), 174, 35, 250);
        MoreSettingsPanelFactory.AddLabel(canvas, "Right:", 36, 67, 130);
        MoreSettingsPanelFactory.AddTextBox(canvas, nameof(StandardTitleBlocksDialogViewModel.Description), 174, 61, 250);
        // The left and right column headers share y 108. This one ends at 24 + 205 = 229, the
        // right one starts at 241 leaving a 12 gap, and 241 + 205 = 446 lines up with the 24 + 422
        // right edge of the full-width headers.
        MoreSettingsPanelFactory.AddSectionHeader(canvas, "Left column", 24, 108, 205, 86);
        // In both columns the labels sit 5 below their text boxes (132 against 127, 158 against
        // 153) so their text lines up with the text inside the boxes.
        MoreSettingsPanelFactory.AddLabel(canvas, "Top:", 36, 132, 96);
        MoreSettingsPanelFactory.AddTextBox(canvas, nameof(StandardTitleBlocksDialogViewModel.Width), 136, 127, 76);
        MoreSettingsPanelFactory.AddLabel(canvas, "Bottom:", 36, 158, 96);
        MoreSettingsPanelFactory.AddTextBox(canvas, nameof(StandardTitleBlocksDialogViewModel.Height), 136, 153, 76);
        MoreSettingsPanelFactory.AddSectionHeader(canvas, "Right column", 241, 108, 205, 86);
        MoreSettingsPanelFactory.AddLabel(canvas, "Top:", 253, 132, 70);
        MoreSettingsPanelFactory.AddTextBox(canvas, nameof(StandardTitleBlocksDialogViewModel.ScaleBarDeltaX), 327, 127, 102);
        MoreSettingsPanelFactory.AddLabel(canvas, "Bottom:", 253, 158, 70);
        MoreSettingsPanelFactory.AddTextBox(canvas, nameof(StandardTitleBlocksDialogViewModel.ScaleBarDeltaY), 327, 153, 102);
        MoreSettingsPanelFactory.AddSectionHeader(canvas, "Bottom", 24, 204, 422, 52);
        MoreSettingsPanelFactory.AddLabel(canvas, "Left:", 36, 227, 130);
        MoreSettingsPanelFactory.AddBoundText(canvas, nameof(StandardTitleBlocksDialogViewModel.ReferenceScale), 174, 227, 96, true);
        MoreSettingsPanelFactory.AddSectionHeader(canvas, "Column alignment", 24, 266, 422, 52);
        // The three radio buttons share y 286, and each is bound to its own boolean property on
        // the view model.
        MoreSettingsPanelFactory.AddRadioButton(
            canvas,
            "Corner sign",
            nameof(StandardTitleBlocksDialogViewModel.IsDenrTemplate),
            52,
            286);
        MoreSettingsPanelFactory.AddRadioButton(
            canvas,
            "Dot",
            nameof(StandardTitleBlocksDialogViewModel.IsLraTemplate),
            164,
            286);
        MoreSettingsPanelFactory.AddRadioButton(
            canvas,
            "None",
            nameof(StandardTitleBlocksDialogViewModel.IsUserDefineTemplate),
            252,
            286);
        MoreSettingsPanelFactory.AddSectionHeader(canvas, "System notes", 24, 328, 422, 68);
        MoreSettingsPanelFactory.AddLabel(canvas, "Line 1:", 38, 357, 130);
        MoreSettingsPanelFactory.AddComboBox(canvas, nameof(StandardTitleBlocksDialogViewModel.DeleteNames), nameof(StandardTitleBlocksDialogViewModel.SelectedDeleteName), 174, 352, 160);
        // The Delete button lines up with the combo box at y 352 and starts after its right edge
        // (174 + 160 = 334, plus a 12 gap).
        MoreSettingsPanelFactory.AddButton(canvas, "Delete", nameof(StandardTitleBlocksDialogViewModel.DeleteCommand), 346, 352, 75, 28, "compact");
        // OK runs from 128 to 228 and Cancel from 244 to 344, a 16 gap. The pair's centre at 236
        // sits about on the centre of the 470 width.
        MoreSettingsPanelFactory.AddButton(canvas, "OK", nameof(StandardTitleBlocksDialogViewModel.SaveCommand), 128, 410, 100, 32, "default");
        MoreSettingsPanelFactory.AddButton(canvas, "Cancel", nameof(StandardTitleBlocksDialogViewModel.CloseCommand), 244, 410, 100, 32, "cancel");
        return canvas;
    }
}

/// <summary>
/// Edits two field-notes text values on a fixed 480 by 235 canvas, with OK and Cancel.
/// </summary>
public sealed class FieldNotesCoverPanel : UserControl
{
    public FieldNotesCoverPanel(FieldNotesCoverDialogViewModel viewModel)
    {
        DataContext = viewModel;
        Width = 480;
        Height = 235;
        Canvas canvas = MoreSettingsPanelFactory.CreateCanvas(480, 235);
        MoreSettingsPanelFactory.AddSectionHeader(canvas, "Field notes labels", 16, 16, 448, 100);
        MoreSettingsPanelFactory.AddLabel(canvas, "Left:", 28, 42, 130);
        // The text boxes start at x 166, past the labels' right edge (28 + 130 = 158), and 166 +
        // 274 = 440 stays inside the header's 16 + 448 = 464 edge.
        MoreSettingsPanelFactory.AddTextBox(canvas, nameof(FieldNotesCoverDialogViewModel.DrawingName), 166, 36, 274);
        MoreSettingsPanelFactory.AddLabel(canvas, "Right:", 28, 75, 130);
        MoreSettingsPanelFactory.AddTextBox(canvas, nameof(FieldNotesCoverDialogViewModel.Description), 166, 69, 274);
        MoreSettingsPanelFactory.AddSectionHeader(canvas, "Description", 16, 128, 448, 64);
        // The OK and Cancel buttons sit inside the second header's band, which starts at y 128,
        // rather than below it.
        MoreSettingsPanelFactory.AddButton(canvas, "OK", nameof(FieldNotesCoverDialogViewModel.SaveCommand), 132, 148, 100, 32, "default");
        MoreSettingsPanelFactory.AddButton(canvas, "Cancel", nameof(FieldNotesCoverDialogViewModel.CloseCommand), 248, 148, 100, 32, "cancel");
        Content = canvas;
    }
}

/// <summary>
/// Edits four signature lines, Line1 to Line4, on a fixed 520 by 276 canvas, with OK and Cancel.
/// </summary>
public sealed class AuthorityToPrintPanel : UserControl
{
    public AuthorityToPrintPanel(AuthorityToPrintDialogViewModel viewModel)
    {
        DataContext = viewModel;
        Width = 520;
        Height = 276;
        Canvas canvas = MoreSettingsPanelFactory.CreateCanvas(520, 276);
        MoreSettingsPanelFactory.AddSectionHeader(canvas, "Signature blocks", 16, 16, 488, 160);
        // Each label is 50 wide starting at 36, so it ends at 86 and leaves a 12 gap before the
        // text boxes at 98. The rows step down by 28 (52, 80, 108, 136), and each label sits 5
        // lower than its box.
        MoreSettingsPanelFactory.AddLabel(canvas, "Left 1:", 36, 57, 50);
        MoreSettingsPanelFactory.AddTextBox(canvas, nameof(AuthorityToPrintDialogViewModel.Line1), 98, 52, 386);
        MoreSettingsPanelFactory.AddLabel(canvas, "Left 2:", 36, 85, 50);
        MoreSettingsPanelFactory.AddTextBox(canvas, nameof(AuthorityToPrintDialogViewModel.Line2), 98, 80, 386);
        MoreSettingsPanelFactory.AddLabel(canvas, "Right 1:", 36, 113, 50);
        MoreSettingsPanelFactory.AddTextBox(canvas, nameof(AuthorityToPrintDialogViewModel.Line3), 98, 108, 386);
        MoreSettingsPanelFactory.AddLabel(canvas, "Right 2:", 36, 141, 50);
        MoreSettingsPanelFactory.AddTextBox(canvas, nameof(AuthorityToPrintDialogViewModel.Line4), 98, 136, 386);
        MoreSettingsPanelFactory.AddSectionHeader(canvas, "Description", 16, 192, 488, 68);
        // OK runs from 154 to 254 and Cancel from 270 to 370, which roughly centres the pair on
        // the 520 width.
        MoreSettingsPanelFactory.AddButton(canvas, "OK", nameof(AuthorityToPrintDialogViewModel.OkCommand), 154, 216, 100, 32, "default");
        MoreSettingsPanelFactory.AddButton(canvas, "Cancel", nameof(AuthorityToPrintDialogViewModel.CloseCommand), 270, 216, 100, 32, "cancel");
        Content = canvas;
    }
}

/// <summary>
/// Edits one multi-line certification text on a fixed 640 by 352 canvas, with OK and Cancel.
/// </summary>
public sealed class ConformityCertificationSettingsPanel : UserControl
{
    public ConformityCertificationSettingsPanel(ConformityCertificationDialogViewModel viewModel)
    {
        DataContext = viewModel;
        Width = 640;
        Height = 352;
        Canvas canvas = MoreSettingsPanelFactory.CreateCanvas(640, 352);
        MoreSettingsPanelFactory.AddSectionHeader(canvas, "Conformity certification", 16, 16, 608, 236);
        // AcceptsReturn lets Enter add line breaks, and wrapping keeps long lines inside the 576
        // width. At x 32 the box ends at 608, which leaves 16 clear on each side inside the
        // header, whose right edge is at 16 + 608 = 624.
        TextBox certificationTextBox = new()
        {
            Width = 576,
            Height = 188,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Padding = new Thickness(8, 6),
            Classes = { "certificationTextBox" }
        };
        // Two-way, so edits flow back to CertificationText before OK is run.
        certificationTextBox.Bind(TextBox.TextProperty, new Binding(nameof(ConformityCertificationDialogViewModel.CertificationText), BindingMode.TwoWay));
        // The box is built here instead of by a factory helper, so PlaceControl only positions it
        // at 32, 44 on the canvas.
        MoreSettingsPanelFactory.PlaceControl(canvas, certificationTextBox, 32, 44);
        MoreSettingsPanelFactory.AddSectionHeader(canvas, "Description", 16, 264, 608, 72);
        MoreSettingsPanelFactory.AddButton(canvas, "OK", nameof(ConformityCertificationDialogViewModel.SaveCommand), 200, 288, 110, 32, "default");
        MoreSettingsPanelFactory.AddButton(canvas, "Cancel", nameof(ConformityCertificationDialogViewModel.CloseCommand), 330, 288, 110, 32, "cancel");
        Content = canvas;
    }
}

/// <summary>
/// Edits a label field, a paper size choice and a removable description entry on a fixed 490 by 390
/// canvas.
/// </summary>
public sealed class CustomSketchPlanPanel : UserControl
{
    public CustomSketchPlanPanel(CustomSketchPlanDialogViewModel viewModel)
    {
        DataContext = viewModel;
        Width = 490;
        Height = 390;
        Canvas canvas = MoreSettingsPanelFactory.CreateCanvas(490, 390);
        MoreSettingsPanelFactory.AddSectionHeader(canvas, "Target area", 16, 16, 458, 172);
        MoreSettingsPanelFactory.AddLabel(canvas, "Left lot area label:", 30, 53, 120);
        MoreSettingsPanelFactory.AddTextBox(canvas, nameof(CustomSketchPlanDialogViewModel.DrawingName), 161, 47, 288);
        MoreSettingsPanelFactory.AddLabel(canvas, "Right lot area label:", 30, 92, 120);
        // The combo box takes its items from PaperSizes and keeps its selection in
        // SelectedPaperSize.
        MoreSettingsPanelFactory.AddComboBox(
            canvas,
            nameof(CustomSketchPlanDialogViewModel.PaperSizes),
            nameof(CustomSketchPlanDialogViewModel.SelectedPaperSize),
            161,
            86,
            288);
        // The note's text comes from Hint, so its wording follows the view model.
        // Its 42 height leaves room for wrapped lines before the next group at y 200.
        TextBlock note = new()
        {
            Width = 420,
            Height = 42,
            FontSize = 10,
            FontStyle = FontStyle.Italic,
            TextWrapping = TextWrapping.Wrap,
            Classes = { "marker" }
        };
        note.Bind(TextBlock.TextProperty, new Binding(nameof(CustomSketchPlanDialogViewModel.Hint)));
        // Placed at y 132, under the combo box at 86, with 132 + 42 = 174 ending inside the first
        // header's band.
        MoreSettingsPanelFactory.PlaceControl(canvas, note, 30, 132);
        MoreSettingsPanelFactory.AddSectionHeader(canvas, "Grid reference description", 16, 200, 458, 76);
        MoreSettingsPanelFactory.AddLabel(canvas, "Description:", 30, 232, 120);
        MoreSettingsPanelFactory.AddComboBox(canvas, nameof(CustomSketchPlanDialogViewModel.DeleteNames), nameof(CustomSketchPlanDialogViewModel.SelectedDeleteName), 161, 227, 190);
        // Delete sits right of the 190-wide combo box (161 + 190 = 351, with a gap to 368).
        MoreSettingsPanelFactory.AddButton(canvas, "Delete", nameof(CustomSketchPlanDialogViewModel.DeleteCommand), 368, 227, 82, 28, "compact");
        // OK runs from 132 to 232 and Cancel from 252 to 352, which roughly centres the pair on
        // the 490 width.
        MoreSettingsPanelFactory.AddButton(canvas, "OK", nameof(CustomSketchPlanDialogViewModel.SaveCommand), 132, 304, 100, 32, "default");
        MoreSettingsPanelFactory.AddButton(canvas, "Cancel", nameof(CustomSketchPlanDialogViewModel.CloseCommand), 252, 304, 100, 32, "cancel");
        Content = canvas;
    }
}

/// <summary>
/// Builds a scrolling list of certification templates, each with a name box, a Remove button and a
/// multi-line text, above an Add button and an OK and Cancel bar. It uses grids rather than a
/// canvas.
/// </summary>
public sealed class SketchPlanCertificationSettingsPanel : UserControl
{
    public SketchPlanCertificationSettingsPanel(SketchPlanCertificationDialogViewModel viewModel)
    {
        DataContext = viewModel;
        Width = 760;
        Height = 470;
        // The 736 by 446 grid plus a 12 margin on every side gives the 760 by 470 panel size. The
        // Auto bottom row takes the 56-high button border, the 8 spacing comes next, and the star
        // row gets the rest.
        Grid root = new()
        {
            Width = 736,
            Height = 446,
            RowDefinitions = new RowDefinitions("*,Auto"),
            RowSpacing = 8,
            Margin = new Thickness(12)
        };

        Border mainBorder = new()
        {
            Classes = { "settingsGroup", "manyBorders" }
        };
        // The picker lands in row 0 by default, and CreateRecordsList puts the list in row 1, so
        // the list fills the space below the picker.
        Grid mainGrid = new()
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 10
        };
        // Order matters only for drawing: the two children sit in separate rows because of their
        // row settings, not because of the order they are added in.
        mainGrid.Children.Add(CreateSettingsPicker());
        mainGrid.Children.Add(CreateRecordsList());
        mainBorder.Child = mainGrid;
        Grid.SetRow(mainBorder, 0);
        root.Children.Add(mainBorder);

        Border buttonsBorder = new()
        {
            Height = 56,
            Classes = { "settingsGroup", "manyBorders" }
        };
        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Both buttons are 122 by 34 and centred in the horizontal stack, so the bar needs no
        // coordinates.
        buttons.Children.Add(MoreSettingsPanelFactory.CreateButton("OK", nameof(SketchPlanCertificationDialogViewModel.SaveCommand), 122, 34, "default"));
        buttons.Children.Add(MoreSettingsPanelFactory.CreateButton("Cancel", nameof(SketchPlanCertificationDialogViewModel.CloseCommand), 122, 34, "cancel"));
        buttonsBorder.Child = buttons;
        Grid.SetRow(buttonsBorder, 1);
        root.Children.Add(buttonsBorder);

        Content = root;
    }

    /// <summary>
    /// The Add button goes in the Auto column at its fixed 202 width, and the hint wraps within
    /// whatever width is left in the star column.
    /// </summary>
    private static Grid CreateSettingsPicker()
    {
        Grid grid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12
        };
        Button button = MoreSettingsPanelFactory.CreateButton(
            "Add",
            nameof(SketchPlanCertificationDialogViewModel.AddCommand),
            202,
            38,
            "default");
        grid.Children.Add(button);
        TextBlock hint = new()
        {
            Text = "Choose the settings record to edit",
            FontSize = 12,
            Classes = { "marker" },
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(hint, 1);
        grid.Children.Add(hint);
        return grid;
    }

    private static Control CreateRecordsList()
    {
        // The template builds a fresh editor for each CertificationTemplateRow that the
        // ItemsControl shows.
        ItemsControl itemsControl = new()
        {
            ItemTemplate = new FuncDataTemplate<CertificationTemplateRow>((row, _) => CreateEntryEditor(row))
        };

        // The binding has no explicit source, so Templates is read from the inherited DataContext,
        // which is the dialog view model. Rows are added or removed on screen after that only if
        // the collection raises change notifications.
        itemsControl.Bind(
            ItemsControl.ItemsSourceProperty,
            new Binding(nameof(SketchPlanCertificationDialogViewModel.Templates)));

        // MaxHeight 322 caps the list so that extra rows scroll vertically, while horizontal
        // scrolling stays off.
        ScrollViewer scrollViewer = new()
        {
            MaxHeight = 322,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = itemsControl
        };

        Grid.SetRow(scrollViewer, 1);
        return scrollViewer;
    }

    /// <summary>
    /// Both the grid and the border set their DataContext to the row itself. The Status, Text and
    /// RemoveCommand bindings below therefore resolve against that row, not the dialog view model.
    /// </summary>
    private static Control CreateEntryEditor(CertificationTemplateRow row)
    {
        // Row 0 holds the name label, row 1 the name box and the Remove button, row 2 the text
        // label, and row 3 the multi-line text.
        Grid form = new()
        {
            DataContext = row,
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowSpacing = 6,
            ColumnSpacing = 10
        };

        // The label is left-aligned in the cell and in its text, so its 240 width does not centre
        // it over the box.
        TextBlock nameLabel = MoreSettingsPanelFactory.CreateLabel("Field name", 240);
        nameLabel.HorizontalAlignment = HorizontalAlignment.Left;
        nameLabel.TextAlignment = TextAlignment.Left;
        form.Children.Add(nameLabel);

        TextBox nameBox = MoreSettingsPanelFactory.CreateTextBox(nameof(CertificationTemplateRow.Status), 0, 28);
        Grid.SetRow(nameBox, 1);
        form.Children.Add(nameBox);

        // The button shares row 1 with the name box and sits in the
        // Auto column, so the name box takes the remaining width.
        Button certifyButton = MoreSettingsPanelFactory.CreateButton("Remove", nameof(CertificationTemplateRow.RemoveCommand), 84, 28, "compact");
        Grid.SetRow(certifyButton, 1);
        Grid.SetColumn(certifyButton, 1);
        form.Children.Add(certifyButton);

        TextBlock certificationLabel = MoreSettingsPanelFactory.CreateLabel("Certification text", 240);
        certificationLabel.HorizontalAlignment = HorizontalAlignment.Left;
        certificationLabel.TextAlignment = TextAlignment.Left;
        Grid.SetRow(certificationLabel, 2);
        form.Children.Add(certificationLabel);

        TextBox certificationBox = MoreSettingsPanelFactory.CreateTextBox(nameof(CertificationTemplateRow.Text), 0, 78);
        certificationBox.AcceptsReturn = true;
        certificationBox.TextWrapping = TextWrapping.Wrap;
        Grid.SetRow(certificationBox, 3);
        // Spanning both columns lets the multi-line box run under the Remove button's column as
        // well, using the full form width.
        Grid.SetColumnSpan(certificationBox, 2);
        form.Children.Add(certificationBox);

        // Every row editor is 672 wide, and its 10 bottom margin keeps the stacked rows apart
        // inside the list.
        Border border = new()
        {
            DataContext = row,
            Classes = { "settingsGroup", "manyBorders" },
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(12),
            Width = 672,
            Child = form
        };

        return border;
    }
}
