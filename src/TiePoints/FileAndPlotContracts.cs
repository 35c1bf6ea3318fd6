/*
 * Declares the contracts for locating, opening and revealing files, launching platform targets,
 * listing printers, managing plot style tables, rendering plot previews and printing, plus two
 * batch print enums. ValidatePlot and RenderPreviewBoundsAsync take the same PlotSettings that
 * PrintAsync uses.
 */
using SkiaSharp;
using GalriNor.App.Services.Platform;
using GalriNor.App.Services.Plotting;
using GalriNor.App.Services.Shell;
using Workflows;

namespace TiePoints;

public interface IFileLocator
{
    string ResolvePath(string path);
    string ResolveRemotePath(string path);
    IReadOnlyList<FileEntry> ListEntries(string folderPath);
    /// <summary>
    /// Follows the Try pattern: it returns whether the folder was made and gives the new path or an
    /// error message through the out values. Both inputs may be null.
    /// </summary>
    bool TryCreateTargetDirectory(string? basePath, string? folderName, out string newFolderPath, out string errorMessage);
    string NormalizePath(string path);
}

public interface IFileExplorerLauncher
{
    Task<FileExplorerLaunchResult> OpenFolderAsync(string folderPath);
    Task<FileExplorerLaunchResult> RevealFileAsync(string filePath);
}

public enum BatchPrintScaleMode
{
    First,
    FirstAlt
}

public interface IItemCatalog
{
    IReadOnlyList<PrinterInfo> GetItems();
}

public interface IPlatformLauncher
{
    Task<PlatformLaunchResult> LaunchAsync(string target);
}

public interface IFileOpener
{
    Task<FileOpenResult> OpenFileAsync(string filePath);
    Task<FileOpenResult> OpenFileWithDefaultAsync(string filePath);
}

public enum BatchPrintOrientation
{
    First,
    FirstAlt
}

public interface IPlotStyleStore
{
    string PlotStylesFolder { get; }
    IReadOnlyList<IPlotStyleTableInfo> ListStyles();
    /// <summary>
    /// Both include flags default to true, so a call with no arguments lists built-in and user
    /// styles together.
    /// </summary>
    IReadOnlyList<string> ListStyleNames(bool includeBuiltIn = true, bool includeUser = true);
    PlotStyleTable GetStyle(string name);
    void SaveStyle(PlotStyleTable table);
    PlotStyleTable CreateStyle(string name, PlotStyleMode mode, string cloneSourceName = null);
    string ResolveStylePath(string name, string folder);
    string ResolveAlias(string name, string folder);
    void DeleteStyle(string name);
    /// <summary>
    /// ImportStyle defaults to not overwriting, while CopyStyle defaults to overwriting, so leaving
    /// the argument out behaves differently in each.
    /// </summary>
    string ImportStyle(string sourcePath, string requestedName = null, bool overwrite = false);
    void CopyStyle(string sourceName, string targetName, bool overwrite = true);
    string GetStyleDisplayName(string name);
    bool StyleExists(string name);
    bool IsReadOnlyStyle(string name);
}

public interface IPlotPreviewRenderer
{
    /// <summary>
    /// Returns a nullable rectangle, so callers must allow for null bounds.
    /// </summary>
    Task<SKRect?> RenderPreviewBoundsAsync(PlotSettings settings, CancellationToken cancellationToken = default);
}

public interface IPrintService
{
    bool IsDirectPrintingSupported { get; }
    PrinterCapabilities ResolvePrinter(string printerName);
    PrintValidationResult ValidatePlot(PlotSettings settings);
    Task PrintAsync(CadImport.CadDrawing drawing, PlotSettings settings, CancellationToken cancellationToken = default);
}

public enum PlotStyleMode
{
    First,
    FirstAlt,
    Second,
    SecondAlt,
    Third,
    ThirdAlt
}
