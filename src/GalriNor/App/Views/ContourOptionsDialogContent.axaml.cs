/*
 * Content control for the contour options, bound to the given view model, with public size
 * constants of 550 wide by 640 high, which is 180 taller than the labels content.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ContourOptionsDialogContent : UserControl
{
    public const double ContentWidth = 550;
    public const double ContentHeight = 640;

    public ContourOptionsDialogContent()
    {
        InitializeComponent();
    }

    public ContourOptionsDialogContent(ContourOptionsDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
