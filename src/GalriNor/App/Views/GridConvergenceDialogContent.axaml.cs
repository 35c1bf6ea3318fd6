/*
 * A user control that takes the grid convergence view model as its data context and exposes a
 * preferred size of 620 by 530.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class GridConvergenceDialogContent : UserControl
{
    public const double PreferredWidth = 620;
    public const double PreferredHeight = 530;

    public GridConvergenceDialogContent()
    {
        InitializeComponent();
    }

    public GridConvergenceDialogContent(GridConvergenceDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
