/*
 * Collects a JSON file path and a layer-mapping choice for an import. Browse tries the view
 * model's picker first and falls back to an in-app file picker. OK trims and checks the path; a
 * blank or missing file is reported in a message and the dialog stays open, otherwise a result is
 * produced. Each exit goes through CloseWithResult, which hands the result to a RequestClose
 * subscriber if there is one and otherwise closes the window itself.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class NodJsonImportDialog : Window
{
    /// <summary>
    /// When this has a subscriber, the host decides how to dismiss the dialog, and the window never
    /// calls Close itself.
    /// </summary>
    public event Action<NodJsonImportDialogResult?>? RequestClose;

    public NodJsonImportDialog()
    {
        InitializeComponent();
    }

    public NodJsonImportDialog(NodJsonImportDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    private NodJsonImportDialogViewModel? ViewModel => DataContext as NodJsonImportDialogViewModel;

    private async void OnBrowse(object? sender, RoutedEventArgs e)
    {
        // The view model's picker comes first; a blank path falls through to the custom file
        // picker.
        if (ViewModel != null)
        {
            var path = await ViewModel.PickJsonFileAsync();
            if (!string.IsNullOrWhiteSpace(path))
            {
                ViewModel.JsonFilePath = path;
                return;
            }
        }

        // The fallback picker opens in the folder of the current path when that folder exists and
        // filters to JSON files.
        var fallbackPath = await CustomPickerPanelHost.PickFileAsync(this, new GalriNor.App.Models.FilePickerOptions
        {
            Title = Strings.NOD_JSON_Dialog_Title,
            StartFolder = GetCurrentFileFolder(),
            FileTypeFilter = new[] { FileDialogModel.Json },
            ShowPreview = false,
            FileTypeDisplayName = Strings.Json,
            RememberFolderSettingKey = Strings.browse_json,
            AllowExternalFolderBrowse = false
        }, null, 920, 600);
        // A blank or whitespace path leaves the current value unchanged.
        if (!string.IsNullOrWhiteSpace(fallbackPath) && ViewModel != null)
        {
            ViewModel.JsonFilePath = fallbackPath;
        }
    }

    private async void OnOk(object? sender, RoutedEventArgs e)
    {
        if (ViewModel == null)
        {
            CloseWithResult(null);
            return;
        }

        // The trimmed path is what File.Exists checks and what the result carries, so " C:\a.json
        // " is tested and returned as "C:\a.json".
        var jsonPath = ViewModel.JsonFilePath.Trim();
        if (string.IsNullOrWhiteSpace(jsonPath))
        {
            await ShowDialogMessageAsync(Strings.NOD_JSON_Dialog_Title, Strings.NOD_JSON_Dialog_SelectFileFirst);
            return;
        }
        if (!System.IO.File.Exists(jsonPath))
        {
            await ShowDialogMessageAsync(Strings.NOD_JSON_Dialog_Title, Strings.NOD_JSON_Dialog_FileNotFound);
            return;
        }

        CloseWithResult(new NodJsonImportDialogResult(jsonPath, ViewModel.ApplyLayerMapping));
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        CloseWithResult(null);
    }

    private void CloseWithResult(NodJsonImportDialogResult? result)
    {
        var handler = RequestClose;
        if (handler != null)
        {
            handler(result);
            return;
        }

        Close(result);
    }

    private string? GetCurrentFileFolder()
    {
        if (ViewModel == null || string.IsNullOrWhiteSpace(ViewModel.JsonFilePath))
        {
            return null;
        }

        // GetDirectoryName can throw on a malformed path. Any exception, a root path with no
        // parent folder, or a folder that no longer exists all yield null.
        try
        {
            var folder = System.IO.Path.GetDirectoryName(ViewModel.JsonFilePath);
            return !string.IsNullOrWhiteSpace(folder) && System.IO.Directory.Exists(folder)
                ? folder
                : null;
        }
        catch
        {
            return null;
        }
    }

    private async Task ShowDialogMessageAsync(string title, string message)
    {
        // On Android the message goes through the view model and is awaited. Elsewhere a small
        // modal window is opened without awaiting, so OnOk returns while the message is still
        // showing.
        if (OperatingSystem.IsAndroid() && ViewModel != null)
        {
            await ViewModel.ShowMessageAsync(title, message);
            return;
        }

        ShowMessageBox(title, message);
    }

    private void ShowMessageBox(string title, string message)
    {
        var msgWindow = new Window
        {
            Title = title,
            Width = 360,
            Height = 150,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Two rows: the wrapped message fills the star row, and the OK button sits right-aligned
        // in the auto row below it.
        var stack = new Grid
        {
            Margin = new Avalonia.Thickness(16),
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        stack.Children.Add(new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var okBtn = new Button { Content = Strings.OK, Width = 90, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        okBtn.Click += (_, _) => msgWindow.Close();
        stack.Children.Add(okBtn);
        Grid.SetRow(okBtn, 1);
        msgWindow.Content = stack;
        msgWindow.ShowDialog(this);
    }
}
