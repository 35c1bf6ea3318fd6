using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;
using SkiaSharp;

namespace GalriNor.App.Controls;

/// <summary>
/// Shows a TIN scene in 3D through TinView3dRenderer. Left drag orbits (azimuth and elevation),
/// right or middle drag pans, the wheel zooms. The Show flags switch the layers on and off.
/// </summary>
public sealed class TinView3dControl : Control
{
    public static readonly StyledProperty<ViewTin3dScene?> SceneProperty =
        AvaloniaProperty.Register<TinView3dControl, ViewTin3dScene?>(nameof(Scene));

    public static readonly StyledProperty<bool> ShowTrianglesProperty =
        AvaloniaProperty.Register<TinView3dControl, bool>(nameof(ShowTriangles), true);

    public static readonly StyledProperty<bool> ShowPointsProperty =
        AvaloniaProperty.Register<TinView3dControl, bool>(nameof(ShowPoints), true);

    public static readonly StyledProperty<bool> ShowBreaklinesProperty =
        AvaloniaProperty.Register<TinView3dControl, bool>(nameof(ShowBreaklines), true);

    public static readonly StyledProperty<bool> ShowContoursProperty =
        AvaloniaProperty.Register<TinView3dControl, bool>(nameof(ShowContours), true);

    private const double DefaultAzimuth = 30.0;
    private const double DefaultElevation = 35.0;
    /// <summary>
    /// One renderer is shared by every instance, so the draw operation can use it without holding a
    /// reference to the control.
    /// </summary>
    private static readonly TinView3dRenderer Renderer = new();

    /// <summary>
    /// The starting camera uses the default angles, zoom 1 and no pan. ResetCamera builds the same
    /// values.
    /// </summary>
    private TinView3dCamera _camera = new(DefaultAzimuth, DefaultElevation, 1.0, 0.0, 0.0);
    private Point? _dragStart;
    private bool _dragPans;

    static TinView3dControl()
    {
        // Scene and Show flag changes redraw on their own. The camera is a plain field, so each
        // handler that replaces it calls InvalidateVisual.
        AffectsRender<TinView3dControl>(SceneProperty, ShowTrianglesProperty, ShowPointsProperty, ShowBreaklinesProperty, ShowContoursProperty);
        // The control has to be focusable for the Focus call on pointer press to take effect.
        FocusableProperty.OverrideDefaultValue<TinView3dControl>(true);
        // Clipping keeps the 3D drawing inside the control's bounds.
        ClipToBoundsProperty.OverrideDefaultValue<TinView3dControl>(true);
    }

    public ViewTin3dScene? Scene
    {
        get => GetValue(SceneProperty);
        set => SetValue(SceneProperty, value);
    }

    public bool ShowTriangles
    {
        get => GetValue(ShowTrianglesProperty);
        set => SetValue(ShowTrianglesProperty, value);
    }

    public bool ShowPoints
    {
        get => GetValue(ShowPointsProperty);
        set => SetValue(ShowPointsProperty, value);
    }

    public bool ShowBreaklines
    {
        get => GetValue(ShowBreaklinesProperty);
        set => SetValue(ShowBreaklinesProperty, value);
    }

    public bool ShowContours
    {
        get => GetValue(ShowContoursProperty);
        set => SetValue(ShowContoursProperty, value);
    }

    /// <summary>
    /// Back to the starting view: default orbit angles, no zoom, no pan.
    /// </summary>
    public void ResetCamera()
    {
        _camera = new TinView3dCamera(DefaultAzimuth, DefaultElevation, 1.0, 0.0, 0.0);
        InvalidateVisual();
    }

    /// <summary>
    /// Keeps the orbit angles and clears zoom and pan.
    /// </summary>
    public void ResetZoomAndPan()
    {
        _camera = _camera with { Zoom = 1.0, PanX = 0.0, PanY = 0.0 };
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var scene = Scene;
        // With no scene nothing is drawn, not even the background colour.
        if (scene is null)
            return;
        // The style is rebuilt on every render so it always carries the current Show flags.
        var style = new TinView3dRenderStyle(
            new SKColor(0x1E, 0x1E, 0x1E),
            new SKColor(0x9C, 0xC9, 0xFF),
            new SKColor(0x4A, 0x78, 0x5A),
            SKColors.White,
            ShowTriangles,
            ShowPoints,
            ShowBreaklines,
            ShowContours);
        // Drags replace _camera rather than change it, so an operation already handed over keeps
        // drawing the view it was given.
        context.Custom(new DrawOperation(new Rect(Bounds.Size), scene, _camera, style));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetCurrentPoint(this);
        _dragStart = point.Position;
        // Any press other than the left button pans, which covers both right and middle.
        _dragPans = !point.Properties.IsLeftButtonPressed;
        // Capture keeps move events coming while the drag leaves the control, until release.
        e.Pointer.Capture(this);
        Focus();
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragStart is not { } start)
            return;
        var position = e.GetPosition(this);
        var delta = position - start;
        // The start point moves with each event, so each delta measures one move rather than the
        // distance from the press.
        _dragStart = position;
        if (_dragPans)
        {
            // Pan is in screen pixels and is not scaled by zoom. A 10 px drag to the right adds 10
            // to PanX.
            _camera = _camera with { PanX = _camera.PanX + delta.X, PanY = _camera.PanY + delta.Y };
        }
        else
        {
            // Elevation stays between straight down and the horizon so the view never flips.
            _camera = _camera with
            {
                AzimuthDegrees = (_camera.AzimuthDegrees + delta.X * 0.5) % 360.0,
                ElevationDegrees = Math.Clamp(_camera.ElevationDegrees - delta.Y * 0.5, 0.0, 90.0)
            };
        }

        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _dragStart = null;
        // Any button release ends the drag and frees the capture.
        e.Pointer.Capture(null);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Every wheel event is one fixed 15% step, whatever its size. One step in takes zoom 1.0
        // to 1.15.
        double factor = e.Delta.Y > 0 ? 1.15 : 1.0 / 1.15;
        // Zoom stays between 0.05 and 100.
        _camera = _camera with { Zoom = Math.Clamp(_camera.Zoom * factor, 0.05, 100.0) };
        InvalidateVisual();
        e.Handled = true;
    }

    private sealed class DrawOperation : ICustomDrawOperation
    {
        private readonly ViewTin3dScene _scene;
        private readonly TinView3dCamera _camera;
        private readonly TinView3dRenderStyle _style;

        public DrawOperation(Rect bounds, ViewTin3dScene scene, TinView3dCamera camera, TinView3dRenderStyle style)
        {
            Bounds = bounds;
            _scene = scene;
            _camera = camera;
            _style = style;
        }

        public Rect Bounds { get; }

        public void Dispose()
        {
        }

        /// <summary>
        /// Never reporting equal stops Avalonia from treating a new operation as unchanged and
        /// skipping the draw.
        /// </summary>
        public bool Equals(ICustomDrawOperation? other) => false;

        public bool HitTest(Point p) => Bounds.Contains(p);

        public void Render(ImmediateDrawingContext context)
        {
            var lease = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
            // Without the Skia lease feature, nothing is drawn.
            if (lease is null)
                return;
            using var skia = lease.Lease();
            var canvas = skia.SkCanvas;
            // Save and Restore keep the clip below from applying to later drawing on the shared
            // canvas.
            canvas.Save();
            canvas.ClipRect(new SKRect(0, 0, (float)Bounds.Width, (float)Bounds.Height));
            Renderer.Render(canvas, _scene, _camera, new SKSize((float)Bounds.Width, (float)Bounds.Height), _style);
            canvas.Restore();
        }
    }
}
