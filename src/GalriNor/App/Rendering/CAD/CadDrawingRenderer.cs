/*
 * Draws one CAD viewport frame onto a SkiaSharp canvas. Render first clears the canvas and sets
 * the shared static rendering state on ScEntity, then computes the visible world rectangle. During
 * navigation it draws the scene straight to the canvas and drops the cache. Otherwise it records
 * the static scene (grid, hatches, other entities, origin indicator) into an SKPicture and replays
 * that picture until its cache key changes. Per-frame overlays are then drawn on top in a fixed
 * order. The visibleEntities buffer and the cached picture are shared between Render and the
 * static-scene methods, and ShouldCull decides which entities are too small on screen to draw.
 */
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using CadImport;
using Core;

namespace GalriNor.App.Rendering.CAD;
#pragma warning disable SKIA0003
/// <summary>
/// Draws the CAD viewport using SkiaSharp.
///
/// This is a renderer only. It does not own entities, selection state, or document data.
/// The drawing controller passes prepared state into this class.
/// </summary>
public sealed class CadDrawingRenderer
{
    /// <summary>
    /// Overlay renderers are created once per renderer instance and reused on every frame.
    /// </summary>
    private readonly GridRenderer gridRenderer = new GridRenderer();
    private readonly CadCursorOverlayRenderer cursorOverlayRenderer = new CadCursorOverlayRenderer();
    private readonly SelectionOverlayRenderer selectionOverlayRenderer = new SelectionOverlayRenderer();
    private readonly ObjectSnapOverlayRenderer objectSnapOverlayRenderer = new ObjectSnapOverlayRenderer();
    private readonly SketchpadOverlayRenderer sketchpadOverlayRenderer = new SketchpadOverlayRenderer();
    private readonly LocationOverlayRenderer locationOverlayRenderer = new LocationOverlayRenderer();
    private readonly ImportedPointsExtentsOverlayRenderer importedPointsExtentsOverlayRenderer = new ImportedPointsExtentsOverlayRenderer();
    /// <summary>
    /// Buffer filled by engine.CollectVisibleEntitiesInRect and read by RenderStaticSceneToCanvas.
    /// It is refilled only when the scene is redrawn, so on a cache hit it still holds the list
    /// from the last recording, and that list is what EndFrame reports.
    /// </summary>
    private readonly List<ScEntity> visibleEntities = [];
    /// <summary>
    /// Recorded static layer, owned by this renderer; it is disposed before being replaced or
    /// reset.
    /// </summary>
    private SKPicture? staticPicture;
    /// <summary>
    /// Key the current picture was recorded with. Null means there is no valid recording, so the
    /// next non-navigation frame records again.
    /// </summary>
    private StaticCacheKey? staticCacheKey;
    /// <summary>
    /// Number of times the expensive static content layer was recorded.
    /// </summary>
    internal long StaticLayerDrawCount { get; private set; }
    /// <summary>
    /// Record-struct equality compares every field by value, and the floats are compared exactly.
    /// Any change in content version, zoom, pan, canvas size, theme or line-weight display
    /// therefore gives a different key and forces a re-recording, even for a sub-pixel pan.
    /// </summary>
    private readonly record struct StaticCacheKey(
        long ContentVersion,
        float Zoom,
        float PanX,
        float PanY,
        float Width,
        float Height,
        bool IsDarkCanvas,
        bool LineWeightDisplay);
    
