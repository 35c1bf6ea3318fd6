/*
 * Window that hosts the report view model and gives it platform services as callbacks: clipboard
 * copy, saving through a file picker, a small find prompt, text selection and a print step that
 * writes the text to a temp file. The constructor assigns every callback and subscribes
 * RequestClose. The Closed handler sets each callback back to null and unsubscribes, so the view
 * model can no longer reach into a closed window. When the user cancels, or no clipboard is
 * available, the callbacks return null or do nothing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.Helpers;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class LotReportComplexDialog : Window
{
    /// <summary>
    /// Virtual so a subclass can change the suggested name. The local-time stamp, to the second, is
    /// taken each time the property is read.
    /// </summary>
    protected virtual string DefaultReportFileName =>
        $"TransitSurveyReport_{DateTime.Now:yyyyMMdd_HHmmss}.txt";

    public LotReportComplexDialog()
    {
        InitializeComponent();
    }

    public LotReportComplexDialog(LotReportComplexDialogViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestClose += Close;
        vm.RequestCopyTextAsync = CopyTextAsync;
        vm.RequestSaveReportAsync = SaveReportAsync;
        vm.RequestFindTextAsync = FindTextAsync;
        vm.RequestSelectReportText = SelectReportText;
        vm.RequestPrintReportAsync = PrintReportAsync;
        Closed += delegate
        {
            vm.RequestCopyTextAsync = null;
            vm.RequestSaveReportAsync = null;
            vm.RequestFindTextAsync = null;
            vm.RequestSelectReportText = null;
            vm.RequestPrintReportAsync = null;
            vm.RequestClose -= Close;
        };
    }

    private async Task CopyTextAsync(string text)
    {
        // With no top-level or no clipboard, the copy does nothing.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null)
            return;

        await clipboard.SetTextAsync(text);
    }

    private async Task<string?> SaveReportAsync(string text)
    {
        // Offers a .txt type and an all-files option whose extension is empty, with .txt as the
        // default.
        var path = await CustomPickerPanelHost.SaveFileAsync(
            this,
            "Save Report",
            DefaultReportFileName,
            null,
            new[]
            {
                new SaveAsFileTypeOption(SaveAsFileTypeKind.Csv, "Text file", ".txt"),
                new SaveAsFileTypeOption(SaveAsFileTypeKind.Unspecified, "All files", string.Empty)
            },
            SaveAsFileTypeKind.Csv,
            ".txt",
            760,
            560);

        // A cancelled or blank pick returns null without writing, so the view model can tell that
        // nothing was saved.
        if (string.IsNullOrWhiteSpace(path))
            return null;

        // Writes the whole report, replacing any file already at the path.
        await File.WriteAllTextAsync(path, text);
        return path;
    }

    private async Task<string?> FindTextAsync()
    {
        // Builds a modal prompt in code. Its result is the typed text from Find Next, or null from
        // Cancel or from closing the window.
        var window = new Window
        {
            Title = "Find",
            Width = 360,
            Height = 140,
            MinWidth = 320,
            MinHeight = 130,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var input = new TextBox
        {
            Width = 260,
            Watermark = "Find Text"
        };

        var findButton = new Button
        {
            Content = "Find Next",
            Width = 90
        };

        var cancelButton = new Button
        {
            Content = "Cancel",
            Width = 90
        };

        window.Content = new Grid
        {
            Margin = new Avalonia.Thickness(16),
            RowDefinitions = new RowDefinitions("Auto,*"),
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
                        findButton,
                        cancelButton
                    }
                }
            }
        };

        findButton.Command = new RelayCommand(_ => window.Close(input.Text));
        cancelButton.Command = new RelayCommand(_ => window.Close(null));

        // Focuses the box once it joins the visual tree, so the user can type straight away.
        input.AttachedToVisualTree += (_, _) =>
        {
            input.Focus();
        };

        return await window.ShowDialog<string?>(this);
    }

    /// <summary>
    /// Does no printing itself; it writes the text to a timestamped temp file and returns that
    /// path. Two calls within the same second use the same name.
    /// </summary>
    private static async Task<string?> PrintReportAsync(string text)
    {
        var path = Path.Combine(Path.GetTempPath(), $"TransitSurveyReport_Print_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
        await File.WriteAllTextAsync(path, text);
        return path;
    }

    /// <summary>
    /// Focuses the box first, then selects length characters from caretIndex and leaves the caret
    /// at the end; for example, 10 and 4 select 10 to 14 with the caret at 14.
    /// </summary>
    private void SelectReportText(int caretIndex, int length)
    {
        ReportTextBox.Focus();
        ReportTextBox.SelectionStart = caretIndex;
        ReportTextBox.SelectionEnd = caretIndex + length;
        ReportTextBox.CaretIndex = caretIndex + length;
    }
}
