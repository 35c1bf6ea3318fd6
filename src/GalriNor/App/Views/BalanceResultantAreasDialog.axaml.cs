/*
 * Wires a balance-report view model to this window so the view model can ask for UI work without
 * referencing Avalonia: copying to the clipboard, saving through a file picker, prompting for a
 * search term, selecting report text, writing a temporary file for printing, showing a suggestions
 * dialog and closing. Each request is a delegate that the constructor assigns and the Closed
 * handler clears again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using System.IO;
using System.Threading.Tasks;
using GalriNor.App.ViewModels;
using System;

namespace GalriNor.App.Views;

public partial class BalanceResultantAreasDialog : Avalonia.Controls.Window
{
    public BalanceResultantAreasDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so that InitializeComponent creates ReportTextBox
    /// before any callback can use it.
    /// </summary>
    public BalanceResultantAreasDialog(LotReportComplexResultantViewerDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;

        viewModel.RequestCopyTextAsync = async text =>
        {
            var topLevel = TopLevel.GetTopLevel(this);
            // Either value may be null, and in that case the copy request finishes without doing
            // anything.
            var clipboard = topLevel?.Clipboard;

            if (clipboard is not null)
                await clipboard.SetTextAsync(text).ConfigureAwait(true);
        };

        viewModel.RequestSaveReportAsync = async content =>
        {
            var selectedPath = await CustomPickerPanelHost.SaveFileAsync(
                this,
                "领取面积平衡方案报告",
                $"领取面积平衡方案_{DateTime.Now:yyyyMMdd}.txt",
                null,
                new[]
                {
                    new SaveAsFileTypeOption(
                        SaveAsFileTypeKind.Text,
                        "文本文件(.txt)",
                        ".txt"),
                    new SaveAsFileTypeOption(
                        SaveAsFileTypeKind.Word,
                        "Markdown(.md)",
                        string.Empty)
                },
                SaveAsFileTypeKind.Text,
                ".txt",
                760,
                560).ConfigureAwait(true);
            // An empty or whitespace path means the picker was dismissed, so nothing is written
            // and the view model gets null.
            if (string.IsNullOrWhiteSpace(selectedPath))
                return null;

            await System.IO.File.WriteAllTextAsync(selectedPath, content).ConfigureAwait(true);
            return selectedPath;
        };

        viewModel.RequestFindTextAsync = async () =>
        {
            // Builds the search prompt in code: a text box above a right-aligned row holding the
            // two buttons.
            var prompt = new Window
            {
                Title = "查找",
                Width = 400,
                Height = 150,
                MinWidth = 360,
                MinHeight = 140,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var input = new TextBox
            {
                Width = 260,
                Watermark = "请输入关键字"
            };
            var okButton = new Button { Content = "查找", Width = 90 };
            var cancelButton = new Button { Content = "取消", Width = 90 };

            prompt.Content = new Grid
            {
                Margin = new Thickness(16),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                Children =
                {
                    input,
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
                        Spacing = 8,
                        [Grid.RowProperty] = 1,
                        Children =
                        {
                            okButton,
                            cancelButton
                        }
                    }
                }
            };

            // The value given to Close becomes the result of ShowDialog, so OK yields the typed
            // text and Cancel yields null.
            okButton.Command = new GalriNor.App.Helpers.RelayCommand(_ => prompt.Close(input.Text), null);
            cancelButton.Command = new GalriNor.App.Helpers.RelayCommand(_ => prompt.Close(null), null);

            // Focus is set once the box is in the visual tree, so the user can type straight away.
            input.AttachedToVisualTree += (_, _) => input.Focus();

            return await prompt.ShowDialog<string?>(this).ConfigureAwait(true);
        };

        viewModel.RequestSelectReportText = (start, length) =>
        {
            // Focus comes first so the selection shows. For example, start 10 and length 4 select
            // characters 10 to 14 and place the caret at 14.
            ReportTextBox.Focus();
            ReportTextBox.SelectionStart = start;
            ReportTextBox.SelectionEnd = start + length;
            ReportTextBox.CaretIndex = start + length;
        };

        viewModel.RequestPrintReportAsync = async content =>
        {
            // The file name holds only the date, so printing twice on the same day writes to the
            // same path again.
            var tempPath = Path.Combine(
                Path.GetTempPath(),
                $"balance-report_{DateTime.Now:yyyyMMdd}.txt");
            await File.WriteAllTextAsync(tempPath, content).ConfigureAwait(false);
            return tempPath;
        };

        viewModel.RequestShowSuggestionsAsync = async suggestionViewModel =>
        {
            var dialog = new ResultantLotSuggestionDialog(suggestionViewModel);
            // The suggestions dialog is modal over this window, and its boolean result goes
            // straight back to the view model.
            return await dialog.ShowDialog<bool>(this).ConfigureAwait(true);
        };

        viewModel.RequestClose += Close;
        // Clearing every callback and the RequestClose subscription when the window closes stops
        // the view model from reaching a closed window or keeping it referenced.
        Closed += (_, _) =>
        {
            viewModel.RequestCopyTextAsync = null;
            viewModel.RequestSaveReportAsync = null;
            viewModel.RequestFindTextAsync = null;
            viewModel.RequestSelectReportText = null;
            viewModel.RequestPrintReportAsync = null;
            viewModel.RequestShowSuggestionsAsync = null;
            viewModel.RequestClose -= Close;
        };
    }
}
