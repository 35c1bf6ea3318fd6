/*
 * Code-behind for the object properties panel. Text boxes bound to ObjectPropertyRow items commit
 * their edit when they lose focus or on Enter, and revert it on Escape. The quick-select button
 * asks the window view model for a request, shows a dialog for it and passes any result back
 * through ApplyQuickSelect. The dialog is shown by the ShowQuickSelectAsync delegate when a host
 * has set it; otherwise a modal QuickSelectDialog owned by the enclosing window is used.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GalriNor.App.Models.Properties;
using GalriNor.App.ViewModels;
using System;
using System.Threading.Tasks;

namespace GalriNor.App.Views;

public partial class ObjectPropertiesContent : UserControl
{
    /// <summary>
    /// Optional host hook. When it is null, QuickSelectButton_OnClick falls back to
    /// ShowQuickSelectInternalAsync.
    /// </summary>
    public Func<QuickSelectDialogViewModel, Task<QuickSelectDialogResult?>>? ShowQuickSelectAsync { get; set; }

    public ObjectPropertiesContent()
    {
        InitializeComponent();
    }

    private void AttributeValueTextBox_OnLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox { DataContext: ObjectPropertyRow row })
        {
            row.TryCommitEdit();
        }
    }

    private void AttributeValueTextBox_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox { DataContext: ObjectPropertyRow row })
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            row.RevertEditableValue();
            e.Handled = true;
            // Moves keyboard focus from the text box onto this control once the edit has been
            // reverted.
            Focus();
            return;
        }

        if (e.Key == Key.Enter)
        {
            row.TryCommitEdit();
            e.Handled = true;
            Focus();
        }
    }

    private async void QuickSelectButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ObjectPropertiesWindowViewModel viewModel)
        {
            return;
        }

        var request = viewModel.CreateQuickSelectViewModel();
        if (request is null)
        {
            return;
        }

        // When the host delegate is set it replaces the built-in dialog entirely. A null result
        // from either path counts as cancelled, and nothing is applied.
        var result = ShowQuickSelectAsync is not null
            ? await ShowQuickSelectAsync(request)
            : await ShowQuickSelectInternalAsync(request);

        if (result is not null)
        {
            viewModel.ApplyQuickSelect(result);
        }
    }

    private async Task<QuickSelectDialogResult?> ShowQuickSelectInternalAsync(QuickSelectDialogViewModel request)
    {
        // Only a Window can own a modal dialog, so if the control is not inside a Window no dialog
        // is shown and null is returned.
        var topLevel = TopLevel.GetTopLevel(this) as Window;
        if (topLevel is null)
        {
            return null;
        }

        var dialog = new QuickSelectDialog(request);
        return await dialog.ShowDialog<QuickSelectDialogResult?>(topLevel);
    }
}
