/*
 * Connects a GNSS network view model to the UI it needs. When built with a view model, the control
 * hands that model its own pickers, confirmation dialogs, editors and path launchers as delegate
 * properties, so the model can ask for user input without knowing about the view. On detach it
 * swaps those delegates for stubs. Almost every interaction splits by platform. Desktop uses owned
 * modal windows or CustomPickerPanelHost pickers, while Android adds overlays to RootGrid that
 * finish through a TaskCompletionSource. Start folders come from GetPickerStartFolder. On attach,
 * ApplySizing reads the primary screen and rearranges the named XAML grids.
 */
using GalriNor.App.Helpers;
using GalriNor.App.Localization;
using GalriNor.App.Models;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;
using GalriNor.App.Services.Project;
using GalriNor.App.Services.Shell;
using GalriNor.App.ViewModels;
using Alignment;
using App.BluetoothTransfer;
using BaselineProcessing;
using Platform;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using StringTable = global::Localization.StringTable;

namespace GalriNor.App.Views;

/// <summary>
/// Visual shell for the GNSS Network Data Tools panel.
/// </summary>
public partial class GnssNetworkDialog : UserControl
{
    /// <summary>
    /// Used only on desktop for the export completion dialog; on Android the view model's
    /// completion delegate goes to ShowGnssExportCompletionAsync instead.
    /// </summary>
    private readonly ExportCompletionDialogs _exportCompletionDialogs = new(null);

    /// <summary>
    /// Raised only from ClosePanel, which is hooked to the view model's RequestClose; the control
    /// never removes itself, so closing the panel is left to whoever subscribes.
    /// </summary>
    public event Action? RequestClosePanel;

    /// <summary>
    /// Loads the XAML and defers sizing until attach, because ApplySizing needs a TopLevel and its
    /// screens, and those only exist once the control is in a visual tree.
    /// </summary>
    public GnssNetworkDialog()
    {
        InitializeComponent();
        AttachedToVisualTree += OnAttachedToVisualTree;
    }

    /// <summary>
    /// Chains to the parameterless constructor first, so the named XAML controls and the attach
    /// handler exist before the view model is wired up.
    /// </summary>
    public GnssNetworkDialog(GnssNetworkViewModel viewModel) : this()
    {
        DataContext = viewModel;

        // Each assignment hands a view method to the view model as a delegate; the model calls
        // them whenever it needs a file, a folder, a confirmation or an editor, and awaits the
        // result.
        viewModel.PickRinexFilesAsync = PickRinexFilesAsync;
        viewModel.PickImportFilesAsync = PickImportFilesAsync;
        viewModel.PickStationCsvFileAsync = PickStationCsvFileAsync;
        viewModel.PickBaselineCsvFileAsync = PickBaselineCsvFileAsync;
        viewModel.PickGnssProjectFolderAsync = PickGnssProjectFolderAsync;
        viewModel.PickOutputFolderAsync = PickOutputFolderAsync;
        viewModel.PickStationCsvSavePathAsync = PickStationCsvSavePathAsync;
        viewModel.RequestEditStationAsync = RequestEditStationAsync;
        viewModel.ShowMessageAsync = ShowMessageDialogAsync;
        viewModel.RequestStationSetupReviewAsync = RequestStationSetupReviewAsync;
        // Chooses the host per call: desktop shows the shared completion dialog owned by the host
        // window, Android shows an overlay over this panel.
        viewModel.ShowExportCompletionDialogAsync = options =>
        {
            if (!OperatingSystem.IsAndroid())
            {
                return _exportCompletionDialogs.ShowCompletionDialogAsync(GetHostWindow(), options);
            }

            return ShowGnssExportCompletionAsync(options);
        };
        viewModel.RequestConfirmSaveProjectAsync = RequestConfirmSaveProjectAsync;
        viewModel.RequestConfirmClearGnssProjectAsync = RequestConfirmClearGnssProjectAsync;
        viewModel.RequestEditCustomCrsAsync = RequestEditCustomCrsAsync;
        viewModel.PickCustomCrsImportPathAsync = PickCustomCrsPathAsync;
        viewModel.PickCustomCrsExportPathAsync = PickCustomCrsExportPathAsync;
        viewModel.LaunchFolderPathAsync = OpenFolderPathAsync;
        viewModel.LaunchFilePathAsync = OpenFilePathAsync;
        viewModel.RequestClose += ClosePanel;
        // Once detached there is no host window, so GetHostWindow would throw. Delegates the model
        // may call unconditionally become stubs: messages are dropped, setup review continues, and
        // save and clear confirmations answer false so nothing is saved or cleared. Path opens
        // report failure with localized text. The real delegates are assigned only in this
        // constructor, so they stay as these stubs after a detach.
        DetachedFromVisualTree += (_, _) =>
        {
            viewModel.PickRinexFilesAsync = null;
            viewModel.PickImportFilesAsync = null;
            viewModel.PickStationCsvFileAsync = null;
            viewModel.PickBaselineCsvFileAsync = null;
            viewModel.PickGnssProjectFolderAsync = null;
            viewModel.PickOutputFolderAsync = null;
            viewModel.PickStationCsvSavePathAsync = null;
            viewModel.RequestEditStationAsync = null;
            viewModel.ShowMessageAsync = (_, _) => Task.CompletedTask;
            viewModel.RequestStationSetupReviewAsync = _ => Task.FromResult(GnssStationSetupDecision.Continue);
            viewModel.ShowExportCompletionDialogAsync = _ => Task.CompletedTask;
            viewModel.RequestConfirmSaveProjectAsync = () => Task.FromResult(false);
            viewModel.RequestConfirmClearGnssProjectAsync = () => Task.FromResult(false);
            viewModel.RequestEditCustomCrsAsync = null;
            viewModel.PickCustomCrsImportPathAsync = null;
            viewModel.PickCustomCrsExportPathAsync = null;
            viewModel.LaunchFolderPathAsync = _ => Task.FromResult(GnssPathOpenResult.Failure(StringTable.dMs()));
            viewModel.LaunchFilePathAsync = _ => Task.FromResult(GnssPathOpenResult.Failure(StringTable.dMT()));
            // Unsubscribing keeps a detached panel from raising RequestClosePanel when the view
            // model later asks to close.
            viewModel.RequestClose -= ClosePanel;
        };
    }

