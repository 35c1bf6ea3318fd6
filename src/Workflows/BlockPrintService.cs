/*
 * Turns block references in a drawing into one PDF per block. SelectBlocks gathers the visible
 * references that pass the filter. It orders them row by row, top to bottom, and gives each a plot
 * window sized to its own row neighbours. PrintBlocksAsync then plots each window through the
 * shared PdfPlotter into a numbered file. The windows must be assigned before plot settings are
 * built; if a window is still empty, ResolvePlotWindow falls back to padded extents.
 */
using CadImport;
using PlatformLaunchers;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Plotting;
using SkiaSharp;
using TiePoints;

namespace Workflows;

public sealed class BlockPrintService
{
    private readonly PdfPlotter _plotService;

    public BlockPrintService()
        : this(new PdfPlotter(new PaperSizeCatalog(), new PlotStyleResolver(new PlotStyleStore(null)))) { }

    public BlockPrintService(PdfPlotter plotService)
    {
        _plotService = plotService;
    }

    /// <summary>
    /// Duplicates that differ only in case collapse to the first spelling met, and the list is
    /// sorted case-insensitively.
    /// </summary>
    public IReadOnlyList<string> GetBlockNames(CadDrawing surface)
    {
        ArgumentNullException.ThrowIfNull(surface);

        return surface.VisibleEntities
            .OfType<ScBlockReference>()
            .Select(reference => reference.BlockName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public IReadOnlyList<PrintBlockInfo> SelectBlocks(CadDrawing surface, BatchPrintBlocksOptions options)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(options);

        // Selected references are still filtered by visibility, so hidden selected blocks are
        // never printed.
        var sourceReferences = options.UseSelectedBlocks
            ? surface.Selection.SelectedEntities.OfType<ScBlockReference>().Where(surface.IsEntityVisible)
            : surface.VisibleEntities.OfType<ScBlockReference>();

        var items = new List<PrintBlockInfo>();
        foreach (var reference in sourceReferences)
        {
            TryAddPrintItem(items, reference, options.BlockNameFilter);
        }

        // Sorting must come first because the list order later sets the file number prefix.
        SortRowMajor(items, options.Spacing);
        AssignIsolatedWindows(items, options.Spacing);
        return items;
    }

    public async Task<BatchPrintBlocksResult> PrintBlocksAsync(
        CadDrawing surface,
        BatchPrintBlocksOptions options,
        string outputDirectory,
        string drawingName,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);

        var printItems = SelectBlocks(surface, options);
        if (printItems.Count == 0)
        {
            // The output directory is not created when there is nothing to print.
            return new BatchPrintBlocksResult(Array.Empty<string>(), 0, 0, outputDirectory);
        }

        Directory.CreateDirectory(outputDirectory);
        var results = new List<string>();

        var successCount = 0;
        var failureCount = 0;
        for (var index = 0; index < printItems.Count; index++)
        {
            // Cancellation is checked only between blocks, so a plot already running finishes
            // first.
            cancellationToken.ThrowIfCancellationRequested();

            var item = printItems[index];
            // Numbers are 1-based positions in the sorted list, so a failed block still uses up
            // its number.
            var outputPath = BuildOutputPath(outputDirectory, item, index + 1);
            var plotSettings = BuildPlotSettings(options, item, drawingName);

            try
            {
                await _plotService.ExportPdf(surface, plotSettings, outputPath);
                results.Add(outputPath);
                successCount++;
            }
            catch
            {
                failureCount++;
                continue;
            }
        }

        return new BatchPrintBlocksResult(results, successCount, failureCount, outputDirectory);
    }

    internal static void SortRowMajor(List<PrintBlockInfo> items, double spacing)
    {
        // Centres closer in Y than a quarter of the spacing count as one row. For example, spacing
        // 10 gives 2.5, so Y values 100 and 98 are ordered by X, left to right.
        var rowThreshold = Math.Max(1e-6, spacing * 0.25);
        items.Sort((left, right) =>
        {
            if (Math.Abs(left.CenterY - right.CenterY) > rowThreshold)
            {
                return right.CenterY.CompareTo(left.CenterY); // Y descending
            }

            return left.CenterX.CompareTo(right.CenterX);
        });
    }

