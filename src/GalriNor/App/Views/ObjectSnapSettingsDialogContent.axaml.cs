/*
 * Snap settings panel content; DialogWidth and DialogHeight give fixed sizes for a hosting window.
 */
using Avalonia.Controls;

namespace GalriNor.App.Views;

public partial class ObjectSnapSettingsDialogContent : UserControl
{
    public const double DialogWidth = 376d;
    public const double DialogHeight = 340d;

    public ObjectSnapSettingsDialogContent()
    {
        InitializeComponent();
    }
}
