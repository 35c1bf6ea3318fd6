/*
 * Embeddable topo point import panel whose code only loads its XAML layout.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ImportTopoPointsPanel : UserControl
{
    public ImportTopoPointsPanel()
    {
        InitializeComponent();
    }
}