    /// <summary>
    /// Multi-select RINEX picker; the "*.*" pattern still allows any file. It remembers its folder
    /// under GnssRinexFolder and starts in the SupportFiles folder set by CreateFilePickerOptions.
    /// </summary>
    private async Task<IReadOnlyList<string>> PickRinexFilesAsync()
    {
        return await PickFilesAsync(CreateFilePickerOptions(
            "Select RINEX observation files",
            new[] { ".21o", ".rnx", ".o" },
            new[] { "*.21o", "*.rnx", "*.o", "*.*" },
            allowMultiple: true,
            rememberFolderSettingKey: WorkSessionKeys.GnssRinexFolder,
            fileTypeDisplayName: "RINEX files"));
    }

    /// <summary>
    /// Station and baseline CSV pickers share PickCsvFileAsync, so both remember the same
    /// GnssStationCsvFolder location.
    /// </summary>
    private async Task<string> PickStationCsvFileAsync()
    {
        return await PickCsvFileAsync("Select station coordinate CSV");
    }

    private async Task<string> PickBaselineCsvFileAsync()
    {
        return await PickCsvFileAsync("Select baseline CSV");
    }

    /// <summary>
    /// Single-select CSV pick; PickFilesAsync returns an empty list on cancel, so FirstOrDefault
    /// yields null here even though the return type is declared as string.
    /// </summary>
    private async Task<string> PickCsvFileAsync(string title)
    {
        var result = await PickFilesAsync(CreateFilePickerOptions(
            title,
            new[] { ".csv" },
            new[] { "*.csv" },
            allowMultiple: false,
            rememberFolderSettingKey: WorkSessionKeys.GnssStationCsvFolder,
            fileTypeDisplayName: "CSV files"));
        return result.FirstOrDefault();
    }

    /// <summary>
    /// Starts at the SeltaNoRoot location and returns whatever PickFolderAsync yields, which on
    /// Android is null when nothing is chosen.
    /// </summary>
    private async Task<string> PickGnssProjectFolderAsync()
    {
        return await PickFolderAsync("Select GNSS project folder", GetPickerStartFolder(GnssPickerStart.SeltaNoRoot), StringTable.dma());
    }

    /// <summary>
    /// Broad multi-select import picker. The extension list and the pattern list are built
    /// separately, differ in their entries, and are passed to the picker as they are. It shares the
    /// GnssRinexFolder remembered folder with the RINEX picker, so both reopen the same place.
    /// </summary>
    private async Task<IReadOnlyList<string>> PickImportFilesAsync()
    {
        return await PickFilesAsync(CreateFilePickerOptions(
            "Select GNSS reduction files",
            new[]
            {
                ".21o", ".rnx", ".o", StringTable.cvi(), StringTable.DBw(), StringTable.DBX(), StringTable.DBx(),
                StringTable.cXT(), StringTable.cXt(), StringTable.dmC(), StringTable.aIz(), ".csv", ".json",
                StringTable.bIg(), StringTable.bdS(), StringTable.dmc(), StringTable.dmD(), StringTable.dmd(),
                StringTable.dmE(), StringTable.dme(), StringTable.dmF(), StringTable.dmf(), StringTable.dmG()
            },
            new[]
            {
                "*.21o", "*.rnx", "*.o", "*.*", StringTable.dmi(), StringTable.dmJ(), StringTable.dmj(),
                StringTable.dmK(), StringTable.dmk(), StringTable.dmL(), StringTable.dml(), StringTable.dmM(),
                StringTable.dmm(), StringTable.CGm(), "*.csv", StringTable.dMY(), StringTable.dmn(), StringTable.dmO()
            },
            allowMultiple: true,
            rememberFolderSettingKey: WorkSessionKeys.GnssRinexFolder,
            fileTypeDisplayName: "GNSS reduction files"));
    }

    /// <summary>
    /// Output folder picks start at the DefaultProjects location, which GetPickerStartFolder turns
    /// into the current project's root folder when one exists on disk.
    /// </summary>
    private async Task<string> PickOutputFolderAsync()
    {
        return await PickFolderAsync("Select GNSS output folder", GetPickerStartFolder(GnssPickerStart.DefaultProjects), StringTable.dmQ());
    }

    /// <summary>
    /// Single CRS backup file for import; its folder is remembered under GnssProjectFolder rather
    /// than the GNSS data keys.
    /// </summary>
    private async Task<string> PickCustomCrsPathAsync()
    {
        var result = await PickFilesAsync(CreateFilePickerOptions(
            "Select CRS backup file",
            new[] { ".json", StringTable.cUF(), StringTable.cUf() },
            new[] { "*.json", StringTable.dMY(), StringTable.dMy(), "*.*" },
            allowMultiple: false,
            rememberFolderSettingKey: WorkSessionKeys.GnssProjectFolder,
            fileTypeDisplayName: "CRS backup files"));
        return result.FirstOrDefault();
    }

    /// <summary>
    /// The suggested name encodes the format, for example Utm gives "STN_DIR.utm.csv" and any other
    /// format gives "STN_DIR.plane.csv". The title also carries that middle extension.
    /// </summary>
    private async Task<string> PickStationCsvSavePathAsync(GnssStationCsvFormat format)
    {
        var extension = format == GnssStationCsvFormat.Utm ? ".utm" : ".plane";
        var suggestedFileName = "STN_DIR" + extension + ".csv";
        return await PickSavePathAsync(
                   title: "Save station coordinate CSV" + extension + StringTable.Bbb(),
                   suggestedFileName: suggestedFileName,
                   startFolder: GetPickerStartFolder(GnssPickerStart.DefaultProjectsAlt),
                   fileTypes: new[]
                   {
                       new SaveAsFileTypeOption(SaveAsFileTypeKind.Csv, ".csv", ".csv"),
                       new SaveAsFileTypeOption(SaveAsFileTypeKind.AllFiles, UiText.ExcelAllFilesFilterDisplayName, string.Empty)
                   },
                   selectedKind: SaveAsFileTypeKind.Csv,
                   defaultExtension: ".csv");
    }

    /// <summary>
    /// Desktop goes straight to CustomPickerPanelHost.SaveFileAsync at 940 by 600. Android builds a
    /// save-as view model backed by a freshly created project storage service, shows it as an
    /// overlay and returns its FilePath. The result is null when the dialog closes with no result.
    /// </summary>
    private async Task<string?> PickSavePathAsync(string title, string suggestedFileName, string? startFolder, IReadOnlyList<SaveAsFileTypeOption> fileTypes, SaveAsFileTypeKind selectedKind, string defaultExtension)
    {
        if (!OperatingSystem.IsAndroid())
        {
            return await CustomPickerPanelHost.SaveFileAsync(this, title, suggestedFileName, startFolder, fileTypes, selectedKind, defaultExtension, 940, 600);
        }

        var viewModel = new SaveAsDialogViewModel(suggestedFileName, startFolder, GetProjectStorageService(), title, fileTypes, selectedKind, defaultExtension);

        var content = new SaveAsDialogContent
        {
            DataContext = viewModel,
            BrowseFolderAsync = null,
            ConfirmOverwriteAsync = ConfirmOverwriteAsync
        };

        content.SetParentButtonVisible(false);

        var result = OperatingSystem.IsAndroid()
            ? await ShowPanelHostAsync<SaveAsDialogResult>(title, content, handler => content.RequestClose += handler, handler => content.RequestClose -= handler, 960, 620)
            : await ShowWindowHostAsync<SaveAsDialogResult>(title, content, handler => content.RequestClose += handler, handler => content.RequestClose -= handler, 940, 600);

        return result?.FilePath;
    }

