using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using global::GalriNor.App.Helpers;
using global::GalriNor.App.Models;

namespace GalriNor.App.Views
{
/// <summary>
/// Window that shows the thaw view model and closes with its LayerThawDialogResult.
/// </summary>
public class LayerThawDialog : Window
    {
        internal Canvas? HeaderCanvas;
        internal ListBox? LayerList;
        internal Canvas? ContentCanvas;
        internal Button? ConfirmButton;
        internal Button? CancelButton;

        public LayerThawDialog()
        {
            InitializeComponent();
        }

        public LayerThawDialog(global::GalriNor.App.ViewModels.LayerThawDialogViewModel viewModel) : this()
        {
            DataContext = viewModel;
            // The handlers are never removed, so the view model holds this window for as long as
            // it lives.
            viewModel.RequestClose += OnRequestClose;
            viewModel.MessageRequested += OnMessageRequested;
        }

        private void OnMessageRequested(string title, string message)
        {
            var textBlock = new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            // The OK text comes from UiTextHelper so it follows the UI language.
            var okButton = new Button { Content = UiTextHelper.Get("LayerThawDialog.Ok"), Width = 82, HorizontalAlignment = HorizontalAlignment.Right };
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

            // The command closes only the message window, leaving the thaw dialog open.
            okButton.Command = new RelayCommand(_ => messageWindow.Close());
            // Not awaited: the handler returns at once while the message stays modal to this
            // window.
            messageWindow.ShowDialog(this);
        }
        /// <summary>
        /// HeaderCanvas and ContentCanvas both look up "Canvas", so they refer to the same control.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
                AvaloniaXamlLoader.Load(this);
            HeaderCanvas = this.FindControl<Canvas>("Canvas");
            LayerList = this.FindControl<ListBox>("LayerListBox");
            ContentCanvas = this.FindControl<Canvas>("Canvas");
            ConfirmButton = this.FindControl<Button>("OkButton");
            CancelButton = this.FindControl<Button>("CancelButton");
        }

        private void OnRequestClose(LayerThawDialogResult? result)
        {
            Close(result);
        }
    }
}
