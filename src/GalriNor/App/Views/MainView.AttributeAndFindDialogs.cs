/*
 * Helpers for MainView that open modal dialogs, let the user pick a file or folder, build a small
 * file-viewer card and do small file-system jobs. Every dialog helper first looks up the Window
 * that hosts this control and returns null, false or default without showing anything when there
 * is none. The find-text and page-setup dialogs are built in code, and the view model's
 * RequestClose event is hooked only while the dialog is open. MigratePublicSupportFiles reads and
 * sets the hasMigratedSupportFiles field shared with the rest of the class.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CloudSync2;
using Localization;
using Platform;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Shell;
using GalriNor.App.ViewModels;
using Workflows;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Returns null in several cases: no hosting Window, no storage provider, a cancelled picker
    /// (empty result, so FirstOrDefault gives null), or a picked item with no local file-system
    /// path.
    /// </summary>
    private async Task<string?> PickFieldDataFileAsync(string title = "Select Field Data File")
    {
        var window = TopLevel.GetTopLevel(this) as Window;
        if (window?.StorageProvider is null)
        {
            return null;
        }

        var options = new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        };

        var result = await window.StorageProvider.OpenFilePickerAsync(options);
        var file = result.FirstOrDefault();
        return file?.TryGetLocalPath();
    }
    
    private Task MigratePublicSupportFiles()
    {
        // hasMigratedSupportFiles acts as a run-once guard here. After the first call on a mobile
        // environment, later calls return at once.
        if (!IsMobileEnvironment() || hasMigratedSupportFiles)
        {
            return Task.CompletedTask;
        }

        // The flag is set before the directory check, so a mobile run where the old folder is
        // absent also counts as done.
        hasMigratedSupportFiles = true;

        TryLegacyMove();

        // Only writes a log message when the old public folder exists; it does not touch the files
        // itself.
        void TryLegacyMove()
        {
            if (Directory.Exists(StorageBootstrapper.OldPublicSupportFilesRoot))
            {
                AppLogger.WriteLog(
                    $"This program needs to move your {StorageBootstrapper.OldPublicSupportFilesRoot} " +
                    $"files from public documents to your appdata folder: {StorageBootstrapper.SupportFilesRoot}"
                );
            }
        }

        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Creates the parent folder if needed, then writes the current UTC time in the round-trip "O"
    /// format, which keeps the offset and fractional seconds. Every exception is swallowed, so
    /// callers cannot tell whether the file was written.
    /// </summary>
    private static void WriteTimestampFile(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Yields null either when there is no owner window or when the dialog closes without a result,
    /// because ShowDialog&lt;T&gt; then gives default.
    /// </summary>
    private async Task<MultiSketchPlanDialogResult?> ShowMultiSketchPlanDialog(
        MultiSketchPlanDialogViewModel viewModel)
    {
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is null)
        {
            return null;
        }

        // The dialog closes itself with its result when nothing else handles its close request.
        return await new MultiSketchPlanDialog(viewModel).ShowDialog<MultiSketchPlanDialogResult?>(owner);
    }
    
    /// <summary>
    /// Returns false without showing anything when there is no owner. Callers that already hold a
    /// window can call ShowCustomAttributesDialogOwned directly.
    /// </summary>
    private async Task<bool> ShowCustomAttributesDialog(
        SeltaNoCustomAttributesDialogViewModel viewModel)
    {
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is null)
        {
            return false;
        }

        return await ShowCustomAttributesDialogOwned(viewModel, owner);
    }

    private async Task<bool> ShowCustomAttributesDialogOwned(
        SeltaNoCustomAttributesDialogViewModel viewModel,
        Window owner)
    {
        // OK closes the window with true and Cancel with false; the title bar leaves false.
        return await new SeltaNoCustomAttributesDialog(viewModel).ShowDialog<bool>(owner);
    }

    private async Task<BlockAttributeEditorResult?> ShowBlockAttributeEditor(
        BlockAttributeEditorDialogViewModel viewModel)
    {
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is null)
        {
            return null;
        }

        // The window closes itself with the result the view model reports through RequestClose.
        return await new BlockAttributeEditorDialog(viewModel).ShowDialog<BlockAttributeEditorResult?>(owner);
    }

    /// <summary>
    /// Shows a fixed-size text finder whose minimum size equals its starting size, so the window
    /// can grow but never shrink. It is centred on the screen rather than on the owner.
    /// </summary>
    private async Task ShowFindText(FindTextViewModel viewModel)
    {
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is null)
        {
            return;
        }

        var view = new FindTextDialogContent
        {
            DataContext = viewModel
        };

        var window = new Window
        {
            Title = "CAD Text Finder",
            Width = 1180,
            Height = 780,
            MinWidth = 1180,
            MinHeight = 780,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = view
        };

        // The view model's close request closes the window.
        viewModel.RequestClose += window.Close;
        try
        {
            await window.ShowDialog(owner);
        }
        finally
        {
            // Unhooking in finally stops the view model, which may outlive the window, from
            // keeping a reference to it and closing it again.
            viewModel.RequestClose -= window.Close;
        }
    }

    /// <summary>
    /// The result comes from the code passed to the RequestClose handler. Closing from the title
    /// bar leaves it at default.
    /// </summary>
    private async Task<DialogCloseCode> ShowPlotPageSetupDialog(
        PlotPageSetupDialogViewModel viewModel)
    {
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is null)
        {
            return default;
        }

        var view = new PlotPageSetupDialog
        {
            DataContext = viewModel
        };

        var window = CreateDialogWindow(
            "Page Setup",
            view,
            width: 900,
            height: 680,
            canResize: true);

        DialogCloseCode result = default;

        // Stores the code before closing so that the awaited ShowDialog returns with result
        // already set.
        void Close(DialogCloseCode code)
        {
            result = code;
            window.Close();
        }

        viewModel.RequestClose += Close;

        try
        {
            await window.ShowDialog(owner);
            return result;
        }
        finally
        {
            viewModel.RequestClose -= Close;
            // Also closes the window when the await ends with an exception, not only after a
            // normal close.
            window.Close();
        }
    }
    
    /// <summary>
    /// Gives 0 for a missing file and for any I/O error, so 0 does not tell an empty file apart
    /// from an unreadable one.
    /// </summary>
    private static long GetFileSize(string path)
    {
        try
        {
            return File.Exists(path) ? new FileInfo(path).Length : 0L;
        }
        catch
        {
            return 0L;
        }
    }

    private static string? NoText()
    {
        return null;
    }

    /// <summary>
    /// Builds a card with three rows: a heading, the text in a scrollable block that does not wrap,
    /// and a right-aligned button row. The open button is added only when filePath is not blank; it
    /// passes filePath to fileOpener and ignores the returned FileOpenResult. The close button
    /// calls onClose if one was given.
    /// </summary>
    private static Control BuildFileOpenRow(
        string heading,
        string text,
        string filePath,
        Func<string, Task<FileOpenResult>> fileOpener,
        Action onClose)
    {
        var titleBlock = new TextBlock { Text = heading };
        titleBlock.Classes.Add(StringTable.FS());

        var contentBlock = new TextBlock
        {
            Text = text,
            FontFamily = FontFamily.Parse(StringTable.aRI()),
            FontSize = 11,
            TextWrapping = TextWrapping.NoWrap
        };
        contentBlock.Classes.Add(StringTable.rG());

        var scrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = contentBlock
        };
        // Resets the scroll position to the top-left each time the card is attached, so a reused
        // card does not keep an old offset.
        scrollViewer.AttachedToVisualTree += (_, _) => scrollViewer.Offset = default;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        if (!string.IsNullOrWhiteSpace(filePath))
        {
            var openButton = new Button
            {
                Content = StringTable.aRi(),
                MinWidth = 128
            };
            openButton.Click += async (_, _) => await fileOpener(filePath);
            buttons.Children.Add(openButton);
        }

        var closeButton = new Button
        {
            Content = StringTable.BQ(),
            Width = 96
        };
        closeButton.Classes.Add(StringTable.BP());
        closeButton.Click += (_, _) => onClose?.Invoke();
        buttons.Children.Add(closeButton);

        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) },
            RowSpacing = 14
        };
        layout.Children.Add(titleBlock);

        var scrollBorder = new Border { Child = scrollViewer };
        scrollBorder.Classes.Add(StringTable.FT());
        layout.Children.Add(scrollBorder);
        layout.Children.Add(buttons);

        // Children[1] is the bordered scroll viewer, placed in the star row so it takes the
        // leftover height. The heading stays in row 0 by default.
        Grid.SetRow(layout.Children[1], 1);
        Grid.SetRow(buttons, 2);

        var card = new Border
        {
            Margin = new Thickness(12),
            Child = layout
        };
        card.Classes.Add(StringTable.Fq());

        return card;
    }
    
    /// <summary>
    /// Uses the AppBackgroundBrush resource as the background when the lookup from content finds an
    /// IBrush; otherwise Background stays null. The minimum size equals the given size, so the
    /// window can only grow.
    /// </summary>
    private static Window CreateDialogWindow(
        string title,
        Control content,
        double width,
        double height,
        bool canResize = true)
    {
        IBrush? backgroundBrush = null;

        if (content.TryFindResource("AppBackgroundBrush", out var brushObject) &&
            brushObject is IBrush foundBrush)
        {
            backgroundBrush = foundBrush;
        }

        return new Window
        {
            Title = title,
            Width = width,
            Height = height,
            MinWidth = width,
            MinHeight = height,
            CanResize = canResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = backgroundBrush,
            Content = content
        };
    }
    
    /// <summary>
    /// Returns null when no owner window is available.
    /// </summary>
    private async Task<ImportStakePointsDialogResult?> ShowImportStakePointsDialog(
        ImportStakePointsDialogViewModel viewModel)
    {
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is null)
        {
            return null;
        }

        // The window closes itself with the entered result, or null on cancel.
        return await new ImportStakePointsDialog(viewModel).ShowDialog<ImportStakePointsDialogResult?>(owner);
    }

    /// <summary>
    /// Returns null when there is no storage provider, when the picker is cancelled, or when the
    /// chosen folder has no local path.
    /// </summary>
    private async Task<string?> PickFolderAsync()
    {
        var window = TopLevel.GetTopLevel(this) as Window;
        if (window?.StorageProvider is null)
        {
            return null;
        }

        var folders = await window.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions
            {
                AllowMultiple = false
            });

        return folders.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <summary>
    /// Creates the folder first, which does nothing if it exists, so the shell always has a target.
    /// UseShellExecute lets the operating system open the folder with its default handler. The work
    /// runs synchronously; any exception yields false.
    /// </summary>
    private Task<bool> OpenFolderAsync(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
            return Task.FromResult(true);
        }
        catch
        {
            return Task.FromResult(false);
        }
    }
}
