/*
 * Shows modal panels and pickers for the main view, turning paths, clipboard contents and folder
 * choices into result objects or paths instead of letting path and clipboard errors escape. The
 * two folder-browser methods build the same kind of view model and panel, then wait on a shared
 * dialog helper that subscribes to the view model's close request and later unsubscribes. The
 * clipboard method tries files, then a bitmap, then text, stopping at the first source that yields
 * anything. The folder methods read and update the project view model's output-folder state, and
 * they yield null when the user cancels or the chosen folder is unusable.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Localization;
using GalriNor.App.Models;
using GalriNor.App.Services.Project;
using GalriNor.App.Services.Shell;
using GalriNor.App.Services.UI;
using GalriNor.App.ViewModels;
using Workflows;

namespace GalriNor.App.Views;

/// <summary>
/// Report folder browsing, clipboard OCR sources and project folder picking.
/// </summary>
public partial class MainView
{
    /// <summary>
    /// Opens the folder that holds a finished report in a browser dialog. A missing, malformed or
    /// absent path returns a failure with a message instead of throwing, so callers always get a result.
    /// </summary>
    private async Task<ReportCompletionActionResult> ShowCompletedReportActionDialogAsync(string? reportPath)
    {
        // A null, empty or whitespace-only path fails before any file-system call is made.
        if (string.IsNullOrWhiteSpace(reportPath))
        {
            return ReportCompletionActionResult.CreateFailure(StringTable.ReportPathMissing());
        }

        string normalizedPath;
        try
        {
            normalizedPath = Path.GetFullPath(reportPath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return ReportCompletionActionResult.CreateFailure(StringTable.ReportPathInvalid());
        }

        // Picks the folder to browse. An existing file maps to its directory, an existing
        // directory maps to itself, and a path that does not exist maps to its would-be parent.
        // For example, an existing "C:\r\out.pdf" gives "C:\r".
        var folderPath = File.Exists(normalizedPath)
            ? Path.GetDirectoryName(normalizedPath)
            : (Directory.Exists(normalizedPath) ? normalizedPath : Path.GetDirectoryName(normalizedPath));
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            // GetDirectoryName can return null for a root path, so the message falls back to the
            // normalized path.
            return ReportCompletionActionResult.CreateFailure($"{StringTable.ReportFolderNotFoundPrefix()}{folderPath ?? normalizedPath}");
        }

        // A drive root has no parent, so the parent falls back to the folder itself.
        var parentPath = Directory.GetParent(folderPath)?.FullName ?? folderPath;
        var browserViewModel = new ReportFolderBrowserViewModel(folderPath, FileOpenerService.Current, HandleMessageAsync, parentPath, null);
        var browserPanel = new ReportFolderBrowserPanel(browserViewModel);

        // Holds the exact delegate that was subscribed. Event removal only works with that same
        // instance, so the second callback reuses it.
        Action? closeHandler = null;
        await ShowControlDialogWhenVisible<object>(
            StringTable.GetString17775(),
            browserPanel,
            close =>
            {
                // The panel's close request ends the dialog with a null result, which this method
                // ignores.
                closeHandler = () => close(null!);
                browserViewModel.RequestClose += closeHandler;
            },
            close =>
            {
                if (closeHandler is not null)
                {
                    browserViewModel.RequestClose -= closeHandler;
                }
            },
            new Size(860, 560),
            true,
            true,
            false,
            false);

        // Success is returned whenever the dialog ends, however it was closed.
        return ReportCompletionActionResult.CreateSuccess(StringTable.ReportFolderBrowserClosed());
    }

    /// <summary>
    /// Opens the same browser panel on an existing directory. Unlike the report variant, it passes
    /// the project root on and reports the normalized path in its result.
    /// </summary>
    private async Task<FileExplorerLaunchResult> ShowFileExplorerPanelAsync(string path, string? projectRootPath)
    {
        string normalizedPath;
        try
        {
            normalizedPath = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Unlike the report variant, the caught exception is kept in the failure result.
            return FileExplorerLaunchResult.CreateFailure(StringTable.ExplorerPathInvalid(), ex);
        }

        // Only directories are accepted here. A file path fails rather than being mapped to its
        // parent.
        if (!Directory.Exists(normalizedPath))
        {
            return FileExplorerLaunchResult.CreateFailure($"{StringTable.ExplorerFolderNotFoundPrefix()}{normalizedPath}", null);
        }

        var parentPath = Directory.GetParent(normalizedPath)?.FullName ?? normalizedPath;
        var browserViewModel = new ReportFolderBrowserViewModel(normalizedPath, FileOpenerService.Current, HandleMessageAsync, parentPath, projectRootPath);
        var browserPanel = new ReportFolderBrowserPanel(browserViewModel);

        Action? closeHandler = null;
        await ShowControlDialogWhenVisible<object>(
            StringTable.FileExplorerTitle(),
            browserPanel,
            close =>
            {
                closeHandler = () => close(null!);
                browserViewModel.RequestClose += closeHandler;
            },
            close =>
            {
                if (closeHandler is not null)
                {
                    browserViewModel.RequestClose -= closeHandler;
                }
            },
            new Size(860, 560),
            true,
            true,
            false,
            false);

        // The with expression copies the success result and replaces only its Message.
        return FileExplorerLaunchResult.CreateSuccess(normalizedPath) with { Message = StringTable.FileExplorerClosed() };
    }

    private async Task<OneProcessWorkflowTitleOcrPasteResult> PasteOneProcessWorkflowTitleOcrSourceFromSystemClipboardAsync()
    {
        // There is no clipboard when the view is not attached to a top level, so this fails
        // instead of throwing.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return OneProcessWorkflowTitleOcrPasteResult.CreateFailure(StringTable.ClipboardUnavailable());
        }

        // Each stage catches only I/O, access, unsupported and invalid-operation errors. Such an
        // error returns a failure right away, so later stages are not tried. Other exception types
        // propagate to the caller.
        try
        {
            var files = await clipboard.TryGetFilesAsync();
            // Files with no local path give null from TryGetLocalPath. What remains is left to
            // NormalizeFilePaths.
            var candidatePaths = NormalizeFilePaths(files?.Select(item => item.TryGetLocalPath()));
            if (candidatePaths.Count > 0)
            {
                return OneProcessWorkflowTitleOcrPasteResult.CreateSuccess(
                    candidatePaths,
                    $"{StringTable.ClipboardFilesFoundPrefix()}{candidatePaths.Count}{StringTable.ClipboardFilesFoundSuffix()}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException)
        {
            return OneProcessWorkflowTitleOcrPasteResult.CreateFailure(StringTable.ClipboardFilesReadFailedPrefix() + ex.Message);
        }

        try
        {
            var bitmap = await clipboard.TryGetBitmapAsync();
            if (bitmap is not null)
            {
                // The bitmap is disposed after SaveBitmapToTemp has returned its path, because the
                // return value is built inside the using block.
                using (bitmap)
                {
                    return OneProcessWorkflowTitleOcrPasteResult.CreateSuccess(
                        new global::Collections.SingleItemList<string>(SaveBitmapToTemp(bitmap)),
                        StringTable.ClipboardImagePasted());
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException)
        {
            return OneProcessWorkflowTitleOcrPasteResult.CreateFailure(StringTable.ClipboardImageReadFailedPrefix() + ex.Message);
        }

        try
        {
            var text = await clipboard.TryGetTextAsync();
            // Runs only when the clipboard held no usable files and no bitmap. The text is parsed
            // as a list of file paths.
            var candidates = NormalizeFilePaths(ParseFileList(text));
            if (candidates.Count > 0)
            {
                return OneProcessWorkflowTitleOcrPasteResult.CreateSuccess(
                    candidates,
                    $"{StringTable.ClipboardTextPathsFoundPrefix()}{candidates.Count}{StringTable.ClipboardTextPathsFoundSuffix()}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException)
        {
            return OneProcessWorkflowTitleOcrPasteResult.CreateFailure(StringTable.ClipboardTextReadFailedPrefix() + ex.Message);
        }

        // Reached when all three sources produced nothing and none of them threw.
        return OneProcessWorkflowTitleOcrPasteResult.CreateFailure(StringTable.ClipboardNoOcrSource());
    }

    private async Task<string?> PromptForScalcAndroidFolderChoiceAsync(string fileName)
    {
        // With no view model, the flag is false and the selection is empty, so the initial path
        // comes from ResolveProjectFolder with a null storage service.
        var isFolderUserSelected = ViewModel?.IsAndroidPlotOutputFolderUserSelected ?? false;
        var workingSelection = ViewModel?.GetAndroidPlotOutputFolderPath() ?? string.Empty;
        // The bookmark is looked up only when the folder was not picked by the user.
        var activeSafBookmark = isFolderUserSelected ? null : ViewModel?.GetActiveScalcAndroidSafBookmark();
        // The bookmark wins only when there is no working selection. Otherwise the selection is
        // resolved through ProjectPaths.
        var initialPath = string.IsNullOrWhiteSpace(workingSelection) && !string.IsNullOrWhiteSpace(activeSafBookmark)
            ? activeSafBookmark
            : ProjectPaths.ResolveProjectFolder(workingSelection, isFolderUserSelected, ViewModel?.ProjectStorageService);

        if (ProjectPaths.TryVerifyWritable(initialPath, out var initialFailureReason))
        {
            // Re-reads the flag, so a writable initial folder keeps its existing user-selected
            // state instead of being marked as picked.
            ViewModel?.SetAndroidPlotOutputFolder(initialPath, ViewModel?.IsAndroidPlotOutputFolderUserSelected ?? false);
            return ProjectPaths.CreateUniqueFilePath(initialPath, fileName);
        }

        // The failure reason is shown before the picker opens, so the user learns why a folder
        // must be chosen.
        await ShowMessageAsync(
            StringTable.SituationNote(),
            $"{initialFailureReason}{Environment.NewLine}{Environment.NewLine}{StringTable.PickerWillOpenRootStorage()}");

        var folder = await ShowOpenFolderDialogAsync(
            StringTable.SelectWorkFolder(),
            initialPath,
            StringTable.SelectExternalWorkspaceRoot(),
            StringTable.SelectCurrentFolder());
        // Cancelling the picker returns null without any message.
        if (folder is null)
        {
            return null;
        }

        // Normalization can yield an empty path. That case gets its own message and returns null.
        var workspacePath = AndroidProjectStorageService.NormalizeProjectPath(folder.Path);
        if (string.IsNullOrWhiteSpace(workspacePath))
        {
            await ShowMessageAsync(StringTable.SituationNote(), StringTable.ExternalWorkspaceRootRequired());
            return null;
        }

        if (!ProjectPaths.TryVerifyWritable(workspacePath, out var failureReason))
        {
            await ShowMessageAsync(StringTable.SituationNote(), failureReason);
            return null;
        }

        // A folder that passed the write check is stored and marked as chosen by the user.
        ViewModel?.SetAndroidPlotOutputFolder(workspacePath, true);
        return ProjectPaths.CreateUniqueFilePath(workspacePath, fileName);
    }

    private async Task<string?> PromptProjectPickerPathAsync(string? initialPath)
    {
        // A non-blank initial path is passed through unchanged. Otherwise the default is the
        // platform's storage root on Android and a named folder under Documents on other systems.
        var normalized = !string.IsNullOrWhiteSpace(initialPath)
            ? initialPath
            : (OperatingSystem.IsAndroid()
                ? global::Platform.StorageBootstrapper.SeltaNoRoot
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringTable.DefaultDocumentsFolderName()));

        return await CustomPickerPanelHost.PickFolderByTitleAsync(
            this,
            StringTable.SelectProjectFolderTitle(),
            normalized,
            StringTable.SelectCurrentFolder(),
            StringTable.SelectRootFolder(),
            920,
            600);
    }

    private async Task<CreateProjectFolderSelection?> PickCreateProjectFolderAsync(string title, string? initialPath)
    {
        var folder = await ShowOpenFolderDialogAsync(
            title,
            string.IsNullOrWhiteSpace(initialPath) ? ViewModel?.ProjectStorageService.GetStorageRoot() : initialPath,
            StringTable.SelectNewProjectFolderTitle(),
            StringTable.SelectCurrentFolder());
        if (folder is null)
        {
            return null;
        }

        // The bookmark, when present, is preferred as the folder location. The plain path and the
        // bookmark are also passed separately.
        return await PickCreateProjectFolderWithBookmarkAsync(
            title,
            folder.Bookmark ?? folder.Path,
            folder.Path,
            folder.Bookmark);
    }
}
