/*
 * Hosts the section dialog and connects its view model to window-only actions. The constructor
 * hands the view model a delegate for opening the cross-section settings dialog and subscribes to
 * its close and message events, then undoes all three once the window closes. A double tap on a
 * surface row builds a small color and line style editor in code, and OK writes the typed values
 * back through the view model. Message popups are likewise built in code, each with a single OK
 * button.
 */
using Avalonia.Controls;
using Avalonia.Input;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class TinSectionDialog : Window
{
    public TinSectionDialog()
    {
        InitializeComponent();
    }

    public TinSectionDialog(TinSectionDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        // The view model cannot open windows itself, so it calls this delegate and gets back the
        // settings dialog's bool result.
        viewModel.ShowCrossSectionSettingsAsync = ShowCrossSectionSettingsAsync;
        viewModel.RequestClose += CloseDialog;
        viewModel.MessageRequested += ShowDialogMessage;

        Closed += (_, _) =>
        {
            // After closing, a request from the view model gets false at once, with no dialog
            // owned by this closed window.
            viewModel.ShowCrossSectionSettingsAsync = _ => Task.FromResult(false);
            viewModel.RequestClose -= CloseDialog;
            viewModel.MessageRequested -= ShowDialogMessage;
        };
    }

    private void CloseDialog(TinSectionDialogResult result)
    {
        // The result becomes the value of the caller's ShowDialog call on this window.
        Close(result);
    }

    private void OnLineColorListDoubleTapped(object? sender, TappedEventArgs e)
    {
        // A double tap on empty space, or with no row selected, does nothing.
        if (DataContext is not TinSectionDialogViewModel viewModel ||
            sender is not ListBox listBox ||
            listBox.SelectedItem is not TinSectionSurfaceRowViewModel row)
        {
            return;
        }

        // Tapped handlers are synchronous, so the editor task is discarded and the handler returns
        // at once.
        _ = ShowLineStyleEditorAsync(viewModel, row);
    }

    private async Task<bool> ShowCrossSectionSettingsAsync(CrossSectionSettingsDialogViewModel viewModel)
    {
        var dialog = new CrossSectionSettingsDialog(viewModel);
        // Closing the settings dialog without a result yields false.
        return await dialog.ShowDialog<bool>(this);
    }

    private async Task ShowLineStyleEditorAsync(
        TinSectionDialogViewModel viewModel,
        TinSectionSurfaceRowViewModel row)
    {
        // Both boxes start from the row's current values, so OK with no edits writes back the same
        // text.
        var colorTextBox = new TextBox
        {
            Text = row.DisplayColor,
            Width = 210,
        };
        var lineStyleTextBox = new TextBox
        {
            Text = row.LineStyle,
            Width = 210,
        };

        var dialog = new Window
        {
            Title = FormCalcResources.TinSectionLineStyleDialogTitle(),
            Width = 360,
            Height = 190,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Grid
            {
                Margin = new Avalonia.Thickness(14),
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                RowSpacing = 8,
                ColumnSpacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        Text = FormCalcResources.TinSectionDialogColorLabel(),
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    },
                    colorTextBox,

                    new TextBlock
                    {
                        Text = FormCalcResources.TinSectionDialogLineStyleLabel(),
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    },
                    lineStyleTextBox,

                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 8,
                        Children =
                        {
                            new Button
                            {
                                Content = FormCalcResources.OkButton(),
                                Width = 90,
                            },
                            new Button
                            {
                                Content = FormCalcResources.CancelButton(),
                                Width = 90,
                            },
                        },
                    },
                },
            },
        };

        // Every child starts in row 0, column 0; these calls place them. Children are 0 color
        // label, 1 color box, 2 line style label, 3 line style box, 4 button panel.
        if (dialog.Content is Grid grid)
        {
            Grid.SetColumn(colorTextBox, 1);
            Grid.SetRow(grid.Children[2], 1);
            Grid.SetRow(lineStyleTextBox, 1);
            Grid.SetColumn(lineStyleTextBox, 1);
            // Row 3 is the last Auto row; the star row 2 takes the spare height and pushes the
            // buttons to the bottom.
            Grid.SetRow(grid.Children[4], 3);
            Grid.SetColumnSpan(grid.Children[4], 2);

            if (grid.Children[4] is StackPanel buttonPanel)
            {
                if (buttonPanel.Children[0] is Button okButton)
                {
                    okButton.Click += (_, _) =>
                    {
                        // Null Text is passed as an empty string; the dialog closes only after the
                        // view model applies the style.
                        viewModel.ApplyRowStyle(
                            row,
                            colorTextBox.Text ?? string.Empty,
                            lineStyleTextBox.Text ?? string.Empty);
                        dialog.Close();
                    };
                }

                if (buttonPanel.Children[1] is Button cancelButton)
                {
                    // Cancel closes without calling the view model, so the row keeps its style.
                    cancelButton.Click += (_, _) => dialog.Close();
                }
            }
        }

        await dialog.ShowDialog(this);
    }

    private void ShowDialogMessage(string title, string message)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            Height = 170,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Grid
            {
                Margin = new Avalonia.Thickness(16),
                RowDefinitions = new RowDefinitions("*,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        Text = message,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    },
                    new Button
                    {
                        Content = FormCalcResources.OkButton(),
                        Width = 90,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    },
                },
            },
        };

        // Row 1 is the Auto row under the star text row, so the button sits at the bottom with the
        // message above.
        if (dialog.Content is Grid grid && grid.Children[1] is Button okButton)
        {
            Grid.SetRow(okButton, 1);
            okButton.Click += (_, _) => dialog.Close();
        }

        // The popup is modal to this window, but this method returns without waiting for it to
        // close.
        dialog.ShowDialog(this);
    }
}
