/*
 * Shows the compliance view model inside a user control instead of a window and provides only its
 * report-save callback. The callback is set in the constructor and cleared when the panel leaves
 * the visual tree.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using GalriNor.App.ViewModels;
using GalriNor.App.Services.Survey;
using System.Threading.Tasks;
using System.IO;

namespace GalriNor.App.Views;

public partial class SubdivisionCompliancePanel : Avalonia.Controls.UserControl
{
    public const double DefaultWidth = 1000;
    public const double DefaultHeight = 777;

    public SubdivisionCompliancePanel()
    {
        InitializeComponent();
    }

    public SubdivisionCompliancePanel(SubdivisionComplianceDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        // Assigning the callback replaces any save callback the view model already held.
        viewModel.RequestSaveReportAsync = PromptForSaveReportAsync;
        // Clearing the callback on detach keeps the view model from calling into a panel that has
        // been removed.
        DetachedFromVisualTree += (_, _) => viewModel.RequestSaveReportAsync = null;
    }

    private async Task<string> PromptForSaveReportAsync(string content)
    {
        // Offers a single type, a text file, and writes nothing when the picker returns a blank
        // path.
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
                    "txt")
            ],
            SaveAsFileTypeKind.Txt,
            "txt",
            760,
            560);
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        // Writes the content unchanged and returns the path to the caller.
        await File.WriteAllTextAsync(filePath, content);
        return filePath;
    }
}
