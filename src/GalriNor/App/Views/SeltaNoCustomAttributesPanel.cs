/*
 * Builds a dialog panel for a SeltaNoCustomAttributesDialogViewModel: a description, a scrollable
 * list of editable rows under a three-column header, and a row of four buttons, all wrapped in a
 * card. The list's items source is bound by path against the view model, which is set as
 * DataContext. Each row grid sets its own DataContext to its row object, so its text box paths
 * resolve against that row. Two buttons call view model methods directly; the other two only raise
 * RequestClose, leaving the closing to the subscriber.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;
using ViewModelResources = global::Localization.StringTable;

namespace GalriNor.App.Views;

public sealed class SeltaNoCustomAttributesPanel : UserControl
{
    public SeltaNoCustomAttributesPanel(SeltaNoCustomAttributesDialogViewModel viewModel)
    {
        // Set before the children are built so the ItemsSource binding in BuildRowsArea, which
        // names no source, resolves against this view model through the inherited DataContext.
        DataContext = viewModel;

        TextBlock description = new()
        {
            Text = ViewModelResources.BvJ()
        };
        description.Classes.Add(ViewModelResources.Bvj());

        Control rowsArea = BuildRowsArea();
        // Only the third button passes true for isPrimary.
        StackPanel buttons = BuildButtons(
            Button(ViewModelResources.Bfr(), viewModel.AddRow),
            Button(ViewModelResources.El(), viewModel.Reset),
            Button(ViewModelResources.aB(), CloseAccepted, true),
            Button(ViewModelResources.GR(), CloseCanceled));

        // The description keeps the default row 0; these indexes assume the row definitions parsed
        // from the resource string give at least three rows.
        Grid.SetRow(rowsArea, 1);
        Grid.SetRow(buttons, 2);

        Grid root = new()
        {
            RowDefinitions = new RowDefinitions(ViewModelResources.Vl()),
            RowSpacing = 10
        };
        root.Children.Add(description);
        root.Children.Add(rowsArea);
        root.Children.Add(buttons);

        Content = Shell(ViewModelResources.avT(), root);
    }

    /// <summary>
    /// Raised with true on accept and false on cancel; with no subscriber, those two buttons do
    /// nothing.
    /// </summary>
    public event Action<bool>? RequestClose;

    private static Control BuildRowsArea()
    {
        // The header sits in row 0 by default and the scroll viewer is placed in row 1.
        Grid body = new()
        {
            RowDefinitions = new RowDefinitions(ViewModelResources.Wn()),
            RowSpacing = 8,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        body.Children.Add(BuildHeader());

        ItemsControl rows = new()
        {
            ItemTemplate = new FuncDataTemplate<SeltaNoCustomAttributeRow>((row, _) => BuildRow(row))
        };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Avalonia.Data.Binding(ViewModelResources.bt()));

        // Disabling horizontal scrolling makes the rows take the viewer's width, so the text boxes
        // stretch rather than scroll sideways; vertical scrolling still works with its bar hidden.
        ScrollViewer scroll = new()
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            Content = rows
        };
        Grid.SetRow(scroll, 1);
        body.Children.Add(scroll);

        Border border = new();
        border.Classes.Add(ViewModelResources.FT());
        border.Classes.Add(ViewModelResources.Ft());
        border.Child = body;
        return border;
    }

    private static Grid BuildHeader()
    {
        // BuildRow uses the same column definitions string, so header cells line up with each
        // row's text boxes.
        Grid header = new()
        {
            ColumnDefinitions = new ColumnDefinitions(ViewModelResources.BvK()),
            ColumnSpacing = 8
        };
        AddHeader(header, ViewModelResources.Bvk(), 0);
        AddHeader(header, ViewModelResources.IQ(), 1);
        AddHeader(header, ViewModelResources.lH(), 2);
        return header;
    }

    private static Grid BuildRow(SeltaNoCustomAttributeRow row)
    {
        // Setting DataContext to the row makes the three text box bindings read and write that
        // row's properties.
        Grid grid = new()
        {
            DataContext = row,
            ColumnDefinitions = new ColumnDefinitions(ViewModelResources.BvK()),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 8)
        };

        // keyBox stays in column 0 by default.
        TextBox keyBox = CreateTextBox(ViewModelResources.BvL());
        TextBox euroBox = CreateTextBox(ViewModelResources.IQ());
        TextBox dollarBox = CreateTextBox(ViewModelResources.lH());

        grid.Children.Add(keyBox);
        Grid.SetColumn(euroBox, 1);
        grid.Children.Add(euroBox);
        Grid.SetColumn(dollarBox, 2);
        grid.Children.Add(dollarBox);
        return grid;
    }

    private static void AddHeader(Grid grid, string text, int column)
    {
        TextBlock block = new() { Text = text };
        block.Classes.Add(ViewModelResources.FV());
        block.FontWeight = FontWeight.SemiBold;
        Grid.SetColumn(block, column);
        grid.Children.Add(block);
    }

    private static TextBox CreateTextBox(string path)
    {
        TextBox box = new()
        {
            MinHeight = 26,
            FontSize = 12,
            Padding = new Thickness(6, 2)
        };
        // TwoWay writes edits back to the property named by path on the current DataContext, here
        // the row.
        box.Bind(TextBox.TextProperty, new Avalonia.Data.Binding(path, Avalonia.Data.BindingMode.TwoWay));
        return box;
    }

    private void CloseAccepted()
    {
        // The null-conditional call means a click with no handler attached is silently ignored.
        RequestClose?.Invoke(true);
    }

    private void CloseCanceled()
    {
        RequestClose?.Invoke(false);
    }

    private static Button Button(string content, Action action, bool isPrimary = false)
        => SeltaNoAndroidPanelHelpers.CreateActionButton(content, action, isPrimary);

    private static StackPanel BuildButtons(params Button[] buttons)
        => AndroidPanelFactory.CreateControlRow(buttons);

    private static Border Shell(string title, Control content)
        => SeltaNoAndroidPanelHelpers.CreateCard(title, content);
}
