/*
 * Collects a CAD export choice: the output path lives in the view model, Browse asks an injected
 * picker for a new path, and each action button builds an Export2CadDialogResult from the view
 * model and reports it. A result goes to RequestClose subscribers and, while the window is
 * visible, also to the window's own Close, so the same handlers serve whether or not the dialog is
 * shown as a window.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class Export2CadDialog : Window
{
    /// <summary>
    /// Defaults to a picker that yields null, so Browse changes nothing when the parameterless
    /// constructor is used.
    /// </summary>
    private Func<string, Task<string?>> PickOutputFileAsync { get; set; } = _ => Task.FromResult<string?>(null);
    private Export2CadDialogViewModel? ViewModel => DataContext as Export2CadDialogViewModel;

    public Export2CadDialog()
    {
        InitializeComponent();
    }

    public Export2CadDialog(Export2CadDialogViewModel viewModel, Func<string, Task<string?>> pickOutputFileAsync) : this()
    {
        DataContext = viewModel;
        PickOutputFileAsync = pickOutputFileAsync;
    }

    public event Action<Export2CadDialogResult?>? RequestClose;

    public async void OnBrowseClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel == null)
        {
            return;
        }

        var picked = await PickOutputFileAsync(ViewModel.OutputFilePath);
        // A cancelled or blank pick keeps the current path.
        if (!string.IsNullOrWhiteSpace(picked))
        {
            ViewModel.OutputFilePath = picked;
        }
    }

    public void OnExportClick(object? sender, RoutedEventArgs e)
    {
        CompleteRequest(BuildResult(Export2CadDialogAction.Export));
    }

    public void OnSaveAndOpenClick(object? sender, RoutedEventArgs e)
    {
        CompleteRequest(BuildResult(Export2CadDialogAction.SaveAndOpen));
    }

    public void OnAppendClick(object? sender, RoutedEventArgs e)
    {
        CompleteRequest(BuildResult(Export2CadDialogAction.Append));
    }

    public void OnExportAgainClick(object? sender, RoutedEventArgs e)
    {
        CompleteRequest(BuildResult(Export2CadDialogAction.SaveAndOpen));
    }

    public void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        CompleteRequest(null);
    }

    public void OnDismissClick(object? sender, RoutedEventArgs e)
    {
        CompleteRequest(null);
    }

    private void CompleteRequest(Export2CadDialogResult? result)
    {
        RequestClose?.Invoke(result);
        // RequestClose fires either way; Close runs only while the window is visible.
        if (IsVisible)
        {
            Close(result);
        }
    }

    private Export2CadDialogResult? BuildResult(Export2CadDialogAction action)
    {
        if (ViewModel == null)
        {
            return null;
        }

        // Copies the text box into the view model first, so the result carries the text currently
        // in the box.
        ViewModel.OutputFilePath = OutputPathBox.Text ?? string.Empty;
        return new Export2CadDialogResult(action, ViewModel.OutputFilePath, ViewModel.OpenFolderAfterExport);
    }
}
