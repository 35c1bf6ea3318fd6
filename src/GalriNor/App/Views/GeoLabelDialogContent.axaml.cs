/*
 * Loads a markup-defined user control and exposes default width and height constants.
 */
using Avalonia.Controls;

namespace GalriNor.App.Views;

public partial class GeoLabelDialogContent : UserControl
{
    public const double DefaultWidth = 720;
    public const double DefaultHeight = 440;

    public GeoLabelDialogContent()
    {
        InitializeComponent();
    }
}
