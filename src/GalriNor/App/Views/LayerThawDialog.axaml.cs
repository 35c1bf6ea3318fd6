/*
 * Layer-thaw dialog window that turns view-model events into window actions. RequestClose closes
 * the window with the result the view model supplies. MessageRequested opens a small modal message
 * box owned by this window. These handlers are attached only by the constructor that takes a view
 * model, and the parameterless constructor leaves the window unwired.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using global::GalriNor.App.Helpers;
using global::GalriNor.App.Models;

namespace GalriNor.App.Views
{
public partial class LayerThawDialog : Window
    {
        public LayerThawDialog()
        {
            InitializeComponent();
        }

        public LayerThawDialog(global::GalriNor.App.ViewModels.LayerThawDialogViewModel viewModel) : this()
        {
            DataContext = viewModel;
            viewModel.RequestClose += OnRequestClose;
            viewModel.MessageRequested += OnMessageRequested;
        }

        private void OnMessageRequested(string title, string message)
        {
            // Wrapping lets a long message flow over several lines inside the fixed 300-wide
            // window.
            var textBlock = new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            // The OK text comes from Strings so it follows the UI language.
            var okButton = new Button { Content = Strings.Get("LayerThawDialog.Ok"), Width = 82, HorizontalAlignment = HorizontalAlignment.Right };
            var messageWindow = new Window
            {
                Title = title,
                Width = 300,
                Height = 138,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new Border
                {
                    Padding = new Avalonia.Thickness(16),
                    Child = new StackPanel
                    {
                        Spacing = 14,
                        Children =
                        {
                            textBlock,
                            okButton,
                        },
                    },
                },
            };

            // The command is set after the window exists because its lambda captures
            // messageWindow; OK just closes the message box and returns no value.
            okButton.Command = new RelayCommand(_ => messageWindow.Close());
            // ShowDialog makes the message box modal to this dialog and centres it on it. Its task
            // is not awaited, so this handler returns at once.
            messageWindow.ShowDialog(this);
        }

        private void OnRequestClose(LayerThawDialogResult? result)
        {
            // The result, which may be null, goes back to the caller awaiting this dialog.
            Close(result);
        }
    }
}
