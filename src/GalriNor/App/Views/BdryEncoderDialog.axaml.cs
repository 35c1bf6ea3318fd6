/*
 * Hosts the BdryEncoder dialog. The view model's RequestClose closes the window with its result.
 * Enter in a grid cell asks the view model for the next cell, and that cell is then focused.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class BdryEncoderDialog : Window
{
    public BdryEncoderDialog()
    {
        InitializeComponent();
    }

    public BdryEncoderDialog(BdryEncoderDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += Close;
        Closed += (_, _) => viewModel.RequestClose -= Close;
    }

    private void Close(BdryEncoderDialogResult? result)
    {
        base.Close(result);
    }

    private void OnGridCellKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter
            || sender is not TextBox sourceTextBox
            || DataContext is not BdryEncoderDialogViewModel viewModel
            || sourceTextBox.DataContext is not BdryEncoderRow row
            || sourceTextBox.Tag is not string columnKey)
        {
            return;
        }

        // Enter is consumed for any grid cell that passed the checks, even when the view model
        // returns no next cell.
        e.Handled = true;
        var target = viewModel.FocusNextCell(row, columnKey);
        if (target is null)
        {
            return;
        }

        // Focus is deferred at background priority so pending layout finishes first, letting a
        // cell created by FocusNextCell appear in the visual tree.
        Dispatcher.UIThread.Post(() => FocusCell(target), DispatcherPriority.Background);
    }

    private void FocusCell(BdryEncoderCellFocusTarget target)
    {
        // Matches on the row object itself and the exact column key and skips read-only cells;
        // with no match, focus stays where it is.
        var textBox = CellItemsControl
            .GetVisualDescendants()
            .OfType<TextBox>()
            .FirstOrDefault(candidate => ReferenceEquals(candidate.DataContext, target.Row)
                && string.Equals(candidate.Tag as string, target.ColumnKey, StringComparison.Ordinal)
                && !candidate.IsReadOnly);
        if (textBox is null)
        {
            return;
        }

        textBox.Focus();
        // Selecting the text lets typing replace the cell value.
        textBox.SelectAll();
    }
}
