/*
 * Code-behind for the splash control; it only loads its markup.
 */
using Avalonia.Controls;

namespace GalriNor.App.Views;

public partial class SplashView : UserControl
{
    public SplashView()
    {
        InitializeComponent();
    }
}
