/*
 * Hostable content bound to the start-method view model, with a 320 by 220 default size exposed as
 * constants.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class PolyDirStartMethodDialogContent : UserControl
{
    public const double DefaultWidth = 320.0;
    public const double DefaultHeight = 220.0;

    public PolyDirStartMethodDialogContent()
    {
        InitializeComponent();
    }

    public PolyDirStartMethodDialogContent(PolyDirStartMethodDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
