/*
 * A tray dragged with the left mouse button and positioned through a TranslateTransform instead of
 * layout. UpdatePosition asks the anchor layout engine for the point saved under a fixed key,
 * fitted to the current bounds. A drag moves the tray by the pointer's travel, clamped inside
 * those bounds with a 12-unit margin, and releasing the button stores the new offset under the
 * same key.
 */
using Alignment;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace GalriNor.App.Views;

public partial class PolylineSelectionTray : UserControl
{
    private const string TrayPlacementKey = "PolylineSelectionTray";

    private readonly TranslateTransform _trayTransform = new();
    private readonly AnchorLayoutEngine _placementService = new();
    private readonly Thickness _screenMargin = new(12);
    private bool _isDragging;
    private Point _dragStartPoint;
    private double _dragStartX;
    private double _dragStartY;

    public PolylineSelectionTray()
    {
        InitializeComponent();
        // The offsets only shift where the tray is drawn; its layout slot stays where it is.
        RenderTransform = _trayTransform;
    }

    public void UpdatePosition()
    {
        var availableBounds = TryGetPlacementBounds();
        if (availableBounds is null)
        {
            return;
        }

        var restoredPoint = _placementService.ResolvePoint(
            TrayPlacementKey,
            availableBounds.Value,
            Bounds.Size,
            _screenMargin);
        _trayTransform.X = restoredPoint.X;
        _trayTransform.Y = restoredPoint.Y;
    }

    private void HandleHandlePressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(selectionGrid);
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        // The start pointer and offset are kept so each move is computed as a delta from the
        // press; capture keeps move and release events arriving when the pointer leaves the grid.
        _isDragging = true;
        _dragStartPoint = e.GetPosition(GetDragReferenceElement());
        _dragStartX = _trayTransform.X;
        _dragStartY = _trayTransform.Y;
        e.Pointer.Capture(selectionGrid);
        e.Handled = true;
    }

    private void HandleHandleMoved(object? sender, PointerEventArgs e)
    {
        if (!_isDragging)
        {
            return;
        }

        var currentPoint = e.GetPosition(GetDragReferenceElement());
        // Example: an offset of (100, 50) and pointer travel of (+20, -10) gives (120, 40) before
        // clamping.
        var delta = currentPoint - _dragStartPoint;
        var nextPoint = new Point(_dragStartX + delta.X, _dragStartY + delta.Y);
        var availableBounds = TryGetPlacementBounds();
        if (availableBounds is not null)
        {
            nextPoint = _placementService.ClampToBounds(
                nextPoint,
                availableBounds.Value,
                Bounds.Size,
                _screenMargin);
        }
        _trayTransform.X = nextPoint.X;
        _trayTransform.Y = nextPoint.Y;
        e.Handled = true;
    }

    private void HandleHandleReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_isDragging)
        {
            return;
        }

        _isDragging = false;
        e.Pointer.Capture(null);
        var availableBounds = TryGetPlacementBounds();
        if (availableBounds is not null)
        {
            _placementService.Store(
                TrayPlacementKey,
                new Point(_trayTransform.X, _trayTransform.Y),
                availableBounds.Value,
                Bounds.Size,
                _screenMargin);
        }
        e.Handled = true;
    }

    private Visual GetDragReferenceElement()
    {
        // Measuring against the parent rather than the tray keeps pointer positions from shifting
        // as the transform moves the tray.
        return this.GetVisualParent<Visual>() ?? this;
    }

    private Size? TryGetPlacementBounds()
    {
        // Uses the parent's size once it has a positive width and height, otherwise the top
        // level's client size, and returns null when neither exists.
        if (this.GetVisualParent<Control>() is { Bounds.Width: > 0, Bounds.Height: > 0 } parent)
        {
            return parent.Bounds.Size;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        return topLevel is null ? null : topLevel.ClientSize;
    }
}
