/*
 * Shows the boundary-vertex mode view model as an embeddable control. It has no close wiring, so
 * the host decides when it goes away.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ModifyBoundaryVertexModePanel : UserControl
{
    public ModifyBoundaryVertexModePanel()
    {
        InitializeComponent();
    }

    public ModifyBoundaryVertexModePanel(ModifyBoundaryVertexModeDialogViewModel vm) : this()
    {
        DataContext = vm;
    }
}