    /// <summary>
    /// The message, a blank line and then the full path make up the prompt. Desktop uses a modal
    /// window; on Android the Yes choice is the default, so Enter confirms the overwrite.
    /// </summary>
    private System.Threading.Tasks.Task<bool> ConfirmOverwriteAsync(string filePath)
    {
        if (!OperatingSystem.IsAndroid())
        {
            return ShowConfirmationDialogAsync(
                UiText.GnssOverwriteConfirmTitle,
                UiText.GnssOverwriteConfirmMessage + Environment.NewLine + Environment.NewLine + filePath);
        }

        return ShowChoiceDialogAsync<bool>(
            UiText.GnssOverwriteConfirmTitle,
            new Control[] { CreateSelectableRichText(UiText.GnssOverwriteConfirmMessage + Environment.NewLine + Environment.NewLine + filePath) },
            new[] { (UiText.GnssConfirmCancel, false, false), (UiText.MiscTextYes, true, true) });
    }

    /// <summary>
    /// Splits the name on invalid file name characters, drops empty pieces and joins with '_'. For
    /// example "A/B" becomes "A_B.json", and "/" alone leaves an empty string. A blank or
    /// whitespace result falls back to "custom-coordinate-system", which carries no extension;
    /// defaultExtension ".json" is still given to the dialog.
    /// </summary>
    private async Task<string> PickCustomCrsExportPathAsync(CustomCoordinateSystemDefinition definition)
    {
        var safeName = string.Join('_', definition.Name.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        var suggestedFileName = string.IsNullOrWhiteSpace(safeName) ? "custom-coordinate-system" : safeName + ".json";

        return await PickSavePathAsync(
                   title: "Export Custom CRS",
                   suggestedFileName: suggestedFileName,
                   startFolder: GetPickerStartFolder(GnssPickerStart.DefaultProjectsAlt),
                   fileTypes: new[]
                   {
                       new SaveAsFileTypeOption(SaveAsFileTypeKind.Json, "CRS backup files (*.json)", ".json"),
                       new SaveAsFileTypeOption(SaveAsFileTypeKind.CrsBackup, StringTable.dMw(), StringTable.cUF()),
                       new SaveAsFileTypeOption(SaveAsFileTypeKind.AllFiles, UiText.ExcelAllFilesFilterDisplayName, string.Empty)
                   },
                   selectedKind: SaveAsFileTypeKind.Json,
                   defaultExtension: ".json");
    }

    /// <summary>
    /// Every file picker built here starts in the SupportFiles folder whatever it picks, with
    /// preview and browsing outside the start folder turned off; only title, filters, multi-select
    /// and the remembered-folder key vary.
    /// </summary>
    private FilePickerOptions CreateFilePickerOptions(string title, IReadOnlyList<string> extensions, IReadOnlyList<string> patterns, bool allowMultiple, string rememberFolderSettingKey, string fileTypeDisplayName)
    {
        return new FilePickerOptions
        {
            Title = title,
            StartFolder = GetPickerStartFolder(GnssPickerStart.SupportFiles),
            FileTypeFilter = extensions,
            FileNamePatterns = patterns,
            ShowPreview = false,
            AllowMultiple = allowMultiple,
            RememberFolderSettingKey = rememberFolderSettingKey,
            FileTypeDisplayName = fileTypeDisplayName,
            AllowExternalFolderBrowse = false
        };
    }

    /// <summary>
    /// Always returns a list, never null; a cancelled or blank pick gives an empty array, so
    /// callers can use FirstOrDefault. Android hosts a preview dialog in an overlay, and desktop
    /// defers to CustomPickerPanelHost at 920 by 600.
    /// </summary>
    private async Task<IReadOnlyList<string>> PickFilesAsync(FilePickerOptions options)
    {
        if (OperatingSystem.IsAndroid())
        {
            var projectStorageService = GetProjectStorageService();
            // Passing the options lets the Android dialog apply the same title, filters, selection
            // kind and multi-select setting as the desktop picker.
            var viewModel = new OpenScalcPreviewDialogViewModel(options.StartFolder, null, null, projectStorageService, options);
            var content = new OpenScalcPreviewDialogContent
            {
                DataContext = viewModel,
                BrowseFolderAsync = folder => CustomPickerPanelHost.PickOpenScalcFolderAsync(this, options.Title, folder)
            };

            // Multi-select results arrive through RequestCloseImages as a list, while single picks
            // arrive through RequestClose as one path, so the event subscribed must match
            // AllowMultiple.
            if (options.AllowMultiple)
            {
                var result = OperatingSystem.IsAndroid()
                    ? await ShowPanelHostAsync<IReadOnlyList<string>>(options.Title, content, handler => content.RequestCloseImages += handler, handler => content.RequestCloseImages -= handler, 920, 600)
                    : await ShowWindowHostAsync<IReadOnlyList<string>>(options.Title, content, handler => content.RequestCloseImages += handler, handler => content.RequestCloseImages -= handler, 840, 540);
                // A null list means the overlay closed without a selection and becomes an empty
                // array.
                return result ?? Array.Empty<string>();
            }

            var path = OperatingSystem.IsAndroid()
                ? await ShowPanelHostAsync<string>(options.Title, content, handler => content.RequestClose += handler, handler => content.RequestClose -= handler, 920, 600)
                : await ShowWindowHostAsync<string>(options.Title, content, handler => content.RequestClose += handler, handler => content.RequestClose -= handler, 840, 540);
            // A null or whitespace path counts as no selection.
            return string.IsNullOrWhiteSpace(path) ? Array.Empty<string>() : new[] { path };
        }

        if (options.AllowMultiple)
        {
            return await CustomPickerPanelHost.PickFilesAsync(this, options, null, 920, 600);
        }

        var singlePath = await CustomPickerPanelHost.PickFileAsync(this, options, null, 920, 600);
        return string.IsNullOrWhiteSpace(singlePath) ? Array.Empty<string>() : new[] { singlePath };
    }

    /// <summary>
    /// Desktop uses the folder picker directly. Android reuses PickFilesAsync with SelectionKind
    /// set to Folder and single select, so a cancel there returns null through FirstOrDefault.
    /// </summary>
    private async Task<string> PickFolderAsync(string title, string startFolder, string rememberFolderSettingKey)
    {
        if (!OperatingSystem.IsAndroid())
        {
            return await CustomPickerPanelHost.PickFolderByTitleAsync(this, title, startFolder, StringTable.DSS(), rememberFolderSettingKey, 920, 600);
        }

        var selection = await PickFilesAsync(new FilePickerOptions
        {
            Title = title,
            StartFolder = startFolder,
            SelectionKind = FilePickerSelectionKind.Folder,
            ShowPreview = false,
            AllowMultiple = false,
            RememberFolderSettingKey = rememberFolderSettingKey,
            FileTypeDisplayName = StringTable.bdr(),
            FolderSelectionButtonText = StringTable.DSS(),
            AllowExternalFolderBrowse = false
        });
        return selection.FirstOrDefault();
    }

    /// <summary>
    /// Desktop-only yes/cancel dialog. Closing the window from its frame passes no result, so
    /// ShowDialog&lt;bool&gt; gives false, the same as Cancel.
    /// </summary>
    private async Task<bool> ShowConfirmationDialogAsync(string title, string message)
    {
        var window = new Window
        {
            Title = title,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var cancelButton = new Button { Content = UiText.GnssConfirmCancel, MinWidth = 86 };
        var confirmButton = new Button { Content = UiText.MiscTextYes, MinWidth = 86 };
        confirmButton.Classes.Add(StringTable.BP());
        cancelButton.Click += (_, _) => window.Close(false);
        confirmButton.Click += (_, _) => window.Close(true);

        window.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    Text = message,
                    TextWrapping = TextWrapping.Wrap
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancelButton, confirmButton }
                }
            }
        };

        // GetHostWindow throws when the top level is not a Window, so this method is only reached
        // on desktop paths.
        return await window.ShowDialog<bool>(GetHostWindow());
    }

    /// <summary>
    /// Shows an informational dialog with the standard OK button.
    /// </summary>
    /// <param name="title">Dialog title.</param>
    /// <param name="message">Message displayed to the user.</param>
    /// <returns>A task that completes when the user closes the dialog.</returns>
    private async Task ShowMessageDialogAsync(string title, string message)
    {
        // Android shows a single default OK choice, so Enter also dismisses; the bool result is
        // only awaited, never used.
        if (OperatingSystem.IsAndroid())
        {
            await ShowChoiceDialogAsync<bool>(
                title,
                new Control[] { CreateSelectableRichText(message) },
                new[] { (UiText.MiscOk, true, true) });
            return;
        }

        var okButton = new Button
        {
            Content = UiText.MiscOk,
            MinWidth = 84,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        var contentPanel = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    Text = message,
                    TextWrapping = TextWrapping.Wrap
                },
                okButton
            }
        };

        var dialog = new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = contentPanel
        };

        okButton.Click += (_, _) => dialog.Close();
        // Completes when OK is clicked or the window is closed from its frame; both count as
        // acknowledged.
        await dialog.ShowDialog(GetHostWindow());
    }

    /// <summary>
    /// Builds a new SettingsStore and loads settings on every call, so each Android dialog gets a
    /// storage service using the settings current at that moment.
    /// </summary>
    private GalriNor.App.Services.Project.IProjectStorageService GetProjectStorageService()
    {
        var settingsStore = new SettingsStore();
        return ProjectStorageServiceFactory.Create(settingsStore.Load(), settingsStore);
    }

    /// <summary>
    /// Priority order: first the project's root folder, when the view model has a project with a
    /// folder, the start kind is DefaultProjects or DefaultProjectsAlt, and the folder exists. Then
    /// the Android storage roots. Otherwise a path under the Documents folder, for example
    /// "&lt;Documents&gt;/Seltano32/coord_data" for the project kinds.
    /// </summary>
    private string GetPickerStartFolder(GnssPickerStart start)
    {
        if (DataContext is GnssNetworkViewModel { Project: { } project }
            && start is GnssPickerStart.DefaultProjects or GnssPickerStart.DefaultProjectsAlt
            && LayerNames.HasProjectFolder(project))
        {
            var projectStartFolder = LayerNames.GetLayout(project).RootFolder;
            if (Directory.Exists(projectStartFolder))
            {
                return projectStartFolder;
            }
        }

        if (OperatingSystem.IsAndroid())
        {
            return GetAndroidPickerStartFolder(start);
        }

        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // An empty Documents path makes the current directory stand in as the Seltano32 root.
        var seltaNoRoot = string.IsNullOrWhiteSpace(documents) ? Environment.CurrentDirectory : Path.Combine(documents, "Seltano32");
        var result = start switch
        {
            GnssPickerStart.SeltaNoRoot => Directory.Exists(seltaNoRoot) ? seltaNoRoot : documents,
            GnssPickerStart.DefaultProjects or GnssPickerStart.DefaultProjectsAlt => Path.Combine(seltaNoRoot, "coord_data"),
            _ => Path.Combine(seltaNoRoot, "GNSS_SurNet_Projects", "PJ_001")
        };

        // Creates the chosen folder (a no-op if it exists) so the picker can always open there;
        // the SupportFiles kind therefore creates "GNSS_SurNet_Projects/PJ_001" under the
        // Seltano32 root on first use.
        Directory.CreateDirectory(result);
        return result;
    }

    /// <summary>
    /// Ensures all three storage roots exist before choosing, then maps the start kind the same way
    /// as on desktop; SupportFiles and any unmatched value become "PJ_001" under the support files
    /// root.
    /// </summary>
    private static string GetAndroidPickerStartFolder(GnssPickerStart start)
    {
        Directory.CreateDirectory(StorageBootstrapper.SeltaNoRoot);
        Directory.CreateDirectory(StorageBootstrapper.DefaultProjectsRoot);
        Directory.CreateDirectory(StorageBootstrapper.SupportFilesRoot);

        var result = start switch
        {
            GnssPickerStart.SeltaNoRoot => StorageBootstrapper.SeltaNoRoot,
            GnssPickerStart.DefaultProjects or GnssPickerStart.DefaultProjectsAlt => StorageBootstrapper.DefaultProjectsRoot,
            _ => Path.Combine(StorageBootstrapper.SupportFilesRoot, "PJ_001")
        };

        Directory.CreateDirectory(result);
        return result;
    }

    /// <summary>
    /// Tries the top level of RootGrid first, then this control's; it does nothing when there is no
    /// clipboard or the path is null or whitespace.
    /// </summary>
    private async Task CopyPathToClipboardAsync(string path)
    {
        var clipboard = TopLevel.GetTopLevel(RootGrid)?.Clipboard ?? TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null && !string.IsNullOrWhiteSpace(path))
        {
            await clipboard.SetTextAsync(path);
        }
    }

    /// <summary>
    /// On Android the folder is never opened; the path is copied to the clipboard and returned as a
    /// Failure whose message includes it, so the view model can show the user where the folder is.
    /// Desktop maps the launcher's Succeeded flag and message straight into a Success or Failure
    /// result.
    /// </summary>
    private async Task<GnssPathOpenResult> OpenFolderPathAsync(string folderPath)
    {
        if (OperatingSystem.IsAndroid())
        {
            await CopyPathToClipboardAsync(folderPath);
            return GnssPathOpenResult.Failure("Android file explorer open is disabled. Copied path: " + folderPath);
        }

        var explorerLauncher = new FileExplorerLauncher();
        var result = await explorerLauncher.OpenFolderAsync(folderPath);
        return result.Succeeded
            ? GnssPathOpenResult.Success(result.Message)
            : GnssPathOpenResult.Failure(result.Message);
    }

    /// <summary>
    /// Same mapping as OpenFolderPathAsync, but desktop reveals the file in the explorer instead of
    /// opening a folder.
    /// </summary>
    private async Task<GnssPathOpenResult> OpenFilePathAsync(string filePath)
    {
        if (OperatingSystem.IsAndroid())
        {
            await CopyPathToClipboardAsync(filePath);
            return GnssPathOpenResult.Failure("Android file explorer open is disabled. Copied path: " + filePath);
        }

        var explorerLauncher = new FileExplorerLauncher();
        var result = await explorerLauncher.RevealFileAsync(filePath);
        return result.Succeeded
            ? GnssPathOpenResult.Success(result.Message)
            : GnssPathOpenResult.Failure(result.Message);
    }

    /// <summary>
    /// Desktop shows Clear before Cancel, and a window closed from its frame returns null, which
    /// GetValueOrDefault turns into false. On Android, Clear is the default choice, so Enter
    /// clears.
    /// </summary>
    private async Task<bool> RequestConfirmClearGnssProjectAsync()
    {
        if (!OperatingSystem.IsAndroid())
        {
            var window = new Window
            {
                Title = UiText.GnssClearProject
            };
            window.Width = 620;
            window.SizeToContent = SizeToContent.Height;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var clearButton = new Button { Content = UiText.GnssConfirmClearPanel, MinWidth = 132, HorizontalAlignment = HorizontalAlignment.Right };
            var cancelButton = new Button { Content = UiText.GnssConfirmCancel, MinWidth = 84, HorizontalAlignment = HorizontalAlignment.Right };
            clearButton.Click += (_, _) => window.Close(true);
            cancelButton.Click += (_, _) => window.Close(false);

            window.Content = new StackPanel
            {
                Margin = new Thickness(18),
                Spacing = 14,
                Children =
                {
                    new TextBlock
                    {
                        Text = UiText.GnssClearProject,
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        Text = StringTable.dmv(),
                        TextWrapping = TextWrapping.Wrap
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { clearButton, cancelButton }
                    }
                }
            };

            // Awaited as bool? because closing from the frame passes no value.
            var dialogResult = await window.ShowDialog<bool?>(GetHostWindow());
            return dialogResult.GetValueOrDefault();
        }

        return await ShowChoiceDialogAsync<bool>(
            UiText.GnssClearProject,
            new Control[] { CreateSelectableRichText(UiText.GnssClearProject), CreateSelectableRichText(StringTable.dmv()) },
            new[] { (UiText.GnssConfirmClearPanel, true, true), (UiText.GnssConfirmCancel, false, false) });
    }

    /// <summary>
    /// Shows at most the first 8 warnings, one per line. For example, with 11 warnings the last 3
    /// are not listed, and with none the warning text is empty. Android makes Continue the default
    /// choice. On desktop, closing the window from its frame gives null, which becomes Cancel.
    /// </summary>
    private async Task<GnssStationSetupDecision> RequestStationSetupReviewAsync(GnssValidationResult validation)
    {
        var warningText = string.Join(Environment.NewLine, validation.Warnings.Take(8));
        if (OperatingSystem.IsAndroid())
        {
            return await ShowChoiceDialogAsync<GnssStationSetupDecision>(
                UiText.GnssExportSetupTitle,
                new Control[] { CreateSelectableRichText(UiText.GnssStationSetupReviewMessage), CreateSelectableRichText(warningText) },
                new[]
                {
                    (UiText.GnssStationSetupContinue, GnssStationSetupDecision.Continue, true),
                    (UiText.GnssStationSetupReviewStations, GnssStationSetupDecision.ReviewStations, false),
                    (UiText.GnssConfirmCancel, GnssStationSetupDecision.Cancel, false)
                });
        }

        var window = new Window
        {
            Title = UiText.GnssExportSetupTitle,
            Width = 620,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var continueButton = new Button { Content = UiText.GnssStationSetupContinue, MinWidth = 104, HorizontalAlignment = HorizontalAlignment.Right };
        var reviewButton = new Button { Content = UiText.GnssStationSetupReviewStations, MinWidth = 124, HorizontalAlignment = HorizontalAlignment.Right };
        var cancelButton = new Button { Content = UiText.GnssConfirmCancel, MinWidth = 84, HorizontalAlignment = HorizontalAlignment.Right };
        continueButton.Click += (_, _) => window.Close(GnssStationSetupDecision.Continue);
        reviewButton.Click += (_, _) => window.Close(GnssStationSetupDecision.ReviewStations);
        cancelButton.Click += (_, _) => window.Close(GnssStationSetupDecision.Cancel);

        window.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    Text = UiText.GnssStationSetupReviewMessage,
                    TextWrapping = TextWrapping.Wrap
                },
                new TextBlock
                {
                    Text = warningText,
                    TextWrapping = TextWrapping.Wrap
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { continueButton, reviewButton, cancelButton }
                }
            }
        };

        var result = await window.ShowDialog<GnssStationSetupDecision?>(GetHostWindow());
        return result ?? GnssStationSetupDecision.Cancel;
    }

    /// <summary>
    /// Android export summary: the message, a folder line (a fixed text when no folder path is set,
    /// otherwise a prefix plus the path), an optional file list, a copy-folder button and OK. The
    /// task completes only when OK is pressed; copying leaves the overlay open.
    /// </summary>
    private Task ShowGnssExportCompletionAsync(ExportCompletionOptions options)
    {
        var contents = new List<Control>
        {
            CreateSelectableRichText(options.Message),
            CreateSelectableRichText(string.IsNullOrWhiteSpace(options.OutputFolderPath)
                ? StringTable.ZX()
                : StringTable.Zw() + options.OutputFolderPath)
        };

        if (options.OutputFilePaths?.Count > 0)
        {
            contents.Add(CreateSelectableRichText(StringTable.Zx() + Environment.NewLine + FormatOutputFilePathsForDialog(options.OutputFilePaths)));
        }

        var copyFolderButton = new Button
        {
            Content = UiText.GnssCopyOutputFolder,
            MinWidth = 112
        };
        copyFolderButton.Classes.Add(StringTable.Zy());
        copyFolderButton.Click += async (_, _) =>
        {
            // Unlike CopyPathToClipboardAsync, this looks only at RootGrid's top level and copies
            // nothing when the folder path is blank.
            var clipboard = TopLevel.GetTopLevel(RootGrid)?.Clipboard;
            if (clipboard is not null && !string.IsNullOrWhiteSpace(options.OutputFolderPath))
            {
                await clipboard.SetTextAsync(options.OutputFolderPath);
            }
        };
        contents.Add(copyFolderButton);

        return ShowChoiceDialogAsync<bool>(
            options.Title,
            contents,
            new[] { (UiText.MiscOk, true, true) });
    }

    /// <summary>
    /// Keeps non-blank paths, reduces them to file names, drops blank names and lists at most 6.
    /// For example, 9 non-blank paths give 6 lines and "…and 3 more CSV file(s)." The total counts
    /// non-blank paths, so a path whose file name is blank is left out of the list but still
    /// counted as remaining.
    /// </summary>
    private static string FormatOutputFilePathsForDialog(IReadOnlyList<string> outputFilePaths)
    {
        var paths = outputFilePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFileName)
            .Where(fileName => !string.IsNullOrWhiteSpace(fileName))
            .Take(6)
            .ToList();

        if (paths.Count == 0)
        {
            // No usable file name at all gives the generic saved-in-folder text instead of an
            // empty list.
            return UiText.GnssMessageCsvFilesSavedInFolder;
        }

        var totalOutputFileCount = outputFilePaths
            .Count(path => !string.IsNullOrWhiteSpace(path));
        var remainingOutputFileCount = totalOutputFileCount - paths.Count;
        var lines = string.Join(Environment.NewLine, paths.Select(fileName => StringTable.CLO() + fileName));

        if (remainingOutputFileCount <= 0)
        {
            return lines;
        }

        return $"{lines}{Environment.NewLine}…and {remainingOutputFileCount} more CSV file(s).";
    }

    /// <summary>
    /// Desktop offers Yes and Cancel; closing from the frame gives null and so false, meaning
    /// nothing is saved. On Android, Yes is the default choice, so Enter confirms.
    /// </summary>
    private async Task<bool> RequestConfirmSaveProjectAsync()
    {
        if (!OperatingSystem.IsAndroid())
        {
            var window = new Window
            {
                Title = UiText.GnssSaveProjectConfirmTitle,
                Width = 520,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var yesButton = new Button
            {
                Content = UiText.GnssConfirmYes,
                MinWidth = 104,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            var cancelButton = new Button
            {
                Content = UiText.GnssConfirmCancel,
                MinWidth = 84,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            yesButton.Click += (_, _) => window.Close(true);
            cancelButton.Click += (_, _) => window.Close(false);

            window.Content = new StackPanel
            {
                Margin = new Thickness(18),
                Spacing = 14,
                Children =
                {
                    new TextBlock
                    {
                        Text = UiText.GnssSaveProjectConfirmMessage,
                        TextWrapping = TextWrapping.Wrap
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { yesButton, cancelButton }
                    }
                }
            };

            var dialogResult = await window.ShowDialog<bool?>(GetHostWindow());
            return dialogResult.GetValueOrDefault();
        }

        return await ShowChoiceDialogAsync<bool>(
            UiText.GnssSaveProjectConfirmTitle,
            new Control[] { CreateSelectableRichText(UiText.GnssSaveProjectConfirmMessage) },
            new[] { (UiText.GnssConfirmYes, true, true), (UiText.GnssConfirmCancel, false, false) });
    }

    /// <summary>
    /// The editor is always built as a window. On Android only its content is shown in an overlay
    /// and the value comes from its RequestClose event. On desktop it is modal, and closing from
    /// the frame gives null.
    /// </summary>
    private async Task<CustomCoordinateSystemDefinition?> RequestEditCustomCrsAsync(CustomCoordinateSystemDefinition definition)
    {
        var window = new CustomCrsEditorDialog(definition)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        if (OperatingSystem.IsAndroid())
        {
            return await ShowDialogPanelAsync<CustomCoordinateSystemDefinition>(window, handler => window.RequestClose += handler, handler => window.RequestClose -= handler);
        }

        return await window.ShowDialog<CustomCoordinateSystemDefinition>(GetHostWindow());
    }

    /// <summary>
    /// Reports true only when the editor returns true; false, or null from a frame close or an
    /// Android close without a value, gives false.
    /// </summary>
    private async Task<bool> RequestEditStationAsync(GnssStation station)
    {
        var dialog = new StationEditorDialog(station)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        if (OperatingSystem.IsAndroid())
        {
            var panelResult = await ShowDialogPanelAsync<bool?>(dialog, handler => dialog.RequestClose += handler, handler => dialog.RequestClose -= handler);
            return panelResult.GetValueOrDefault();
        }

        var result = await dialog.ShowDialog<bool?>(GetHostWindow());
        return result.GetValueOrDefault();
    }

    /// <summary>
    /// Throws PlatformNotSupportedException whenever the top level is not a Window, as on
    /// single-view platforms; the Android branches in this class show overlays rather than calling
    /// it.
    /// </summary>
    private Window GetHostWindow()
    {
        return TopLevel.GetTopLevel(this) as Window
            ?? throw new PlatformNotSupportedException(UiText.OptimizeOrthometricMessageWindowRequired);
    }

    private void ClosePanel()
    {
        RequestClosePanel?.Invoke();
    }

    /// <summary>
    /// The toolbar buttons go through the view model's commands, so CanExecute still gates closing,
    /// saving and clearing; nothing here raises RequestClosePanel directly.
    /// </summary>
    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        ExecuteViewModelCommand(vm => vm.CloseCommand);
    }

    private void OnSaveProjectClick(object? sender, RoutedEventArgs e)
    {
        ExecuteViewModelCommand(vm => vm.SaveProjectCommand);
    }

    private void OnClearGnssProjectClick(object? sender, RoutedEventArgs e)
    {
        ExecuteViewModelCommand(vm => vm.ClearGnssProjectCommand);
    }

    /// <summary>
    /// Does nothing when DataContext is not a GnssNetworkViewModel, as after the parameterless
    /// constructor, or when the command cannot execute; commands always get a null parameter.
    /// </summary>
    private void ExecuteViewModelCommand(Func<GnssNetworkViewModel, System.Windows.Input.ICommand> selector)
    {
        if (DataContext is not GnssNetworkViewModel viewModel)
        {
            return;
        }

        var command = selector(viewModel);
        if (command.CanExecute(null))
        {
            command.Execute(null);
        }
    }

    /// <summary>
    /// Builds a wrapping TextBlock with the editorSummary style class, used for every text body in
    /// the Android overlays.
    /// </summary>
    private TextBlock CreateSelectableRichText(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Classes = { "editorSummary" }
    };

    /// <summary>
    /// A stretched grid spanning all of RootGrid's rows, so the overlay covers the whole panel. It
    /// gets the app background only when that resource exists and is a brush; otherwise it has no
    /// background set.
    /// </summary>
    private Grid CreatePanelOverlay()
    {
        var overlay = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        if (this.TryFindResource("SeltaNoAppBackgroundBrush", out var background) && background is IBrush backgroundBrush)
        {
            overlay.Background = backgroundBrush;
        }

        Grid.SetRowSpan(overlay, RootGrid.RowDefinitions.Count);
        return overlay;
    }

    /// <summary>
    /// Shows the content in an overlay over this panel and completes with the value the content
    /// reports through its close event.
    /// </summary>
    private async Task<T?> ShowPanelHostAsync<T>(string title, Control content, Action<Action<T?>> subscribe, Action<Action<T?>> unsubscribe, double maxWidth, double maxHeight)
    {
        // TrySetResult means a second close event is ignored rather than throwing.
        var completion = new TaskCompletionSource<T?>();
        void OnClose(T? result) => completion.TrySetResult(result);

        var overlay = CreatePanelOverlay();
        overlay.Children.Add(CustomPickerHost(new DockPanel
        {
            Children =
            {
                CreateOverlayTitle(title),
                content
            }
        }, maxWidth, maxHeight));
        // Subscribes before the overlay becomes visible so no close is missed. The finally block
        // unsubscribes and removes the overlay once a result arrives. Overlays added later sit
        // above earlier ones, so nested dialogs stack.
        subscribe(OnClose);
        RootGrid.Children.Add(overlay);
        try
        {
            return await completion.Task;
        }
        finally
        {
            unsubscribe(OnClose);
            RootGrid.Children.Remove(overlay);
        }
    }

    /// <summary>
    /// Shows the content in a modal window owned by the host window and completes with the value
    /// the content reports; closing the window from its frame gives the default value.
    /// </summary>
    private async Task<T?> ShowWindowHostAsync<T>(string title, Control content, Action<Action<T?>> subscribe, Action<Action<T?>> unsubscribe, double width, double height)
    {
        var window = new Window
        {
            Title = title,
            Width = width,
            Height = height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = content
        };

        // The content's close event closes the window with its value; a frame close skips it and
        // ShowDialog gives the default value.
        void OnClose(T? result) => window.Close(result);
        subscribe(OnClose);
        try
        {
            return await window.ShowDialog<T?>(GetHostWindow());
        }
        finally
        {
            unsubscribe(OnClose);
            // Clearing Content detaches the control from the window, since a control can have only
            // one parent.
            window.Content = null;
        }
    }

    /// <summary>
    /// Shows a dialog window's content in an overlay instead of the window, for hosts without
    /// separate windows, and completes with the value the dialog reports.
    /// </summary>
    private Task<T?> ShowDialogPanelAsync<T>(Window window, Action<Action<T?>> subscribe, Action<Action<T?>> unsubscribe)
    {
        // The content must be taken out of the window before it can be placed in the overlay,
        // because a control can have only one parent; a window without control content shows an
        // empty Panel.
        var content = window.Content as Control ?? new Panel();
        window.Content = null;
        return ShowPanelHostAsync(window.Title ?? string.Empty, content, subscribe, unsubscribe, 920, 640);
    }

    /// <summary>
    /// Shows the body with one button per choice over this panel and completes with the value of
    /// the button pressed. The default choice also answers Enter.
    /// </summary>
    private async Task<T> ShowChoiceDialogAsync<T>(string title, IEnumerable<Control> body, IEnumerable<(string Text, T Value, bool IsDefault)> choices)
    {
        // Completes only when a choice button is clicked, since no other close path exists; each
        // button completes the task with its own value, and later clicks are ignored.
        var completion = new TaskCompletionSource<T>();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        foreach (var choice in choices)
        {
            var button = new Button { Content = choice.Text, IsDefault = choice.IsDefault, MinWidth = 84 };
            var value = choice.Value;
            button.Click += (_, _) => completion.TrySetResult(value);
            buttons.Children.Add(button);
        }

        var panel = new StackPanel { Spacing = 10, Margin = new Thickness(16) };
        panel.Children.Add(CreateOverlayTitle(title));
        panel.Children.AddRange(body);
        panel.Children.Add(buttons);

        var overlay = CreatePanelOverlay();
        // Choice overlays are capped at 560 by 480, smaller than picker overlays.
        overlay.Children.Add(CustomPickerHost(panel, 560, 480));
        RootGrid.Children.Add(overlay);
        try
        {
            return await completion.Task;
        }
        finally
        {
            RootGrid.Children.Remove(overlay);
        }
    }

    /// <summary>
    /// Docked to the top so that, inside ShowPanelHostAsync's DockPanel, the content fills the
    /// space below it; in the StackPanel of ShowChoiceDialogAsync the dock setting has no effect.
    /// </summary>
    private static TextBlock CreateOverlayTitle(string title)
    {
        var text = new TextBlock
        {
            Text = title,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(text, Dock.Top);
        return text;
    }

    /// <summary>
    /// Wraps overlay content in a centred Border capped at the given size and styled with
    /// pathPickerHost; the height cap defaults to 640.
    /// </summary>
    private Border CustomPickerHost(Control content, double maxWidth, double maxHeight = 640)
    {
        var host = new Border
        {
            MaxWidth = maxWidth,
            MaxHeight = maxHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Classes = { "pathPickerHost" },
            Child = content
        };

        return host;
    }

    /// <summary>
    /// Sizes from the primary screen rather than the window. Pixel bounds are divided by render
    /// scaling to get logical units, for example 2560 by 1440 at scaling 2 gives 1280 by 720. A
    /// missing top level or screen leaves the XAML values unchanged.
    /// </summary>
    private void ApplySizing()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        var screen = topLevel.Screens?.Primary;
        if (screen is null)
        {
            return;
        }

        // A scaling that is zero, negative or NaN falls back to 1 so the division stays finite.
        var scaling = topLevel.RenderScaling is > 0 ? topLevel.RenderScaling : 1;
        var logicalClientSize = new Size(screen.Bounds.Width / scaling, screen.Bounds.Height / scaling);
        var isAndroid = OperatingSystem.IsAndroid();
        var layout = SizeCalculator.CalculateLayout(logicalClientSize, isAndroid, default(Thickness), new Size(1240, 760), 120);
        ApplyAdaptiveLayout(isAndroid, logicalClientSize, layout.SafeMargin);

        // Android fills the host with no minimum size and only a height cap from the calculated
        // layout; desktop instead enforces a 1280 by 820 minimum with no maximum.
        if (isAndroid)
        {
            MinWidth = 0;
            MinHeight = 0;
            MaxWidth = double.PositiveInfinity;
            MaxHeight = layout.MaxHeight;
            Width = double.NaN;
            Height = double.NaN;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
            return;
        }

        MinWidth = 1280;
        MinHeight = 820;
        MaxWidth = double.PositiveInfinity;
        MaxHeight = double.PositiveInfinity;
        Width = double.NaN;
        Height = double.NaN;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
    }

    /// <summary>
    /// The two branches differ in the compact style class, the row and column spacings, the
    /// OptionsGrid middle column (Auto on Android, star on desktop) and the log and notes heights.
    /// </summary>
    private void ApplyAdaptiveLayout(bool isAndroid, Size clientSize, Thickness safeMargin)
    {
        if (isAndroid)
        {
            // Checked first so a repeated attach does not add the class again.
            if (!RootGrid.Classes.Contains("gnssAdaptiveCompact"))
            {
                RootGrid.Classes.Add("gnssAdaptiveCompact");
            }

            RootGrid.Margin = new Thickness(4, 6, 4, 6);
            RootGrid.RowSpacing = 5;

            HeaderGrid.ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto");
            HeaderGrid.ColumnSpacing = 6;

            ToolbarGrid.ColumnDefinitions = new ColumnDefinitions("Auto,Auto");
            ToolbarGrid.ColumnSpacing = 6;

            StatusGrid.ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto");
            StatusGrid.ColumnSpacing = 6;

            ContentGrid.ColumnDefinitions = new ColumnDefinitions("*");
            ContentGrid.RowDefinitions = new RowDefinitions("*,Auto");
            ContentGrid.Margin = new Thickness(6);
            ContentGrid.RowSpacing = 3;
            ContentGrid.ColumnSpacing = 0;

            OptionsGrid.ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto");
            OptionsGrid.ColumnSpacing = 6;
            OptionsGrid.RowSpacing = 3;

            StationGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");
            StationGrid.ColumnSpacing = 6;
            StationGrid.RowSpacing = 3;

            LogTextBox.MinHeight = 40;
            NotesTextBox.Height = 42;
            ApplyAndroidResponsiveWidths(true);
        }
        else
        {
            // Removing a class that is not present does nothing, so this is safe on the first
            // desktop attach.
            RootGrid.Classes.Remove("gnssAdaptiveCompact");
            RootGrid.Margin = new Thickness(4, 6, 4, 6);
            RootGrid.RowSpacing = 8;

            HeaderGrid.ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto");
            HeaderGrid.ColumnSpacing = 8;

            ToolbarGrid.ColumnDefinitions = new ColumnDefinitions("Auto,Auto");
            ToolbarGrid.ColumnSpacing = 8;

            StatusGrid.ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto");
            StatusGrid.ColumnSpacing = 8;

            ContentGrid.ColumnDefinitions = new ColumnDefinitions("*");
            ContentGrid.RowDefinitions = new RowDefinitions("*,Auto");
            ContentGrid.Margin = new Thickness(6);
            ContentGrid.RowSpacing = 8;
            ContentGrid.ColumnSpacing = 0;

            OptionsGrid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
            OptionsGrid.ColumnSpacing = 8;
            OptionsGrid.RowSpacing = 6;

            StationGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");
            StationGrid.ColumnSpacing = 8;
            StationGrid.RowSpacing = 6;

            LogTextBox.MinHeight = 54;
            NotesTextBox.Height = 72;
            ApplyAndroidResponsiveWidths(false);
        }

        // clientSize is the logical screen size, so tabs move to the top only on screens narrower
        // than 760 logical units, for example 720 gives Top and 1280 gives Left.
        MainTabs.TabStripPlacement = clientSize.Width < 760 ? Dock.Top : Dock.Left;
    }

    /// <summary>
    /// The same single-column placement is applied whatever the flag says. BaselineBorder takes
    /// row 4 and ExportBorder row 5.
    /// </summary>
    private void ApplyAndroidResponsiveWidths(bool isAndroid)
    {
        // ActionsPanel is narrowed to one column so it fits the single column used by the borders
        // below.
        ActionsPanel.SetValue(Grid.ColumnSpanProperty, 1);
        SetGridPosition(SummaryBorder, 1, 0, 1, 1);
        SetGridPosition(RinexBorder, 2, 0, 1, 1);
        SetGridPosition(ImportBorder, 3, 0, 1, 1);
        SetGridPosition(BaselineBorder, 4, 0, 1, 1);
        SetGridPosition(ExportBorder, 5, 0, 1, 1);
    }

    /// <summary>
    /// Sets all four attached properties so no span or position left over from XAML carries into
    /// the new layout.
    /// </summary>
    private static void SetGridPosition(Control control, int row, int column, int rowSpan, int columnSpan)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        Grid.SetRowSpan(control, rowSpan);
        Grid.SetColumnSpan(control, columnSpan);
    }

    /// <summary>
    /// Runs on every attach, so moving the panel back into a tree recomputes sizing for the current
    /// screen.
    /// </summary>
    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        ApplySizing();
    }

    /// <summary>
    /// DefaultProjects and DefaultProjectsAlt are treated the same in both start-folder methods;
    /// SupportFiles, like any unmatched value, takes the default branch of their switches.
    /// </summary>
    private enum GnssPickerStart
    {
        SeltaNoRoot = 0,
        SupportFiles = 1,
        DefaultProjects = 2,
        DefaultProjectsAlt = 3
    }
}
