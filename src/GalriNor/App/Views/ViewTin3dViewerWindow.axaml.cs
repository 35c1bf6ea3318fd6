/*
 * Shows the TIN 3D viewer in its own window, titled with the scene's surface label when it has
 * one. A layer checkbox starts checked only for layers the scene has items for, and each change
 * pushes all four states to TinView. Escape closes the window.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Views;

public partial class ViewTin3dViewerWindow : Window
{
    public ViewTin3dViewerWindow()
    {
        InitializeComponent();
    }

    public ViewTin3dViewerWindow(ViewTin3dScene scene) : this()
    {
        DataContext = scene;
        // A blank or whitespace-only label falls back to the plain title without the separator.
        Title = String.IsNullOrWhiteSpace(scene.SurfaceLabel)
            ? "TIN 3D Viewer"
            : $"TIN 3D Viewer  -  {scene.SurfaceLabel}";

        PointsCheckBox.IsChecked = scene.PointCount > 0;
        BreaklinesCheckBox.IsChecked = scene.BreaklineCount > 0 || scene.BoundaryCount > 0;
        ContoursCheckBox.IsChecked = scene.ContourCount > 0;

        SyncLayerState();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    private void ResetCamera_Click(object? sender, RoutedEventArgs e)  => TinView.ResetCamera();
    private void ResetZoomAndPan_Click(object? sender, RoutedEventArgs e) => TinView.ResetZoomAndPan();
    private void LayerCheckBox_Changed(object? sender, RoutedEventArgs e) => SyncLayerState();

    private void SyncLayerState()
    {
        // A null check state shows the layer, and only false hides it.
        TinView.ShowTriangles   = !(TrianglesCheckBox.IsChecked   == false);
        TinView.ShowPoints      = !(PointsCheckBox.IsChecked      == false);
        TinView.ShowBreaklines  = !(BreaklinesCheckBox.IsChecked  == false);
        TinView.ShowContours    = !(ContoursCheckBox.IsChecked    == false);
    }
}
