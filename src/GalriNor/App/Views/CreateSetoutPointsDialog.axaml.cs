/*
 * Shows a CreateSetoutPointsDialogViewModel and closes when the view model raises RequestClose,
 * passing its CreateSetoutPointsDialogResult to Close as the dialog result; the parameterless
 * constructor leaves DataContext unset.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// Window wrapper hosting a <see cref="CreateSetoutPointsDialogViewModel"/>.
/// </summary>
public partial class CreateSetoutPointsDialog : Window
{
    public CreateSetoutPointsDialog()
    {
        InitializeComponent();
    }

    public CreateSetoutPointsDialog(CreateSetoutPointsDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += ViewModel_OnRequestClose;
    }

    private void ViewModel_OnRequestClose(Models.Survey.CreateSetoutPointsDialogResult result)
    {
        Close(result);
    }
}
