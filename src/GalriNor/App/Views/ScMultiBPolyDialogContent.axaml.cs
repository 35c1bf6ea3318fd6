using Avalonia.Controls;

namespace GalriNor.App.Views;

public partial class ScMultiBPolyDialogContent : UserControl
{
    /// <summary>
    /// These match the fixed Width and the minimum height in the markup, so keep the two in step.
    /// </summary>
    public const double PanelWidth = 364;
    public const double PanelHeight = 226;

    public ScMultiBPolyDialogContent()
    {
        InitializeComponent();
    }

    public ScMultiBPolyDialogContent(GalriNor.App.ViewModels.ScMultiBPolyDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
