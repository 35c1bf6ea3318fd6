/*
 * User control whose second constructor binds the given view model as its data context; PanelWidth
 * and PanelHeight give fixed dimensions to code.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ScaleBlocksPanel : UserControl
{
    public const double PanelWidth = 400;
    public const double PanelHeight = 352;

    public ScaleBlocksPanel()
    {
        InitializeComponent();
    }

    public ScaleBlocksPanel(ScaleBlocksDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
