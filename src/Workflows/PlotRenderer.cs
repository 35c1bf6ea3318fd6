/*
 * Draws a drawing's plottable entities onto a SkiaSharp canvas in one of two ways: as an on-screen
 * preview of a paper sheet with a shadow, a dashed printable-area guide and an optional stamp, or
 * as a bare white page sized in points for PDF and print output. Both paths drop entities on
 * layers whose plot flag is off, resolve a model window through PlotGeometry, keep the entities
 * overlapping it, map them with a transform from PlotLayout, and hand off to DrawPlot. DrawPlot
 * changes static ScEntity rendering state and entity selection flags for the length of the call,
 * then puts them back in a finally block.
 */
using CadImport;
using Collections;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Localization;
using GalriNor.App.Services.Plotting;

namespace Workflows;

/// <summary>
/// Renders plot previews of drawing content on a paper sheet.
/// </summary>
public sealed class PlotRenderer
{
    /// <summary>
    /// Smallest gap, in canvas units, left between the canvas edge and the preview sheet on the
    /// tighter axis.
    /// </summary>
    private const float PaperCanvasMargin = 22f;

    /// <summary>
    /// Turns the paper size name in the settings into sheet dimensions in millimeters.
    /// </summary>
    private readonly PaperSizeCatalog _paperCatalog;
    /// <summary>
    /// Supplies the plot colors and lineweights that DrawPlot installs on ScEntity while drawing.
    /// </summary>
    private readonly PlotStyleResolver _styleResolver;

    /// <summary>
    /// Builds its own paper catalog and a style resolver over a new style store.
    /// </summary>
    public PlotRenderer()
        : this(new PaperSizeCatalog(), new PlotStyleResolver(new PlatformLaunchers.PlotStyleStore(null)))
    {
    }

    public PlotRenderer(PaperSizeCatalog paperCatalog, PlotStyleResolver styleResolver)
    {
        _paperCatalog = paperCatalog;
        _styleResolver = styleResolver;
    }

    /// <summary>
    /// Uses PlotPalette.Default for the preview colors.
    /// </summary>
    public void Plot(SKCanvas canvas, CadDrawing drawing, PlotSettings settings, SKSize canvasSize)
    {
        Plot(canvas, drawing, settings, canvasSize, PlotPalette.Default);
    }

    public void Plot(
        SKCanvas canvas,
        CadDrawing drawing,
        PlotSettings settings,
        SKSize canvasSize,
        PlotPalette colors)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(colors);

        // Clearing comes first, so even the early return below leaves a cleared workspace rather
        // than stale pixels.
        canvas.Clear(colors.WorkspaceColor);
        PaperSize paperDefinition = _paperCatalog.Resolve(settings.PaperSizeName);
        // Landscape swaps the paper's width and height, so a 210 by 297 sheet previews as 297 wide
        // by 210 high.
        float widthMillimeters = (float)(settings.IsLandscape ? paperDefinition.HeightMillimeters : paperDefinition.WidthMillimeters);
        float heightMillimeters = (float)(settings.IsLandscape ? paperDefinition.WidthMillimeters : paperDefinition.HeightMillimeters);
        if (widthMillimeters <= 0f ||
            heightMillimeters <= 0f ||
            canvasSize.Width <= 0 ||
            canvasSize.Height <= 0)
        {
            return;
        }

