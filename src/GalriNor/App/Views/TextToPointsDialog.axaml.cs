/*
 * Hosts a text-to-points view model. When the model asks to close, the window closes and its
 * result becomes the dialog's return value.
 */
using Avalonia.Controls;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class TextToPointsDialog : Window
{
    public TextToPointsDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to the parameterless constructor builds the controls before the DataContext is set.
    /// </summary>
    public TextToPointsDialog(TextToPointsDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    private void OnRequestClose(TextToPointsDialogResult? result)
    {
        Close(result);
    }
}
