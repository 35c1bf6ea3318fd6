using CadImport;
using GalriNor.App.Services.Plotting;

namespace Workflows;

/// <summary>
/// Provides the plot-to-PDF export operation.
/// </summary>
public sealed class PdfPlotService
{
    /// <summary>
    /// The plotter is held for the lifetime of the service, and every export goes through it.
    /// </summary>
    private readonly PdfPlotter plotService;

    /// <summary>
    /// Initializes a new plot export service.
    /// </summary>
    /// <param name="paperSizeCatalog">Paper size catalog.</param>
    /// <param name="plotStyleResolver">Plot style resolver.</param>
    public PdfPlotService(PaperSizeCatalog paperSizeCatalog, PlotStyleResolver plotStyleResolver)
        : this(new PdfPlotter(paperSizeCatalog, plotStyleResolver))
    {
    }

    /// <summary>
    /// Initializes a plot export service with an injected PDF plotter.
    /// </summary>
    /// <param name="plotService">Underlying PDF plotter.</param>
    public PdfPlotService(PdfPlotter plotService)
    {
        // No null check is made here, so a null plotter surfaces only when ExportPdf is called.
        this.plotService = plotService;
    }

    /// <summary>
    /// Exports the supplied plate to PDF using the supplied plot settings.
    /// </summary>
    /// <param name="plate">Plate to export.</param>
    /// <param name="settings">Plot settings.</param>
    /// <param name="outputPath">Destination PDF path.</param>
    /// <returns>Completed task.</returns>
    public Task ExportPdf(CadDrawing plate, PlotSettings settings, string outputPath)
    {
        // Arguments are passed through unchanged; the plotter checks for null and creates the
        // output folder.
        return this.plotService.ExportPdf(plate, settings, outputPath);
    }
}