        // Fits the sheet inside the margins on the tighter axis. For an 800 by 600 canvas and a
        // 210 by 297 sheet, (800-44)/210 is 3.6 and (600-44)/297 is about 1.872, so the scale is
        // 1.872 and the sheet is about 393 by 556, placed 22 from the top. The 0.1 floor keeps the
        // scale positive when the canvas is narrower than both margins.
        float scale = MathF.Max(MathF.Min(
            (canvasSize.Width - PaperCanvasMargin * 2f) / widthMillimeters,
            (canvasSize.Height - PaperCanvasMargin * 2f) / heightMillimeters), 0.1f);
        float sheetWidth = widthMillimeters * scale;
        float sheetHeight = heightMillimeters * scale;
        var sheetRect = new SKRect(
            (canvasSize.Width - sheetWidth) / 2f,
            (canvasSize.Height - sheetHeight) / 2f,
            (canvasSize.Width + sheetWidth) / 2f,
            (canvasSize.Height + sheetHeight) / 2f);
        SKRect printableRect = PlotLayout.Inset(sheetRect, scale);
        DrawSheet(canvas, sheetRect, colors);
        var plottable = new List<ScEntity>();
        // An entity whose layer is not found is still plotted, because a missing layer counts as
        // plot-enabled.
        plottable.AddRange(drawing.VisibleEntities.Where(entity => drawing.Layers.FindLayer(entity.LayerName)?.IsPlotEnabled ?? true));
        IReadOnlyList<ScEntity> visibleEntities = new ListReadOnlyWrapper<ScEntity>(plottable);
        if (visibleEntities.Count == 0)
        {
            // Each early exit draws the message, then the stamp, then the guide, so the dashed
            // guide stays on top.
            DrawPrintableAreaMessage(canvas, printableRect, LocalizationManager.Default.GetLocalizedString("plot.preview_no_content"), colors);
            DrawPlotStamp(canvas, settings, sheetRect, colors);
            DrawPrintableArea(canvas, sheetRect, printableRect, colors);
            return;
        }

        SKRect? modelBounds = PlotGeometry.ResolvePlotWindow(drawing, settings, visibleEntities);
        // Rejects a missing window as well as one with zero or negative width or height.
        if (modelBounds is not { Width: > 0, Height: > 0 })
        {
            DrawPrintableAreaMessage(canvas, printableRect, LocalizationManager.Default.GetLocalizedString("plot.preview_outside_area"), colors);
            DrawPlotStamp(canvas, settings, sheetRect, colors);
            DrawPrintableArea(canvas, sheetRect, printableRect, colors);
            return;
        }

        var printableEntities = new List<ScEntity>();
        // Entities wholly outside the window are dropped here. Entities that only partly overlap
        // it are kept and cut off later by the clip in DrawPlot.
        printableEntities.AddRange(visibleEntities.Where(entity => entity.OverlapsRect(modelBounds.Value)));
        IReadOnlyList<ScEntity> printableEntityList = new ListReadOnlyWrapper<ScEntity>(printableEntities);
        ViewTransform modelMapping = PlotLayout.ComputeTransform(settings, printableRect, modelBounds.Value, scale);
        SKRect paperRect = PlotLayout.TransformRect(modelMapping, modelBounds.Value);
        if (printableEntityList.Count == 0)
        {
            DrawPrintableAreaMessage(canvas, printableRect, LocalizationManager.Default.GetLocalizedString("plot.preview_outside_area"), colors);
            DrawPlotStamp(canvas, settings, sheetRect, colors);
            DrawPrintableArea(canvas, sheetRect, printableRect, colors);
            return;
        }

