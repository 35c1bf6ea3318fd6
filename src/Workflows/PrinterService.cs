using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalriNor.App.Services.Plotting;
using TiePoints;

namespace Workflows;

/// <summary>
/// The printers the plot dialog offers. Only the built-in PDF printer is listed: the program does
/// not reach the system's print spooler, so every plot goes to a PDF file.
/// </summary>
public sealed class PrinterService : IItemCatalog
{
    private const double A4WidthMillimeters = 210d;
    private const double A4HeightMillimeters = 297d;

    /// <summary>
    /// The built-in PDF printer. Its name is the default printer name of PlotSettings, so saved
    /// plot settings select it; it takes every paper size of the paper catalog.
    /// </summary>
    public static PrinterInfo CreateSeltaNoPdfPrinterInfo()
    {
        IReadOnlyList<PaperSizeInfo> paperSizes = new PaperSizeCatalog()
            .GetPaperSizes()
            .Select(size => new PaperSizeInfo(size.Name, size.WidthMillimeters, size.HeightMillimeters))
            .ToList();
        return new PrinterInfo(
            global::GalriNor.App.Services.Localization.LocalizationManager.Default.GetLocalizedString("plot.printer_default"),
            IsDefault: true,
            IsPdfPrinter: true,
            IsSeltaNoPdf: true,
            IsValid: true,
            Status: "Ready",
            SupportedPaperSizes: paperSizes,
            PrintableArea: new PrintableRegion(0d, 0d, A4WidthMillimeters, A4HeightMillimeters),
            Margins: new PageMargins(0d, 0d, 0d, 0d));
    }

    public IReadOnlyList<PrinterInfo> GetItems() => [CreateSeltaNoPdfPrinterInfo()];
}

/// <summary>
/// Printing to a device. Direct printing is not supported, since the program does not reach the
/// system's print spooler: every printer is reported unavailable for direct printing, so plots are
/// written as PDF through the plot dialog's PDF path.
/// </summary>
public sealed class PrintService : IPrintService
{
    private const string DirectPrintingUnavailable = nameof(DirectPrintingUnavailable);

    private readonly IItemCatalog printers;

    public PrintService(IItemCatalog printers, PaperSizeCatalog paperSizes, PlotContext plotContext)
    {
        this.printers = printers;
    }

    public bool IsDirectPrintingSupported => false;

    public PrinterCapabilities ResolvePrinter(string printerName)
    {
        PrinterInfo? printer = printers.GetItems()
            .FirstOrDefault(item => string.Equals(item.Name, printerName, System.StringComparison.OrdinalIgnoreCase));
        return printer is null
            ? PrinterCapabilities.Create(printerName, printerName)
            : new PrinterCapabilities(printer.Name, printer.IsValid, printer.Status, SupportsColor: true, MaximumCopies: 1, IsOfflineOrUnavailable: false);
    }

    public PrintValidationResult ValidatePlot(PlotSettings settings)
        => PrintValidationResult.Failure(ResolvePrinter(settings.PrinterName), DirectPrintingUnavailable);

    public Task PrintAsync(CadImport.CadDrawing drawing, PlotSettings settings, CancellationToken cancellationToken = default)
        => Task.FromException(new System.NotSupportedException(DirectPrintingUnavailable));
}
