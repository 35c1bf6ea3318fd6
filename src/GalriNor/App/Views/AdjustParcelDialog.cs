/*
 * Hosts a report text box and gives the view model the window-side actions it calls: copying to
 * the clipboard, saving the report through a file picker, asking for a search term in a small
 * modal window, selecting a range of the report text, and writing a print file to the temp folder.
 * The view-model constructor assigns these delegates and subscribes Close to the view model's
 * close request. On Closed it clears them and unsubscribes, so the view model stops calling into a
 * closed window. Window size is set when the window opens, from the screen it is on.
 */
#pragma warning disable CS0436

using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Collections;
using Localization;
using GalriNor.App.Helpers;

namespace GalriNor.App.Views;

public partial class AdjustParcelDialog : Avalonia.Controls.Window
{
    public AdjustParcelDialog()
    {
        InitializeComponent();
        // Sizing waits for Opened so the window's screen and render scaling can be read.
        Opened += CadPickerWindow_Opened;
    }

    public AdjustParcelDialog(GalriNor.App.ViewModels.AdjustParcelDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestCopyTextAsync = CopyTextToClipboardAsync;
        viewModel.RequestSaveReportAsync = SaveReportAsync;
        viewModel.RequestFindTextAsync = FindTextAsync;
        viewModel.RequestSelectReportText = SelectReportText;
        viewModel.RequestPrintReportAsync = PrintReportAsync;
        viewModel.RequestClose += Close;
        Closed += (_, _) =>
        {
            viewModel.RequestCopyTextAsync = null;
            viewModel.RequestSaveReportAsync = null;
            viewModel.RequestFindTextAsync = null;
            viewModel.RequestSelectReportText = null;
            viewModel.RequestPrintReportAsync = null;
            viewModel.RequestClose -= Close;
        };
    }

    private async Task CopyTextToClipboardAsync(string text)
    {
        // With no top-level or clipboard the copy is skipped and the task still completes
        // normally.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        await clipboard.SetTextAsync(text);
    }

    private async Task<string?> SaveReportAsync(string reportText)
    {
        // The tick count makes each suggested name differ, and the same suffix serves as the
        // default extension and as the first file type's extension.
        var fileName = $"{StringTable.dlr()}{DateTime.Now.Ticks}{StringTable.aIz()}";
        var path = await CustomPickerPanelHost.SaveFileAsync(this, StringTable.aSd(), fileName, null,
            new ArrayReadOnlyList<GalriNor.App.ViewModels.SaveAsFileTypeOption>(
            [
                new GalriNor.App.ViewModels.SaveAsFileTypeOption(GalriNor.App.ViewModels.SaveAsFileTypeKind.C, StringTable.dlS(), StringTable.aIz()),
                new GalriNor.App.ViewModels.SaveAsFileTypeOption(GalriNor.App.ViewModels.SaveAsFileTypeKind.b, StringTable.dls(), string.Empty)
            ]), GalriNor.App.ViewModels.SaveAsFileTypeKind.C, StringTable.aIz(), 760, 560);
        // A null, empty or whitespace path counts as no choice: nothing is written and null is
        // returned instead of a path.
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Writing replaces any existing file at the chosen path.
        await File.WriteAllTextAsync(path, reportText);
        return path;
    }

    private async Task<string?> FindTextAsync()
    {
        var box = new TextBox { Width = 260, Watermark = StringTable.wx() };
        var findButton = new Button
        {
            Content = StringTable.aSD(),
            Width = 90
        };
        var cancelButton = new Button
        {
            Content = StringTable.GR(),
            Width = 90
        };
        var window = new Window
        {
            Title = StringTable.dS(),
            Width = 360,
            Height = 140,
            MinWidth = 320,
            MinHeight = 130,
            CanResize = false,
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
            Content = new Grid
            {
                Margin = new Avalonia.Thickness(16),
                RowDefinitions = new Avalonia.Controls.RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
                Children =
                {
                    box,
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
                        Spacing = 8,
                        [Avalonia.Controls.Grid.RowProperty] = 1,
                        Children =
                        {
                            findButton,
                            cancelButton
                        }
                    }
                }
            }
        };
        // The value passed to Close becomes the ShowDialog result, so Find yields the box text and
        // Cancel yields null; closing from the title bar also yields null.
        findButton.Command = new RelayCommand(_ => window.Close(box.Text), null);
        cancelButton.Command = new RelayCommand(_ => window.Close(null), null);

        // Focus is requested once the box is in the visual tree, since it cannot take focus before
        // it is shown.
        box.AttachedToVisualTree += (_, _) => box.Focus();
        return await window.ShowDialog<string?>(this);
    }

    private void SelectReportText(int start, int length)
    {
        // The selection and caret both end at start plus length, e.g. start 10 and length 5 select
        // 10 to 15 with the caret at 15; the range is not clamped, so it must lie within the text.
        ReportTextBox.Focus();
        ReportTextBox.SelectionStart = start;
        ReportTextBox.SelectionEnd = start + length;
        ReportTextBox.CaretIndex = start + length;
    }

    /// <summary>
    /// Only writes the text to a temp file and returns its path; nothing here sends it to a
    /// printer.
    /// </summary>
    private static async Task<string?> PrintReportAsync(string reportText)
    {
        // The timestamp in the name keeps print files from overwriting each other, but two calls
        // in the same tick share one path.
        var tempPath = Path.Combine(Path.GetTempPath(), $"{StringTable.dlR()}{DateTime.Now.Ticks}{StringTable.aIz()}");
        await File.WriteAllTextAsync(tempPath, reportText);
        return tempPath;
    }

    private void ConfigureResponsiveSize()
    {
        // With neither the window's screen nor a primary screen, the window keeps its current
        // size.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null)
        {
            return;
        }

        // A non-positive scaling falls back to 1 to avoid dividing by zero, and full screen bounds
        // are converted to device-independent units: 2880×1800 at scaling 2 gives 1440×900.
        var scaling = RenderScaling <= 0 ? 1.0 : RenderScaling;
        var workingAreaSize = new Avalonia.Size(screen.Bounds.Width / scaling, screen.Bounds.Height / scaling);
        // The result replaces every min, max and current size, with 1000×800 as the preferred size
        // passed in.
        var metrics = global::Alignment.SizeCalculator.CalculateLayout(workingAreaSize, OperatingSystem.IsAndroid(), default(Avalonia.Thickness), new Avalonia.Size(1000, 800), 0);
        MinWidth = metrics.MinWidth;
        MinHeight = metrics.MinHeight;
        MaxWidth = metrics.MaxWidth;
        MaxHeight = metrics.MaxHeight;
        Width = metrics.Width;
        Height = metrics.Height;
    }

    private void CadPickerWindow_Opened(object? sender, EventArgs e)
    {
        ConfigureResponsiveSize();
    }
}