    internal static void AssignIsolatedWindows(List<PrintBlockInfo> items, double spacing)
    {
        if (items.Count == 0)
        {
            return;
        }

        // Takes the upper median of block heights. Heights 10, 20, 30 give index 1, which is 20.
        var typicalHeight = items
            .Select(item => Math.Max(1e-6, item.Extents.Bottom - item.Extents.Top))
            .OrderBy(value => value)
            .ElementAt(items.Count / 2);
        // With that median and no spacing, the threshold is max(12, 1e-6), which is 12.
        var rowThreshold = Math.Max(typicalHeight * 0.6, Math.Max(1e-6, spacing * 0.25));

        var rows = new List<List<PrintBlockInfo>>();
        // Walks blocks from highest Y down and joins each to the first row whose average centre Y
        // is within the threshold; otherwise it starts a new row. This fills only the local row
        // lists, so the order of items is untouched.
        foreach (var item in items.OrderByDescending(static value => value.CenterY))
        {
            List<PrintBlockInfo>? matchingRow = null;
            foreach (var row in rows)
            {
                if (Math.Abs(row.Average(static value => value.CenterY) - item.CenterY) <= rowThreshold)
                {
                    matchingRow = row;
                    break;
                }
            }

            if (matchingRow is null)
            {
                matchingRow = new List<PrintBlockInfo>();
                rows.Add(matchingRow);
            }

            matchingRow.Add(item);
        }

        foreach (var row in rows)
        {
            row.Sort((left, right) => left.CenterX.CompareTo(right.CenterX));

            for (var index = 0; index < row.Count; index++)
            {
                var item = row[index];
                // Neighbours exist only within the same row, so blocks in different rows never
                // limit each other's width.
                var previous = index > 0 ? row[index - 1] : null;
                var next = index < row.Count - 1 ? row[index + 1] : null;

                var width = Math.Max(1e-6, item.Extents.Right - item.Extents.Left);
                var height = Math.Max(1e-6, item.Extents.Bottom - item.Extents.Top);
                // Padding is the larger of the spacing and 1% of the longer side, with a floor of
                // 0.001. Width 200, height 100 and spacing 5 give max(2, 5), which is 5.
                var rowPadding = Math.Max(Math.Max(0.001, Math.Max(width, height) * 0.01), spacing);

                // Inner edges sit at the midpoint between neighbouring centres, so adjacent
                // windows meet there and do not overlap. Only the row ends get padding.
                var left = previous is null
                    ? item.Extents.Left - rowPadding
                    : (float)((previous.CenterX + item.CenterX) * 0.5);
                var right = next is null
                    ? item.Extents.Right + rowPadding
                    : (float)((item.CenterX + next.CenterX) * 0.5);
                // The vertical edges always follow the block's own extents plus padding, whatever
                // its neighbours are.
                var top = item.Extents.Top - rowPadding;
                var bottom = item.Extents.Bottom + rowPadding;

                // This writes into the shared PrintBlockInfo that BuildPlotSettings reads later.
                item.IsolatedWindow = new SKRect((float)left, (float)top, (float)right, (float)bottom);
            }
        }
    }

