/*
 * Wraps one frame of the CAD editor view as an Avalonia custom draw operation. The constructor
 * takes all the view state needed to draw. It also copies the engine's content and overlay version
 * counters and the viewport zoom and pan, so that Equals can tell whether two frames would look
 * the same. Render obtains a SkiaSharp canvas lease from the drawing context, clips to the
 * operation's size and passes everything on to CadDrawingRenderer. While any tool or sketch
 * interaction is active, Equals always reports a difference, so the view is redrawn every frame.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;
using CadImport;
using Core;
using Localization;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Rendering.CAD;

public sealed class CadSkiaDrawOperation : ICustomDrawOperation
{
    /// <summary>
    /// Static, so it is shared by every instance: the backend line is printed once per process, not
    /// once per operation.
    /// </summary>
    private static bool _loggedRenderer = false;

    private readonly CadDrawingRenderer _renderer;
    private readonly CadDrawing _engine;
    private readonly bool _showGrid;
    private readonly SKPoint? _sketchAnchor;
    private readonly int _mouseWindowNodeId;
    private readonly double _screenX;
    private readonly double _screenY;
    private readonly bool _isPanning;
    private readonly SKColor _editorBackgroundColor;
    private readonly SKColor _editorHovergroundColor;
    private readonly ScEntity? _mouseLocationOverlayEntity;
    private readonly CadInputController? _selectTool;
    private readonly GripEditor? _editModeController;
    private readonly SelectionWindowOverlay? _selectionWindow;
    private readonly ScPoint? _mouseWindowRayPoint;
    private readonly PositionFix? _locationOverlay;
    private readonly string _locationOverlayIcon;
    private readonly CadSnapResult? _snapOverlay;
    private readonly bool _showImportedPointsExtents;
    private readonly double _renderScale;
    private readonly long _renderContentVersion;
    private readonly long _temporaryOverlaysVersion;
    private readonly float _zoomScale;
    private readonly float _panX;
    private readonly float _panY;
    private readonly bool _hasActiveInteraction;

    public CadSkiaDrawOperation(
        Rect bounds,
        CadDrawingRenderer renderer,
        CadDrawing engine,
        bool showGrid,
        SKPoint? sketchAnchor,
        int mouseWindowNodeId,
        double screenX,
        double screenY,
        bool isPanning,
        SKColor editorBackgroundColor,
        SKColor editorHovergroundColor,
        ScEntity? mouseLocationOverlayEntity,
        CadInputController? selectTool,
        GripEditor? editModeController,
        SelectionWindowOverlay? selectionWindow,
        ScPoint? mouseWindowRayPoint,
        PositionFix? locationOverlay,
        string locationOverlayIcon,
        CadSnapResult? snapOverlay,
        bool showImportedPointsExtents,
        double renderScale = 1.0)
    {
        Bounds = bounds;
        _renderScale = renderScale;
        _renderer = renderer;
        _engine = engine;
        _showGrid = showGrid;
        _sketchAnchor = sketchAnchor;
        _mouseWindowNodeId = mouseWindowNodeId;
        _screenX = screenX;
        _screenY = screenY;
        _isPanning = isPanning;
        _editorBackgroundColor = editorBackgroundColor;
        _editorHovergroundColor = editorHovergroundColor;
        _mouseLocationOverlayEntity = mouseLocationOverlayEntity;
        _selectTool = selectTool;
        _editModeController = editModeController;
        _selectionWindow = selectionWindow;
        _mouseWindowRayPoint = mouseWindowRayPoint;
        _locationOverlay = locationOverlay;
        _locationOverlayIcon = locationOverlayIcon;
        _snapOverlay = snapOverlay;
        _showImportedPointsExtents = showImportedPointsExtents;
        // The version counters and viewport values are read now, not in Equals, so the comparison
        // reflects the engine state at the moment this frame was built. The zoom and pan copies
        // are only used for comparison; drawing reads the viewport through the live _engine.
        _renderContentVersion = engine.RenderContentVersion;
        _temporaryOverlaysVersion = engine.TemporaryOverlays.Version;
        _zoomScale = engine.Viewport.ZoomScale;
        _panX = engine.Viewport.PanX;
        _panY = engine.Viewport.PanY;
        // True when the select tool is not idle, the grip editor is editing, or the sketchpad has
        // an operation running. A null select tool or grip editor counts as not interacting.
        _hasActiveInteraction = (selectTool != null && !selectTool.IsIdleSelectMode)
            || editModeController?.IsEditing == true
            || engine.Sketchpad.HasActiveOperation;
    }

    public Rect Bounds { get; }

    public void Dispose()
    {
    }

    /// <summary>
    /// A true result tells Avalonia the new operation would draw the same picture as the old one.
    /// Any different type returns false.
    /// </summary>
    public bool Equals(ICustomDrawOperation? other)
    {
        if (other is not CadSkiaDrawOperation op) return false;
        // During an interaction, hover and drag feedback can change without any compared field
        // changing, so equality is refused outright to force a redraw.
        if (_hasActiveInteraction || op._hasActiveInteraction)
        {
            return false;
        }
        // The engine and hover entity must be the same instances; everything else is compared by
        // value. Any selection window, even an identical one, makes the two operations unequal, so
        // a drag-selection rectangle always redraws.
        if (ReferenceEquals(_engine, op._engine) &&
            _renderContentVersion == op._renderContentVersion &&
            _temporaryOverlaysVersion == op._temporaryOverlaysVersion &&
            Bounds.Equals(op.Bounds) &&
            _showGrid == op._showGrid &&
            _showImportedPointsExtents == op._showImportedPointsExtents &&
            _editorBackgroundColor == op._editorBackgroundColor &&
            _editorHovergroundColor == op._editorHovergroundColor &&
            _renderScale == op._renderScale &&
            _zoomScale == op._zoomScale &&
            _panX == op._panX &&
            _panY == op._panY &&
            _mouseWindowNodeId == op._mouseWindowNodeId &&
            _isPanning == op._isPanning &&
            _screenX == op._screenX &&
            _screenY == op._screenY &&
            ReferenceEquals(_mouseLocationOverlayEntity, op._mouseLocationOverlayEntity) &&
            _sketchAnchor == op._sketchAnchor &&
            Nullable.Equals(_snapOverlay, op._snapOverlay) &&
            Nullable.Equals(_mouseWindowRayPoint, op._mouseWindowRayPoint) &&
            _selectionWindow == null && op._selectionWindow == null &&
            Equals(_locationOverlay, op._locationOverlay) &&
            _locationOverlayIcon == op._locationOverlayIcon)
            return true;
        return false;
    }

    /// <summary>
    /// Any point inside Bounds counts as a hit, with no test against drawn geometry.
    /// </summary>
    public bool HitTest(Point p) => Bounds.Contains(p);

    public void Render(ImmediateDrawingContext context)
    {
        // Without the Skia lease feature there is no SKCanvas to draw on, so the frame is silently
        // skipped.
        if (context.TryGetFeature(typeof(ISkiaSharpApiLeaseFeature)) is not ISkiaSharpApiLeaseFeature skFeature) return;

        using var lease = skFeature.Lease();
        
        if (!_loggedRenderer)
        {
            _loggedRenderer = true;
            // A non-null GrContext means the lease is backed by a GPU Skia context, so the logged
            // text depends on which backend is in use.
            var backend = lease.GrContext != null ? StringTable.DRc() : StringTable.DRC();
            Console.WriteLine(StringTable.DRD() + backend);
        }
        
        var canvas = lease.SkCanvas;
        // Save and Restore bracket the clip so it does not leak into drawing that runs after this
        // operation on the same canvas. The clip rectangle starts at (0,0) with only Bounds' width
        // and height.
        canvas.Save();
        canvas.ClipRect(new SKRect(0, 0, (float)Bounds.Width, (float)Bounds.Height));

        _renderer.Render(
            canvas,
            _engine,
            new SKSize((float)Bounds.Width, (float)Bounds.Height),
            _showGrid,
            _sketchAnchor,
            _mouseWindowNodeId,
            _screenX,
            _screenY,
            _isPanning,
            _editorBackgroundColor,
            _editorHovergroundColor,
            _mouseLocationOverlayEntity,
            _selectTool,
            _editModeController,
            _selectionWindow,
            _mouseWindowRayPoint,
            _locationOverlay,
            _locationOverlayIcon,
            _snapOverlay,
            _showImportedPointsExtents,
            _renderScale);

        canvas.Restore();
    }
}
