/*
 * Window for TIN surface generation. It closes with the view model's result on RequestClose and,
 * on ValidationFailed, shows a small modal message window over itself. That message window is
 * built in code, with a wrapping text row and an OK button row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App.Localization;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class GenerateTinSurfaceDialog : Window
{
    public GenerateTinSurfaceDialog()
    {
        InitializeComponent();
    }

    public GenerateTinSurfaceDialog(GenerateTinSurfaceDialogViewModel vm)
        : this()
    {
        DataContext = vm;
        vm.RequestClose += OnRequestClose;
        vm.ValidationFailed += OnValidationFailed;
    }

    private void ShowMessageDialog(string title, string message)
    {
        // Fixed 360 by 150 window that cannot be resized and is centered on this dialog. The
        // message wraps within the star row so that long text stays inside the window's width.
        var validationDialog = new Window
        {
            Title = title,
            Width = 360,
            Height = 150,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Grid
            {
                Margin = new Thickness(16),
                RowDefinitions = new RowDefinitions("*, Auto"),
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                    new Button
                    {
                        Content = AppLocalizations.CommonOk,
                        Width = 90,
                        HorizontalAlignment = HorizontalAlignment.Right
                    }
                }
            }
        };

        // The OK button is found again in the content tree so it can be placed in row 1 and its
        // click wired. The check matches the Grid built just above, so it succeeds for this tree.
        if (validationDialog.Content is Grid contentGrid
            && contentGrid.Children.Count == 2
            && contentGrid.Children[1] is Button okButton)
        {
            Grid.SetRow(okButton, 1);
            okButton.Click += (_, _) => validationDialog.Close();
        }

        // ShowDialog makes the message modal to this dialog. Its task is not awaited, so
        // OnValidationFailed returns while the message is still open.
        validationDialog.ShowDialog(this);
    }

    private void OnRequestClose(GenerateTinSurfaceDialogResult result)
    {
        Close(result);
    }

    private void OnValidationFailed(string message)
    {
        ShowMessageDialog("Validation Error", message);
    }
}
