/*
 * Shows the drawing-units view model in a window and closes with whatever settings, or null, the
 * view model hands to RequestClose.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class DrawingUnitsDialog : Window
{
    public DrawingUnitsDialog()
    {
        InitializeComponent();
    }

    public DrawingUnitsDialog(DrawingUnitsDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnViewModelRequestClose;
        // Detaching on Closed drops the view model's reference to this closed window.
        Closed += (_, _) => viewModel.RequestClose -= OnViewModelRequestClose;
    }

    private void OnViewModelRequestClose(GalriNor.App.CAD.Models.CadDrawingUnitsSettings? result)
    {
        Close(result);
    }
}