    /// <summary>
    /// Draws a full frame. ScEntity static state is assigned before any entity is drawn, because
    /// entity drawing and ShouldCull read it. Overlays follow the static content: input controller,
    /// sketchpad, imported extents, selected-shape highlight, crosshair, location, grips, snap
    /// marker, selection window, cursor, then diagnostics, each painting over the earlier ones.
    /// </summary>
    public void Render(
        SKCanvas canvas,
        CadDrawing engine,
        SKSize drawingSize,
        bool isDarkCanvas,
        SKPoint? cursor,
        int cursorMode,
        double pickBoxSize,
        double aperture,
        bool showSelectionWindow,
        SKColor snapColor,
        SKColor gridColor,
        ScEntity? selectedShape,
        CadInputController? inputController,
        GripEditor? gripEditor,
        SelectionWindowOverlay? activeWindowSelectionOverlay,
        ScPoint? customCrosshairCenter,
        PositionFix locationOverlayState,
        string locationOverlayIcon,
        CadSnapResult? snapResult,
        bool isNavigationInteractionActive,
        double canvasRenderScale = 1.0)
    {
        // The value returned here is handed back to EndFrame at the end of the frame.
        long vertexCount = CadRenderDiagnostics.BeginFrame();
        // Clearing first gives both the direct-draw path and the picture replay a blank background
        // in the theme colour.
        canvas.Clear(isDarkCanvas ? SKColors.Black : SKColors.White);
        ScEntity.LineWeightDisplayEnabled = engine.LineWeightDisplayEnabled;

        ScEntity.IsNavigationInteractionActive = isNavigationInteractionActive;

        // A non-positive scale falls back to 1. With 0, ShouldCull would see every bound as zero
        // pixels and would cull everything whenever its threshold is positive.
        ScEntity.RenderScaling =
            canvasRenderScale > 0
                ? (float)canvasRenderScale
                : 1.0f;

        ScEntity.ActiveRenderingOptions = engine.RenderingOptions;
        ScEntity.SetColorResolver(engine.ResolveEntityColor);

        SKRect visibleWorldBounds = engine.Viewport.GetVisibleWorldRect(
            drawingSize.Width,
            drawingSize.Height);

        // The rectangle recorded here is the one before inflation.
        engine.RecordRenderedBounds(visibleWorldBounds);

        // Two screen pixels expressed in world units, with a floor of 0.001. At zoom 4 this gives
        // 0.5 world units; at zoom 10000 it gives 0.0002, which is raised to 0.001. Clamping the
        // zoom to 1e-7 keeps the division finite when the zoom is zero.
        float visibleWorldBoundsInflate =
            MathF.Max(
                2f / MathF.Max(engine.Viewport.ZoomScale, 1e-7f),
                .001f);

        // Widening the query rectangle also collects entities lying just outside the viewport
        // edge.
        visibleWorldBounds.Inflate(
            visibleWorldBoundsInflate,
            visibleWorldBoundsInflate);

        // Pan and zoom are part of the cache key, so a recording made during navigation would be
        // invalid on the next step. This path therefore draws directly each frame.
        if (isNavigationInteractionActive)
        {
            engine.CollectVisibleEntitiesInRect(
                visibleWorldBounds,
                visibleEntities);

            RenderStaticSceneToCanvas(
                canvas,
                engine,
                drawingSize,
                isDarkCanvas);

            // Dropping the cache after navigation makes the first frame after it record a fresh
            // picture.
            ResetStaticCache();
        }
        else
        {
            StaticCacheKey currentCacheKey =
                new(
                   engine.RenderContentVersion,
                   engine.Viewport.ZoomScale,
                   engine.Viewport.PanX,
                   engine.Viewport.PanY,
                   drawingSize.Width,
                   drawingSize.Height,
                   isDarkCanvas,
                   engine.LineWeightDisplayEnabled);

            // On a cache miss the visible set is collected again and the picture re-recorded. On a
            // hit neither happens, so cursor-only redraws skip entity collection.
            if (staticPicture is null || staticCacheKey != currentCacheKey)
            {
                engine.CollectVisibleEntitiesInRect(
                    visibleWorldBounds,
                    visibleEntities);

                RenderStaticContent(
                    engine,
                    drawingSize,
                    isDarkCanvas);

                // The key is stored only after recording has replaced staticPicture, so the key
                // and the picture stay in step.
                staticCacheKey = currentCacheKey;
            }

            // Reused by cursor/selection-only redraws. Pan/zoom changed the key above
            // and forced a fresh full-scene recording.
            if (staticPicture is not null)
                canvas.DrawPicture(staticPicture);
        }

        // Everything from here on is drawn every frame and is never part of the cached picture.
        inputController?.DrawOverlay(canvas, isDarkCanvas);

        sketchpadOverlayRenderer.Draw(
            canvas,
            engine,
            isDarkCanvas);

        importedPointsExtentsOverlayRenderer.Draw(
            canvas,
            engine,
            engine.TemporaryOverlays.ImportedPointsExtents,
            isDarkCanvas,
            drawingSize);

        // The highlight needs a cursor, a visible and unsuppressed shape, and a shape not already
        // flagged IsSelected. It is skipped entirely while navigating.
        if (!isNavigationInteractionActive &&
            cursor.HasValue &&
            selectedShape is not null &&
            engine.IsEntityVisible(selectedShape) &&
            !selectedShape.IsRenderSuppressed &&
            !selectedShape.IsSelected)
        {
            DrawSelectedEntity(canvas, engine, selectedShape);
        }

        DrawCustomCrosshairOverlay(canvas, engine, customCrosshairCenter);

        locationOverlayRenderer.Draw(
            canvas,
            engine.Viewport,
            locationOverlayState,
            isDarkCanvas,
            locationOverlayIcon);

        // Grips are hidden during navigation, like the selected-shape highlight.
        if (!isNavigationInteractionActive)
        {
            gripEditor?.Draw(
                canvas,
                isDarkCanvas);
        }

        objectSnapOverlayRenderer.DrawSnapMarker(
            canvas,
            engine,
            snapResult,
            isDarkCanvas,
            aperture);

        selectionOverlayRenderer.DrawSelectionWindow(
            canvas,
            activeWindowSelectionOverlay);

        // When a snap result exists, the cursor is drawn at the snapped world point mapped to the
        // screen instead of at the raw pointer position.
        SKPoint? cursorScreen =
            snapResult.HasValue
                ? engine.Viewport.WorldToScreen(snapResult.Value.Point)
                : cursor;

        cursorOverlayRenderer.Render(
            canvas,
            drawingSize,
            cursorScreen,
            cursorMode,
            pickBoxSize,
            showSelectionWindow,
            snapColor,
            gridColor,
            isDarkCanvas);

        // Drawn after the cursor so the diagnostics box sits above all other content.
        DrawViewportDiagnostics(
            canvas,
            drawingSize,
            isDarkCanvas);

        CadRenderDiagnostics.EndFrame(
            vertexCount,
            engine.Entities.Count,
            visibleEntities.Count);
    }

