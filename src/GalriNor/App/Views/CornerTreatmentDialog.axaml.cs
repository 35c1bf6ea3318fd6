/*
 * A window that takes a corner-treatment view model and closes with the result object the view
 * model raises.
 */
using Avalonia.Controls;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// Interaction logic for CornerTreatmentDialog.axaml
/// </summary>
public partial class CornerTreatmentDialog : Window
{
    public CornerTreatmentDialog()
    {
        InitializeComponent();
    }

    public CornerTreatmentDialog(CornerTreatmentDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    /// <summary>
    /// The result becomes the value returned to the code that awaited ShowDialog.
    /// </summary>
    private void OnRequestClose(CornerTreatmentDialogResult result)
    {
        Close(result);
    }
}
