namespace Alignment;

using GalriNor.App.Models;
using GalriNor.App.Services;
using System.IO;
using System.Linq;
using System.Threading;

/// <summary>
///     Prepares support files for standalone runs by gating on the source
///     folder being present and copying supported support artifacts to the managed extraction
///     target.
/// </summary>
public sealed class SupportFilePreparer {
    /// <summary>
    ///     Runs the preparation checks and support-file copies, then reports a summary.
    /// </summary>
    public async Task<SupportFilesPreparationResult> PrepareAsync(
        SupportFilesPreparationSettings settings,
        Func<string,Task> onStatusChanged,
        CancellationToken cancellationToken = default){
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(onStatusChanged);
        SupportFilesPreparationResult result = new();
        string sourceFolder = Path.GetFullPath(settings.SourceFolder);
        string targetFolder = Path.GetFullPath(settings.TargetFolder);

        await onStatusChanged("Step 1: checking source folder availability.");
        await onStatusChanged("  Source: " + sourceFolder);
        await onStatusChanged("  Target: " + targetFolder);
        await onStatusChanged("Step 2: copying support files.");

        // A missing source folder is not an error: the run still reports a summary and returns an
        // empty result with zero counts.
        if (!Directory.Exists(sourceFolder)) {
            await onStatusChanged("[WARN] Source folder not found, skipping support-file preparation: " + sourceFolder);
            await LogPreparationSummaryAsync(result, onStatusChanged);
            return result;
        }

        // Recursive copies run before the sibling input-folder copies; both write under the same
        // target folder.
        await CopySupportFilesRecursivelyAsync(sourceFolder, targetFolder, settings, result, onStatusChanged, cancellationToken);
        await CopyCsvSupportFilesAsync(sourceFolder, targetFolder, settings, result, onStatusChanged, cancellationToken);
        await LogPreparationSummaryAsync(result, onStatusChanged);
        return result;
    }

    /// <summary>
    /// Extension matching ignores case, so ".DXF" and ".dxf" both qualify; files with no extension
    /// never match.
    /// </summary>
    private static readonly HashSet<string> supportFileExtensions = new(StringComparer.OrdinalIgnoreCase){
        BasicCadDataCommandStaging.EtxExtension,
        BasicCadDataCommandStaging.EtpExtension,
        FixtureCatalog.MetHorFile,
        FixtureCatalog.DwgExtension,
        FixtureCatalog.DxfExtension,
        FixtureCatalog.DgnExtension,
        FixtureCatalog.JxlExtension,
        FixtureCatalog.WtvalueExtension,
        FixtureCatalog.RawExtension,
        FixtureCatalog.RowsExtension,
        FixtureCatalog.TprExtension,
        FixtureCatalog.JxxExtension,
        FixtureCatalog.SulExtension,
        FixtureCatalog.IniExtension,
        FixtureCatalog.ShapesExtension,
        FixtureCatalog.CountExtension,
        FixtureCatalog.CtsFile,
        FixtureCatalog.EciExtension,
        FixtureCatalog.LibExtension,
        FixtureCatalog.ResFile,
        FixtureCatalog.SuxExtension
    };

    /// <summary>
    /// The extension includes its leading dot, so set entries are compared in that form.
    /// </summary>
    private static bool IsSupportFileCandidate(
        string filePath){
        string extension = Path.GetExtension(filePath);
        return supportFileExtensions.Contains(extension);
    }

