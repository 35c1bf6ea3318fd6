/*
 * Turns the view model's requests into window actions. One request closes the window with a
 * result. The other opens a multiline editor and commits the text it returns through the view
 * model. Both handlers are subscribed in the constructor and removed when the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;
using System;

namespace GalriNor.App.Views;

public partial class BlockAttributeEditorDialog : Window
{
    public BlockAttributeEditorDialog()
    {
        InitializeComponent();
    }

    public BlockAttributeEditorDialog(BlockAttributeEditorDialogViewModel viewModel)
    {
        InitializeComponent();
        base.DataContext = viewModel;
        viewModel.RequestClose += new Action<BlockAttributeEditorResult?>(OnRequestClose);
        viewModel.RequestMultilineEdit += new Action<BlockAttributeEditorRow>(OnRequestMultilineEdit);
        // A new delegate instance still unsubscribes, because delegates with the same target and
        // method compare equal. After this, a closed window no longer reacts to either request.
        base.Closed += delegate
        {
            viewModel.RequestClose -= new Action<BlockAttributeEditorResult?>(OnRequestClose);
            viewModel.RequestMultilineEdit -= new Action<BlockAttributeEditorRow>(OnRequestMultilineEdit);
        };
    }

    private void OnRequestClose(BlockAttributeEditorResult? result)
    {
        Close(result);
    }

    private async void OnRequestMultilineEdit(BlockAttributeEditorRow row)
    {
        // DataContext is read when the request arrives, so the commit goes to whichever view model
        // is bound at that moment.
        object? dataContext = this.DataContext;
        if (dataContext is BlockAttributeEditorDialogViewModel blockAttributeEditorDialogViewModel && row != null)
        {
            string value = await new BlockAttributeMultilineEditorDialog(row.Tag, row.Value).ShowDialog<string>(this);
            // The multiline editor returns null only on Cancel, so a cancelled edit leaves the
            // value unchanged.
            if (value != null)
            {
                blockAttributeEditorDialogViewModel.SetAndCommitSelectedValue(value);
            }
        }
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        CommandHelpDialogService.ShowCommandHelp(this, global::Localization.StringTable.Il());
    }
}
