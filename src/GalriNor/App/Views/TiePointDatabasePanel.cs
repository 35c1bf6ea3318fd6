/*
 * Lays out a fixed 480 by 586 pixel dialog body for picking and editing tie points through a
 * TiePointDatabaseDialogViewModel. The top grid row scrolls and holds three sections: two combo
 * boxes, ten text fields, and a status line. The bottom row holds six command buttons and always
 * stays in view. Every binding names a view-model property through nameof and resolves against the
 * view model given to the constructor. Text fields and combo selections write back two-way, and
 * the buttons act only through the view model's commands.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public sealed class TiePointDatabasePanel : UserControl
{
    private const double PanelWidth = 480;
    private const double PanelHeight = 586;
    private const double FieldHeight = 28;

    public TiePointDatabasePanel(TiePointDatabaseDialogViewModel viewModel)
    {
        DataContext = viewModel;
        Width = PanelWidth;
        Height = PanelHeight;
        var body = BuildBody();
        // The body is given the view model directly as well, so its bindings do not depend on
        // inheriting DataContext from this control.
        body.DataContext = viewModel;
        Content = body;
    }

    private static Control BuildBody()
    {
        // Row 0 takes all remaining height for the scrolling options, and row 1 takes the height
        // the button strip needs, so both button rows show in the 586-pixel-tall panel.
        var root = new Grid
        {
            Width = PanelWidth,
            Height = PanelHeight,
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        // The three sections stack with 8 pixels between them, and the whole stack scrolls as one
        // unit.
        var mainBorder = new Border
        {
            Classes = {"groupbox", "compact"},
            Margin = new Thickness(8),
            Padding = new Thickness(8),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    BuildAdjParmsSection(),
                    BuildChooseTiesSection(),
                    BuildTieLogSection()
                }
            }
        };
        // With horizontal scrolling disabled, the content is measured at the viewport width, so
        // star-width fields stretch to fit rather than pushing the content wider; vertical
        // scrolling appears only when the sections are taller than row 0.
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = mainBorder
        };
        Grid.SetRow(scroller, 0);
        root.Children.Add(scroller);

        // There is no top margin, so the button strip sits directly under the scroller.
        var statsBorder = new Border
        {
            Classes = { "groupbox" },
            Margin = new Thickness(8, 0, 8, 8),
            Padding = new Thickness(6)
        };
        var statsContent = new StackPanel { Spacing = 8 };
        // This row is 164 + 8 + 164 = 336 pixels wide, inside the roughly 452 pixels left after
        // the 8-pixel margins and 6-pixel padding on each side of 480.
        statsContent.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 8,
            Children =
            {
                BuildCommandButton("Select from database", nameof(TiePointDatabaseDialogViewModel.SelectFromDatabaseCommand), 164, 30),
                BuildCommandButton("Add", nameof(TiePointDatabaseDialogViewModel.AddCommand), 164, 30)
            }
        });
        // Four 84-pixel buttons with three 8-pixel gaps make 360 pixels, which also fits the 452
        // available, so neither row wraps or clips.
        statsContent.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 8,
            Children =
            {
                BuildCommandButton("Update", nameof(TiePointDatabaseDialogViewModel.UpdateCommand), 84, 30),
                BuildCommandButton("Delete", nameof(TiePointDatabaseDialogViewModel.DeleteCommand), 84, 30),
                BuildCommandButton("OK", nameof(TiePointDatabaseDialogViewModel.OkCommand), 84, 30, accent: true),
                BuildCommandButton("Close", nameof(TiePointDatabaseDialogViewModel.CloseCommand), 84, 30)
            }
        });
        statsBorder.Child = statsContent;
        Grid.SetRow(statsBorder, 1);
        root.Children.Add(statsBorder);
        return root;
    }

    private static Control BuildAdjParmsSection()
    {
        // The label column is fixed at 140 pixels here and in the Choose Ties grid, so labels and
        // fields line up across both sections.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("140,*"),
            RowSpacing = 6,
            ColumnSpacing = 10
        };
        // Each combo box takes its items from one view-model collection and writes the chosen item
        // back to a separate Selected property.
        AddLabeledControl(grid, "Survey", BuildComboBox(nameof(TiePointDatabaseDialogViewModel.SurveyEntries), nameof(TiePointDatabaseDialogViewModel.SelectedSurvey)), 0);
        AddLabeledControl(grid, "Monument", BuildComboBox(nameof(TiePointDatabaseDialogViewModel.MonumentNames), nameof(TiePointDatabaseDialogViewModel.SelectedMonumentName)), 1);
        return SectionGroup("AD_Adj Parms", grid);
    }

    private static Control BuildChooseTiesSection()
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("140,*"),
            RowSpacing = 5,
            ColumnSpacing = 10
        };
        // The last argument is the grid row, and each label and field pair gets its own row from 0
        // to 9.
        AddLabeledControl(grid, "Monument name", BuildShortText(nameof(TiePointDatabaseDialogViewModel.MonumentName)), 0);
        AddLabeledControl(grid, "Survey project no.", BuildShortText(nameof(TiePointDatabaseDialogViewModel.SurveyProjectNo)), 1);
        AddLabeledControl(grid, "Mun./City", BuildShortText(nameof(TiePointDatabaseDialogViewModel.MunCity)), 2);
        AddLabeledControl(grid, "Easting", BuildShortText(nameof(TiePointDatabaseDialogViewModel.Easting)), 3);
        AddLabeledControl(grid, "Northing", BuildShortText(nameof(TiePointDatabaseDialogViewModel.Northing)), 4);
        AddLabeledControl(grid, "Latitude", BuildShortText(nameof(TiePointDatabaseDialogViewModel.Latitude)), 5);
        AddLabeledControl(grid, "Longitude", BuildShortText(nameof(TiePointDatabaseDialogViewModel.Longitude)), 6);
        AddLabeledControl(grid, "Province", BuildShortText(nameof(TiePointDatabaseDialogViewModel.Province)), 7);
        AddLabeledControl(grid, "Projection", BuildShortText(nameof(TiePointDatabaseDialogViewModel.Projection)), 8);
        AddLabeledControl(grid, "Bearing", BuildShortText(nameof(TiePointDatabaseDialogViewModel.Bearing)), 9);
        return SectionGroup("CT_Choose Ties", grid);
    }

    /// <summary>
    /// The status text is shown only while the view model has a status.
    /// </summary>
    private static TextBlock BuildTieLogSection()
    {
        // Because IsVisible is false while there is no status, the block takes no layout space in
        // the stack and leaves no empty gap below the sections.
        var text = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        text.Classes.Add("label");
        text.Bind(TextBlock.TextProperty, new Binding(nameof(TiePointDatabaseDialogViewModel.StatusText), BindingMode.Default));
        text.Bind(Visual.IsVisibleProperty, new Binding(nameof(TiePointDatabaseDialogViewModel.HasStatus), BindingMode.Default));
        return text;
    }

    /// <summary>
    /// The label stays in the default column 0 and the control goes to column 1 on the same row;
    /// the row should be one the grid defines.
    /// </summary>
    private static void AddLabeledControl(Grid grid, string label, Control control, int row)
    {
        var labelBlock = new TextBlock { Text = label, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        labelBlock.Classes.Add("label");
        Grid.SetRow(labelBlock, row);
        grid.Children.Add(labelBlock);
        Grid.SetRow(control, row);
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
    }

    private static TextBox BuildShortText(string path)
    {
        // Height and MinHeight are both 28, which holds every field at the same height; the
        // 2-pixel vertical padding leaves room for 12-point text.
        var textBox = new TextBox
        {
            Height = FieldHeight,
            MinHeight = FieldHeight,
            FontSize = 12,
            Padding = new Thickness(6, 2),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // TwoWay pushes what the user types back into the view-model property.
        textBox.Bind(TextBox.TextProperty, new Binding(path, BindingMode.TwoWay));
        return textBox;
    }

    private static ComboBox BuildComboBox(string itemsSourcePath, string selectedItemPath)
    {
        var comboBox = new ComboBox
        {
            Height = FieldHeight,
            MinHeight = FieldHeight,
            FontSize = 12,
            Padding = new Thickness(6, 2),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        comboBox.Bind(ComboBox.ItemsSourceProperty, new Binding(itemsSourcePath, BindingMode.Default));
        // TwoWay lets the user's pick set the view model's selection, and lets the view model
        // preselect an item.
        comboBox.Bind(ComboBox.SelectedItemProperty, new Binding(selectedItemPath, BindingMode.TwoWay));
        return comboBox;
    }

    private static Button BuildCommandButton(string label, string commandPath, double width, double height, bool accent = false)
    {
        // Width and MinWidth are both set to the same value, so a larger minimum from the
        // factory's style cannot override the size asked for here; the same applies to Height and
        // MinHeight.
        var button = AndroidPanelFactory.CreateButton(label, accent);
        button.Width = width;
        button.MinWidth = width;
        button.Height = height;
        button.MinHeight = height;
        button.FontSize = 12;
        button.Padding = new Thickness(8, 3);
        // The command is found by path on the DataContext, and the button's enabled state follows
        // that command's CanExecute.
        button.Bind(Button.CommandProperty, new Binding(commandPath) { Mode = BindingMode.Default });
        return button;
    }

    /// <summary>
    /// The border and header share one grid cell, and the header is added second so it draws on top
    /// of the border's upper edge like a group-box caption. The 6-pixel top margin and 16-pixel top
    /// padding push the content about 22 pixels down, clear of the header text.
    /// </summary>
    private static Control SectionGroup(string title, Control content)
    {
        var grid = new Grid();
        var border = new Border
        {
            Classes = {"groupbox"},
            Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(8, 16, 8, 8),
            Child = content
        };
        grid.Children.Add(border);
        var header = new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(10, 0, 0, 0)
        };
        header.Classes.Add("groupbox-header");
        grid.Children.Add(header);
        return grid;
    }
}
