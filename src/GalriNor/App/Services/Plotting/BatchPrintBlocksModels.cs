/*
 * Holds the options that choose which block references to print and how each page is laid out,
 * plus the result record that lists written file paths and counts of successes and failures.
 */
using TiePoints;
using Workflows;

namespace GalriNor.App.Services.Plotting;

public sealed class BatchPrintBlocksOptions
{
    public double Spacing { get; set; }

    public string PaperSizeName { get; set; } = "A4";

    public string BlockNameFilter { get; set; }

    public bool UseSelectedBlocks { get; set; }

    public BatchPrintOrientation Orientation { get; set; }

    public BatchPrintScaleMode ScaleMode { get; set; }

    public string PlotStyleTableName { get; set; } = "无.ctb";
}

public sealed record BatchPrintBlocksResult(
    IReadOnlyList<string> OutputPaths,
    int SuccessCount,
    int FailureCount,
    string OutputDirectory);
