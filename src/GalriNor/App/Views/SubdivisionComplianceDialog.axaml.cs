/*
 * Hosts the subdivision compliance view model in a modal window and turns its requests into window
 * actions: closing with a result, showing messages, picking or creating a boundary, and saving a
 * report. The view model's RequestClose, RequestMessage, RequestBoundarySelection and
 * RequestCreateBoundary events and its RequestSaveReportAsync callback are hooked up in the
 * constructor and unhooked when the window closes, which also sets _isClosed. The boundary flows
 * hide this window, bring the owner forward so the user can work there, and then show this window
 * again unless it has been closed in the meantime.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalriNor.App.Services.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class SubdivisionComplianceDialog : Window
{
    /// <summary>
    /// Becomes true once the window has closed, so the boundary flows do not show it again.
    /// </summary>
    private bool _isClosed;
    /// <summary>
    /// Stays at its default until the view model raises RequestClose.
    /// </summary>
    private SubdivisionComplianceDialogResult _dialogResult;

    public SubdivisionComplianceDialog()
    {
        InitializeComponent();
    }

    public SubdivisionComplianceDialog(SubdivisionComplianceDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
        viewModel.RequestMessage += ShowMessageAsync;
        viewModel.RequestBoundarySelection += PromptForBoundarySelectionAsync;
        viewModel.RequestCreateBoundary += CreateBoundaryAsync;
        // This is assigned rather than added, so it replaces any save callback the view model
        // already held.
        viewModel.RequestSaveReportAsync = PromptForSubdivisionComplianceReportSaveAsync;
        // Unhooking on close stops the view model from calling into a closed window or keeping it
        // referenced through these delegates.
        Closed += (_, _) =>
        {
            _isClosed = true;
            viewModel.RequestClose -= OnRequestClose;
            viewModel.RequestMessage -= ShowMessageAsync;
            viewModel.RequestBoundarySelection -= PromptForBoundarySelectionAsync;
            viewModel.RequestCreateBoundary -= CreateBoundaryAsync;
            viewModel.RequestSaveReportAsync = null;
        };
    }

    public SubdivisionComplianceDialogResult DialogResult
    {
        get => _dialogResult;
        private set => _dialogResult = value;
    }

    private void OnRequestClose(SubdivisionComplianceDialogResult result)
    {
        // The result is stored before Close so that code reading DialogResult after the dialog
        // ends sees it.
        DialogResult = result;
        Close();
    }

    /// <summary>
    /// Builds a small modal message box in code that copies this window's font and background;
    /// being async void, it cannot be awaited by whoever raises the event.
    /// </summary>
    private async void ShowMessageAsync(
        string title,
        string message)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 460,
            MinWidth = 360,
            MaxWidth = 620,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            FontFamily = FontFamily,
            FontSize = FontSize,
            Background = Background
        };

        var messageBlock = new TextBlock
        {
            Text = message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(16, 16, 16, 10)
        };

        var okButton = new Button
        {
            Content = "OK",
            Width = 90,
            Height = 30,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new Thickness(16, 0, 16, 16)
        };
        okButton.Click += (_, _) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Children =
            {
                messageBlock,
                okButton
            }
        };

        // It is modal to this dialog, not to the main window.
        await dialog.ShowDialog(this);
    }

    private async Task PromptForBoundarySelectionAsync()
    {
        var result = SubdivisionBoundarySelectionResult.Canceled;
        if (IsVisible)
        {
            // Hiding the dialog lets the user interact with the owner window to pick the boundary.
            Hide();
        }

        // Queued at Background priority so the owner is activated after higher-priority pending UI
        // work has run.
        Dispatcher.UIThread.Post(() => Owner?.Activate(), DispatcherPriority.Background);

        try
        {
            if (DataContext is not SubdivisionComplianceDialogViewModel vm)
            {
                // The finally block still restores the window, but ApplyBoundarySelection below is
                // skipped.
                return;
            }

            result = await vm.PickBoundaryAsync();
        }
        finally
        {
            // Awaited so the dialog is visible again before the selection is applied; it also runs
            // when picking throws.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A window closed during the pick is left closed; the selection is still passed to
                // the view model afterwards.
                if (_isClosed)
                {
                    return;
                }

                Show();
                Activate();
            });
        }

        (DataContext as SubdivisionComplianceDialogViewModel)?.ApplyBoundarySelection(result);
    }

    /// <summary>
    /// Uses the same hide, owner-activation and restore sequence as boundary selection, but applies
    /// nothing afterwards; without the expected view model, no boundary is created.
    /// </summary>
    private async Task CreateBoundaryAsync(string boundaryName, string boundaryDescription)
    {
        if (IsVisible)
        {
            Hide();
        }

        Dispatcher.UIThread.Post(() => Owner?.Activate(), DispatcherPriority.Background);

        try
        {
            if (DataContext is SubdivisionComplianceDialogViewModel vm)
            {
                await vm.CreateBoundaryAsync(boundaryName, boundaryDescription);
            }
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_isClosed)
                {
                    return;
                }

                Show();
                Activate();
            });
        }
    }

    private async Task<string> PromptForSubdivisionComplianceReportSaveAsync(string content)
    {
        // Offers Txt and Csv, with Txt as the default; the name is the view model's suggestion, or
        // a fixed fallback.
        var filePath = await CustomPickerPanelHost.SaveFileAsync(
            this,
            "CE Compliance exports",
            (DataContext as SubdivisionComplianceDialogViewModel)?.SuggestedReportFileName
                ?? "subdivision-compliance.txt",
            null,
            [
                new SaveAsFileTypeOption(
                    SaveAsFileTypeKind.Txt,
                    "Text file",
                    "txt"),
                new SaveAsFileTypeOption(
                    SaveAsFileTypeKind.Csv,
                    "CSV file",
                    "csv")
            ],
            SaveAsFileTypeKind.Txt,
            "txt",
            760,
            560);
        // A blank path means the user cancelled, so nothing is written and null is returned.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        // The content is written exactly as given, whichever file type was chosen; the path is
        // returned to the caller.
        await File.WriteAllTextAsync(filePath, content);
        return filePath;
    }
}
