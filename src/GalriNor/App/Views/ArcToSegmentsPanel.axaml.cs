/*
 * Panel view that loads its markup and, when built with an ArcToSegmentsDialogViewModel, uses it
 * as the data context for its bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ArcToSegmentsPanel : UserControl
{
    public ArcToSegmentsPanel()
    {
        InitializeComponent();
    }

    public ArcToSegmentsPanel(ArcToSegmentsDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
