/*
 * Moves keyboard focus between editable cells when Enter is pressed. The key handler asks the view
 * model which cell should come next, then finds that cell's TextBox inside CellsHost and focuses
 * it. Each cell TextBox is identified by two values: its DataContext, which holds the row, and its
 * Tag, which holds the column key.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalriNor.App.ViewModels;
using System;
using System.Linq;

namespace GalriNor.App.Views;

public partial class BdryEncoderDialogContent : UserControl
{
    public const double CanvasWidth = 1268d;
    public const double CanvasHeight = 662d;

    public BdryEncoderDialogContent()
    {
        InitializeComponent();
    }

    public BdryEncoderDialogContent(BdryEncoderDialogViewModel viewModel)
        : this()
    {
        base.DataContext = viewModel;
    }

    private void OnCellKeyDown(object sender, KeyEventArgs e)
    {
        // The handler acts only on Enter, from a TextBox bound to a BdryEncoderRow, whose Tag is a
        // string column key, while the control's DataContext is the dialog view model.
        if (e.Key != Key.Enter || sender is not TextBox textBox || (base.DataContext as BdryEncoderDialogViewModel) is not BdryEncoderDialogViewModel bdryEncoderDialogViewModel || textBox.DataContext is not BdryEncoderRow row || textBox.Tag is not string str)
        {
            return;
        }
        // The key is marked handled before the next cell is looked up, so the TextBox does not
        // also process Enter.
        e.Handled = true;
        BdryEncoderCellFocusTarget bdryEncoderCellFocusTarget = bdryEncoderDialogViewModel.FocusNextCell(row, str);
        if (bdryEncoderCellFocusTarget == null)
        {
            return;
        }
        // Focusing is queued at Background priority, so it runs after work already queued at
        // higher priorities.
        Dispatcher.UIThread.Post(delegate
        {
            this.FocusCell(bdryEncoderCellFocusTarget);
        }, DispatcherPriority.Background);
    }

    private void FocusCell(BdryEncoderCellFocusTarget target)
    {
        // A cell matches only if its DataContext is the same row object, its Tag equals the column
        // key by ordinal comparison, and it is not read-only.
        TextBox textBox = CellsHost.GetVisualDescendants().OfType<TextBox>().FirstOrDefault((TextBox candidate) => ReferenceEquals(candidate.DataContext, target.Row) && string.Equals(candidate.Tag as string, target.ColumnKey, StringComparison.Ordinal) && !candidate.IsReadOnly);
        if (textBox != null)
        {
            textBox.Focus();
            textBox.SelectAll();
        }
    }
}
