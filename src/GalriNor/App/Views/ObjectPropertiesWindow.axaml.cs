/*
 * Window shell for object properties that only loads its XAML layout.
 */
using Avalonia.Controls;

namespace GalriNor.App.Views;

public partial class ObjectPropertiesWindow : Window
{
    public ObjectPropertiesWindow()
    {
        InitializeComponent();
    }
}
