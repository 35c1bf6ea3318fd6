/*
 * Approving-signatory dialog that closes with a boolean result. The view model raises RequestClose
 * with its save decision, and the Cancel button closes with false.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ApprovingSignatoryDialog : Window
{
    public ApprovingSignatoryDialog()
    {
        InitializeComponent();
    }

    public ApprovingSignatoryDialog(ApprovingSignatoryDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
        // Unsubscribing on close stops the view model from keeping and calling into a closed
        // window.
        Closed += (_, _) => viewModel.RequestClose -= OnRequestClose;
    }

    private void OnCancelButtonClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private void OnRequestClose(bool shouldSave)
    {
        Close(shouldSave);
    }
}
