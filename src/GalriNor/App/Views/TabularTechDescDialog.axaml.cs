using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Localization;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class TabularTechDescDialog : Window
{
    public TabularTechDescDialog()
    {
        InitializeComponent();
    }

    public TabularTechDescDialog(TabularTechDescDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
        Closed += (_, _) => viewModel.RequestClose -= OnRequestClose;
    }

    private void OnRequestClose(TabularTechDescDialogResult result)
    {
        Close(result);
    }
}
