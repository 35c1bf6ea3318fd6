/*
 * Connects a RINEX converter view model to platform-specific UI by filling its file-picker,
 * folder-picker, result-message and open-folder delegates, and forwarding its close request as
 * RequestClosePanel. On desktop the pickers go through CustomPickerPanelHost and the result
 * message opens in a separate modal Window. On Android the pickers and message appear as overlays
 * inside RootGrid, and each awaiting call finishes when the overlay is closed. When the control
 * leaves the visual tree, the delegates are swapped for inert ones and the close subscription is
 * removed. Toolbar buttons run view model commands only when CanExecute allows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Input;
using App.BluetoothTransfer;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Platform;
using GalriNor.App.Models;
using GalriNor.App.Services.Gnss;
using GalriNor.App.Services.Project;
using GalriNor.App.Services.Shell;
using GalriNor.App.ViewModels;
using SC = GalriNor;

namespace GalriNor.App.Views;

public partial class RinexConverterDialog : UserControl
{
    /// <summary>
    /// Raised by OnRequestClose whenever the view model raises RequestClose, so the host can close
    /// this panel without knowing the view model.
    /// </summary>
    public event Action? RequestClosePanel;
    public RinexConverterDialog()
    {
        InitializeComponent();
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        // Must follow InitializeComponent because it sets properties on named controls such as
        // RootGrid and ReceiverComboBox, which are assigned there.
        ApplyAndroidTouchLayout();
    }

    /// <summary>
    /// Chains to the parameterless constructor so layout and Android sizing exist before any
    /// delegate can be called.
    /// </summary>
    public RinexConverterDialog(RinexConverterViewModel viewModel) : this()
    {
        DataContext = viewModel;
        // The view model calls these delegates to request UI, so it never needs a reference to
        // this control.
        viewModel.PickReceiverFilesAsync = () => PickReceiverFilesAsync();
        viewModel.PickReceiverFolderAsync = () => PickReceiverFolderAsync();
        viewModel.ShowConversionMessageAsync = (title, message, outputFolderPath) => ShowConversionMessageAsync(title, message, outputFolderPath);
        viewModel.OpenFolderPathAsync = path => OpenFolderPathAsync(path);
        viewModel.RequestClose += OnRequestClose;
        // After detaching, the view model gets harmless answers instead of calls into this
        // control: no files, a null folder, an instantly finished message and a failed open
        // result. The RequestClose handler is also removed so the view model's event no longer
        // references this control.
        DetachedFromVisualTree += (_, _) =>
        {
            viewModel.PickReceiverFilesAsync = () => Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
            viewModel.PickReceiverFolderAsync = () => Task.FromResult<string?>(null);
            viewModel.ShowConversionMessageAsync = (_, _, _) => Task.CompletedTask;
            viewModel.OpenFolderPathAsync = _ => Task.FromResult(GnssPathOpenResult.Failure("Selected folder not found: /"));
            viewModel.RequestClose -= OnRequestClose;
        };
    }

    private async Task<IReadOnlyList<string>> PickReceiverFilesAsync()
    {
        // Both pickers use the same RememberFolderSettingKey, "RinexPicker". Multiple selection is
        // allowed, and the filters cover the receiver formats listed in RinexConverterStrings.
        FilePickerOptions options = new()
        {
            Title = RinexConverterStrings.PickReceiverFilesTitle,
            StartFolder = GetDefaultPickerFolder(),
            FileTypeFilter = new[]
            {
                RinexConverterStrings.AnySupportedReceiverPickerFileTypeFilterPattern,
                RinexConverterStrings.TrimbleT01PickerFileTypeFilterPattern,
                RinexConverterStrings.TrimbleT02PickerFileTypeFilterPattern,
                RinexConverterStrings.TrimbleT04PickerFileTypeFilterPattern,
                RinexConverterStrings.TrimbleT0DPickerFileTypeFilterPattern,
                RinexConverterStrings.TrimbleT0EPickerFileTypeFilterPattern,
                RinexConverterStrings.Json76PickerFileTypeFilterPattern,
                RinexConverterStrings.Json96PickerFileTypeFilterPattern,
                RinexConverterStrings.Ubx01PickerFileTypeFilterPattern,
                RinexConverterStrings.Ubx02PickerFileTypeFilterPattern,
                RinexConverterStrings.Ubx0APickerFileTypeFilterPattern,
                RinexConverterStrings.Ubx0BPickerFileTypeFilterPattern,
                RinexConverterStrings.Ubx10PickerFileTypeFilterPattern,
                RinexConverterStrings.RtklibStarterFileTypeFilterPattern,
                RinexConverterStrings.ChcUbxFileTypeFilterPattern,
                RinexConverterStrings.UbxFileNameFilterPattern,
                RinexConverterStrings.RtkLibFileNameFilterPattern,
                RinexConverterStrings.ChcUbxFileNameFilterPattern
            },
            FileNamePatterns = new[]
            {
                RinexConverterStrings.TrimbleT01PickerFileNamePattern,
                RinexConverterStrings.TrimbleT02PickerFileNamePattern,
                RinexConverterStrings.TrimbleT04PickerFileNamePattern,
                RinexConverterStrings.TrimbleT0DPickerFileNamePattern,
                RinexConverterStrings.TrimbleT0EPickerFileNamePattern,
                RinexConverterStrings.UbxOrJsonPickerFileNamePattern
            },
            SelectionKind = FilePickerSelectionKind.Any,
            ShowPreview = false,
            AllowMultiple = true,
            RememberFolderSettingKey = "RinexPicker",
            FileTypeDisplayName = RinexConverterStrings.ReceiverFilesFileTypeDisplayName,
            AllowExternalFolderBrowse = false
        };

        // Desktop uses the floating custom picker at 920 by 600.
        if (!OperatingSystem.IsAndroid())
        {
            return await CustomPickerPanelHost.PickFilesAsync(this, options, null, 920, 600);
        }

        // Android reuses the project-open preview content as an in-panel overlay, with folder
        // browsing done by the Scalc folder picker.
        IProjectStorageService storage = CreateProjectStorageService();
        OpenScalcPreviewDialogViewModel vm = new(options.StartFolder, null, null, storage, options);
        OpenScalcPreviewDialogContent content = new()
        {
            DataContext = vm,
            BrowseFolderAsync = async currentFolderPath =>
                await CustomPickerPanelHost.PickOpenScalcFolderAsync(this, options.Title, currentFolderPath)
        };
        // The selected list arrives through the content's RequestCloseImages event. A null result
        // becomes an empty array, so callers never receive null.
        IReadOnlyList<string>? files = await ShowModalPanelHostAsync<IReadOnlyList<string>>(
            options.Title,
            content,
            handler => content.RequestCloseImages += handler,
            handler => content.RequestCloseImages -= handler);
        return files ?? Array.Empty<string>();
    }

    private async Task<string?> PickReceiverFolderAsync()
    {
        FilePickerOptions options = new()
        {
            Title = RinexConverterStrings.ChooseFolderTitle,
            StartFolder = GetDefaultPickerFolder(),
            SelectionKind = FilePickerSelectionKind.Folder,
            ShowPreview = false,
            AllowMultiple = false,
            RememberFolderSettingKey = "RinexPicker",
            FileTypeDisplayName = RinexConverterStrings.FolderFileTypeDisplayName,
            FolderSelectionButtonText = RinexConverterStrings.SelectThisFolderButtonText,
            AllowExternalFolderBrowse = false
        };

        if (!OperatingSystem.IsAndroid())
        {
            return await CustomPickerPanelHost.PickFolderByTitleAsync(this, options.Title, options.StartFolder, options.FolderSelectionButtonText, options.RememberFolderSettingKey, 920, 600);
        }

        IProjectStorageService storage = CreateProjectStorageService();
        OpenScalcPreviewDialogViewModel vm = new(options.StartFolder, null, null, storage, options);
        OpenScalcPreviewDialogContent content = new()
        {
            DataContext = vm,
            BrowseFolderAsync = async currentFolderPath =>
                await CustomPickerPanelHost.PickOpenScalcFolderAsync(this, options.Title, currentFolderPath)
        };
        // Unlike the file picker, this one listens to RequestClose and passes a null result
        // straight through, which the caller sees as no folder chosen.
        return await ShowModalPanelHostAsync<string>(
            options.Title,
            content,
            handler => content.RequestClose += handler,
            handler => content.RequestClose -= handler);
    }

    /// <summary>
    /// On Android, settings are loaded fresh from a new SettingsStore on every call, and no state
    /// is shared between pickers.
    /// </summary>
    private static IProjectStorageService CreateProjectStorageService()
    {
        if (!OperatingSystem.IsAndroid())
        {
            return new WindowsProjectStorageService();
        }

        SettingsStore settingsStore = new();
        return new AndroidProjectStorageService(settingsStore.Load(), settingsStore, null);
    }
    /// <summary>
    /// Tries the sources in order: the folder of the current project file if it exists, then the
    /// Android app root, then the Documents folder or current directory on desktop. For example, a
    /// ProjectFilePath of "C:\jobs\a.scalc" yields "C:\jobs" when that folder exists. A bare
    /// "a.scalc" yields an empty directory and falls through.
    /// </summary>
    private string GetDefaultPickerFolder()
    {
        if (DataContext is RinexConverterViewModel vm)
        {
            string? projectFolder = Path.GetDirectoryName(vm.ProjectFilePath);
            if (!string.IsNullOrWhiteSpace(projectFolder) && Directory.Exists(projectFolder))
            {
                return projectFolder;
            }
        }

        if (OperatingSystem.IsAndroid())
        {
            // The root folder is created if missing. If creation throws, the storage service's own
            // root is used instead.
            try
            {
                Directory.CreateDirectory(StorageBootstrapper.SeltaNoRoot);
                return StorageBootstrapper.SeltaNoRoot;
            }
            catch
            {
                SettingsStore settingsStore = new();
                return new AndroidProjectStorageService(settingsStore.Load(), settingsStore, null).GetStorageRoot();
            }
        }

        // If MyDocuments is blank or missing, the process's current directory is used.
        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Directory.Exists(documents) ? documents : Environment.CurrentDirectory;
    }
    private async Task ShowConversionMessageAsync(string title, string message, string outputFolderPath)
    {
        // Android has no owner window for a modal dialog, so it uses the in-panel overlay.
        if (OperatingSystem.IsAndroid())
        {
            await ShowCustomConversionMessageAsync(title, message, outputFolderPath);
            return;
        }

        // The dialog is 480 wide and sizes its height to fit the content. It uses the theme
        // surface brush if the resource resolves to an IBrush, otherwise this control's
        // Background.
        Window dialog = new()
        {
            Title = title,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = this.TryFindResource(AppConstants.ThemeSurfaceBackgroundResourceKey, out object? background) && background is IBrush brush ? brush : Background
        };

        Button openButton = new() { Content = RinexConverterStrings.OpenOutputFolderButtonText, MinWidth = 142, HorizontalAlignment = HorizontalAlignment.Right };
        Button closeButton = new() { Content = RinexConverterStrings.CloseButtonText, MinWidth = 84, HorizontalAlignment = HorizontalAlignment.Right };
        // Runs the view model's open-folder command without a CanExecute check and leaves the
        // dialog open, so the user can still press Close.
        openButton.Click += (_, _) =>
        {
            if (DataContext is RinexConverterViewModel vm)
            {
                vm.OpenOutputFolderCommand.Execute(null);
            }
        };
        closeButton.Click += (_, _) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new TextBlock { Text = outputFolderPath, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { openButton, closeButton }
                }
            }
        };

        // GetWindow throws PlatformNotSupportedException when this control is not hosted in a
        // Window.
        await dialog.ShowDialog(GetWindow());
    }

    private async Task<GnssPathOpenResult> OpenFolderPathAsync(string folderPath)
    {
        // No file explorer is launched on Android. The path is copied to the clipboard and
        // returned as a failure message so the view model can display it.
        if (OperatingSystem.IsAndroid())
        {
            await CopyTextToClipboardAsync(folderPath);
            return GnssPathOpenResult.Failure($"Folder path: {folderPath}");
        }

        // The launcher's message is passed through in both the success and failure cases.
        FileExplorerLaunchResult result = await new FileExplorerLauncher().OpenFolderAsync(folderPath);
        return result.Succeeded
            ? GnssPathOpenResult.Success(result.Message)
            : GnssPathOpenResult.Failure(result.Message);
    }

    private void OnRequestClose()
    {
        RequestClosePanel?.Invoke();
    }

    private void AddFilesButton_OnClick(object? sender, RoutedEventArgs e)
    {
        ExecuteViewModelCommand(viewModel => viewModel.AddReceiverFilesCommand);
    }

    private void AddFolderButton_OnClick(object? sender, RoutedEventArgs e)
    {
        ExecuteViewModelCommand(viewModel => viewModel.AddFolderCommand);
    }

    private void CloseButton_OnClick(object? sender, RoutedEventArgs e)
    {
        ExecuteViewModelCommand(viewModel => viewModel.CloseCommand);
    }

    /// <summary>
    /// Does nothing when DataContext is not a RinexConverterViewModel or the selected command
    /// refuses to execute, so clicks before binding are ignored.
    /// </summary>
    private void ExecuteViewModelCommand(Func<RinexConverterViewModel, ICommand> selectCommand)
    {
        if (DataContext is not RinexConverterViewModel vm)
        {
            return;
        }

        ICommand command = selectCommand(vm);
        if (command.CanExecute(null))
        {
            command.Execute(null);
        }
    }

    /// <summary>
    /// Subscribed only on Android. Marking the event handled stops default pointer processing, then
    /// the handler opens the dropdown directly after focusing it.
    /// </summary>
    private void PickerDropdownButton_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
        ReceiverComboBox.Focus();
        ReceiverComboBox.IsDropDownOpen = true;
    }

    /// <summary>
    /// Shows the content in an overlay over this panel and completes with the value the content
    /// reports through its close event; the overlay is removed before the task completes.
    /// </summary>
    private async Task<T?> ShowModalPanelHostAsync<T>(string title, Control content, Action<Action<T?>> subscribe, Action<Action<T?>> unsubscribe)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline inside the
        // content's close event handler.
        TaskCompletionSource<T?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Grid overlay = new() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        if (this.TryFindResource(AppConstants.ThemeSurfaceBackgroundResourceKey, out object? background) && background is IBrush brush)
        {
            overlay.Background = brush;
        }
        // Spanning every row of RootGrid lets the overlay cover the whole panel rather than a
        // single row.
        Grid.SetRowSpan(overlay, RootGrid.RowDefinitions.Count);

        TextBlock titleText = new() { Text = title, Classes = { "panelTitle" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        DockPanel.SetDock(titleText, Dock.Top);
        overlay.Children.Add(new Border
        {
            MaxWidth = 920,
            MaxHeight = 600,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Classes = { "floatingActionCard" },
            Child = new DockPanel { Children = { titleText, content } }
        });

        // Removes the overlay before completing, so the caller resumes with the panel already
        // restored. TrySetResult ignores any second close.
        void OnClose(T? result)
        {
            RootGrid.Children.Remove(overlay);
            completion.TrySetResult(result);
        }

        // The subscription is made before the overlay is shown so that no close is missed. The
        // task stays pending until the content raises its close event.
        subscribe(OnClose);
        RootGrid.Children.Add(overlay);
        try
        {
            return await completion.Task;
        }
        finally
        {
            // Unsubscribing in finally detaches OnClose from the content once the result is
            // delivered.
            unsubscribe(OnClose);
        }
    }

    private async Task ShowCustomConversionMessageAsync(string title, string message, string outputFolderPath)
    {
        // Same overlay pattern as ShowModalPanelHostAsync, but with a fixed message card and no
        // result value.
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Grid overlay = new() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        if (this.TryFindResource(AppConstants.ThemeSurfaceBackgroundResourceKey, out object? background) && background is IBrush brush)
        {
            overlay.Background = brush;
        }
        Grid.SetRowSpan(overlay, RootGrid.RowDefinitions.Count);

        Button openButton = new() { Content = RinexConverterStrings.OpenOutputFolderButtonText, MinWidth = 142, HorizontalAlignment = HorizontalAlignment.Right, Classes = { "button" } };
        Button closeButton = new() { Content = RinexConverterStrings.CloseButtonText, MinWidth = 84, HorizontalAlignment = HorizontalAlignment.Right, Classes = { "button" } };
        // On Android, Open only copies the output path to the clipboard and keeps the overlay
        // visible. Only Close removes it and completes the task.
        openButton.Click += async (_, _) => await CopyTextToClipboardAsync(outputFolderPath);
        closeButton.Click += (_, _) =>
        {
            RootGrid.Children.Remove(overlay);
            completion.TrySetResult();
        };

        Border panel = new()
        {
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Classes = { "floatingActionCard" },
            Child = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new TextBlock { Text = title, Classes = { "panelTitle" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new TextBlock { Text = message, Classes = { "panelBody" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new TextBlock { Text = outputFolderPath, Classes = { "panelBody" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { openButton, closeButton }
                    }
                }
            }
        };

        overlay.Children.Add(panel);
        RootGrid.Children.Add(overlay);
        await completion.Task;
    }

    private async Task CopyTextToClipboardAsync(string text)
    {
        // Looks up the clipboard through RootGrid's top level first, then this control's. Nothing
        // is copied when neither exists or the text is blank.
        IClipboard? clipboard = TopLevel.GetTopLevel(RootGrid)?.Clipboard ?? TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null && !string.IsNullOrWhiteSpace(text))
        {
            await clipboard.SetTextAsync(text);
        }
    }

    /// <summary>
    /// Compacts margins, spacing and sizes for touch screens on Android only. It then walks the
    /// logical tree once and enforces minimum heights on controls with the "button" or "input"
    /// class. Because this runs once from the constructor, controls added later, such as overlay
    /// buttons, are not adjusted.
    /// </summary>
    private void ApplyAndroidTouchLayout()
    {
        if (!OperatingSystem.IsAndroid())
        {
            return;
        }

        RootGrid.Margin = new Thickness(8);
        RootGrid.RowSpacing = 5;
        OuterBorder.Padding = new Thickness(8);
        ContentGrid.RowSpacing = 5;
        AndroidToolsGrid.RowSpacing = 4;
        // Fixes each item in the action wrap panel at 30 high, matching the button minimum height
        // set below.
        ActionWrapPanel.ItemHeight = 30;
        ReceiverComboBox.MinWidth = 170;
        ReceiverComboBox.Width = 170;
        ReceiverComboBox.PointerPressed += PickerDropdownButton_OnPointerPressed;
        FilesDataGrid.MinHeight = 84;
        FilesDataGrid.MaxHeight = 104;
        FooterBorder.Padding = new Thickness(8);
        OutputPathTextBox.Height = 68;
        StatusGrid.ColumnSpacing = 6;
        // The status line is kept to one line and cut with an ellipsis instead of wrapping.
        StatusTextBlock.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
        StatusTextBlock.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;

        foreach (Control control in RootGrid.GetLogicalDescendants().OfType<Control>())
        {
            if (control.Classes.Contains("button"))
            {
                control.MinHeight = 30;
                if (control is Button button)
                {
                    button.Padding = new Thickness(8, 3);
                }
            }

            if (control.Classes.Contains("input"))
            {
                control.MinHeight = 27;
                if (control is TextBox textBox)
                {
                    textBox.Padding = new Thickness(6, 2);
                }
            }

        }
    }

    /// <summary>
    /// Only a Window can own the desktop modal dialog; other top levels are rejected with an
    /// exception.
    /// </summary>
    private Window GetWindow()
    {
        return TopLevel.GetTopLevel(this) as Window ?? throw new PlatformNotSupportedException(RinexConverterStrings.CannotOpenDialogWithoutWindow);
    }
}
