/*
 * Alignment panel content whose public constants set a fixed width of 420 and height of 800.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GalriNor.App.Views;

public partial class AlignParcelToMonumentsDialogContent : UserControl
{
    public const double PanelWidth = 420;
    public const double PanelHeight = 800;

    public AlignParcelToMonumentsDialogContent()
    {
        InitializeComponent();
    }
}
