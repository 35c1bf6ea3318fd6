/*
 * Modal window for the title and technical description view model. When the view model raises
 * RequestClose, the window closes and returns that result.
 */
using Avalonia.Controls;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class TitleTechDescDialog : Window
{
    public TitleTechDescDialog()
    {
        InitializeComponent();
    }

    public TitleTechDescDialog(TitleTechDescDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
        // Detaching on Closed stops the view model's event from keeping a reference to the closed
        // window.
        Closed += (_, _) => viewModel.RequestClose -= OnRequestClose;
    }

    private void OnRequestClose(TitleTechDescDialogResult result)
    {
        Close(result);
    }
}
