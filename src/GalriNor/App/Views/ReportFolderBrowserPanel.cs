/*
 * Builds a fixed-size Avalonia panel in code that shows a report folder's contents as a
 * four-column table and passes the user's actions to a ReportFolderBrowserViewModel. The view
 * model is both the DataContext, which the folder text, list, selection, status and buttons bind
 * to by name, and a field that the double-tap and Enter handlers use to run OpenCommand directly.
 * The header and every item row take their columns from the same BuildHeaderGrid layout, so header
 * cells line up with data cells.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public sealed class ReportFolderBrowserPanel : UserControl
{
    /// <summary>
    /// Pixel size applied in the constructor; the panel does not size itself to its content.
    /// </summary>
    public const double DefaultWidth = 860;
    public const double DefaultHeight = 560;

    /// <summary>
    /// Used by the input handlers to reach OpenCommand without casting DataContext.
    /// </summary>
    private readonly ReportFolderBrowserViewModel _viewModel;

    public ReportFolderBrowserPanel(ReportFolderBrowserViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        Width = DefaultWidth;
        Height = DefaultHeight;
        // Content is built once here. If DataContext is replaced later, the bindings follow the
        // new object, but the key and double-tap handlers still use _viewModel.
        Content = BuildContent();
    }

    private Control BuildContent()
    {
        // Rows hold the current folder path, the bordered table (star-sized, so it takes the spare
        // height), the status message and the action buttons.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"),
            RowSpacing = 10
        };

        grid.Children.Add(new TextBlock
        {
            Classes = { "app-copy" },
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding(nameof(ReportFolderBrowserViewModel.CurrentFolder))
        });

        // The header row is fixed at 34 pixels, matching the cell minimum height, and the list
        // fills the rest.
        var listHost = new Grid
        {
            RowDefinitions = new RowDefinitions("34,*"),
            MinHeight = 360
        };
        // The header is a separate grid outside the ListBox, so it stays put while items scroll. A
        // transparent background makes the whole header area hit-testable.
        var headerHost = BuildHeaderGrid();
        headerHost.Background = Brushes.Transparent;
        // The header titles are the property names themselves, so the second column reads
        // "DateModified".
        AddHeader(headerHost, nameof(ReportFolderItemViewModel.Name), 0);
        AddHeader(headerHost, nameof(ReportFolderItemViewModel.DateModified), 1);
        AddHeader(headerHost, nameof(ReportFolderItemViewModel.Size), 2);
        AddHeader(headerHost, nameof(ReportFolderItemViewModel.Type), 3);
        listHost.Children.Add(headerHost);

        // SelectedItem binds TwoWay so the view model sees the user's choice, which Open and
        // Open With act on.
        var list = new ListBox
        {
            ItemTemplate = new FuncDataTemplate<ReportFolderItemViewModel>((_, _) => BuildRow()),
            [!Avalonia.Controls.ItemsControl.ItemsSourceProperty] = new Binding(nameof(ReportFolderBrowserViewModel.Items)),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding(nameof(ReportFolderBrowserViewModel.SelectedItem)) { Mode = BindingMode.TwoWay },
            MinHeight = 320
        };
        list.Classes.Add("app-report-browser-list");
        // Both handlers run OpenCommand only when CanExecute is true, so a double-tap or Enter
        // with nothing openable does nothing.
        list.DoubleTapped += OnListDoubleTapped;
        list.KeyDown += OnListKeyDown;
        Grid.SetRow(list, 1);
        listHost.Children.Add(list);

        // FindResource gives null if there is no current Application or the key is missing or not
        // a brush. The border then draws no colour.
        var border = new Border
        {
            BorderBrush = Application.Current?.FindResource("AppBorderBrush") as IBrush,
            BorderThickness = new Thickness(1),
            Child = listHost
        };
        Grid.SetRow(border, 1);
        grid.Children.Add(border);

        var status = new TextBlock
        {
            Classes = { "app-muted" },
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding(nameof(ReportFolderBrowserViewModel.StatusMessage))
        };
        Grid.SetRow(status, 2);
        grid.Children.Add(status);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        actions.Children.Add(Action("Set Reports Folder", nameof(ReportFolderBrowserViewModel.CopyPathCommand), minWidth: 118));
        // Open is the only accent-styled button. It passes isDefault by position and then 92,
        // which equals the minWidth default.
        actions.Children.Add(Action("Open", nameof(ReportFolderBrowserViewModel.OpenCommand), isDefault: true, 92));
        actions.Children.Add(Action("Open With", nameof(ReportFolderBrowserViewModel.OpenWithCommand), minWidth: 96));
        actions.Children.Add(Action("Up", nameof(ReportFolderBrowserViewModel.UpCommand), minWidth: 84));
        actions.Children.Add(Action("Refresh", nameof(ReportFolderBrowserViewModel.RefreshCommand), minWidth: 96));
        actions.Children.Add(Action("Close", nameof(ReportFolderBrowserViewModel.CloseCommand), minWidth: 84));
        Grid.SetRow(actions, 3);
        grid.Children.Add(actions);

        return new Border
        {
            Classes = { "app-rail-card" },
            Padding = new Thickness(14),
            Child = grid
        };
    }

    /// <summary>
    /// Binds Command to the view-model property named by commandName. isDefault only picks the
    /// style class, accentButton or androidButton, and Button.IsDefault is left unset.
    /// </summary>
    private static Button Action(string text, string commandName, bool isDefault = false, double minWidth = 92)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = minWidth,
            MinHeight = 34,
            Padding = new Thickness(10, 4)
        };
        button.Classes.Add(isDefault ? "accentButton" : "androidButton");
        button[!Button.CommandProperty] = new Binding(commandName);
        return button;
    }

    /// <summary>
    /// Name gets the star width, and date, size and type get 170, 58 and 118 pixels. Header and
    /// rows both call this, so a change here moves both together.
    /// </summary>
    private static Grid BuildHeaderGrid()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,170,58,118"),
            MinHeight = 34
        };
        return grid;
    }

    /// <summary>
    /// The FuncDataTemplate calls this for each realized item. Cells bind to that item, which is
    /// the row's DataContext, and the 1-pixel vertical margin separates rows.
    /// </summary>
    private static Grid BuildRow()
    {
        var grid = BuildHeaderGrid();
        grid.Margin = new Thickness(0, 1);
        AddCell(grid, nameof(ReportFolderItemViewModel.Name), 0);
        AddCell(grid, nameof(ReportFolderItemViewModel.DateModified), 1);
        AddCell(grid, nameof(ReportFolderItemViewModel.Size), 2);
        AddCell(grid, nameof(ReportFolderItemViewModel.Type), 3);
        return grid;
    }

    /// <summary>
    /// The title is centred on the AppHeaderBrush background, and a long title is cut with an
    /// ellipsis.
    /// </summary>
    private static void AddHeader(Grid grid, string title, int column)
    {
        var host = CreateCellBorder();
        host.Background = Application.Current?.FindResource("AppHeaderBrush") as IBrush;
        host.Child = new TextBlock
        {
            Text = title,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(host, column);
        grid.Children.Add(host);
    }

    /// <summary>
    /// binding is a property path on ReportFolderItemViewModel. Long values are trimmed with an
    /// ellipsis instead of wrapping, so every row keeps the 34-pixel height.
    /// </summary>
    private static void AddCell(Grid grid, string binding, int column)
    {
        var text = new TextBlock
        {
            Classes = { "app-copy" },
            [!TextBlock.TextProperty] = new Binding(binding),
            Margin = new Thickness(8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var host = CreateCellBorder();
        host.Child = text;
        Grid.SetColumn(host, column);
        grid.Children.Add(host);
    }

    /// <summary>
    /// Only the right and bottom edges are drawn, so neighbouring cells share one 1-pixel line. The
    /// table's outer Border supplies the left and top edges.
    /// </summary>
    private static Border CreateCellBorder()
    {
        var host = new Border();
        host.BorderBrush = Application.Current?.FindResource("AppBorderBrush") as IBrush;
        host.BorderThickness = new Thickness(0, 0, 1, 1);
        host.MinHeight = 34;
        return host;
    }

    /// <summary>
    /// The event args are not inspected, so a double-tap anywhere in the list acts on whatever
    /// SelectedItem currently holds.
    /// </summary>
    private void OnListDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (_viewModel.OpenCommand.CanExecute(null))
            _viewModel.OpenCommand.Execute(null);
    }

    private void OnListKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Other keys pass through to the ListBox, for example for arrow navigation.
        if (e.Key != Avalonia.Input.Key.Enter || !_viewModel.OpenCommand.CanExecute(null))
            return;

        _viewModel.OpenCommand.Execute(null);
        // Handled is set only when Open actually runs, so an Enter that cannot open keeps routing.
        e.Handled = true;
    }
}