    /// <summary>
    /// Records the static scene into a picture bounded by the drawing size. The old picture is
    /// disposed only after the new recording has been made, just before the reference is swapped.
    /// Each call also raises StaticLayerDrawCount through RenderStaticSceneToCanvas.
    /// </summary>
    private void RenderStaticContent(
        CadDrawing engine,
        SKSize drawingSize,
        bool isDarkCanvas)
    {
        using var recorder = new SKPictureRecorder();

        SKCanvas recordingCanvas =
            recorder.BeginRecording(
                new SKRect(
                    0F,
                    0F,
                    drawingSize.Width,
                    drawingSize.Height));

        RenderStaticSceneToCanvas(
            recordingCanvas,
            engine,
            drawingSize,
            isDarkCanvas);

        staticPicture?.Dispose();
        staticPicture = recorder.EndRecording();
    }

    /// <summary>
    /// Disposes the picture and clears the key, so the next non-navigation Render takes the
    /// cache-miss branch.
    /// </summary>
    private void ResetStaticCache()
    {
        staticPicture?.Dispose();
        staticPicture = null;
        staticCacheKey = null;
    }

    /// <summary>
    /// Draws the entities in visibleEntities in two passes, hatches first and then everything else,
    /// so lines and text paint over hatch fills. The grid is drawn before both passes and the
    /// origin indicator after them.
    /// </summary>
    private void RenderStaticSceneToCanvas(
        SKCanvas canvas,
        CadDrawing engine,
        SKSize drawingSize,
        bool isDarkCanvas)
    {
        // Counts both direct navigation draws and recordings, since both paths come through here.
        StaticLayerDrawCount++;

        gridRenderer.DrawGrid(
            canvas,
            engine.Viewport,
            drawingSize,
            engine.GridSettings,
            isDarkCanvas);

        float zoom = engine.Viewport.ZoomScale;
        // The method group is converted to a delegate once per call rather than once per entity.
        Func<ScPoint, SKPoint> worldToScreen = engine.Viewport.WorldToScreen;

        // First pass: hatches only. Suppressed and culled entities are skipped.
        for (int i = 0; i < visibleEntities.Count; i++)
        {
            ScEntity entity = visibleEntities[i];

            if (entity.IsRenderSuppressed ||
                entity is not ScHatch ||
                ShouldCull(
                    entity,
                    zoom,
                    engine.RenderingOptions))
            {
                continue;
            }

            entity.Draw(
                canvas,
                worldToScreen,
                zoom,
                isDarkCanvas);
        }

        // Second pass: every entity that is not a hatch, with the same suppression and culling
        // checks.
        for (int i = 0; i < visibleEntities.Count; i++)
        {
            ScEntity entity = visibleEntities[i];

            if (entity.IsRenderSuppressed ||
                entity is ScHatch ||
                ShouldCull(
                    entity,
                    zoom,
                    engine.RenderingOptions))
            {
                continue;
            }

            entity.Draw(
                canvas,
                worldToScreen,
                zoom,
                isDarkCanvas);
        }

        DrawOriginIndicator(
            canvas,
            drawingSize,
            isDarkCanvas);
    }

