/*
 * Panel view that loads its markup and, when given a
 * LotReportComplexResultantViewerDialogViewModel, uses it as the data context; it also publishes
 * fixed design width and height constants.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class BalanceResultantAreasPanel : UserControl
{
    public const double DesignWidth = 975;
    public const double DesignHeight = 645;
    public BalanceResultantAreasPanel()
    {
        InitializeComponent();
    }

    public BalanceResultantAreasPanel(LotReportComplexResultantViewerDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
