/*
 * User control that shows the same conformance view model inside another view, with no close
 * handling of its own.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class NarrativeTdComplexConformancePanel : UserControl
{
    public NarrativeTdComplexConformancePanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Unlike the dialog, it does not subscribe to RequestClose, so the host must handle closing.
    /// </summary>
    public NarrativeTdComplexConformancePanel(NarrativeTdComplexConformanceDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
