/*
 * Export and import commands of the GNSS network view model write the project's control files,
 * report bundle, a user-defined CRS definition and station CSVs, and read baselines from a CSV.
 * The control and report exports share one sequence: save the project, push the view model's state
 * into it, call the exporter, log the produced file names, refresh statuses and download
 * properties, reprocess the network, then show a completion dialog listing the files. The other
 * commands rely on file-picker delegates that may be unset, and return early when a delegate is
 * null or the chosen path is blank. The exports that read the project push the view model's state
 * into it first.
 */
using Alignment;
using BaselineProcessing;
using global::GalriNor.App.Models.Gnss;
using global::GalriNor.App.Services.Gnss;
using Localization;
using System;
using System.IO;
using System.Threading.Tasks;

namespace GalriNor.App.ViewModels
{
    public sealed partial class GnssNetworkViewModel : ViewModelBase
    {
        /// <summary>
        /// The export runs only after both the project check and the map validation pass. Any
        /// exception, including one from reprocessing or the dialog, ends up as a message passed to
        /// ReportProcessingFailureAsync and is not rethrown.
        /// </summary>
        private async Task ExportControlsAsync(GnssControlExportDialogKind dialogKind)
        {
            try
            {
                // A failed or declined save stops the export before anything is written, and this
                // method reports no message of its own in that case.
                if (!await this.TrySaveProjectAsync())
                {
                    return;
                }

                // Pushing state first means the validator and exporter both see edits that are
                // still held only in the view model.
                this.PushStateToProject(true);
                var validationResult = this.gnssValidator.Validate(this.Project);
                this.LogValidationResult(validationResult);

                // An invalid network is reported as a summarized error text, and no files are
                // produced.
                if (!validationResult.IsValid)
                {
                    await this.ReportProcessingFailureAsync(SummarizeValidationErrors(validationResult));
                    return;
                }

                // A default cancellation token is passed, so this export cannot be cancelled from
                // here.
                var exportCompletionBase = await this.gnssExporter.ExportControlFilesAsync(this.Project, default(System.Threading.CancellationToken));
                this.AppendLog(StringTable.eZh() + Path.GetFileName(exportCompletionBase.CsvPath) + StringTable.iR() + Path.GetFileName(exportCompletionBase.JsonPath) + StringTable.iR() + Path.GetFileName(exportCompletionBase.DxfPath) + StringTable.iR() + Path.GetFileName(exportCompletionBase.ControlDiagramDxfPath) + StringTable.iR() + Path.GetFileName(exportCompletionBase.CoordinateTableDxfPath) + StringTable.aRH());
                this.UpdateWorkspaceStatuses();
                this.NotifyDownloadProperties();
                // The network is reprocessed after the files are written, so an exception from
                // reprocessing reaches the catch below even though the export files already exist.
                await this.ProcessNetworkAsync(true);

                // The dialog kind selects only which localized texts appear; the exporter call is
                // the same for both kinds.
                this.ProcessingProgressText = dialogKind == GnssControlExportDialogKind.Standard ? StringTable.eZi() : StringTable.eZI();
                await ShowExportCompletionDialogAsync(new ExportCompletionOptions(
                    dialogKind == GnssControlExportDialogKind.Standard ? StringTable.eZj() : StringTable.eZJ(),
                    dialogKind == GnssControlExportDialogKind.Standard ? StringTable.eZk() : StringTable.eZK(),
                    LayerNames.GetLayout(this.Project).CadFolder,
                    ListControlExportPaths(exportCompletionBase),
                    null,
                    false));
            }
            catch (Exception ex)
            {
                await this.ReportProcessingFailureAsync(ex.Message);
            }
        }
        private async Task ExportReportAsync()
        {
            try
            {
                if (!await this.TrySaveProjectAsync())
                {
                    return;
                }

                this.PushStateToProject(true);
                this.RefreshQcSummary();

                var result = await this.reportExporter.ExportReportAsync(this.Project, default(System.Threading.CancellationToken));
                // Two log lines list the written file names: the first covers the document and
                // data outputs, the second the plot images.
                this.AppendLog($"{StringTable.eZL()}{Path.GetFileName(result.HtmlPath)}{StringTable.iR()}{Path.GetFileName(result.TextPath)}{StringTable.iR()}{Path.GetFileName(result.PdfPath)}{StringTable.iR()}{Path.GetFileName(result.BaselineCsvPath)}{StringTable.iR()}{Path.GetFileName(result.AdjustmentJsonPath)}{StringTable.iR()}{Path.GetFileName(result.ControlJsonPath)}");
                this.AppendLog($"{StringTable.eZl()}{Path.GetFileName(result.NetworkPlotPngPath)}{StringTable.iR()}{Path.GetFileName(result.BaselineMapPngPath)}{StringTable.iR()}{Path.GetFileName(result.ErrorEllipsePngPath)}{StringTable.aRH()}");
                this.UpdateReportStatus();
                this.NotifyDownloadProperties();
                await this.ProcessNetworkAsync(true);

                this.ProcessingProgressText = StringTable.eZM();
                // Report completion points at the layout's root folder rather than the CAD folder
                // used for control exports.
                await ShowExportCompletionDialogAsync(new ExportCompletionOptions(
                    StringTable.eZm(),
                    StringTable.eZN(),
                    LayerNames.GetLayout(this.Project).RootFolder,
                    ListReportExportPaths(result),
                    null,
                    false));
            }
            catch (Exception ex)
            {
                await this.ReportProcessingFailureAsync(ex.Message);
            }
        }
        public async Task ExportCustomCrsAsync()
        {
            // Each guard returns silently: when there is no picker, no selected option, a built-in
            // option, an unknown id, or a blank save path.
            if (PickCustomCrsExportPathAsync is null)
            {
                return;
            }

            var option = SelectedProjectCrsOption;
            if (option is null || !option.IsUserDefined)
            {
                return;
            }

            var definition = FindCustomCrs(option.Id);
            if (definition is null)
            {
                return;
            }

            var savePath = await PickCustomCrsExportPathAsync(definition);
            if (string.IsNullOrWhiteSpace(savePath))
            {
                return;
            }

            try
            {
                // Only the store write is guarded here, and a failure is shown in a message dialog
                // rather than going through the processing-failure path.
                crsStore.Export(definition, savePath);
                AppendLog($"{StringTable.eZn()}{definition.Name}");
            }
            catch (Exception ex)
            {
                await ShowMessageAsync(StringTable.aaH(), ex.Message);
            }
        }
        public async Task ImportBaselineCsvAsync()
        {
            // A missing picker is logged here, whereas the CRS export returns without a message.
            if (PickBaselineCsvFileAsync is null)
            {
                AppendLog(StringTable.eZp());
                return;
            }

            var csvPath = await PickBaselineCsvFileAsync();
            if (string.IsNullOrWhiteSpace(csvPath))
            {
                return;
            }

            var result = await projectImporter.ImportBaselineCsvAsync(Project, csvPath, default(System.Threading.CancellationToken));

            // After the import, the view model reloads from Project, pushes its state back, and
            // rebuilds derived views and baseline command notifications, all before the network is
            // reprocessed.
            LoadFromProject();
            PushStateToProject(true);
            RebuildDerivedViews();
            NotifyBaselineCommands();

            AppendLog($"{StringTable.bZc()}{result.BaselineCount}{StringTable.eZQ()}{Path.GetFileName(csvPath)}{StringTable.aRH()}");
            // Each importer warning gets its own log line after the count summary.
            foreach (var warning in result.Warnings)
            {
                AppendLog(warning);
            }

            await ProcessNetworkAsync(true);
        }
        private async Task ExportStationsCsvAsync(GnssStationCsvFormat format)
        {
            if (PickStationCsvSavePathAsync is null)
            {
                AppendLog(StringTable.eZO());
                return;
            }

            var savePath = await PickStationCsvSavePathAsync(format);
            if (string.IsNullOrWhiteSpace(savePath))
            {
                return;
            }

            PushStateToProject(true);
            // The CSV is built in memory and written in one call, which replaces any existing file
            // at the chosen path.
            var csvText = stationManager.ExportStationsCsv(Project, format);
            await File.WriteAllTextAsync(savePath, csvText);

            // The logged number is the project's total station count, taken from Project.Stations
            // after the state push.
            AppendLog($"{StringTable.CcL()}{Project.Stations.Count}{StringTable.eZo()}{format}{StringTable.eZP()}{savePath}");
        }
    }
}
