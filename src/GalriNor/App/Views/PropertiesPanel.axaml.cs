/*
 * Panel code-behind for editing properties. Edit boxes commit a row's value on focus loss or Enter
 * and revert it on Escape. A button opens a quick-select dialog, and the panel's view model
 * applies the dialog's result.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GalriNor.App.Models.Properties;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
    public partial class PropertiesPanel : UserControl
    {
        public PropertiesPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Acts only when the box is bound to an ObjectPropertyRow; other senders are ignored.
        /// </summary>
        private void OnEditBoxLostFocus(object? sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb && tb.DataContext is ObjectPropertyRow row)
                row.TryCommitEdit();
        }

        private void OnEditBoxKeyDown(object? sender, KeyEventArgs e)
        {
            if (sender is not TextBox tb) return;
            if (tb.DataContext is not ObjectPropertyRow row) return;

            if (e.Key == Key.Enter)
            {
                row.TryCommitEdit();
                // Marking the key handled keeps it from reaching parent controls, and refocusing
                // keeps editing in the box.
                e.Handled = true;
                tb.Focus();
            }
            else if (e.Key == Key.Escape)
            {
                row.RevertEditableValue();
                e.Handled = true;
                tb.Focus();
            }
        }

        /// <summary>
        /// async void is the form an event handler needs when it awaits the modal dialog.
        /// </summary>
        private async void OnQuickSelectClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not PropertiesPanelViewModel vm) return;
            var dlg = vm.CreateQuickSelect();
            // A null dialog view model means there is nothing to offer, so no window opens.
            if (dlg is null) return;
            var owner = TopLevel.GetTopLevel(this) as Window;
            // ShowDialog needs an owner window, so without one the dialog is skipped.
            if (owner is null) return;
            var result = await new Views.QuickSelectDialog(dlg).ShowDialog<QuickSelectDialogResult?>(owner);
            // A null result, such as closing without choosing, leaves the selection unchanged.
            if (result is not null) vm.ApplyQuickSelect(result);
        }
    }
}
