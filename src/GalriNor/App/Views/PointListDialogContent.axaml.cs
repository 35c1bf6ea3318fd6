/*
 * Hostable content for the point list view model; DefaultWidth and DefaultHeight give its 860 by
 * 560 size as constants.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class PointListDialogContent : UserControl
{
    public const double DefaultWidth = 860.0;
    public const double DefaultHeight = 560.0;

    public PointListDialogContent()
    {
        InitializeComponent();
    }

    public PointListDialogContent(PointListDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
