/*
 * Shows folder, open-file and save-file dialogs and returns the chosen local paths. On Windows
 * (when not Android), each public method first tries the Avalonia StorageProvider dialog reached
 * through the owner's TopLevel, logs the result and returns it. If that attempt throws one of the
 * exception types accepted by IsKnownPickerFailure, the exception is logged and the same request
 * goes to CustomPickerPanelHost. On every other platform the custom panel is used directly. Helper
 * methods turn the caller's options into Avalonia filter types, use a start folder only if it
 * exists on disk, and append a default extension to saved paths that lack one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CloudSync2;
using Platform;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

internal sealed class PlatformFilePickerService : IFilePicker
{
    public async Task<string?> PickSaveFolderAsync(
        Control owner,
        string title,
        string? initialFolder = null,
        string confirmButtonText = "Use This Folder",
        string? rememberFolderSettingKey = null,
        double preferredPanelWidth = 920,
        double preferredPanelHeight = 600)
    {
        // Only failures that match IsKnownPickerFailure fall through to the custom picker; any
        // other exception reaches the caller. A cancel returns null from the platform dialog, and
        // that null is returned without trying the custom panel.
        if (IsPlatformWindows())
        {
            try
            {
                var picked = await PickFolderViaStorageProviderAsync(owner, title, initialFolder).ConfigureAwait(true);
                AppLogger.WriteLog("platform folder picker, title=" + title + ", path=" + (picked ?? "(cancel)"));
                return picked;
            }
            catch (Exception ex) when (IsKnownPickerFailure(ex))
            {
                AppLogger.LogException(ex, "platform folder picker failed, using custom picker, title=" + title);
            }
        }

        // Reached on non-Windows platforms or after a known platform failure. The confirm text,
        // remembered-folder key and panel sizes take effect only on this path.
        return await CustomPickerPanelHost.ShowFolderPickerAsync(owner, title, initialFolder, confirmButtonText, rememberFolderSettingKey, preferredPanelWidth, preferredPanelHeight).ConfigureAwait(true);
    }

    public async Task<string?> PickFolderAsync(
        Control owner,
        FilePickerOptions options,
        string? initialFolder = null,
        double preferredPanelWidth = 920,
        double preferredPanelHeight = 600)
    {
        if (IsPlatformWindows())
        {
            try
            {
                // The platform path opens a single-file open dialog, not a folder dialog. It
                // returns the first local file path, or null.
                var picked = await PickOpenFileViaStorageProviderAsync(owner, options, initialFolder).ConfigureAwait(true);
                AppLogger.WriteLog("platform file picker, title=" + options.Title + ", path=" + (picked ?? "(cancel)"));
                return picked;
            }
            catch (Exception ex) when (IsKnownPickerFailure(ex))
            {
                AppLogger.LogException(ex, "platform file picker failed, using custom picker, title=" + options.Title);
            }
        }

        return await CustomPickerPanelHost.ShowOpenScalcFolderAsync(owner, options, initialFolder, preferredPanelWidth, preferredPanelHeight).ConfigureAwait(true);
    }

    public async Task<IReadOnlyList<string>> PickFilesAsync(
        Control owner,
        FilePickerOptions options,
        string? initialFolder = null,
        double preferredPanelWidth = 920,
        double preferredPanelHeight = 600)
    {
        if (IsPlatformWindows())
        {
            try
            {
                // The list returned here is never null; a count of 0 covers both a cancel and a
                // selection with no local paths.
                var picked = await PickOpenFilesViaStorageProviderAsync(owner, options, initialFolder).ConfigureAwait(true);
                AppLogger.WriteLog("platform multi file picker, title=" + options.Title + ", count=" + picked.Count);
                return picked;
            }
            catch (Exception ex) when (IsKnownPickerFailure(ex))
            {
                AppLogger.LogException(ex, "platform multi file picker failed, using custom picker, title=" + options.Title);
            }
        }

        return await CustomPickerPanelHost.ShowOpenScalcFoldersAsync(owner, options, initialFolder, preferredPanelWidth, preferredPanelHeight).ConfigureAwait(true);
    }

    public async Task<string?> PickSaveFileAsync(
        Control owner,
        string title,
        string suggestedFileName,
        string? initialFolder,
        IEnumerable<SaveAsFileTypeOption> fileTypeOptions,
        SaveAsFileTypeKind defaultFileType,
        string? preferredExtension,
        double preferredPanelWidth = 760,
        double preferredPanelHeight = 560)
    {
        // The sequence is materialized once, so the platform helper and the custom fallback get
        // the same options and it is enumerated only once.
        var requestedFileTypes = fileTypeOptions.ToArray();
        if (IsPlatformWindows())
        {
            try
            {
                var picked = await PickSaveFileViaStorageProviderAsync(owner, title, suggestedFileName, initialFolder, requestedFileTypes, defaultFileType, preferredExtension).ConfigureAwait(true);
                AppLogger.WriteLog("platform save picker, title=" + title + ", path=" + (picked ?? "(cancel)"));
                return picked;
            }
            catch (Exception ex) when (IsKnownPickerFailure(ex))
            {
                AppLogger.LogException(ex, "platform save picker failed, using custom picker, title=" + title);
            }
        }

        return await CustomPickerPanelHost.ShowSaveAsDialogAsync(owner, title, suggestedFileName, initialFolder, requestedFileTypes, defaultFileType, preferredExtension, preferredPanelWidth, preferredPanelHeight).ConfigureAwait(true);
    }

    private static async Task<string?> PickFolderViaStorageProviderAsync(Control owner, string title, string? initialFolder)
    {
        // A control not attached to a window makes this throw InvalidOperationException. That type
        // counts as a known failure, so the public method falls back to the custom picker.
        var topLevel = TopLevel.GetTopLevel(owner) ?? throw new InvalidOperationException("StorageProvider requires a TopLevel window.");
        var provider = topLevel.StorageProvider;
        if (!provider.CanPickFolder)
        {
            throw new InvalidOperationException("Current platform does not support folder picker.");
        }

        var options = new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = await TryGetStorageFolderAsync(provider, initialFolder).ConfigureAwait(true)
        };
        // AllowMultiple is false, so at most one folder is read. A folder with no local path gives
        // null, the same result as a cancel.
        var folders = await provider.OpenFolderPickerAsync(options).ConfigureAwait(true);
        var folder = folders.FirstOrDefault();
        return folder?.TryGetLocalPath();
    }

    private static async Task<string?> PickOpenFileViaStorageProviderAsync(Control owner, FilePickerOptions options, string? initialFolder)
    {
        // Single selection is forced here whatever the caller set in AllowMultiple.
        var files = await PickOpenFilesViaStorageProviderAsync(owner, options.WithAllowMultiple(false), initialFolder).ConfigureAwait(true);
        return files.Count > 0 ? files[0] : null;
    }

    private static async Task<IReadOnlyList<string>> PickOpenFilesViaStorageProviderAsync(Control owner, FilePickerOptions options, string? initialFolder)
    {
        var topLevel = TopLevel.GetTopLevel(owner) ?? throw new InvalidOperationException("StorageProvider requires a TopLevel window.");
        var provider = topLevel.StorageProvider;
        if (!provider.CanOpen)
        {
            throw new InvalidOperationException("Current platform does not support file picker.");
        }

        // The initialFolder argument takes precedence over options.StartFolder as the suggested
        // start location.
        var openOptions = new FilePickerOpenOptions
        {
            Title = options.Title,
            AllowMultiple = options.AllowMultiple,
            FileTypeFilter = BuildFileTypeFilters(options),
            SuggestedStartLocation = await TryGetStorageFolderAsync(provider, initialFolder ?? options.StartFolder).ConfigureAwait(true)
        };
        var files = await provider.OpenFilePickerAsync(openOptions).ConfigureAwait(true);
        var result = new List<string>();
        // Items with no local path are dropped silently, so the result can be shorter than the
        // selection the user made.
        result.AddRange(files
            .Select(f => f.TryGetLocalPath())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!));
        return result;
    }

    private static async Task<string?> PickSaveFileViaStorageProviderAsync(Control owner, string title, string suggestedFileName, string? initialFolder, IReadOnlyList<SaveAsFileTypeOption> fileTypeOptions, SaveAsFileTypeKind defaultFileType, string? preferredExtension)
    {
        var topLevel = TopLevel.GetTopLevel(owner) ?? throw new InvalidOperationException("StorageProvider requires a TopLevel window.");
        var provider = topLevel.StorageProvider;
        if (!provider.CanSave)
        {
            throw new InvalidOperationException("Current platform does not support save file picker.");
        }

        // The default extension is computed before the dialog opens. It is used twice: without its
        // leading dot as the dialog's DefaultExtension, and as given to WithDefaultExtension on
        // the returned path.
        var defaultExtension = GetDefaultExtension(fileTypeOptions, defaultFileType, preferredExtension);
        var saveOptions = new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = defaultExtension.TrimStart('.'),
            SuggestedStartLocation = await TryGetStorageFolderAsync(provider, initialFolder).ConfigureAwait(true),
            FileTypeChoices = BuildSaveFileTypeChoices(fileTypeOptions)
        };
        var file = await provider.SaveFilePickerAsync(saveOptions).ConfigureAwait(true);
        var picked = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(picked))
        {
            return null;
        }

        // If the dialog returns a path with no extension, the default is appended here, so the
        // caller always gets a usable file name.
        return WithDefaultExtension(picked, defaultExtension);
    }

    private static IReadOnlyList<FilePickerFileType> BuildFileTypeFilters(FilePickerOptions options)
    {
        // When the combined filter allows all files, one "All files" entry replaces every
        // extension and pattern.
        var extensions = FileFilter.Create(options.FileTypeFilter, options.FileNamePatterns);
        if (extensions.AllowAllFiles)
        {
            return new[] { CreateAllFilesFilter() };
        }

        // Each extension gets a "*" prefix, so ".fbx" becomes "*.fbx". Raw patterns are appended
        // after the extensions, in their given order.
        var patterns = extensions.Extensions.Select(e => "*" + e).ToList();
        patterns.AddRange(extensions.Patterns);
        // If neither extensions nor patterns produced anything, this fixed three-pattern set is
        // used so the dialog never gets an empty filter.
        if (patterns.Count == 0)
        {
            patterns.Add("*.fbx");
            patterns.Add("*.blk");
            patterns.Add("*.dynxml");
        }

        // All patterns go under one filter entry, named by the caller's display name or by "Custom
        // files" when that name is blank.
        var displayName = string.IsNullOrWhiteSpace(options.FileTypeDisplayName)
            ? "Custom files"
            : options.FileTypeDisplayName;
        return new[]
        {
            new FilePickerFileType(displayName)
            {
                Patterns = patterns
            }
        };
    }

    private static IReadOnlyList<FilePickerFileType> BuildSaveFileTypeChoices(IReadOnlyList<SaveAsFileTypeOption> fileTypeOptions)
    {
        var result = new List<FilePickerFileType>();
        // Each option becomes one choice, in input order. An AllFiles kind or a blank normalized
        // extension becomes an "All files" entry, so several such options give repeated "All
        // files" choices.
        foreach (var option in fileTypeOptions)
        {
            var extension = FileFilter.NormalizeExtension(option.Extension);
            if (option.Kind == SaveAsFileTypeKind.AllFiles || string.IsNullOrWhiteSpace(extension))
            {
                result.Add(CreateAllFilesFilter());
                continue;
            }

            result.Add(new FilePickerFileType(option.DisplayName)
            {
                Patterns = new[] { "*" + extension }
            });
        }

        // Empty input still gives one "All files" choice, so the save dialog always has at least
        // one type.
        if (result.Count == 0)
        {
            result.Add(CreateAllFilesFilter());
        }

        return result;
    }

    private static FilePickerFileType CreateAllFilesFilter()
    {
        return new FilePickerFileType("All files")
        {
            Patterns = new[] { "*.*" }
        };
    }

    /// <summary>
    /// Returns null instead of throwing for a blank path, a folder that does not exist, or a known
    /// failure. A bad start folder therefore opens the dialog at the platform's default location
    /// and does not abort the pick.
    /// </summary>
    private static async Task<IStorageFolder?> TryGetStorageFolderAsync(IStorageProvider provider, string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        try
        {
            // GetFullPath resolves a relative path against the process's current directory before
            // the existence check.
            var full = Path.GetFullPath(folder);
            if (!Directory.Exists(full))
            {
                return null;
            }

            // The absolute path becomes a file URI, the form TryGetFolderFromPathAsync takes.
            var uri = new Uri(full);
            return await provider.TryGetFolderFromPathAsync(uri).ConfigureAwait(true);
        }
        catch (Exception ex) when (IsKnownPickerFailure(ex))
        {
            AppLogger.LogException(ex, "platform picker start folder failed: " + folder);
            return null;
        }
    }

    private static string GetDefaultExtension(IReadOnlyList<SaveAsFileTypeOption> fileTypeOptions, SaveAsFileTypeKind defaultFileType, string? preferredExtension)
    {
        // Takes the first option whose Kind matches. Example: with default kind AllFiles, an empty
        // extension on that option, and a preferred extension "blk", the result is whatever
        // NormalizeExtension returns for "blk".
        var currentFileType = fileTypeOptions.FirstOrDefault(o => o.Kind == defaultFileType);
        var defaultExtension = FileFilter.NormalizeExtension(currentFileType?.Extension);
        if (!string.IsNullOrWhiteSpace(defaultExtension))
        {
            return defaultExtension!;
        }

        return FileFilter.NormalizeExtension(preferredExtension);
    }

    private static string WithDefaultExtension(string filePath, string defaultExtension)
    {
        // The path is unchanged when there is no default extension or when it already has any
        // extension. So "scene.txt" stays as it is even if the default type is fbx.
        if (string.IsNullOrWhiteSpace(defaultExtension) || !string.IsNullOrWhiteSpace(Path.GetExtension(filePath)))
        {
            return filePath;
        }

        // ChangeExtension supplies the dot itself. For example, "C:\out\scene" with "fbx" becomes
        // "C:\out\scene.fbx".
        return Path.ChangeExtension(filePath, defaultExtension);
    }

    private static bool IsPlatformWindows() => OperatingSystem.IsWindows() && !OperatingSystem.IsAndroid();
    /// <summary>
    /// Subclasses match as well: ArgumentNullException counts as an ArgumentException, and
    /// ObjectDisposedException as an InvalidOperationException. Cancellation exceptions are not in
    /// the list and reach the caller.
    /// </summary>
    private static bool IsKnownPickerFailure(Exception ex) => ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or NotSupportedException or SecurityException;
}
