/*
 * Binds the lot-info view model type to a user control and publishes its preferred width and
 * height as constants for whatever container sizes it.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class EditLotInfoDialogContent : UserControl
{
    public const double DefaultWidth = 392;
    public const double DefaultHeight = 274;

    public EditLotInfoDialogContent()
    {
        InitializeComponent();
    }

    public EditLotInfoDialogContent(EditLotInfoDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
