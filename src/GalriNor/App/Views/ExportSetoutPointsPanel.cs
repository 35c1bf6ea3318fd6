/*
 * Lays out the export form as nested Grids, placing each control in a cell through the attached
 * Grid.Row and Grid.Column values. A two-column top row holds a range card and a second card, the
 * next row holds the output path box over a browse button, and the last row holds right-aligned
 * Export and Close buttons. The two range boxes are enabled only while IsRangeEnabled is true, and
 * every input and radio writes back to the view model through bindings on the DataContext. The
 * generic helpers set a cell and return the same control, so placement can be written inline
 * inside Children.Add.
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

public sealed class ExportSetoutPointsPanel : UserControl
{
    /// <summary>
    /// Size constants for the host; nothing in this class reads them.
    /// </summary>
    public const double ExportPanelWidth = 660;
    public const double ExportPanelHeight = 300;

    public ExportSetoutPointsPanel(ExportSetoutPointsDialogViewModel viewModel)
    {
        DataContext = viewModel;

        // The StartPoint and EndPoint boxes share the IsRangeEnabled binding, so they turn on and
        // off together whenever the view model changes that value.
        TextBox minimumInputCornearWidthBox = CreateInput(nameof(ExportSetoutPointsDialogViewModel.StartPoint), 88);
        minimumInputCornearWidthBox.Bind(
            InputElement.IsEnabledProperty,
            new Binding(nameof(ExportSetoutPointsDialogViewModel.IsRangeEnabled)));
        TextBox minimumInputCornearMidPointDistanceBox = CreateInput(nameof(ExportSetoutPointsDialogViewModel.EndPoint), 88);
        minimumInputCornearMidPointDistanceBox.Bind(
            InputElement.IsEnabledProperty,
            new Binding(nameof(ExportSetoutPointsDialogViewModel.IsRangeEnabled)));
        // No width is passed, so the OutputFilePath box sizes from the factory defaults and its
        // grid cell; the browse button below it gets a 92 minimum width.
        TextBox minimumInputCornearRadiusBox = CreateInput(nameof(ExportSetoutPointsDialogViewModel.OutputFilePath));
        Button previewButton = CreateButton(StringTable.PG(), nameof(ExportSetoutPointsDialogViewModel.BrowseCommand), width: 92);

        // One Auto column and two Auto rows: the IsAllMode radio sits in row 0, the default cell,
        // and the range grid goes in row 1.
        Grid leftTab = new()
        {
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Auto) },
            RowSpacing = 5,
            ColumnSpacing = 10
        };
        leftTab.Children.Add(CreateRadio(StringTable.Uz(), nameof(ExportSetoutPointsDialogViewModel.IsAllMode)));
        // Inner grid lays out radio, label, box, label, box across columns 0 to 4; its column
        // definitions need at least five columns or the later items collapse into the last
        // column.
        Grid minimumInputCornearWidthGrid = new()
        {
            ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8
        };
        // The IsAllMode and IsRangeMode radios sit in different parent grids and have no
        // GroupName, so Avalonia's parent-based grouping does not link them; keeping only one
        // checked depends on the view model updating both bound values.
        minimumInputCornearWidthGrid.Children.Add(CreateRadio(StringTable.ua(), nameof(ExportSetoutPointsDialogViewModel.IsRangeMode)));
        minimumInputCornearWidthGrid.Children.Add(CreatePanelData(StringTable.ub(), 1));
        minimumInputCornearWidthGrid.Children.Add(SetColumn(minimumInputCornearWidthBox, 2));
        minimumInputCornearWidthGrid.Children.Add(CreatePanelData(StringTable.uD(), 3));
        minimumInputCornearWidthGrid.Children.Add(SetColumn(minimumInputCornearMidPointDistanceBox, 4));
        // nonSelectionSpace is the same Grid object, not a copy, so SetRow on it moves the whole
        // range row into row 1 of leftTab.
        Grid nonSelectionSpace = minimumInputCornearWidthGrid;
        Grid.SetRow(nonSelectionSpace, 1);
        leftTab.Children.Add(nonSelectionSpace);

        // A 2 by 2 grid. Row 0 pairs a label with fixed text, and row 1 pairs a label with the
        // 56-wide DecimalPlaces box. Nested SetRow(SetColumn(...)) calls set both attached values
        // on one control.
        Grid radiusSelectionGrid = new()
        {
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            RowSpacing = 7,
            ColumnSpacing = 8
        };
        radiusSelectionGrid.Children.Add(CreatePanelData(StringTable.uE(), 0));
        radiusSelectionGrid.Children.Add(SetColumn(new TextBlock
        {
            Text = StringTable.ue(),
            VerticalAlignment = VerticalAlignment.Center
        }, 1));
        radiusSelectionGrid.Children.Add(SetRow(CreatePanelData(StringTable.uF(), 0), 1));
        radiusSelectionGrid.Children.Add(SetRow(SetColumn(CreateInput(nameof(ExportSetoutPointsDialogViewModel.DecimalPlaces), 56), 1), 1));
        Grid radiusSelection = radiusSelectionGrid;
        // Puts the range card in column 0 and the second card in column 1; both columns are Auto,
        // so each card takes the width of its content.
        Grid rightTab = new()
        {
            ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12
        };
        rightTab.Children.Add(CreateBorder(StringTable.UZ(), leftTab));
        rightTab.Children.Add(SetColumn(CreateBorder(StringTable.kP(), radiusSelection), 1));

        // Path box in row 0 and browse button in row 1 of a single-column grid.
        Grid panelData = new()
        {
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            RowSpacing = 7
        };
        panelData.Children.Add(minimumInputCornearRadiusBox);
        panelData.Children.Add(SetRow(previewButton, 1));
        Grid dataSheet = panelData;

        // Three Auto rows stacked with 10 spacing; a child added without SetRow lands in row 0, as
        // rightTab does.
        Grid layout = new()
        {
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            RowSpacing = 10
        };
        layout.Children.Add(rightTab);
        layout.Children.Add(SetRow(CreateBorder(StringTable.uG(), dataSheet), 1));
        layout.Children.Add(SetRow(CreateActionRow(
            CreateButton(StringTable.QF(), nameof(ExportSetoutPointsDialogViewModel.ExportCommand), true, 86),
            CreateButton(StringTable.BQ(), nameof(ExportSetoutPointsDialogViewModel.CloseCommand), width: 78)), 2));

        Content = CreateBorderFrame(layout);
    }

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

    /// <summary>
    /// Creates a vertically centred label and sets only its column, so callers that need another
    /// row wrap it in SetRow.
    /// </summary>
    private static TextBlock CreatePanelData(string title, int column)
    {
        TextBlock panelData = new()
        {
            Text = title,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(panelData, column);
        return panelData;
    }

    /// <summary>
    /// Returns the control it was given, so the call can be nested inside Children.Add or another
    /// SetRow.
    /// </summary>
    private static T SetColumn<T>(T control, int column) where T : Control
    {
        Grid.SetColumn(control, column);
        return control;
    }

    private static T SetRow<T>(T control, int row) where T : Control
    {
        Grid.SetRow(control, row);
        return control;
    }
    /// <summary>
    /// Outer frame with the same two StringTable classes as CreateSetoutPointsPanel's frame, but 12
    /// units of padding.
    /// </summary>
    private static Border CreateBorderFrame(Control content)
    {
        Border card = new();
        card.Classes.Add(StringTable.Fq());
        card.Classes.Add(StringTable.FR());
        card.Padding = new Thickness(12);
        card.Child = content;
        return card;
    }

    /// <summary>
    /// Builds a section card directly: a semibold title TextBlock with a StringTable class above
    /// the content in a StackPanel. Unlike CreateSetoutPointsPanel, it does not call
    /// AndroidPanelFactory.CreateSection.
    /// </summary>
    private static Border CreateBorder(string title, Control content)
    {
        Border card = new();
        card.Classes.Add(StringTable.FT());
        card.Classes.Add(StringTable.Ft());
        card.Padding = new Thickness(10, 8);
        TextBlock titleText = new()
        {
            Text = title
        };
        titleText.Classes.Add(StringTable.Bk());
        titleText.FontWeight = FontWeight.SemiBold;
        card.Child = new StackPanel
        {
            Spacing = 5,
            Children =
            {
                titleText,
                content
            }
        };

        return card;
    }

    /// <summary>
    /// Height and MinHeight are both fixed at 30, so the box keeps one height whatever its content.
    /// Width is set only when given, for example 88 for the range boxes and 56 for DecimalPlaces.
    /// </summary>
    private static TextBox CreateInput(string path, double? width = null)
    {
        TextBox input = AndroidPanelFactory.CreateBoundTextBox(path);
        input.Height = 30;
        input.MinHeight = 30;
        input.FontSize = 12;
        input.Padding = new Thickness(6, 2);
        if (width is not null)
        {
            input.Width = width.Value;
        }

        return input;
    }

    /// <summary>
    /// Height is fixed at 36, but a given width only raises MinWidth, so a long label can still
    /// widen the button past 86 or 78.
    /// </summary>
    private static Button CreateButton(string label, string commandName, bool isDefault = false, double? width = null)
    {
        Button button = AndroidPanelFactory.CreateCommandButton(label, commandName, isDefault);
        button.MinHeight = 36;
        button.Height = 36;
        if (width is not null)
        {
            button.MinWidth = width.Value;
        }

        return button;
    }

    private static StackPanel CreateActionRow(params Button[] buttons)
    {
        StackPanel row = AndroidPanelFactory.CreateButtonRow(buttons);
        // Right-aligns the button row inside its grid cell.
        row.HorizontalAlignment = HorizontalAlignment.Right;
        return row;
    }
}
