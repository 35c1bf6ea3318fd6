/*
 * User control that shows the same view model as the dialog but doesn't handle its close requests.
 */
namespace GalriNor.App.Views;

using Avalonia.Controls;
using GalriNor.App.ViewModels;

public partial class RiverWaterBodyPanel : UserControl
{
    public RiverWaterBodyPanel()
    {
        InitializeComponent();
    }

    public RiverWaterBodyPanel(RiverWaterBodyDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
