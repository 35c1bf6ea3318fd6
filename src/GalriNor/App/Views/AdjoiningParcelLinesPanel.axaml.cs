/*
 * Avalonia panel code-behind; its markup loads on construction.
 */
using Avalonia.Controls;

namespace GalriNor.App.Views;

public partial class AdjoiningParcelLinesPanel : UserControl
{
    public AdjoiningParcelLinesPanel()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() loads the markup before DataContext is set.
    /// </summary>
    public AdjoiningParcelLinesPanel(ViewModels.AdjoiningParcelLinesDialogViewModel vm) : this()
    {
        DataContext = vm;
    }
}
