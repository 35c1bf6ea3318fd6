/*
 * Loads its markup only and has no logic of its own in code-behind.
 */
using Avalonia.Controls;

namespace GalriNor.App.Views;

public partial class ParcelCalculatorPanel : UserControl
{
    public ParcelCalculatorPanel()
    {
        InitializeComponent();
    }
}