        DrawPlot(canvas, drawing, settings, printableEntityList, modelMapping, printableRect, paperRect, sheetRect, scale);
        DrawPlotStamp(canvas, settings, sheetRect, colors);
        DrawPrintableArea(canvas, sheetRect, printableRect, colors);
    }

    /// <summary>
    /// Draws the plot onto a page of the given size in points, as the PDF and print output use it:
    /// white paper, content mapped into the printable area at the plot scale, and no preview
    /// frame.
    /// </summary>
    public void RenderPage(SKCanvas canvas, CadDrawing drawing, PlotSettings settings, float widthPoints, float heightPoints, float pointsPerMillimeter)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(settings);

        // Page output has no workspace, shadow, guide or stamp, so an empty result is simply a
        // blank white page.
        canvas.Clear(SKColors.White);
        var sheetRect = new SKRect(0f, 0f, widthPoints, heightPoints);
        // Here points per millimeter takes the place of the preview scale, for both the printable
        // inset and the model transform.
        SKRect printableRect = PlotLayout.Inset(sheetRect, pointsPerMillimeter);
        List<ScEntity> visibleEntities = drawing.VisibleEntities.Where(entity => drawing.Layers.FindLayer(entity.LayerName)?.IsPlotEnabled ?? true).ToList();
        if (visibleEntities.Count == 0)
        {
            return;
        }

        SKRect? modelBounds = PlotGeometry.ResolvePlotWindow(drawing, settings, visibleEntities);
        if (modelBounds is not { Width: > 0, Height: > 0 })
        {
            return;
        }

        List<ScEntity> printableEntities = visibleEntities.Where(entity => entity.OverlapsRect(modelBounds.Value)).ToList();
        if (printableEntities.Count == 0)
        {
            return;
        }

        ViewTransform modelMapping = PlotLayout.ComputeTransform(settings, printableRect, modelBounds.Value, pointsPerMillimeter);
        SKRect paperRect = PlotLayout.TransformRect(modelMapping, modelBounds.Value);
        DrawPlot(canvas, drawing, settings, printableEntities, modelMapping, printableRect, paperRect, sheetRect, pointsPerMillimeter);
    }

    private void DrawPlot(
        SKCanvas canvas,
        CadDrawing drawing,
        PlotSettings settings,
        IReadOnlyList<ScEntity> printableEntities,
        ViewTransform modelMapping,
        SKRect printableRect,
        SKRect paperRect,
        SKRect sheetRect,
        float scale)
    {
        // ScEntity rendering state is static and shared by every entity, so it is captured here
        // and put back in the finally block even if drawing throws.
        bool previousAppearanceEnabled = ScEntity.LineWeightDisplayEnabled;
        bool previousNavigationInteractionActive = ScEntity.IsNavigationInteractionActive;
        float? previousPlotStrokeUnitsPerMillimeter = ScEntity.PlotStrokeUnitsPerMillimeter;
        // Only entities that were selected beforehand are recorded, so the finally block reselects
        // exactly these and leaves the rest unselected.
        List<ScEntity> selectedEntities = printableEntities.Where(entity => entity.IsSelected).ToList();

        try
        {
            // Selection highlighting is an editor affordance and is excluded from plot rendering.
            foreach (ScEntity entity in selectedEntities)
            {
                entity.IsSelected = false;
            }

            ScEntity.LineWeightDisplayEnabled = settings.PlotObjectLineweights;
            // Both callers pass canvas units per millimeter, pixels for the preview and points for
            // the page, so stroke widths follow the paper scale.
            ScEntity.PlotStrokeUnitsPerMillimeter = scale;
            ScEntity.IsNavigationInteractionActive = false;
            ScEntity.SetLineWeightResolver(entity => _styleResolver.ResolveLineweight(drawing, entity, settings));
            // The appearance flag is ignored, so plotted colors come only from the style resolver.
            ScEntity.SetColorResolver((entity, appearanceEnabled) => _styleResolver.ResolveColor(drawing, entity, settings));

            // Pairs with the Restore below, which undoes the rotation and all three clips.
            canvas.Save();
            if (settings.PlotUpsideDown)
            {
                // Translating by the summed edges and then turning 180 degrees reflects every
                // point through the sheet center. On a 100 by 200 sheet at the origin, (10, 20)
                // lands at (90, 180).
                canvas.Translate(sheetRect.Left + sheetRect.Right, sheetRect.Top + sheetRect.Bottom);
                canvas.RotateDegrees(180f);
            }

            canvas.ClipRect(sheetRect, SKClipOperation.Intersect);
            canvas.ClipRect(printableRect, SKClipOperation.Intersect);
            // The three clips stack, so content may only appear where the sheet, the printable
            // margin and the mapped plot window all overlap. They are set after the turn, so they
            // spin with the content.
            canvas.ClipRect(paperRect, SKClipOperation.Intersect);

            foreach (ScEntity entity in printableEntities)
            {
                // Each entity is drawn through the same model-to-canvas mapping and zoom scale, so
                // all content shares one paper scale.
                entity.Draw(canvas, modelMapping.WorldToScreen, modelMapping.ZoomScale, false);
            }

            canvas.Restore();
        }
        finally
        {
            foreach (ScEntity entity in selectedEntities)
            {
                entity.IsSelected = true;
            }

            ScEntity.LineWeightDisplayEnabled = previousAppearanceEnabled;
            ScEntity.IsNavigationInteractionActive = previousNavigationInteractionActive;
            ScEntity.PlotStrokeUnitsPerMillimeter = previousPlotStrokeUnitsPerMillimeter;
            // The resolvers return to the drawing's own color and lineweight lookups rather than
            // to the plot resolvers.
            ScEntity.SetColorResolver((entity, appearanceEnabled) => drawing.ResolveEntityColor(entity, appearanceEnabled));
            ScEntity.SetLineWeightResolver(entity => drawing.GetResolvedLineWeight(entity));
        }
    }

    private static void DrawSheet(SKCanvas canvas, SKRect sheetRect, PlotPalette colors)
    {
        using var shadowPaint = new SKPaint
        {
            Color = colors.PaperShadowColor,
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 7f)
        };
        SKRect shadowRect = sheetRect;
        // The shadow is drawn first and offset 4 right and 5 down, so the paper covers it except
        // for a blurred band along the right and bottom edges.
        shadowRect.Offset(4f, 5f);
        canvas.DrawRect(shadowRect, shadowPaint);
        using var paperPaint = new SKPaint
        {
            Color = colors.PaperColor,
            IsAntialias = false,
            Style = SKPaintStyle.Fill
        };
        canvas.DrawRect(sheetRect, paperPaint);
        using var borderPaint = new SKPaint
        {
            Color = colors.PaperBorderColor,
            IsAntialias = false,
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke
        };
        canvas.DrawRect(sheetRect, borderPaint);
    }

    private static void DrawPrintableArea(SKCanvas canvas, SKRect sheetRect, SKRect printableRect, PlotPalette colors)
    {
        canvas.Save();
        // Clipping to the sheet keeps the dashed guide from spilling past the paper when the
        // printable rectangle reaches beyond it.
        canvas.ClipRect(sheetRect, SKClipOperation.Intersect);
        using SKPaint printableBorder = new()
        {
            Color = colors.PrintableGuideColor,
            IsAntialias = false,
            StrokeWidth = 0.75f,
            Style = SKPaintStyle.Stroke,
            PathEffect = SKPathEffect.CreateDash([3f, 4f], 0f)
        };
        canvas.DrawRect(printableRect, printableBorder);
        canvas.Restore();
    }

    private static void DrawPrintableAreaMessage(SKCanvas canvas, SKRect printableRect, string text, PlotPalette colors)
    {
        using var paint = new SKPaint
        {
            Color = colors.AnnotationColor,
            IsAntialias = true,
            TextSize = 12f,
            Style = SKPaintStyle.Fill,
            TextAlign = SKTextAlign.Center
        };
        // The text is centered horizontally on the printable area. Because the y value is the text
        // baseline, the message sits slightly above the vertical center.
        canvas.DrawText(text, printableRect.MidX, printableRect.MidY, paint);
    }

    private static void DrawPlotStamp(SKCanvas canvas, PlotSettings settings, SKRect sheetRect, PlotPalette colors)
    {
        if (!settings.PlotStampOn)
        {
            return;
        }

        string scaleText = settings.FitToPaper
            ? LocalizationManager.Default.GetLocalizedString("plot.preview_scale_fit")
            : $"{settings.PaperUnits:0.####} {settings.PaperUnitName} = {settings.ModelUnits:0.####} drawing units";
        string drawingName = string.IsNullOrWhiteSpace(settings.DrawingName) ? LocalizationManager.Default.GetLocalizedString("common.untitled") : settings.DrawingName;
        // The timestamp is taken when the stamp is drawn and uses the current culture's general
        // date and time format.
        string text = $"{drawingName} | {DateTime.Now:G} | {scaleText}";
        using var paint = new SKPaint
        {
            Color = colors.AnnotationColor,
            IsAntialias = true,
            TextSize = 7.5f,
            Style = SKPaintStyle.Fill,
            TextAlign = SKTextAlign.Right
        };
        canvas.Save();
        canvas.ClipRect(sheetRect, SKClipOperation.Intersect);
        // With right alignment, the text ends 8 units in from the sheet's right edge, on a
        // baseline 7 units above its bottom edge. The sheet clip cuts off any part of a long stamp
        // that runs past the left edge.
        canvas.DrawText(text, sheetRect.Right - 8f, sheetRect.Bottom - 7f, paint);
        canvas.Restore();
    }
}
