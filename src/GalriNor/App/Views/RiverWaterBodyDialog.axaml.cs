/*
 * Window that shows a river water body dialog view model.
 */
namespace GalriNor.App.Views;

using Avalonia.Controls;
using GalriNor.App.ViewModels;

public partial class RiverWaterBodyDialog : Window
{
    public RiverWaterBodyDialog()
    {
        InitializeComponent();
    }

    public RiverWaterBodyDialog(RiverWaterBodyDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        // A close request from the view model closes this window and hands its result to the
        // ShowDialog caller.
        viewModel.RequestClose += result => Close(result);
    }
}
