/*
 * Shows a TIN section's surface list and lets a tapped row's color and layer/style be edited. A
 * tap reads the list's selected row and, when the control sits inside a Window, opens a small
 * code-built modal owned by that window whose OK button passes the typed values to ApplyRowStyle.
 * With no Window host, the row's current values are reapplied as they are. The modal's grid cells
 * are assigned by child index after construction, so the order of the grid's children matters.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class TinSectionDialogContent : UserControl
{
    public const double DesignWidth = 930;
    public const double DesignHeight = 692;

    public TinSectionDialogContent()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Sets the view model as data context after the chained constructor has loaded the markup.
    /// </summary>
    public TinSectionDialogContent(TinSectionDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }

    private void OnSurfaceRowClick(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (DataContext is not TinSectionDialogViewModel viewModel || sender is not ListBox listBox)
        {
            return;
        }

        // Acts on the list's selection, not on the tapped element, so a tap with nothing selected
        // does nothing.
        if (listBox.SelectedItem is not TinSectionSurfaceRowViewModel row)
        {
            return;
        }

        if (TopLevel.GetTopLevel(this) is Window hostWindow)
        {
            // Not awaited, so the tap handler returns while the modal stays open.
            _ = ShowEditAttributesDialogAsync(hostWindow, viewModel, row);
            return;
        }

        // Without a Window host, the row's own color and style are passed back unchanged.
        viewModel.ApplyRowStyle(row, row.DisplayColor, row.LineStyle);
    }

    private static async System.Threading.Tasks.Task ShowEditAttributesDialogAsync(Window hostWindow, TinSectionDialogViewModel viewModel, TinSectionSurfaceRowViewModel row)
    {
        var textColor = new TextBox { Text = row.DisplayColor, Width = 210 };
        var lineStyle = new TextBox { Text = row.LineStyle, Width = 210 };
        var okButton = new Button { Content = "OK", Width = 90 };
        var cancelButton = new Button { Content = "Cancel", Width = 90 };
        var dialog = new Window
        {
            Title = "TIN Section Attributes",
            Width = 360,
            Height = 190,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Grid
            {
                Margin = new Thickness(14),
                RowDefinitions =
                [
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(new GridLength(1, GridUnitType.Star)),
                    new RowDefinition(GridLength.Auto)
                ],
                ColumnDefinitions =
                [
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                ],
                RowSpacing = 8,
                ColumnSpacing = 10,
                Children =
                {
                    new TextBlock { Text = "Color", VerticalAlignment = VerticalAlignment.Center },
                    textColor,
                    new TextBlock { Text = "Layer / Style", VerticalAlignment = VerticalAlignment.Center },
                    lineStyle,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { okButton, cancelButton }
                    }
                }
            }
        };

        // The children are, in order: color label, color box, layer label, layer box and button
        // panel. All start in cell (0,0). These calls place them as two rows of label and box,
        // with the buttons in row 3 across both columns, below the star row that takes the spare
        // height.
        Grid.SetColumn(textColor, 1);
        Grid.SetRow(((Grid)dialog.Content!).Children[2], 1);
        Grid.SetRow(lineStyle, 1);
        Grid.SetColumn(lineStyle, 1);
        Grid.SetRow(((Grid)dialog.Content!).Children[4], 3);
        Grid.SetColumnSpan(((Grid)dialog.Content!).Children[4], 2);

        var buttonsPanel = (StackPanel)((Grid)dialog.Content!).Children[4];
        if (buttonsPanel.Children[0] is Button okBtn)
        {
            okBtn.Click += (_, _) =>
            {
                // Null text becomes an empty string before the style is applied. Cancel, or
                // closing the window, leaves the row untouched.
                viewModel.ApplyRowStyle(row, textColor.Text ?? string.Empty, lineStyle.Text ?? string.Empty);
                dialog.Close();
            };
        }

        if (buttonsPanel.Children[1] is Button cancelBtn)
        {
            cancelBtn.Click += (_, _) => dialog.Close();
        }

        await dialog.ShowDialog(hostWindow);
    }
}