    private static string ResolveTargetPath(
        string sourceFolder,
        string sourceFile){
        string fileName = Path.GetFileName(sourceFile);
        string relativePath = GetRelativePath(sourceFolder, sourceFile);
        string extension = Path.GetExtension(sourceFile);
        // Routing is checked in order, extension rules before name rules, so a file matching
        // several rules takes the first destination.
        if (extension.Equals(BasicCadDataCommandStaging.EtpExtension, StringComparison.OrdinalIgnoreCase)){
            return Path.Combine(WorkspaceLayout.InputEtpFolder, fileName);
        }
        if (extension.Equals(BasicCadDataCommandStaging.EtxExtension, StringComparison.OrdinalIgnoreCase)){
            return Path.Combine(WorkspaceLayout.InputEtxFolder, fileName);
        }
        if (extension.Equals(FixtureCatalog.MetHorFile, StringComparison.OrdinalIgnoreCase)){
            return Path.Combine(
                WorkspaceLayout.InputMetFolder,
                WorkspaceLayout.MetTablesFolderName,
                fileName);
        }
        if (extension.Equals(FixtureCatalog.CtsFile, StringComparison.OrdinalIgnoreCase)){
            return Path.Combine(
                WorkspaceLayout.InputFolder,
                WorkspaceLayout.QmatrixFolderName,
                fileName);
        }
        if (extension.Equals(FixtureCatalog.ResFile, StringComparison.OrdinalIgnoreCase)){
            return Path.Combine(WorkspaceLayout.InputResFolder, fileName);
        }
        // Files under the drawings folder keep their relative layout; both separator characters
        // are checked so either form of relative path matches.
        if (relativePath.StartsWith(FixtureCatalog.DrawingsRelativeFolder + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) ||
            relativePath.StartsWith(FixtureCatalog.DrawingsRelativeFolder + Path.AltDirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)){
            return relativePath;
        }
        // Name-based routing is matched on the file name alone, so these files are gathered into
        // one folder wherever they sit in the source tree.
        if (IsCtcOrCtlControlPointCandidate(fileName)){
            return Path.Combine(WorkspaceLayout.InputFolder, WorkspaceLayout.CtcCtlFolderName, fileName);
        }
        if (IsCtxControlFileCandidate(fileName)){
            return Path.Combine(WorkspaceLayout.InputFolder, WorkspaceLayout.CtxFolderName, fileName);
        }
        // These extensions are all collected into the shared tables folder, flattening any source
        // subfolders, so equal names from different subfolders land on one target.
        if (IsWtvalueRawSourceCandidate(extension)){
            return Path.Combine(WorkspaceLayout.InputFolder, WorkspaceLayout.TablesFolderName, fileName);
        }
        return relativePath;
    }