    private static void TryAddPrintItem(List<PrintBlockInfo> items, ScBlockReference reference, string blockNameFilter)
    {
        var blockName = reference.BlockName;
        if (string.IsNullOrWhiteSpace(blockName))
        {
            return;
        }

        // The filter is an exact, case-insensitive name match, not a pattern. A blank filter
        // accepts every name.
        if (!string.IsNullOrWhiteSpace(blockNameFilter) &&
            !blockName.Equals(blockNameFilter, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Blocks whose cached bounds have no width or height are dropped, so later code never
        // divides or pads a zero-size box.
        var extents = ((ScEntity)reference).GetCachedBounds();
        if (extents.Width <= 1e-6f || extents.Height <= 1e-6f)
        {
            return;
        }

        items.Add(new PrintBlockInfo
        {
            Reference = reference,
            BlockName = blockName,
            Extents = extents,
            CenterX = (extents.Left + extents.Right) * 0.5,
            CenterY = (extents.Top + extents.Bottom) * 0.5
        });
    }

    private static PlotSettings BuildPlotSettings(BatchPrintBlocksOptions options, PrintBlockInfo item, string drawingName)
    {
        // Uses the isolated window when it has an area; otherwise it uses padded extents.
        var isolatedExtents = ResolvePlotWindow(item.IsolatedWindow, item.Extents);
        return new PlotSettings
        {
            DrawingName = string.IsNullOrWhiteSpace(drawingName) ? item.BlockName : drawingName,
            PrinterName = "Microsoft Print to PDF",
            PaperSizeName = options.PaperSizeName,
            PlotArea = "Window",
            PlotWindow = isolatedExtents,
            CenterPlot = true,
            FitToPaper = options.ScaleMode == BatchPrintScaleMode.First,
            ScaleName = options.ScaleMode == BatchPrintScaleMode.First ? "满布缩放" : "按比例缩放",
            PaperUnits = 1,
            PaperUnitName = "像素",
            ModelUnits = 1,
            PlotStyleTableName = string.IsNullOrWhiteSpace(options.PlotStyleTableName) ? "无.ctb" : options.PlotStyleTableName,
            PlotToFile = true,
            PlotObjectLineweights = true,
            PlotWithPlotStyles = true,
            IsLandscape = options.Orientation == BatchPrintOrientation.FirstAlt,
        };
    }

    private static SKRect ResolvePlotWindow(SKRect isolated, SKRect fallback)
    {
        // A default SKRect has zero size, so a window that was never assigned falls through to the
        // fallback.
        if (isolated.Width > 1e-6f && isolated.Height > 1e-6f)
        {
            return isolated;
        }

        var width = Math.Max(1e-6, fallback.Right - fallback.Left);
        var height = Math.Max(1e-6, fallback.Bottom - fallback.Top);
        // This is the same 1% padding with a 0.001 floor as in row padding, but without spacing.
        var padding = Math.Max(0.001, Math.Max(width, height) * 0.01);
        return new SKRect(
            (float)(fallback.Left - padding),
            (float)(fallback.Top - padding),
            (float)(fallback.Right + padding),
            (float)(fallback.Bottom + padding));
    }

    private static string BuildOutputPath(string directory, PrintBlockInfo item, int index)
    {
        var sanitizedBlockName = SanitizeFileName(item.BlockName);
        if (string.IsNullOrWhiteSpace(sanitizedBlockName))
        {
            sanitizedBlockName = "块图";
        }

        // D3 pads the number to three digits, so 7 with name Gear gives 007-Gear.pdf. Numbers from
        // 1000 up just get longer. The prefix keeps two names that clean to the same text apart.
        var fileName = $"{index:D3}-{sanitizedBlockName}.pdf";
        return Path.Combine(directory, fileName);
    }

    private static string SanitizeFileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Trims the name, then replaces each character that is invalid in a file name with an
        // underscore, so A/B becomes A_B.
        var trimmed = value.Trim();
        foreach (var invalidChar in Path.GetInvalidFileNameChars())
        {
            trimmed = trimmed.Replace(invalidChar, '_');
        }

        return trimmed;
    }
}

/// <summary>
/// Holds one print candidate. Its centre is precomputed from Extents for sorting and row grouping.
/// </summary>
public sealed class PrintBlockInfo
{
    public required ScBlockReference Reference { get; init; }

    public required string BlockName { get; init; }

    public required SKRect Extents { get; init; }

    public required double CenterX { get; init; }

    public required double CenterY { get; init; }

    /// <summary>
    /// Set only by AssignIsolatedWindows and empty until then.
    /// </summary>
    public SKRect IsolatedWindow { get; set; }
}
