/*
 * Code-behind that only loads the control's XAML layout; no logic lives here.
 */
using Avalonia.Controls;

namespace GalriNor.App.Views;

public partial class PlotDialog : UserControl
{
    public PlotDialog()
    {
        InitializeComponent();
    }
}