    /// <summary>
    /// Returns true only when both the width and the height of the entity's cached bounds, scaled
    /// to screen pixels, fall below the threshold. Example: bounds 0.5 by 0.2 at zoom 4 and scaling
    /// 1 give 2 by 0.8 pixels; with a threshold of 3 the entity is culled. Point entities and
    /// ordinary text are never culled. Imported labels and blocks are never culled when the
    /// zoomed-out optimisation is off.
    /// </summary>
    internal static bool ShouldCull(
        ScEntity entity,
        float zoom,
        CadRenderingOptions options)
    {
        bool importedPointLabel =
            IsImportedPointLabel(entity);

        if (entity is ScPointEntity ||
            (entity is ScText && !importedPointLabel))
        {
            return false;
        }

        if (importedPointLabel && !options.OptimizeImportedPointBlocksWhenZoomedOut)
            return false;

        bool importedPointBlock =
            IsImportedPointBlock(entity);

        if (importedPointBlock && !options.OptimizeImportedPointBlocksWhenZoomedOut)
            return false;

        // Bounds are in world units. Empty bounds are never culled.
        SKRect baseBounds = entity.GetCachedBounds();

        if (baseBounds.IsEmpty)
            return false;

        float boundsScale =
            zoom * ScEntity.RenderScaling;

        float screenWidth =
            baseBounds.Width * boundsScale;

        float screenHeight =
            baseBounds.Height * boundsScale;

        // A negative minimum is clamped to 0. With a threshold of 0 nothing is culled, because a
        // non-negative size can never be below 0.
        float threshold =
            MathF.Max(
                options.MinimumGeometryScreenPixels,
                0f);

        // Imported point blocks get the larger of the general and block-specific minimums, so they
        // disappear sooner than other geometry when zoomed out.
        if (importedPointBlock)
        {
            threshold = MathF.Max(
                threshold,
                options.ImportedPointBlockMinimumScreenPixels);
        }
        else if (importedPointLabel &&
                 options.OptimizeImportedPointBlocksWhenZoomedOut)
        {
            threshold = MathF.Max(
                threshold,
                options.ImportedPointLabelMinimumScreenPixels);
        }

        // Both dimensions must be small. A long thin entity such as 100 by 0.1 pixels is kept.
        return screenWidth < threshold && screenHeight < threshold;
    }

