/*
 * Hosts the adjust-parcel report view and gives its view model UI-side callbacks for copying,
 * saving, searching, selecting and printing report text. The view-model constructor assigns all
 * five delegates and sets them back to null when the control leaves the visual tree, so the view
 * model stops calling into a detached control. Saving goes through a custom file picker and then
 * writes the text. Printing writes the text to a timestamped file in the temp folder and returns
 * that path.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class AdjustParcelPanel : UserControl
{
    public AdjustParcelPanel()
    {
        InitializeComponent();
    }

    public AdjustParcelPanel(AdjustParcelDialogViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestCopyTextAsync = CopyReportToClipboardAsync;
        vm.RequestSaveReportAsync = SaveReportAsync;
        vm.RequestFindTextAsync = FindTextAsync;
        vm.RequestSelectReportText = HighlightReportMatch;
        vm.RequestPrintReportAsync = PrintToTempFileAsync;
        DetachedFromVisualTree += (_, _) =>
        {
            vm.RequestCopyTextAsync = null;
            vm.RequestSaveReportAsync = null;
            vm.RequestFindTextAsync = null;
            vm.RequestSelectReportText = null;
            vm.RequestPrintReportAsync = null;
        };
    }

    /// <summary>
    /// Does nothing when the control has no top level or the top level exposes no clipboard.
    /// </summary>
    private async Task CopyReportToClipboardAsync(string text)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard != null)
        {
            await clipboard.SetTextAsync(text);
        }
    }

    private async Task<string?> SaveReportAsync(string text)
    {
        string path = await CustomPickerPanelHost.SaveFileAsync(
            this,
            "Save adjustment report",
            $"ParcelAdjustReport_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
            null,
            new[] { new SaveAsFileTypeOption(SaveAsFileTypeKind.Custom, "Text files (*.txt)", ".txt") },
            SaveAsFileTypeKind.Custom,
            ".txt",
            760,
            560);
        // A null, empty or whitespace path counts as a cancelled save, and returning null tells
        // the caller nothing was written.
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Replaces any existing file at the chosen path.
        await File.WriteAllTextAsync(path, text);
        return path;
    }

    private Task<string?> FindTextAsync()
    {
        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Focuses the box, then selects from start to start + length with the caret at the end. For
    /// example, start 10 and length 4 selects characters 10 to 14 and leaves the caret at 14.
    /// </summary>
    private void HighlightReportMatch(int start, int length)
    {
        ReportTextBox.Focus();
        ReportTextBox.SelectionStart = start;
        ReportTextBox.SelectionEnd = start + length;
        ReportTextBox.CaretIndex = start + length;
    }

    private static async Task<string?> PrintToTempFileAsync(string text)
    {
        // The name is stamped with local time to the second, so two prints within the same second
        // share one file and the later write replaces the earlier.
        string path = Path.Combine(Path.GetTempPath(), $"ParcelAdjustPrint_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
        await File.WriteAllTextAsync(path, text);
        return path;
    }
}
