using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class UserDefinedPlotScalePanel : UserControl
{
    public const double PanelWidth = 304;
    public const double PanelHeight = 188;

    public UserDefinedPlotScalePanel()
    {
        InitializeComponent();
    }

    public UserDefinedPlotScalePanel(UserDefinedPlotScaleDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
