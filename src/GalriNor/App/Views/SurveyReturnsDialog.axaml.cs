using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Localization;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class SurveyReturnsDialog : Window
{
    public SurveyReturnsDialog()
    {
        InitializeComponent();
    }

    public SurveyReturnsDialog(SurveyReturnsDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
        Closed += (_, _) => viewModel.RequestClose -= OnRequestClose;
    }

    private void OnRequestClose(SurveyReturnsDialogResult result)
    {
        Close(result);
    }
}
