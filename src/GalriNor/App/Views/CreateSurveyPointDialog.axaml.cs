/*
 * Shows a CreateSurveyPointDialogViewModel and closes when it raises RequestClose, returning the
 * CreateSurveyPointDialogResult from Close. The parameterless constructor sets no DataContext and
 * subscribes to nothing.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class CreateSurveyPointDialog : Window
{
    public CreateSurveyPointDialog()
    {
        InitializeComponent();
    }

    public CreateSurveyPointDialog(CreateSurveyPointDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += ViewModel_OnRequestClose;
    }

    private void ViewModel_OnRequestClose(CreateSurveyPointDialogResult result)
    {
        Close(result);
    }
}
