/*
 * Handles the outcomes of several main-window operations: cloud results, conformance report
 * generation, drawing-directory browser choices, post-export actions for setout points, and the
 * unsaved-edits prompt for the LDC reconstruction dialog. Each path logs progress and result
 * messages through CommandLineService and raises message dialogs mainly when an operation fails.
 * The conformance path reads the active document, generates the report, stores its parameters and
 * counts in the document's sidecar data, then logs a summary and may show the report text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Collections;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Cloud;
using GalriNor.App.Services.Shell;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The result message is always logged and shown. The drawing is reopened only when the
    /// operation succeeded, the caller asked for it, and the returned project path names an
    /// existing file.
    /// </summary>
    private async Task HandleCloudResultAsync(string title, CloudOperationResult result, bool restartProcessOnProjectSaveAs)
    {
        CommandLineService.Record(result.Message);
        await ShowMessageAsync(title, result.Message);
        if (result.Succeeded &&
            restartProcessOnProjectSaveAs &&
            !string.IsNullOrWhiteSpace(result.ProjectFilePath) &&
            File.Exists(result.ProjectFilePath))
        {
            await OpenDrawingFileAsync(result.ProjectFilePath);
        }
    }

    private async Task GenerateConformanceReportAsync(ConformanceReportRequest request)
    {
        CadOpenDocument document = documentService.ActiveDocument;
        // Uses the document's file path when it is set, otherwise the bridge source path, as the
        // source location passed to the generator.
        ConformanceReportResult result = conformanceReportGenerator.Generate(Engine, request, document.DrawingName, document.FilePath ?? document.BridgeSourceFilePath);
        // Diagnostics may be null and are logged before the success check, so they appear even
        // when generation fails.
        foreach (string line in result.Diagnostics ?? Array.Empty<string>())
        {
            CommandLineService.Record(line);
        }

        // On failure only the message is logged, and nothing is written to the sidecar.
        if (!result.Success)
        {
            CommandLineService.Record(result.Message);
            return;
        }

        CadNodSidecarData sidecarData = document.NodSidecarData;
        string sidecarKey = StringTable.bsC();
        // Keys compare case-insensitively. Counts and the UTC timestamp use the invariant culture,
        // so the stored text does not depend on the user's locale. Search radius and tolerance are
        // stored trimmed, or as empty strings when null.
        Dictionary<string, string> confirmedValues = new(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.Ma()] = result.SetoutLayer,
            [StringTable.MB()] = result.StakeLayer,
            [StringTable.Mb()] = request.SearchRadius?.Trim() ?? string.Empty,
            [StringTable.Ez()] = request.Tolerance?.Trim() ?? string.Empty,
            [StringTable.FDX()] = result.OutputPath,
            [StringTable.FDx()] = result.DocumentPath,
            [StringTable.eLI()] = result.SetoutPointCount.ToString(CultureInfo.InvariantCulture),
            [StringTable.FDY()] = result.StakePointCount.ToString(CultureInfo.InvariantCulture),
            [StringTable.FDy()] = result.MatchedCount.ToString(CultureInfo.InvariantCulture),
            [StringTable.FDZ()] = result.FailedToleranceCount.ToString(CultureInfo.InvariantCulture),
            [StringTable.boR()] = StringTable.axn(),
            [StringTable.bor()] = DateTimeOffset.UtcNow.ToString(CultureInfo.InvariantCulture)
        };
        // The whole set of confirmed values is stored under the single sidecar key taken from the
        // string table.
        SidecarStore.StoreValueSet(sidecarData, sidecarKey, confirmedValues, true);

        CommandLineService.Record(StringTable.FDz() + result.SetoutLayer);
        CommandLineService.Record(StringTable.FdA() + result.StakeLayer);
        CommandLineService.Record($"{StringTable.Fda()}{result.SetoutPointCount}");
        CommandLineService.Record($"{StringTable.FdB()}{result.StakePointCount}");
        CommandLineService.Record($"{StringTable.Fdb()}{result.MatchedCount}");
        CommandLineService.Record($"{StringTable.FdC()}{result.FailedToleranceCount}");
        CommandLineService.Record(StringTable.Fdc() + result.OutputPath);
        // The document path line is logged only when a document path was produced.
        if (!string.IsNullOrWhiteSpace(result.DocumentPath))
        {
            CommandLineService.Record(StringTable.FdD() + result.DocumentPath);
        }

        CommandLineService.Record(result.Message);
        // The viewer opens only when there are report lines. Its display path falls back to
        // OutputPath when DocumentPath is blank.
        if (result.ReportLines is { Count: > 0 })
        {
            string displayPath = string.IsNullOrWhiteSpace(result.DocumentPath) ? result.OutputPath : result.DocumentPath;
            await ShowTextViewerDialogAsync(StringTable.ls(), string.Join(Environment.NewLine, result.ReportLines), displayPath);
        }
    }

    private async Task HandleDirectoryBrowseAsync(DrawingDirectoryBrowserResult result)
    {
        // A blank path ends the method silently, with no log entry or dialog.
        if (string.IsNullOrWhiteSpace(result.Path))
            return;

        switch (result.Action)
        {
            case DrawingDirectoryBrowserAction.LoadScalc1ViaImport:
                await ImportFileAsync(result.Path);
                return;

            case DrawingDirectoryBrowserAction.OpenCad:
                // The open message is always logged, and it is also shown in a dialog when the
                // open failed.
                FileOpenResult openResult = await OpenDrawingDirectoryExternalFileAsync(result.Path);
                CommandLineService.Record(openResult.Message);
                if (!openResult.Succeeded)
                {
                    await ShowMessageAsync(StringTable.Tu(), openResult.Message);
                }
                return;

            case DrawingDirectoryBrowserAction.LoadScalc1:
                // A false return means the drawing did not open. The user then sees a message with
                // the path appended after a blank line. Actions without a case here do nothing.
                if (await OpenDrawingFileAsync(result.Path))
                    return;

                await ShowMessageAsync(StringTable.Tu(), StringTable.Fdd() + Environment.NewLine + Environment.NewLine + result.Path);
                return;
        }
    }

    /// <summary>
    /// Each branch logs its result and shows a dialog only on failure. Actions without a case are
    /// ignored.
    /// </summary>
    private async Task RunPostExportActionAsync(ExportSetoutPointsPostExportAction action, string exportedFilePath)
    {
        switch (action)
        {
            case ExportSetoutPointsPostExportAction.OpenFile:
                FileExplorerLaunchResult launchResult = await OpenFileInExplorerAsync(exportedFilePath);
                CommandLineService.Record(launchResult.Message);
                if (!launchResult.Succeeded)
                {
                    await ShowMessageAsync(StringTable.Bol(), launchResult.Message);
                }
                break;
            case ExportSetoutPointsPostExportAction.OpenContainingDirectory:
                FileExplorerLaunchResult openResult = await OpenExportSetoutPointsFileLocationAsync(exportedFilePath);
                CommandLineService.Record(openResult.Message);
                if (!openResult.Succeeded)
                {
                    await ShowMessageAsync(StringTable.FdE(), openResult.Message);
                }
                break;
            case ExportSetoutPointsPostExportAction.SendBluetooth:
                // The exported path is validated before sending, and the resolved path it returns
                // is the one used for the send.
                if (!TryResolveExistingFile(exportedFilePath, out string sendFilePath, out string validationMessage))
                {
                    CommandLineService.Record(validationMessage);
                    await ShowMessageAsync(StringTable.dPs(), validationMessage);
                    break;
                }

                CommandLineService.Record(StringTable.Fde());
                SetoutPointsBluetoothSendResult sendResult = await SendExportSetoutPointsBluetoothAsync(sendFilePath);
                CommandLineService.Record(sendResult.Message);
                // A failed send is only logged unless the result says the user must be told.
                if (!sendResult.Succeeded && sendResult.RequiresUserMessage)
                {
                    await ShowMessageAsync(StringTable.dPs(), sendResult.Message);
                }
                break;
        }
    }

    /// <summary>
    /// Returns true when reconstruction ran and false otherwise, including when no prompt was
    /// needed.
    /// </summary>
    private async Task<bool> CheckLdcAsync(LdcReconstructionDialogViewModel transientDialogViewModel, CadOpenDocument document)
    {
        if (!transientDialogViewModel.HasUnsavedTdEdits)
            return false;

        // Offers three options, with the first one preselected as the default.
        string choice = await ShowOptionSelectorDialogAsync(
            StringTable.FdF(),
            new ArrayReadOnlyList<string>(new[] { StringTable.Mg(), StringTable.dNp(), StringTable.GR() }),
            StringTable.Mg());

        // An empty or whitespace choice is treated the same as the third option and triggers
        // reconstruction.
        if (string.Equals(choice, StringTable.GR(), StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(choice))
        {
            await ReconstructLdcAsync(transientDialogViewModel);
            return true;
        }

        if (string.Equals(choice, StringTable.Mg(), StringComparison.OrdinalIgnoreCase))
        {
            // If saving fails, the method falls back to reconstruction. If saving succeeds,
            // control falls through to the sidecar write below.
            if (!await TrySaveLdcTraverseDataAsync(transientDialogViewModel, document))
            {
                await ReconstructLdcAsync(transientDialogViewModel);
                return true;
            }
        }

        // Reached after a successful save or after the second option is chosen. It records the
        // dialog's request in the sidecar and returns false.
        WriteLdcReconstructionSidecar(document, transientDialogViewModel.BuildRequest(), StringTable.cfP());
        return false;
    }
}
