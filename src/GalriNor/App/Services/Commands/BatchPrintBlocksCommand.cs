/*
 * Plots block references from the active drawing into a new timestamped folder, then reports the
 * outcome on the command line and, when files were produced, in a completion dialog. ExecuteAsync
 * picks the scope from whether any block references are selected. It builds fixed options plus the
 * default paper size and plot style, and derives a display name and output folder from the
 * document path. It then hands everything to BlockPrintService. A result with no successes and no
 * failures is reported as a cancellation.
 */
using System.Globalization;
using Alignment;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Plotting;
using TiePoints;
using Workflows;

namespace GalriNor.App.Services.Commands;

public sealed class BatchPrintBlocksCommand : IAppCommand
{
    private readonly BlockPrintService printService;

    /// <summary>
    /// The parameterless constructor supplies a default BlockPrintService.
    /// </summary>
    public BatchPrintBlocksCommand() : this(new BlockPrintService())
    {
    }

    public BatchPrintBlocksCommand(BlockPrintService printService)
    {
        this.printService = printService;
    }

    public string Name => CommandNames.BatchPrintBlocks;

    public IReadOnlyCollection<string> Aliases => new[]
    {
        CommandNames.BatchPrintBlocksAlias
    };

    public bool CanExecute(AppCommandContext context) => true;

    public async Task ExecuteAsync(AppCommandContext context, string argument)
    {
        ArgumentNullException.ThrowIfNull(context, nameof(context));
        context.CommandLine.AppendLog(AppSettingsService.IsZhCn() ? $"开始命令 {context.CommandLine.CurrentPrompt}" : $"BEGAN {context.CommandLine.CurrentPrompt}");

        // Only ScBlockReference entities count, so a selection holding only other entity types
        // plots the whole drawing.
        bool usedSelection = context.Engine.Selection.SelectedEntities.OfType<ScBlockReference>().Any();
        BatchPrintBlocksOptions options = BuildOptions(usedSelection);
        string activeDocumentPath = context.GetActiveDocumentPath();
        string displayNameBase = BuildDisplayNameBase(activeDocumentPath);
        // The path getter is passed as a delegate, so the document path is read again inside
        // BuildOutputDirectory instead of reusing activeDocumentPath.
        string outputDirectory = BuildOutputDirectory(context.GetActiveDocumentPath, displayNameBase);
        context.CommandLine.AppendLog(usedSelection
            ? (AppSettingsService.IsZhCn() ? "正在批量打印已选块范围内块..." : "Plotting Blocks In Selected Blocks")
            : (AppSettingsService.IsZhCn() ? "正在批量打印全图块..." : "Plotting Blocks In Whole Blocks"));

        // CancellationToken.None means this command never cancels the plot itself.
        BatchPrintBlocksResult result = await printService.PrintBlocksAsync(
            context.Engine,
            options,
            outputDirectory,
            displayNameBase,
            CancellationToken.None);

        // Zero successes and zero failures means nothing was attempted, so the summary and dialog
        // are skipped and the prompt is restored.
        if (result.SuccessCount == 0 && result.FailureCount == 0)
        {
            context.CommandLine.AppendLog(AppSettingsService.IsZhCn() ? "命令已取消。" : "Command Cancelled");
            context.CommandLine.ShowPrompt();
            return;
        }

        context.CommandLine.AppendLog(string.Format(
            CultureInfo.InvariantCulture,
            AppSettingsService.IsZhCn() ? "批量打印块完成：成功 {0} 个，失败 {1} 个。" : "Batch print blocks completed: {0} succeeded, {1} failed.",
            result.SuccessCount,
            result.FailureCount));
        context.CommandLine.AppendLog((AppSettingsService.IsZhCn() ? "输出目录：" : "Output directory: ") + result.OutputDirectory);

        if (result.OutputPaths.Count > 0)
        {
            // The first output path is the dialog's main file and the rest go in as extras, so
            // three files give one primary and two extras.
            await context.ShowReportCompletionDialogAsync(new ReportCompletionRequest(
                AppSettingsService.IsZhCn() ? "批量成图" : "Batch print blocks",
                result.OutputPaths[0],
                (AppSettingsService.IsZhCn() ? $"已生成 {result.SuccessCount.ToString(CultureInfo.InvariantCulture)} 个出图文件，输出到：" : $"Batch print blocks completed: {result.SuccessCount.ToString(CultureInfo.InvariantCulture)} , to：") + $"{result.OutputDirectory}" + (AppSettingsService.IsZhCn() ? "。" : ".e.g."),
                result.OutputPaths.Skip(1).ToList(),
                true));
        }
        context.CommandLine.ShowPrompt();
    }

