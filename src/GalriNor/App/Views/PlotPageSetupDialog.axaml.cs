/*
 * Code-behind that just loads the page setup view's XAML layout.
 */
using Avalonia.Controls;

namespace GalriNor.App.Views;

public partial class PlotPageSetupDialog : UserControl
{
    public PlotPageSetupDialog()
    {
        InitializeComponent();
    }
}