    /// <summary>
    /// A label is any text entity on the imported point-label layer; the layer match ignores case.
    /// </summary>
    private static bool IsImportedPointLabel(ScEntity entity)
    {
        return entity is ScText &&
               entity.LayerName.Equals(
                   ImportedLayers.PointLabels,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A block counts as an imported point only if three checks pass: its name matches, its XData
    /// application name matches, and at least one XData string starts with the identity marker
    /// prefix. All comparisons ignore case.
    /// </summary>
    private static bool IsImportedPointBlock(ScEntity entity)
    {
        if (entity is not ScBlockReference blockReference ||
            !blockReference.BlockName.Equals(
                ImportedPointBlockNames.Point,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return blockReference.XData.ApplicationName.Equals(
                   ImportedPointBlockNames.XDataApplication,
                   StringComparison.OrdinalIgnoreCase) &&
               blockReference.XData.Items.Any(item =>
                   item.StringValue?.StartsWith(
                       ImportedPointBlockNames.IdentityMarkerPrefix,
                       StringComparison.OrdinalIgnoreCase) == true);
    }private static void DrawViewportDiagnostics(
        SKCanvas canvas,
        SKSize drawingSize,
        bool isDarkCanvas)
    {
        // Nothing is drawn when diagnostics are off or the canvas has no area.
        if (!CadRenderDiagnostics.Enabled ||
            drawingSize.Width <= 0F ||
            drawingSize.Height <= 0F)
        {
            return;
        }

        // The box is 260 pixels wide, placed 12 pixels in from the top-right corner, with 16
        // pixels of padding plus 15 per line. Three lines give a height of 61.
        string[] lines = CadRenderDiagnostics.OverlayText.Split('\n');
        const float width = 260F;
        float height = 16F + lines.Length * 15F;

        SKRect rect = new(
            drawingSize.Width - width - 12F,
            12F,
            drawingSize.Width - 12F,
            12F + height);

        using var backgroundPaint = new SKPaint
        {
            Color = isDarkCanvas
                ? new SKColor(0, 0, 0, 180)
                : new SKColor(255, 255, 255, 210),
            Style = SKPaintStyle.Fill,
            IsAntialias = false
        };

        using var borderPaint = new SKPaint
        {
            Color = isDarkCanvas
                ? new SKColor(80, 190, 170, 180)
                : new SKColor(0, 110, 100, 180),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1F,
            IsAntialias = false
        };

        using var textPaint = new SKPaint
        {
            Color = isDarkCanvas ? SKColors.White : SKColors.Black,
            TextSize = 12F,
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };

        canvas.DrawRect(rect, backgroundPaint);
        canvas.DrawRect(rect, borderPaint);

        for (int i = 0; i < lines.Length; i++)
        {
            // Baselines start 19 pixels below the box top (8 pixels of padding plus an 11-pixel
            // ascent) and step down 15 pixels per line.
            canvas.DrawText(
                lines[i],
                rect.Left + 8F,
                rect.Top + 8F + 11F + i * 15F,
                textPaint);
        }
    }

    /// <summary>
    /// Draws a white X, 30 pixels across, at the given world point in every theme. Nothing is drawn
    /// when no centre is set.
    /// </summary>
    private static void DrawCustomCrosshairOverlay(
        SKCanvas canvas,
        CadDrawing engine,
        ScPoint? customCrosshairCenter)
    {
        if (!customCrosshairCenter.HasValue)
        {
            return;
        }

        SKPoint screenCenter =
            engine.Viewport.WorldToScreen(customCrosshairCenter.Value);

        using var paint =
            new SKPaint
            {
                Color = SKColors.White,
                IsAntialias = true,
                StrokeWidth = 1.35F,
                Style = SKPaintStyle.Stroke
            };

        canvas.DrawLine(
            screenCenter.X - 15F,
            screenCenter.Y - 15F,
            screenCenter.X + 15F,
            screenCenter.Y + 15F,
            paint);

        canvas.DrawLine(
            screenCenter.X - 15F,
            screenCenter.Y + 15F,
            screenCenter.X + 15F,
            screenCenter.Y - 15F,
            paint);
    }

    /// <summary>
    /// Outlines lines, polylines, circles and arcs with a translucent, round-capped 4-pixel stroke.
    /// Any other entity type draws nothing.
    /// </summary>
    private static void DrawSelectedEntity(
        SKCanvas canvas,
        CadDrawing engine,
        ScEntity entity)
    {
        using var paint =
            new SKPaint
            {
                Color = new SKColor(130, 190, 255, 150),
                IsAntialias = true,
                StrokeWidth = 4F,
                Style = SKPaintStyle.Stroke,
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round
            };

        if (entity is ScLine line)
        {
            canvas.DrawLine(
                engine.Viewport.WorldToScreen(line.Start),
                engine.Viewport.WorldToScreen(line.End),
                paint);

            return;
        }

        if (entity is ScPolyline polyline)
        {
            for (int i = 0; i < polyline.SegmentCount; i++)
            {
                // Segments that TryGetSegment does not return are skipped rather than ending the
                // loop.
                if (polyline.TryGetSegment(
                    i,
                    out ScPoint start,
                    out ScPoint end))
                {
                    canvas.DrawLine(
                        engine.Viewport.WorldToScreen(start),
                        engine.Viewport.WorldToScreen(end),
                        paint);
                }
            }

            return;
        }

        if (entity is ScCircle circle)
        {
            // The radius is scaled by ZoomScale only; RenderScaling is not applied here.
            canvas.DrawCircle(
                engine.Viewport.WorldToScreen(circle.Center),
                circle.Radius * engine.Viewport.ZoomScale,
                paint);

            return;
        }

        if (entity is ScArc arc)
        {
            SKPoint center =
                engine.Viewport.WorldToScreen(arc.Center);

            float screenRadius =
                arc.Radius * engine.Viewport.ZoomScale;

            // The start and sweep angles are negated. Skia treats a positive sweep as clockwise on
            // screen, so a positive sweep here is drawn counter-clockwise.
            canvas.DrawArc(
                new SKRect(
                    center.X - screenRadius,
                    center.Y - screenRadius,
                    center.X + screenRadius,
                    center.Y + screenRadius),
                -arc.StartAngleDegrees,
                -arc.SweepAngleDegrees,
                false,
                paint);
        }
    }

    /// <summary>
    /// Draws a fixed screen-space axis marker near the bottom-left corner, not at the world origin.
    /// The corner sits 30 pixels from the left and 34 from the bottom, but never above y = 30; for
    /// example, a height of 50 gives max(16, 30) = 30.
    /// </summary>
    private static void DrawOriginIndicator(
        SKCanvas canvas,
        SKSize drawingSize,
        bool isDarkCanvas)
    {
        if (drawingSize.Width <= 0F ||
            drawingSize.Height <= 0F)
        {
            return;
        }

        var currentPoint =
            new SKPoint(
                30F,
                MathF.Max(drawingSize.Height - 34F, 30F));

        SKColor lineColor =
            isDarkCanvas
                ? SKColors.White
                : SKColors.Black;

        using var axisPaint =
            new SKPaint
            {
                Color = lineColor,
                IsAntialias = true,
                StrokeWidth = 1F,
                Style = SKPaintStyle.Stroke
            };

        using var xAxisPaint =
            new SKPaint
            {
                Color = SKColors.Red,
                IsAntialias = true,
                StrokeWidth = 2F,
                Style = SKPaintStyle.Stroke
            };

        using var yAxisPaint =
            new SKPaint
            {
                Color = SKColors.LimeGreen,
                IsAntialias = true,
                StrokeWidth = 2F,
                Style = SKPaintStyle.Stroke
            };

        using var textPaint =
            new SKPaint
            {
                Color = lineColor,
                IsAntialias = true,
                TextSize = 13F,
                Style = SKPaintStyle.Fill
            };

        // Both axis arrows are 50 pixels long. Y points up the screen, towards a smaller y value.
        SKPoint pointX =
            new(
                currentPoint.X + 50F,
                currentPoint.Y);

        SKPoint pointY =
            new(
                currentPoint.X,
                currentPoint.Y - 50F);

        canvas.DrawLine(
            currentPoint.X - 8F,
            currentPoint.Y,
            currentPoint.X + 8F,
            currentPoint.Y,
            axisPaint);

        canvas.DrawLine(
            currentPoint.X,
            currentPoint.Y - 8F,
            currentPoint.X,
            currentPoint.Y + 8F,
            axisPaint);

        // The X axis is drawn in red and the Y axis in green, each over the short theme-coloured
        // cross drawn above.
        canvas.DrawLine(
            currentPoint,
            pointX,
            xAxisPaint);

        // The two 5-pixel strokes from each arrow tip form the arrowheads.
        canvas.DrawLine(
            pointX.X,
            pointX.Y,
            pointX.X - 5F,
            pointX.Y - 5F,
            xAxisPaint);

        canvas.DrawLine(
            pointX.X,
            pointX.Y,
            pointX.X - 5F,
            pointX.Y + 5F,
            xAxisPaint);

        canvas.DrawLine(
            currentPoint,
            pointY,
            yAxisPaint);

        canvas.DrawLine(
            pointY.X,
            pointY.Y,
            pointY.X - 5F,
            pointY.Y + 5F,
            yAxisPaint);

        canvas.DrawLine(
            pointY.X,
            pointY.Y,
            pointY.X + 5F,
            pointY.Y + 5F,
            yAxisPaint);

        // Text positions are baselines, offset so the labels sit beside the origin and the arrow
        // tips.
        canvas.DrawText(
            "0",
            currentPoint.X + 6F,
            currentPoint.Y - 8F,
            textPaint);

        canvas.DrawText(
            "X",
            pointX.X + 5F,
            pointX.Y + 5F,
            textPaint);

        canvas.DrawText(
            "Y",
            pointY.X + 5F,
            pointY.Y - 4F,
            textPaint);
    }
}
#pragma warning restore SKIA0003
