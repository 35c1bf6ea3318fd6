/*
 * Window that closes with the view model's GenerateEtdDialogResult as its dialog result whenever
 * the view model raises RequestClose.
 */
using Avalonia.Controls;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class GenerateEtdDialog : Window
{
    public GenerateEtdDialog()
    {
        InitializeComponent();
    }

    public GenerateEtdDialog(GenerateEtdDialogViewModel vm)
        : this()
    {
        DataContext = vm;
        vm.RequestClose += OnRequestClose;
        // Unsubscribing on Closed stops the view model from calling back into a closed window.
        Closed += (_, _) => vm.RequestClose -= OnRequestClose;
    }

    private void OnRequestClose(GenerateEtdDialogResult result) => Close(result);
}
