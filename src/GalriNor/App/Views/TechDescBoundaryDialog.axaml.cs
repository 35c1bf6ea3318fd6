using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Localization;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class TechDescBoundaryDialog : Window
{
    public TechDescBoundaryDialog()
    {
        InitializeComponent();
    }

    public TechDescBoundaryDialog(TechDescBoundaryDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
        Closed += (_, _) => viewModel.RequestClose -= OnRequestClose;
    }

    private void OnRequestClose(TechDescBoundaryDialogResult result)
    {
        Close(result);
    }
}
