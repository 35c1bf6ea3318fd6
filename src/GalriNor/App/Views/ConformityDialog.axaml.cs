/*
 * Window that binds its view model and closes with whatever ConformityDialogResult the view model
 * raises through RequestClose.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;
using GalriNor.App.Models;

namespace GalriNor.App.Views;

public partial class ConformityDialog : Window
{
    public ConformityDialog()
    {
        InitializeComponent();
    }

    public ConformityDialog(ConformityDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    private void OnRequestClose(ConformityDialogResult result)
    {
        // Passing the result to Close hands it to the ShowDialog caller as the dialog's result.
        Close(result);
    }
}
