using CadImport;
using SkiaSharp;
using GalriNor.App.Services.Plotting;

namespace Workflows;

/// <summary>
/// Renders a drawing into a print-ready PDF file.
/// </summary>
public sealed class PdfPlotter
{
    private readonly PlotContext plotContext;

    /// <summary>
    /// Initializes a PDF plotter from a paper size catalog and a plot style resolver.
    /// </summary>
    /// <param name="paperSizeCatalog">Paper size catalog.</param>
    /// <param name="plotStyleResolver">Plot style resolver.</param>
    public PdfPlotter(PaperSizeCatalog paperSizeCatalog, PlotStyleResolver plotStyleResolver)
        : this(new PlotContext(paperSizeCatalog, plotStyleResolver))
    {
    }

    /// <summary>
    /// Initializes a PDF plotter with an injected plot context.
    /// </summary>
    /// <param name="plotContext">Plot context used for paper metrics and rendering.</param>
    public PdfPlotter(PlotContext plotContext)
    {
        this.plotContext = plotContext;
    }

    /// <summary>
    /// Exports a print-ready PDF through the same renderer used for preview.
    /// </summary>
    /// <param name="plate">Source plate.</param>
    /// <param name="settings">Final plot settings.</param>
    /// <param name="outputPath">Destination PDF path.</param>
    /// <returns>Completed task.</returns>
    public Task ExportPdf(
        CadDrawing plate,
        PlotSettings settings,
        string outputPath)
    {
        ArgumentNullException.ThrowIfNull(plate);
        ArgumentNullException.ThrowIfNull(settings);

        // Path.GetDirectoryName gives an empty string for a bare file name and null for a root
        // path, so the directory is created only when the path actually names one.
        string? directory = Path.GetDirectoryName(outputPath);

        if (!string.IsNullOrWhiteSpace(directory))
        {
            // The folder must exist before SKDocument.CreatePdf opens the file, or the export
            // fails on a new output folder.
            Directory.CreateDirectory(directory);
        }

        // Page size comes from the plot context so the PDF page uses the same paper metrics as the
        // preview.
        PageSize paperMetrics = this.plotContext.GetPaperMetrics(settings);

        using SKDocument document = SKDocument.CreatePdf(outputPath);
        using SKCanvas canvas = document.BeginPage(paperMetrics.WidthPoints, paperMetrics.HeightPoints);

        // The same points-per-millimeter factor is passed that PlotLayout uses, so margins and
        // scale match the preview exactly.
        this.plotContext.RenderPage(
            canvas,
            plate,
            settings,
            paperMetrics.WidthPoints,
            paperMetrics.HeightPoints,
            (float)PlotLayout.MillimetersToPoints,
            outputPath);

        // The page must be ended before Close so its content is written into the document.
        document.EndPage();
        document.Close();

        // All work runs synchronously; the task is already complete when returned.
        return Task.CompletedTask;
    }
}
