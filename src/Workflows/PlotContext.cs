using CadImport;
using GalriNor.App.Services.Plotting;
using SkiaSharp;

namespace Workflows;

/// <summary>
/// Paper metrics and page rendering shared by the PDF plotter and the print service, so both put
/// the same page on paper as the preview shows.
/// </summary>
public sealed class PlotContext
{
    private readonly PaperSizeCatalog _paperSizeCatalog;
    private readonly PlotRenderer _renderer;

    public PlotContext(PaperSizeCatalog paperSizeCatalog, PlotStyleResolver plotStyleResolver)
    {
        _paperSizeCatalog = paperSizeCatalog ?? new PaperSizeCatalog();
        _renderer = new PlotRenderer(_paperSizeCatalog, plotStyleResolver);
    }

    /// <summary>
    /// The selected paper in millimetres and PDF points; landscape swaps width and height.
    /// </summary>
    public PageSize GetPaperMetrics(PlotSettings settings)
    {
        PaperSize paper = _paperSizeCatalog.Resolve(settings.PaperSizeName);
        double width = settings.IsLandscape ? paper.HeightMillimeters : paper.WidthMillimeters;
        double height = settings.IsLandscape ? paper.WidthMillimeters : paper.HeightMillimeters;
        return new PageSize(
            width,
            height,
            (float)(width * PlotLayout.MillimetersToPoints),
            (float)(height * PlotLayout.MillimetersToPoints));
    }

    public void RenderPage(
        SKCanvas canvas,
        CadDrawing plate,
        PlotSettings settings,
        float widthPoints,
        float heightPoints,
        float pointsPerMillimeter,
        string outputPath)
    {
        _renderer.RenderPage(canvas, plate, settings, widthPoints, heightPoints, pointsPerMillimeter);
    }
}
