/*
 * UserControl holding the colour settings content bound to the given view model. Its public
 * constants record a fixed size of 455 wide by 470 high that other code can read.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ContourColorDialogContent : UserControl
{
    public const double ContentWidth = 455;
    public const double ContentHeight = 470;

    public ContourColorDialogContent()
    {
        InitializeComponent();
    }

    public ContourColorDialogContent(ContourColorDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
