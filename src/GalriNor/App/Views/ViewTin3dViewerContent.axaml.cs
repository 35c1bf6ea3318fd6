/*
 * Hosts the TIN 3D viewer as embeddable content. The scene becomes the data context, and a layer
 * checkbox starts checked only when the scene has items for that layer. Every checkbox change
 * copies all four states onto TinView, and two buttons reset the camera or the zoom and pan.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GalriNor.App.Controls;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Views;

public partial class ViewTin3dViewerContent : UserControl
{
    public const double DesignWidth = 980.0;
    public const double DesignHeight = 680.0;

    public ViewTin3dViewerContent()
    {
        InitializeComponent();
    }

    public ViewTin3dViewerContent(ViewTin3dScene scene) : this()
    {
        DataContext = scene;
        PointsCheckBox.IsChecked = scene.PointCount > 0;
        // Boundaries share the breaklines layer, so a scene with only boundaries still turns it
        // on.
        BreaklinesCheckBox.IsChecked = scene.BreaklineCount > 0 || scene.BoundaryCount > 0;
        ContoursCheckBox.IsChecked = scene.ContourCount > 0;
        SyncLayerState();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        // Escape is marked handled so it stops here, and this control closes nothing itself.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
        }
    }

    private void ResetCamera_Click(object? sender, RoutedEventArgs e)  => TinView.ResetCamera();
    private void ResetZoomAndPan_Click(object? sender, RoutedEventArgs e) => TinView.ResetZoomAndPan();
    private void LayerCheckBox_Changed(object? sender, RoutedEventArgs e) => SyncLayerState();

    private void SyncLayerState()
    {
        // A null (indeterminate) state counts as shown, and only an explicit false hides a layer.
        TinView.ShowTriangles   = !(TrianglesCheckBox.IsChecked   == false);
        TinView.ShowPoints      = !(PointsCheckBox.IsChecked      == false);
        TinView.ShowBreaklines  = !(BreaklinesCheckBox.IsChecked  == false);
        TinView.ShowContours    = !(ContoursCheckBox.IsChecked    == false);
    }
}
