using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class TableClaimantDialog : Window
{
    public TableClaimantDialog()
    {
        InitializeComponent();
    }

    public TableClaimantDialog(TableClaimantDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    private void OnRequestClose(TableClaimantDialogResult result)
    {
        Close(result);
    }
}
