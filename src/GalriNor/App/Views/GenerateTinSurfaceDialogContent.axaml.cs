/*
 * Content-only form of the TIN surface dialog. It takes the view model as its DataContext and
 * exposes a default size of 520 by 400 for its host.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace GalriNor.App.Views;

public partial class GenerateTinSurfaceDialogContent : UserControl
{
    public const double DefaultWidth = 520;
    public const double DefaultHeight = 400;

    public GenerateTinSurfaceDialogContent()
    {
        InitializeComponent();
    }

    public GenerateTinSurfaceDialogContent(GalriNor.App.ViewModels.GenerateTinSurfaceDialogViewModel vm)
        : this()
    {
        DataContext = vm;
    }
}
