using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Localization;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class TechDescBoundaryPanel : UserControl
{
    public TechDescBoundaryPanel()
    {
        InitializeComponent();
    }

    public TechDescBoundaryPanel(TechDescBoundaryDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
