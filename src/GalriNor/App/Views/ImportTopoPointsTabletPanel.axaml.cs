/*
 * Tablet layout of the topo point import panel; its code only loads the XAML.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ImportTopoPointsTabletPanel : UserControl
{
    public ImportTopoPointsTabletPanel()
    {
        InitializeComponent();
    }
}
