/*
 * Code-behind for a user control that loads its markup and exposes fixed default width and height
 * constants.
 */
using Avalonia.Controls;

namespace GalriNor.App.Views;

public partial class GeoCalcDialogContent : UserControl {
    public const double DefaultWidth = 660d;
    public const double DefaultHeight = 540d;
    public GeoCalcDialogContent() => InitializeComponent(true);
}
