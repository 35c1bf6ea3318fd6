/*
 * Turns button clicks into ExportToKmlDialogResult values: Validate, Preview and Export first ask
 * the view model to build export options from the form and the initial file name, while the PDF
 * request and Cancel finish at once with no options. A failure is written to the view model's
 * StatusText and the dialog stays open. The file picker and the reference-point editor update the
 * view model in place without finishing. A finished result goes to RequestClose when anything is
 * subscribed, otherwise to Close.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.Resources;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// Export to KML 对话框。
/// Views 只负责事件转发；可选 Zip/KMZ 文件名、保存、校验和导出逻辑都在 ViewModel 中维护。
/// </summary>
public partial class ExportToKmlDialog : Window
{
    /// <summary>
    /// Name passed to BuildExportOptions and used for the picker suggestion when no path is set;
    /// the constructor replaces a blank argument with the same default.
    /// </summary>
    private readonly string _initialFileName = "ToKML001.kml";

    public ExportToKmlDialog()
    {
        InitializeComponent();
    }

    public ExportToKmlDialog(ExportToKmlDialogViewModel viewModel)
        : this(viewModel, "ToKML001.kml")
    {
    }

    public ExportToKmlDialog(ExportToKmlDialogViewModel viewModel, string initialFileName)
        : this()
    {
        _initialFileName = string.IsNullOrWhiteSpace(initialFileName) ? "ToKML001.kml" : initialFileName;
        DataContext = viewModel;
    }

    private ExportToKmlDialogViewModel? ViewModel => DataContext as ExportToKmlDialogViewModel;

    public event Action<ExportToKmlDialogResult?>? RequestClose;

    private async void OnChangeFileClick(object? sender, RoutedEventArgs e)
    {
        var viewModel = ViewModel;
        if (viewModel == null)
        {
            return;
        }

        var currentFileName = viewModel.OutputFilePath;
        // With no current path the suggestion is built from the initial name; otherwise only the
        // file-name part of the current path is suggested, and its directory is given as the
        // starting folder.
        var suggestedFileName = string.IsNullOrWhiteSpace(currentFileName)
            ? _initialFileName + ".kml"
            : System.IO.Path.GetFileName(currentFileName);

        var picked = await CustomPickerPanelHost.SaveFileAsync(
            this,
            GalriNor.App.Resources.AppText.SaveKml,
            suggestedFileName,
            System.IO.Path.GetDirectoryName(currentFileName),
            new[]
            {
                new SaveAsFileTypeOption(SaveAsFileTypeKind.Kml, AppText.KmzFileType, ".kml"),
                new SaveAsFileTypeOption(SaveAsFileTypeKind.Zip, AppText.ZipFileType, string.Empty)
            },
            SaveAsFileTypeKind.Kml,
            ".kml",
            760,
            560);
        // A blank pick leaves both path and status unchanged.
        if (!string.IsNullOrWhiteSpace(picked))
        {
            viewModel.OutputFilePath = picked;
            viewModel.StatusText = string.Concat(GalriNor.App.Resources.AppText.KmlFileSelected, picked);
        }
    }

    private async void OnEditReferencePointsClick(object? sender, RoutedEventArgs e)
    {
        var viewModel = ViewModel;
        if (viewModel == null)
        {
            return;
        }

        // The editor reports true only when stored points changed; the list is then reloaded and
        // keeps the point selected in the editor.
        var editor = new KmlReferencePointDialogViewModel();
        if (await new KmlReferencePointDialog(editor).ShowDialog<bool>(this))
        {
            viewModel.RefreshReferencePoints(editor.SelectedReferencePoint);
        }
    }

    private void OnValidateClick(object? sender, RoutedEventArgs e)
    {
        HandleCommand(ExportToKmlDialogAction.Validate);
    }

    private void OnPreviewClick(object? sender, RoutedEventArgs e)
    {
        HandleCommand(ExportToKmlDialogAction.Preview);
    }

    private void OnExportClick(object? sender, RoutedEventArgs e)
    {
        HandleCommand(ExportToKmlDialogAction.Export);
    }

    private void OnRequestPdfClick(object? sender, RoutedEventArgs e)
    {
        CompleteRequest(new ExportToKmlDialogResult(ExportToKmlDialogAction.RequestPdf, null));
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        CompleteRequest(new ExportToKmlDialogResult(ExportToKmlDialogAction.Cancel, null));
    }

    private void HandleCommand(ExportToKmlDialogAction action)
    {
        var viewModel = ViewModel;
        if (viewModel == null)
        {
            // Without a view model the click ends the dialog as Cancel rather than doing nothing.
            CompleteRequest(new ExportToKmlDialogResult(ExportToKmlDialogAction.Cancel, null));
            return;
        }

        // Only Export checks the Sentinel Hub key; Validate and Preview skip that check.
        if (action == ExportToKmlDialogAction.Export && !viewModel.ValidateSentinelHubKey(out var validationMessage))
        {
            viewModel.StatusText = validationMessage;
            return;
        }

        // Options are built for every action that reaches here, so Validate and Preview also stop
        // on a form that fails to build.
        if (!viewModel.BuildExportOptions(_initialFileName, out var input, out var message))
        {
            viewModel.StatusText = message;
            return;
        }

        CompleteRequest(new ExportToKmlDialogResult(action, input));
    }

    private void CompleteRequest(ExportToKmlDialogResult? result)
    {
        // A subscriber receives the result instead of the window closing itself.
        if (RequestClose != null)
        {
            RequestClose.Invoke(result);
            return;
        }

        Close(result);
    }
}
