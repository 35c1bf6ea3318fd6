using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Localization;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class SurveyReturnsPanel : UserControl
{
    public SurveyReturnsPanel()
    {
        InitializeComponent();
    }

    public SurveyReturnsPanel(SurveyReturnsDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
