/*
 * Hosts an ImportFileDialogViewModel in a window and gives it the UI pieces it cannot create
 * itself. The constructor hands the view model three async delegates (open-path picker, save-path
 * picker, close confirmation) and subscribes to its close and message events. User actions are
 * forwarded to view-model methods: picker buttons, file drag-and-drop, grid cell edits and
 * coordinate add/remove buttons. When the view model raises RequestClose, the window closes and
 * returns the ImportFileDialogResult to whoever opened it. The confirmation and message boxes are
 * built in code as small owned modal windows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Platform;
using GalriNor.App.Models;
using GalriNor.App.Models.Parcel;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ImportFileDialog : Window
{
    public ImportFileDialog()
    {
        InitializeComponent();
    }

    public ImportFileDialog(ImportFileDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestOpenTextFilePathAsync = RequestOpenTextFilePathAsync;
        viewModel.RequestSaveTextFilePathAsync = RequestSaveTextFilePathAsync;
        viewModel.RequestCloseDecisionAsync = RequestCloseDecisionAsync;
        viewModel.RequestClose += CloseAndReturn;
        viewModel.MessageRequested += ShowImportMessage;
        // On close, only the two event subscriptions are removed; the three delegate properties
        // stay assigned on the view model.
        Closed += (_, _) =>
        {
            viewModel.RequestClose -= CloseAndReturn;
            viewModel.MessageRequested -= ShowImportMessage;
        };
    }

    /// <summary>
    /// This is null when the parameterless constructor was used or DataContext was replaced, which
    /// is why every handler uses a null-conditional call or an explicit check.
    /// </summary>
    private ImportFileDialogViewModel? ViewModel => DataContext as ImportFileDialogViewModel;

    private void CloseAndReturn(ImportFileDialogResult result)
    {
        // Passing the result to Close makes it the value returned to the caller that awaited
        // ShowDialog on this window.
        Close(result);
    }

    private async void AddFilesButton_Click(object? sender, RoutedEventArgs e)
    {
        var paths = await CustomPickerPanelHost.PickFilesAsync(this, CreateInputFileOptions(), null, 920, 600);
        // An empty selection is not forwarded, so the view model is only called with at least one
        // path.
        if (paths.Count > 0)
            ViewModel?.AddOcrImages(paths);
    }

    private async void AddFolderButton_Click(object? sender, RoutedEventArgs e)
    {
        var path = await RequestOpenTextFilePathAsync();

        // A null or blank path, as from a dismissed picker, skips loading entirely.
        if (!string.IsNullOrWhiteSpace(path))
            ViewModel?.LoadRecordsFromFile(path);
    }

    private async Task<string?> RequestOpenTextFilePathAsync()
    {
        // The view model also calls this method through RequestOpenTextFilePathAsync. It lists
        // only *.txt and stores its folder under the same key as the input-file picker, so both
        // start in the last folder used.
        var path = await CustomPickerPanelHost.PickFileAsync(this, new FilePickerOptions
        {
            Title = "放射点座標調整済みデータのフォルダを選択",
            FileTypeFilter = new[] { "*.txt" },
            ShowPreview = false,
            FileTypeDisplayName = "フォルダ",
            RememberFolderSettingKey = "ImportFile.LastFolder",
            AllowExternalFolderBrowse = false,
        }, null, 920, 600);

        return path;
    }

    private async Task<string?> RequestSaveTextFilePathAsync()
    {
        var path = await CustomPickerPanelHost.SaveFileAsync(this, "検算座標テキストを保存", "座標テキスト.txt", null, new[]
        {
            new SaveAsFileTypeOption(SaveAsFileTypeKind.Text,"テキストファイル (*.txt)", "*.txt"),
        }, SaveAsFileTypeKind.Text, "*.txt", 760, 560);

        return path;
    }

    private static FilePickerOptions CreateInputFileOptions()
    {
        // AllowExternalFolderBrowse is read from FolderPickerService.Current each time the options
        // are built, so it follows the service's current availability.
        return new FilePickerOptions
        {
            Title = "放射点座標調整済みデータを選択",
            FileTypeFilter = new[]
            {
                "放射点データ (*.s1, *.s2, *.s, *.sd)",
                "*.s1",
                "*.s2",
                "*.s",
                "*.sd",
                "*.txt",
            },
            ShowPreview = false,
            AllowMultiple = true,
            FileTypeDisplayName = "放射点調整データ",
            RememberFolderSettingKey = "ImportFile.LastFolder",
            AllowExternalFolderBrowse = FolderPickerService.Current.IsAvailable,
        };
    }

    private async Task<ImportFileCloseDecision> RequestCloseDecisionAsync()
    {
        // The three buttons and window closing all complete this source. TrySetResult keeps the
        // first answer and ignores later ones.
        var tcs = new TaskCompletionSource<ImportFileCloseDecision>();
        var dialog = new Window
        {
            Title = "ファイル取り込み",
            Width = 430,
            Height = 180,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        var discardButton = new Button { Content = "保存せずに終了", Width = 90 };
        var saveButton = new Button { Content = "保存して終了", Width = 90 };
        var cancelButton = new Button { Content = "キャンセル", Width = 90 };

        discardButton.Click += (_, _) =>
        {
            tcs.TrySetResult(ImportFileCloseDecision.Close);
            dialog.Close();
        };
        saveButton.Click += (_, _) =>
        {
            tcs.TrySetResult(ImportFileCloseDecision.Save);
            dialog.Close();
        };
        cancelButton.Click += (_, _) =>
        {
            tcs.TrySetResult(ImportFileCloseDecision.Cancel);
            dialog.Close();
        };
        // Closed also fires after each button closes the window, but by then the result is set and
        // this call has no effect. Cancel results only when the window is closed without a button.
        dialog.Closed += (_, _) =>
        {
            tcs.TrySetResult(ImportFileCloseDecision.Cancel);
        };

        dialog.Content = new Grid
        {
            Margin = new Thickness(16),
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children =
            {
                new TextBlock
                {
                    Text = "取り込んだ未保存データがあります。\r\n保存してから終了しますか。",
                    TextWrapping = TextWrapping.Wrap
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { discardButton, saveButton, cancelButton }
                }
            }
        };
        // Grid children default to row 0; moving the button row into the Auto row keeps it below
        // the message text instead of overlapping it.
        if (dialog.Content is Grid dialogContent && dialogContent.Children[1] is StackPanel buttonPanel)
        {
            Grid.SetRow(buttonPanel, 1);
        }

        await dialog.ShowDialog(this);
        // By the time ShowDialog returns, the window has closed and Closed has completed the
        // source, so this await does not wait further.
        return await tcs.Task;
    }

    private void InputFiles_DragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void InputFiles_Drop(object? sender, DragEventArgs e)
    {
        if (ViewModel == null || !e.Data.Contains(DataFormats.Files))
            return;

        // If GetFiles yields null, an empty sequence is passed on, so the view model still
        // receives a non-null argument.
        var paths = e.Data.GetFiles()?.Select(item => item.Path.LocalPath) ?? Array.Empty<string>();
        ViewModel.AddOcrImages(paths);
        e.Handled = true;
    }

    private void InputFilesDataGrid_CellEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
    {
        // This runs after every cell edit ends, whether committed or cancelled, because EditAction
        // is not checked.
        ViewModel?.MarkLotEdited();
    }

    private void RestoreSelectedOcrCoordinateButton_Click(object? sender, RoutedEventArgs e)
    {
        ViewModel?.AddOcrCoordinate(false);
        // Scrolling after the change keeps the view model's resulting selection visible in the
        // grid.
        ScrollSelectedOcrCoordinateIntoView();
    }

    private void RestorePreviousOcrCoordinateButton_Click(object? sender, RoutedEventArgs e)
    {
        ViewModel?.AddOcrCoordinate(true);
        ScrollSelectedOcrCoordinateIntoView();
    }

    private void DeleteOcrCoordinateButton_Click(object? sender, RoutedEventArgs e)
    {
        ViewModel?.RemoveOcrCoordinate();
        // After a removal the selection may be null, in which case no scrolling happens.
        ScrollSelectedOcrCoordinateIntoView();
    }

    private void ScrollSelectedOcrCoordinateIntoView()
    {
        var selected = ViewModel?.SelectedOcrCoordinate;
        if (selected != null)
        {
            ocrDataGrid.ScrollIntoView(selected, null);
        }
    }

    private void ShowImportMessage(string title, string message)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 430,
            Height = 170,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        var content = new Grid
        {
            Margin = new Thickness(16),
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children =
            {
                new TextBlock
                {
                    Text = message,
                    TextWrapping = TextWrapping.Wrap
                },
                new Button
                {
                    Content = "OK",
                    Width = 90,
                    HorizontalAlignment = HorizontalAlignment.Right
                }
            }
        };

        // The button is moved to the Auto row below the message, and its handler closes the
        // message window.
        if (content.Children[1] is Button button)
        {
            Grid.SetRow(button, 1);
            button.Click += (_, _) => dialog.Close();
        }

        dialog.Content = content;
        // ShowDialog is not awaited, so this handler returns immediately and the view model
        // continues while the message is shown.
        dialog.ShowDialog(this);
    }
}
