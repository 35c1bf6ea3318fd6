/*
 * Shows file, folder, save-as, new-folder and confirmation dialogs as overlays inside the app's
 * own window instead of as separate native windows. Each dialog is wrapped in a bordered box on a
 * full-size grid, added to a root panel found by GetRequiredRootPanel, and removed again when the
 * content raises its close event or a button is pressed. A TaskCompletionSource carries the result
 * back to the awaiting caller. PanelOpened and PanelClosing let other code react while a picker
 * overlay is shown. Start folders go through ResolveInitialFolder, which maps Android-style paths
 * and falls back to the documents folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Platform;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using GalriNor.App.Services;
using GalriNor.App.Models;
using GalriNor.App.Services.Project;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

internal static partial class CustomPickerPanelHost
{
    /// <summary>
    /// Style class put on every overlay grid by CreateFullSizeGrid, so IsPickerPanel can recognise
    /// a picker overlay by this class alone.
    /// </summary>
    internal const string VirtualKeyboardHostName = "customPickerVirtualKeyboardHost";
    // Style classes of the picker overlay and its dialogs; the app styles select on them.
    private const string CustomPickerPanelOverlay = "customPickerPanelOverlay";
    private const string CustomPickerPanelBorder = "customPickerPanelBorder";
    private const string CustomPickerPanelDialogText = "customPickerPanelDialogText";
    private const string CustomPickerPanelPrimaryButton = "customPickerPanelPrimaryButton";
    private const string CustomPickerPanelNeutralButton = "customPickerPanelNeutralButton";
    private const string CustomPickerPanelDangerButton = "customPickerPanelDangerButton";
    /// <summary>
    /// Raised by ShowInlineDialogAsync right after the overlay joins the root panel; the argument
    /// is the overlay grid.
    /// </summary>
    internal static event Action<Control>? PanelOpened;
    /// <summary>
    /// Raised by ShowInlineDialogAsync just before the overlay is removed, with the same grid that
    /// PanelOpened passed.
    /// </summary>
    internal static event Action<Control>? PanelClosing;
    /// <summary>
    /// One service instance shared by the public Pick and Save methods below, which only forward
    /// their arguments to it.
    /// </summary>
    private static readonly IFilePicker s_customFilePickerService = new PlatformFilePickerService();

    /// <summary>
    /// True when the control carries the class that CreateFullSizeGrid adds, so any overlay grid
    /// from this class matches.
    /// </summary>
    internal static bool IsPickerPanel(Control control) => ((IAvaloniaList<string>)control.Classes).Contains(VirtualKeyboardHostName);

    public static Task<string?> PickFileAsync(
        Control control,
        FilePickerOptions options,
        string? initialFolder = null,
        double maxWidth = 920,
        double maxHeight = 600) =>
        s_customFilePickerService.PickFolderAsync(control, options, initialFolder, maxWidth, maxHeight);

    public static Task<IReadOnlyList<string>> PickFilesAsync(
        Control control,
        FilePickerOptions options,
        string? initialFolder = null,
        double maxWidth = 920,
        double maxHeight = 600) =>
        s_customFilePickerService.PickFilesAsync(control, options, initialFolder, maxWidth, maxHeight);

    public static Task<string?> PickFolderByTitleAsync(
        Control control,
        string title,
        string? initialFolder = null,
        string actionText = "Use This Folder",
        string? rememberFolderSettingKey = null,
        double maxWidth = 920,
        double maxHeight = 600) =>
        s_customFilePickerService.PickSaveFolderAsync(control, title, initialFolder, actionText, rememberFolderSettingKey, maxWidth, maxHeight);

    public static Task<string?> SaveFileAsync(
        Control control,
        string title,
        string suggestedFileName,
        string? initialFolder,
        IEnumerable<SaveAsFileTypeOption> fileTypes,
        SaveAsFileTypeKind initialKind,
        string? rememberedPath,
        double maxWidth = 760,
        double maxHeight = 560) =>
        s_customFilePickerService.PickSaveFileAsync(control, title, suggestedFileName, initialFolder, fileTypes, initialKind, rememberedPath, maxWidth, maxHeight);

    internal static async Task<string?> ShowOpenScalcFolderAsync(
        Control control,
        FilePickerOptions options,
        string? initialFolder = null,
        double maxWidth = 920,
        double maxHeight = 600)
    {
        // An explicit initialFolder wins over options.StartFolder; ResolveInitialFolder then turns
        // a missing or unusable path into a usable default.
        var viewModel = new OpenScalcPreviewDialogViewModel(
            ResolveInitialFolder(initialFolder ?? options.StartFolder),
            null,
            null,
            CreateDefaultProjectStorageService(),
            options);
        // The browse callback is set only when the options allow browsing outside the dialog;
        // otherwise it stays null.
        var dialog = new OpenScalcPreviewDialogContent
        {
            DataContext = viewModel,
            BrowseFolderAsync = options.AllowExternalFolderBrowse
                ? folder => PickOpenScalcFolderAsync(control, options.Title, folder)
                : null
        };
        // Completes with whatever string the content passes to RequestClose, which may be null.
        return await ShowInlineDialogAsync<string>(
            control,
            dialog,
            handler => dialog.RequestClose += handler,
            handler => dialog.RequestClose -= handler,
            maxWidth,
            maxHeight);
    }

    internal static async Task<IReadOnlyList<string>> ShowOpenScalcFoldersAsync(
        Control control,
        FilePickerOptions options,
        string? initialFolder = null,
        double maxWidth = 920,
        double maxHeight = 600)
    {
        // Same setup as the single-folder variant; only the close event and the result type
        // differ.
        var viewModel = new OpenScalcPreviewDialogViewModel(
            ResolveInitialFolder(initialFolder ?? options.StartFolder),
            null,
            null,
            CreateDefaultProjectStorageService(),
            options);
        var dialog = new OpenScalcPreviewDialogContent
        {
            DataContext = viewModel,
            BrowseFolderAsync = options.AllowExternalFolderBrowse
                ? folder => PickOpenScalcFolderAsync(control, options.Title, folder)
                : null
        };
        // Listens to RequestCloseImages rather than RequestClose, so the list-returning close path
        // decides the result.
        var selection = await ShowInlineDialogAsync<IReadOnlyList<string>>(
            control,
            dialog,
            handler => dialog.RequestCloseImages += handler,
            handler => dialog.RequestCloseImages -= handler,
            maxWidth,
            maxHeight);
        // A dismissed dialog reports null; callers get an empty list instead, so the result is
        // never null.
        return selection ?? Array.Empty<string>();
    }

    /// <summary>
    /// Reuses the Scalc folder dialog in folder-only mode with preview off and outside browsing on;
    /// the start folder travels both in the options and as the explicit argument.
    /// </summary>
    internal static Task<string?> ShowFolderPickerAsync(
        Control control,
        string title,
        string? initialFolder = null,
        string actionText = "Use This Folder",
        string? rememberFolderSettingKey = null,
        double maxWidth = 920,
        double maxHeight = 600) =>
        ShowOpenScalcFolderAsync(control, new FilePickerOptions
        {
            Title = title,
            StartFolder = initialFolder,
            SelectionKind = FilePickerSelectionKind.Folder,
            ShowPreview = false,
            AllowExternalFolderBrowse = true,
            FolderSelectionButtonText = actionText,
            RememberFolderSettingKey = rememberFolderSettingKey
        }, initialFolder, maxWidth, maxHeight);

    internal static async Task<string?> ShowSaveAsDialogAsync(
        Control control,
        string title,
        string suggestedFileName,
        string? initialFolder,
        IEnumerable<SaveAsFileTypeOption> fileTypes,
        SaveAsFileTypeKind initialKind,
        string? rememberedPath,
        double maxWidth = 760,
        double maxHeight = 560)
    {
        // Overwrite and delete confirmations appear as further overlays on the same host control,
        // stacked above this dialog.
        var dialog = new SaveAsDialogContent
        {
            DataContext = new SaveAsDialogViewModel(
                suggestedFileName,
                ResolveInitialFolder(initialFolder),
                CreateDefaultProjectStorageService(),
                title,
                fileTypes,
                initialKind,
                rememberedPath),
            BrowseFolderAsync = null,
            ConfirmOverwriteAsync = path => ShowConfirmationPanelAsync(control, path),
            ConfirmDeleteFolderAsync = folder => ConfirmDeleteFolderAsync(control, folder)
        };
        // The parent-folder button is hidden in this save dialog.
        dialog.SetParentButtonVisible(false);
        var result = await ShowInlineDialogAsync<SaveAsDialogResult>(
            control,
            dialog,
            handler => dialog.RequestClose += handler,
            handler => dialog.RequestClose -= handler,
            maxWidth,
            maxHeight);
        // A dismissed dialog gives a null result and hence a null path.
        return result?.FilePath;
    }

    internal static async Task<string?> ShowNewFolderNameDialogAsync(
        Control control,
        string title,
        string suggestedName = "New Folder",
        double maxWidth = 420,
        double maxHeight = 178)
    {
        var dialog = new NewFolderNameDialogContent
        {
            DataContext = new NewFolderNameDialogViewModel(title, suggestedName)
        };
        return await ShowInlineDialogAsync<string>(
            control,
            dialog,
            handler => dialog.RequestClose += handler,
            handler => dialog.RequestClose -= handler,
            maxWidth,
            maxHeight);
    }

    internal static async Task<OpenScalcFolderSelection?> PickOpenScalcFolderAsync(Control control, string title, string? initialFolder)
    {
        // On Android the platform folder picker is used only when available; if it is not, control
        // falls through to the Windows check below and returns null.
        if (OperatingSystem.IsAndroid() && FolderPickerService.Current.IsAvailable)
        {
            var result = await FolderPickerService.Current.PickFolderAsync(title, initialFolder, default(CancellationToken));
            // A cancelled pick or a blank URI means no selection.
            if (result is null || string.IsNullOrWhiteSpace(result.Uri))
            {
                return null;
            }

            // The URI is normalised into a project path; a blank result also counts as no
            // selection.
            var folderPath = AndroidProjectStorageService.NormalizeProjectPath(result.Uri);
            return string.IsNullOrWhiteSpace(folderPath)
                ? null
                : new OpenScalcFolderSelection(folderPath, result.Bookmark ?? result.Uri);
        }

        // Platforms other than Android and Windows have no folder picker here.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // Without a top-level window there is no storage provider, so this fails loudly rather
        // than returning null.
        var topLevel = TopLevel.GetTopLevel(control) ?? throw new InvalidOperationException(AppStrings.NoTopLevelWindow);
        var storageProvider = topLevel.StorageProvider;
        if (!storageProvider.CanPickFolder)
        {
            return null;
        }

        // A single folder is requested; the start location is null when the suggested folder
        // cannot be resolved, and the provider then chooses one.
        var folders = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = await TryGetStorageFolderAsync(storageProvider, initialFolder)
        });
        // Only folders with a local file system path are accepted; with no path the result is
        // null, as for a cancel.
        var localPath = folders.FirstOrDefault()?.TryGetLocalPath();
        return string.IsNullOrWhiteSpace(localPath)
            ? null
            : new OpenScalcFolderSelection(localPath, null);
    }

    private static Task<bool> ShowConfirmationPanelAsync(Control control, string path)
    {
        // Overwrite question as its own overlay; it resolves true for OK and false for Cancel.
        var panel = GetRequiredRootPanel(control) ?? throw new InvalidOperationException("Unable to find a panel to host confirmation UI.");
        // Continuations run asynchronously, so the awaiting code does not run inside the button's
        // Click handler.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var overlay = CreateFullSizeGrid(control);
        var messageText = new TextBlock { Text = "File already exists: " + Path.GetFileName(path), TextWrapping = TextWrapping.Wrap };
        ((IAvaloniaList<string>)messageText.Classes).Add(CustomPickerPanelDialogText);
        var okButton = new Button { Content = AppStrings.Ok, MinWidth = 96, MinHeight = 36, HorizontalAlignment = HorizontalAlignment.Right };
        ((IAvaloniaList<string>)okButton.Classes).Add(CustomPickerPanelPrimaryButton);
        var cancelButton = new Button { Content = AppStrings.Cancel, MinWidth = 84, MinHeight = 36, HorizontalAlignment = HorizontalAlignment.Right };
        ((IAvaloniaList<string>)cancelButton.Classes).Add(CustomPickerPanelNeutralButton);

        // Removes the overlay before completing. TrySetResult ignores any later call, so only the
        // first button press decides the result.
        void Complete(bool result)
        {
            panel.Children.Remove(overlay);
            completion.TrySetResult(result);
        }

        okButton.Click += (_, _) => Complete(true);
        cancelButton.Click += (_, _) => Complete(false);
        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(messageText);
        stack.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children =
            {
                cancelButton,
                okButton
            }
        });
        // The box is capped at 420 by 220 and centred over the full-size grid.
        var panelBorder = CreatePanelBorder(control, stack, 420, 220);
        panelBorder.Padding = new Thickness(18);
        overlay.Children.Add(panelBorder);
        panel.Children.Add(overlay);
        return completion.Task;
    }

    internal static Task<bool> ConfirmDeleteFolderAsync(Control control, FolderInfo candidate)
    {
        // Delete confirmation with the same overlay pattern as the overwrite question, but with a
        // danger-styled Delete button and a larger 520 by 280 box.
        var panel = GetRequiredRootPanel(control) ?? throw new InvalidOperationException("Unable to find a panel to host delete confirmation UI.");
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var overlay = CreateFullSizeGrid(control);
        var messageText = new TextBlock
        {
            Text = BuildDeleteFolderMessage(candidate),
            TextWrapping = TextWrapping.Wrap
        };
        ((IAvaloniaList<string>)messageText.Classes).Add(CustomPickerPanelDialogText);
        var deleteButton = new Button
        {
            Content = "Delete",
            MinWidth = 96,
            MinHeight = 36,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        ((IAvaloniaList<string>)deleteButton.Classes).Add(CustomPickerPanelDangerButton);
        var cancelButton = new Button
        {
            Content = AppStrings.Cancel,
            MinWidth = 84,
            MinHeight = 36,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        ((IAvaloniaList<string>)cancelButton.Classes).Add(CustomPickerPanelNeutralButton);

        // First press wins: the overlay is removed and the result set; repeated calls change
        // nothing.
        void Complete(bool result)
        {
            panel.Children.Remove(overlay);
            completion.TrySetResult(result);
        }

        deleteButton.Click += (_, _) => Complete(true);
        cancelButton.Click += (_, _) => Complete(false);

        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(messageText);
        stack.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children =
            {
                cancelButton,
                deleteButton
            }
        });
        var panelBorder = CreatePanelBorder(control, stack, 520, 280);
        panelBorder.Padding = new Thickness(18);
        overlay.Children.Add(panelBorder);
        panel.Children.Add(overlay);
        return completion.Task;
    }

    /// <summary>
    /// Joins the lines with blank lines between them. For a non-empty directory kept locally the
    /// lines are the question, the path, the non-empty notice and the Recycle Bin notice. The
    /// IsPermanentDelete flag picks which final notice is shown.
    /// </summary>
    private static string BuildDeleteFolderMessage(FolderInfo candidate)
    {
        // Files and directories share this message; only the noun changes.
        var subject = candidate.IsDirectory ? "folder" : "file";
        var lines = new List<string>
        {
            $"Delete this {subject}?",
            candidate.FolderPath
        };
        if (candidate.IsCloudSyncRoot)
        {
            lines.Add("This folder represents a cloud-synced Microsoft Excel file.");
        }

        if (candidate.IsNonEmpty)
        {
            lines.Add("This folder is not empty.");
        }

        // The permanent-delete line always says folder, even when subject is file.
        lines.Add(candidate.IsPermanentDelete ? "This folder is on remote or removable storage and will be permanently deleted." : $"This {subject} will be moved to the Recycle Bin.");

        return string.Join(Environment.NewLine + Environment.NewLine, lines);
    }

    /// <summary>
    /// Shows the content in an overlay over the control's outermost panel and completes with the
    /// value the content reports through its close event; the overlay is removed first.
    /// </summary>
    private static async Task<T?> ShowInlineDialogAsync<T>(Control control, Control content, Action<Action<T?>> subscribe, Action<Action<T?>> unsubscribe, double maxWidth, double maxHeight)
    {
        // Throws if no host panel can be found, so the returned task never waits on an overlay
        // that was never shown.
        var panel = GetRequiredRootPanel(control) ?? throw new InvalidOperationException("Unable to find a panel to host the picker.");
        var completion = new TaskCompletionSource<T?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var overlay = CreateFullSizeGrid(control);
        // The content is bounded by maxWidth and maxHeight and centred inside the full-size
        // overlay.
        overlay.Children.Add(CreatePanelBorder(control, content, maxWidth, maxHeight));

        // Called by the content's close event: raises PanelClosing while the overlay is still
        // attached, removes it, then sets the result.
        void OnClose(T? result)
        {
            PanelClosing?.Invoke(overlay);
            panel.Children.Remove(overlay);
            completion.TrySetResult(result);
        }

        // The handler is attached before the overlay is shown, so the content can close from the
        // moment it appears.
        subscribe(OnClose);
        panel.Children.Add(overlay);
        PanelOpened?.Invoke(overlay);
        try
        {
            return await completion.Task;
        }
        finally
        {
            // The handler is detached once the result has arrived, so the content no longer holds
            // onto this closure.
            unsubscribe(OnClose);
        }
    }

    /// <summary>
    /// Stretches to fill the host panel and covers what lies beneath it. The control argument is
    /// not read.
    /// </summary>
    private static Grid CreateFullSizeGrid(Control control)
    {
        var overlay = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        ((IAvaloniaList<string>)overlay.Classes).Add(VirtualKeyboardHostName);
        ((IAvaloniaList<string>)overlay.Classes).Add(CustomPickerPanelOverlay);
        return overlay;
    }

    /// <summary>
    /// Clips the content to the size cap, so oversized content cannot spill outside the box.
    /// </summary>
    private static Border CreatePanelBorder(Control control, Control content, double maxWidth, double maxHeight)
    {
        var panel = new Border
        {
            MaxWidth = maxWidth,
            MaxHeight = maxHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true,
            Child = content
        };
        ((IAvaloniaList<string>)panel.Classes).Add(CustomPickerPanelBorder);
        return panel;
    }

    /// <summary>
    /// Turns a folder path into a storage folder for the picker's start location. Blank, missing or
    /// invalid paths, and any exception, all give null.
    /// </summary>
    private static async Task<IStorageFolder?> TryGetStorageFolderAsync(IStorageProvider storageProvider, string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        try
        {
            // Relative paths resolve against the current directory before the existence check.
            var fullPath = Path.GetFullPath(folder);
            if (!Directory.Exists(fullPath))
            {
                return null;
            }

            return await storageProvider.TryGetFolderFromPathAsync(new Uri(fullPath));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Marks the panel windows that ShowControlDialog shows without modality.</summary>
    internal static readonly object PanelWindowTag = new();

    /// <summary>
    /// Finds the panel that will host an overlay; null only when every lookup below fails.
    /// </summary>
    private static Panel? GetRequiredRootPanel(Control control)
    {
        // An open modal dialog disables its owner window, and a panel window shown without modality
        // sits above it, so the overlay is hosted in the innermost visible one of either instead,
        // where it can be seen and take the mouse.
        while (TopLevel.GetTopLevel(control) is Window window &&
               window.OwnedWindows.LastOrDefault(owned => owned.IsVisible && (owned.IsDialog || ReferenceEquals(owned.Tag, PanelWindowTag)))?.Content is Control dialogContent)
        {
            // Repeats until the newest visible dialog or panel window has no owned window that
            // qualifies, so nested dialogs are handled.
            control = dialogContent;
        }

        // The outermost Panel among the control's visual ancestors is preferred.
        var visualPanel = control.GetVisualAncestors().OfType<Panel>().LastOrDefault();
        if (visualPanel is not null)
        {
            return visualPanel;
        }

        var topLevel = TopLevel.GetTopLevel(control);
        if (topLevel?.Content is Panel contentPanel)
        {
            return contentPanel;
        }

        // When the window content is not a panel, it is wrapped in a new Grid, so overlays can be
        // added as siblings above it.
        if (topLevel?.Content is Control contentControl)
        {
            var rootHost = new Grid();
            topLevel.Content = rootHost;
            rootHost.Children.Add(contentControl);
            return rootHost;
        }

        return control.GetVisualAncestors().OfType<Panel>().FirstOrDefault();
    }

    /// <summary>
    /// Windows storage for every non-Android platform; on Android the service is built from freshly
    /// loaded settings.
    /// </summary>
    private static IProjectStorageService CreateDefaultProjectStorageService()
    {
        if (!OperatingSystem.IsAndroid())
        {
            return new WindowsProjectStorageService();
        }

        var bridge = new SettingsStore();
        return new AndroidProjectStorageService(bridge.Load(), bridge, null);
    }

    /// <summary>
    /// Order: an existing folder as given; then on Android the normalised path, the default
    /// projects root or the storage root; elsewhere an Android-style path mapped under Documents,
    /// then Documents, then the current directory.
    /// </summary>
    private static string ResolveInitialFolder(string? preferredFolder)
    {
        if (!string.IsNullOrWhiteSpace(preferredFolder) && Directory.Exists(preferredFolder))
        {
            return preferredFolder;
        }

        if (OperatingSystem.IsAndroid())
        {
            if (!string.IsNullOrWhiteSpace(preferredFolder))
            {
                // On Android a path that does not exist is still used after normalisation rather
                // than replaced.
                return AndroidProjectStorageService.NormalizeProjectPath(preferredFolder);
            }

            try
            {
                // Creating the default root can throw, for example without permission; the storage
                // service's own root is the fallback then.
                Directory.CreateDirectory(StorageBootstrapper.DefaultProjectsRoot);
                return StorageBootstrapper.DefaultProjectsRoot;
            }
            catch
            {
                var bridge = new SettingsStore();
                return new AndroidProjectStorageService(bridge.Load(), bridge, null).GetStorageRoot();
            }
        }

        if (!string.IsNullOrWhiteSpace(preferredFolder) && TryMapAndroidRootPath(preferredFolder, out var mappedHostFolder))
        {
            return mappedHostFolder;
        }

        var root = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Directory.Exists(root)
            ? root
            : Environment.CurrentDirectory;
    }

    /// <summary>
    /// Maps a path under the Android root name to the same relative path under Documents. For
    /// example "\&lt;root&gt;\a\b" becomes "&lt;root&gt;/a/b", the relative part "a/b", and the
    /// result Documents/a/b. The root name on its own maps to Documents itself.
    /// </summary>
    private static bool TryMapAndroidRootPath(string value, out string mappedPath)
    {
        mappedPath = string.Empty;
        // Backslashes become slashes and leading slashes are dropped, so both separator styles and
        // rooted forms match.
        var normalized = value.Trim().Replace('\\', '/').TrimStart('/');
        // Case-insensitive; the check on the trailing slash keeps a name that merely starts with
        // the root text from matching.
        if (!normalized.Equals(AppStrings.AndroidRoot, StringComparison.OrdinalIgnoreCase) &&
            !normalized.StartsWith($"{AppStrings.AndroidRoot}/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrWhiteSpace(documents))
        {
            return false;
        }

        var relativePath = normalized.Length == AppStrings.AndroidRoot.Length
            ? string.Empty
            : normalized[(AppStrings.AndroidRoot.Length + 1)..];
        mappedPath = string.IsNullOrWhiteSpace(relativePath)
            ? documents
            : Path.Combine([documents, .. relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries)]);
        return true;
    }
}
