/*
 * Code-behind that loads this Avalonia panel's markup.
 */
using Avalonia.Controls;

namespace GalriNor.App.Views;

public partial class AdjoiningParcelPanel : UserControl
{
    public AdjoiningParcelPanel()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Through this(), the markup is loaded before the view model is bound.
    /// </summary>
    public AdjoiningParcelPanel(ViewModels.AdjoiningParcelDialogViewModel vm) : this()
    {
        DataContext = vm;
    }
}