    private static bool IsCtcOrCtlControlPointCandidate(
        string fileName){
        return fileName.StartsWith(FixtureCatalog.CtcFilePrefix, StringComparison.OrdinalIgnoreCase) ||
               fileName.Equals(FixtureCatalog.CtlFile, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCtxControlFileCandidate(
        string fileName){
        return fileName.Equals(FixtureCatalog.CtxFile, StringComparison.OrdinalIgnoreCase) ||
               fileName.Equals(FixtureCatalog.CtxAlternateFile, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsWtvalueRawSourceCandidate(
        string extension){
        return extension.Equals(FixtureCatalog.WtvalueExtension, StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(FixtureCatalog.RawExtension, StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(FixtureCatalog.RowsExtension, StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(FixtureCatalog.TprExtension, StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(FixtureCatalog.EciExtension, StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(FixtureCatalog.LibExtension, StringComparison.OrdinalIgnoreCase);
    }

    private static async Task CopyCsvSupportFilesAsync(
        string sourceFolder,
        string targetFolder,
        SupportFilesPreparationSettings settings,
        SupportFilesPreparationResult result,
        Func<string,Task> onStatusChanged,
        CancellationToken cancellationToken){
        // The second copy pass reads the input folder beside the source folder, not inside it; a
        // source at a root has no parent and the pass is skipped.
        string? parentFolder = Directory.GetParent(sourceFolder)?.FullName;
        if (string.IsNullOrWhiteSpace(parentFolder)){
            return;
        }
        string csvFolder = Path.Combine(parentFolder, WorkspaceLayout.InputFolder);
        if (!Directory.Exists(csvFolder)){
            return;
        }
        string csvTargetFolder = Path.Combine(targetFolder, WorkspaceLayout.CsvFolderName);
        // Only the top level of that folder is scanned, and the same extension filter as the main
        // pass applies.
        IEnumerable<string> csvFiles = Directory.EnumerateFiles(csvFolder, WorkspaceLayout.SupportFileWildcard, SearchOption.TopDirectoryOnly)
            .Where(IsSupportFileCandidate)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase);
        foreach (string sourceFile in csvFiles){
            // Cancellation is checked per file, so files copied before the request stay in place
            // and in the result.
            cancellationToken.ThrowIfCancellationRequested();
            string fileName = Path.GetFileName(sourceFile);
            string targetFile = Path.Combine(csvTargetFolder, fileName);
            FileInfo sourceInfo = new(sourceFile);
            FileInfo targetInfo = new(targetFile);
            // A target already present with a write time at or after the source's is treated as
            // current and left alone unless ForceOverwrite is set.
            if (!settings.ForceOverwrite && targetInfo.Exists && targetInfo.LastWriteTimeUtc >= sourceInfo.LastWriteTimeUtc){
                continue;
            }
            // The destination folder is created only once a file actually needs copying, so an
            // all-current run creates nothing.
            Directory.CreateDirectory(csvTargetFolder);
            File.Copy(sourceFile, targetFile, true);
            // Stamping the source's write time onto the copy keeps the up-to-date check stable on
            // later runs, since a fresh copy would otherwise carry the current time.
            File.SetLastWriteTimeUtc(targetFile, sourceInfo.LastWriteTimeUtc);
            result.CopiedFileCount++;
            result.CopiedFiles.Add(Path.Combine(WorkspaceLayout.CsvFolderName, fileName));
            await onStatusChanged("  Copied: " + Path.Combine(WorkspaceLayout.CsvFolderName, fileName));
        }
    }

    private static async Task CopySupportFilesRecursivelyAsync(
        string sourceFolder,
        string targetFolder,
        SupportFilesPreparationSettings settings,
        SupportFilesPreparationResult result,
        Func<string,Task> onStatusChanged,
        CancellationToken cancellationToken){
        // The target root is created up front even when no file qualifies.
        Directory.CreateDirectory(targetFolder);
        IEnumerable<string> sourceFiles = Directory.EnumerateFiles(
                sourceFolder,
                WorkspaceLayout.SupportFileWildcard,
                SearchOption.AllDirectories)
            .Where(IsSupportFileCandidate)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase);
        foreach (string sourceFile in sourceFiles){
            cancellationToken.ThrowIfCancellationRequested();
            // The target path is chosen by file type first, so a file keeps its source-relative
            // position only when no earlier routing rule claims it.
            string relativePath = ResolveTargetPath(sourceFolder, sourceFile);
            string targetFile = Path.Combine(targetFolder, relativePath);
            FileInfo sourceInfo = new(sourceFile);
            FileInfo targetInfo = new(targetFile);
            // A target already present with a write time at or after the source's is treated as
            // current and left alone unless ForceOverwrite is set.
            if (!settings.ForceOverwrite && targetInfo.Exists && targetInfo.LastWriteTimeUtc >= sourceInfo.LastWriteTimeUtc){
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(targetFile)!);
            File.Copy(sourceFile, targetFile, true);
            // Stamping the source's write time onto the copy keeps the up-to-date check stable on
            // later runs, since a fresh copy would otherwise carry the current time.
            File.SetLastWriteTimeUtc(targetFile, sourceInfo.LastWriteTimeUtc);
            result.CopiedFileCount++;
            result.CopiedFiles.Add(relativePath);
            await onStatusChanged("  Copied: " + relativePath);
        }
    }

    /// <summary>
    /// Reports the counts held in the result at the time of the call.
    /// </summary>
    private static async Task LogPreparationSummaryAsync(
        SupportFilesPreparationResult result,
        Func<string,Task> onStatusChanged){
        await onStatusChanged("Step 8: file prep summary.");
        await onStatusChanged($"  Skipped count: {result.SkippedCount}");
        await onStatusChanged($"  Copied count: {result.CopiedFileCount}");
    }

    private static string GetRelativePath(
        string sourceFolder,
        string sourceFile){
        return Path.GetRelativePath(sourceFolder, sourceFile);
    }
}
