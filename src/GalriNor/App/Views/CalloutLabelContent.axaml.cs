/*
 * Loads this control's Avalonia markup when constructed and publishes fixed design width and
 * height constants.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class CalloutLabelContent : UserControl
{
    public const double DesignWidth = 540;
    public const double DesignHeight = 458;

    public CalloutLabelContent()
    {
        InitializeComponent();
    }
}
