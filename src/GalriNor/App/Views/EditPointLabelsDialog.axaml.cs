/*
 * Hosts the point-labels view model in a modal window that closes with the boolean the view model
 * raises through RequestClose; the handler is removed on Closed.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class EditPointLabelsDialog : Window
{
    public EditPointLabelsDialog()
    {
        InitializeComponent();
    }

    public EditPointLabelsDialog(EditPointLabelsDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;

        viewModel.RequestClose += OnRequestClose;
        Closed += (_, _) => viewModel.RequestClose -= OnRequestClose;
    }

    private void OnRequestClose(bool result)
    {
        Close(result);
    }
}
