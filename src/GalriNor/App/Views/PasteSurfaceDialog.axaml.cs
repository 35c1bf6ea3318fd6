/*
 * Wraps the paste surface view model in a window. The view model's RequestClose closes the window
 * with that result, and Escape and Enter run its cancel and OK commands.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
    /// <summary>
    /// Window variant of the Paste Surface view. Closes with the view model's
    /// result when the view model requests it.
    /// </summary>
    public partial class PasteSurfaceDialog : Window
    {
        public PasteSurfaceDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Unsubscribing on Closed stops the view model's event from keeping this window
        /// referenced.
        /// </summary>
        public PasteSurfaceDialog(PasteSurfaceDialogViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            vm.RequestClose += OnRequestClose;
            Closed += (_, _) => vm.RequestClose -= OnRequestClose;
        }

        private void OnRequestClose(PasteSurfaceDialogResult result)
        {
            Close(result);
        }

        // Escape = cancel, Enter = submit.
        private void Window_KeyDown(object? sender, KeyEventArgs e)
        {
            // Keys do nothing when the parameterless constructor left no view model as data
            // context.
            if (DataContext is not PasteSurfaceDialogViewModel vm) return;

            if (e.Key == Key.Escape)
            {
                vm.CancelCommand.Execute(null);
                // Marked handled so the key goes no further once the command has run.
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Enter)
            {
                vm.OkCommand.Execute(null);
                e.Handled = true;
            }
        }
    }
}