    private static BatchPrintBlocksOptions BuildOptions(bool usedSelection)
    {
        // Orientation and scale mode take the First enum value and spacing is zero; only paper
        // size and plot style come from settings.
        return new BatchPrintBlocksOptions
        {
            UseSelectedBlocks = usedSelection,
            Orientation = BatchPrintOrientation.First,
            ScaleMode = BatchPrintScaleMode.First,
            Spacing = 0.0,
            PaperSizeName = AppSettingsService.DefaultPrintPaperSize()
            ,
            PlotStyleTableName = AppSettingsService.DefaultPrintPlotStyle()
        };
    }

    /// <summary>
    /// For example, a path ending in site.dwg gives site; a blank path, or a name that is empty
    /// once the extension is stripped, falls back to the localized untitled label.
    /// </summary>
    private static string BuildDisplayNameBase(string activeDocumentPath)
    {
        if (!string.IsNullOrWhiteSpace(activeDocumentPath))
        {
            string name = Path.GetFileNameWithoutExtension(activeDocumentPath);
            if (!string.IsNullOrWhiteSpace(name))
                return name;
        }

        return AppSettingsService.IsZhCn() ? "当前图纸" : "Untitled";
    }

    private static string BuildOutputDirectory(
        Func<string> getActiveDocumentPath,
        string displayNameBase)
    {
        // The drawing's own folder is used when Path.GetDirectoryName yields a non-blank value;
        // any exception from it drops back to the default root.
        string? baseDirectory = null;
        string path = getActiveDocumentPath();
        if (!string.IsNullOrWhiteSpace(path))
        {
            try
            {
                string? dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir))
                    baseDirectory = dir;
            }
            catch
            {
                baseDirectory = null;
            }
        }

        baseDirectory ??= ResolveDefaultOutputRoot();
        // The second-resolution stamp separates runs, but two runs of the same drawing within one
        // second get the same folder name.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        return Path.Combine(baseDirectory, (AppSettingsService.IsZhCn() ? "批量打印块_" : "Batch_print_blocks_") + SanitizeSegment(displayNameBase) + "_" + stamp);
    }

    private static string ResolveDefaultOutputRoot()
    {
        // On Android the folder sits beside the support-files directory, under its parent; without
        // a parent it goes inside the support root itself.
        if (OperatingSystem.IsAndroid())
        {
            string supportRoot = SupportFileLocator.Shared.SupportFilesRoot;
            return Path.Combine(Directory.GetParent(supportRoot)?.FullName ?? supportRoot, AppSettingsService.IsZhCn() ? "批量打印块" : "Batch_print_blocks");
        }

        // MyDocuments falls back to LocalApplicationData when blank, and the folder is nested
        // under the product name.
        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrWhiteSpace(documents))
            documents = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(documents, AppSettingsService.ProductName, AppSettingsService.IsZhCn() ? "批量打印块" : "Batch_print_blocks");
    }

    /// <summary>
    /// Replaces each invalid file-name character with an underscore, so a:b becomes a_b on
    /// platforms where the colon is invalid; blank input becomes the untitled label.
    /// </summary>
    private static string SanitizeSegment(string? value)
    {
        var sanitized = string.IsNullOrWhiteSpace(value) ? (AppSettingsService.IsZhCn() ? "当前图纸" : "Untitled") : value.Trim();
        foreach (char ch in Path.GetInvalidFileNameChars())
            sanitized = sanitized.Replace(ch, '_');
        return string.IsNullOrWhiteSpace(sanitized) ? (AppSettingsService.IsZhCn() ? "当前图纸" : "Untitled") : sanitized;
    }
}
