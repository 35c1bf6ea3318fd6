/*
 * A window for the break-line view model that closes with the view model's result. It also shows a
 * small modal message whenever validation fails. Both subscriptions are removed when the window
 * closes, so a view model that outlives it does not keep calling into it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class CreateBreakLineDialog : Window
{
    public CreateBreakLineDialog()
    {
        InitializeComponent();
    }

    public CreateBreakLineDialog(CreateBreakLineDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
        viewModel.ValidationFailed += OnValidationFailed;
        Closed += (s, e) =>
        {
            viewModel.RequestClose -= OnRequestClose;
            viewModel.ValidationFailed -= OnValidationFailed;
        };
    }

    private void OnRequestClose(CreateBreakLineDialogResult result)
    {
        Close(result);
    }

    private void OnValidationFailed(string message)
    {
        // The message window is built in code, with a star-sized text row above an auto-sized row
        // for the button.
        var msgWindow = new Window
        {
            Title = "Oops that's not right",
            Width = 360,
            Height = 150,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Grid
            {
                Margin = new Avalonia.Thickness(16),
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto)
                },
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new Button { Content = "OK", Width = 90, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right }
                }
            }
        };
        // The collection initializer adds children in order, so index 1 is the button. Children
        // default to row 0, so the button is moved to row 1 here and given its click handler.
        if (msgWindow.Content is Grid grid && grid.Children[1] is Button okButton)
        {
            Grid.SetRow(okButton, 1);
            okButton.Click += (s, e) => msgWindow.Close();
        }
        // The returned task is not awaited, so this method returns at once while the message stays
        // modal over this dialog.
        msgWindow.ShowDialog(this);
    }
}
