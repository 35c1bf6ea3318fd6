/*
 * Binds the authority-to-print view model and closes the window when it raises RequestClose,
 * returning the confirmed flag to whoever awaited the dialog as its result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class AuthorityToPrintDialog : Window
{
    public AuthorityToPrintDialog()
    {
        InitializeComponent();
    }

    public AuthorityToPrintDialog(AuthorityToPrintDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += Close;
        Closed += (_, _) => viewModel.RequestClose -= Close;
    }

    private void Close(bool confirmed)
    {
        base.Close(confirmed);
    }
}
