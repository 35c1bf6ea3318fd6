/*
 * Hostable content bound to the coordinates view model, with a 320 by 200 default size exposed as
 * constants.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class PolyDirCoordinatesDialogContent : UserControl
{
    public const double DefaultWidth = 320.0;
    public const double DefaultHeight = 200.0;

    public PolyDirCoordinatesDialogContent()
    {
        InitializeComponent();
    }

    public PolyDirCoordinatesDialogContent(PolyDirCoordinatesDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
