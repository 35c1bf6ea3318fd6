/*
 * Brings GNSS data into the project and drives the network adjustment from it. Picked files become
 * GnssImportFile entries in ImportFiles: files of one kind go straight to RunCommandAsync, and
 * files of another kind are registered in Project.NavigationFilePaths. Raw files can instead be
 * converted with convbin, whose outputs are routed the same way. The adjustment saves, validates
 * and then runs networkAdjuster, logging the network statistics. Each of these flows calls
 * PushStateToProject before ProcessNetworkAsync, so reprocessing sees the latest state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BaselineProcessing;
using Localization;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;

namespace GalriNor.App.ViewModels
{
    public sealed partial class GnssNetworkViewModel : ViewModelBase
    {
        private async Task ImportFilesAsync()
        {
            // A missing picker is treated like an empty selection, so the method logs and returns
            // without touching the project.
            IReadOnlyList<string> paths = PickImportFilesAsync == null
                ? Array.Empty<string>()
                : await PickImportFilesAsync();
            if (paths.Count == 0)
            {
                AppendLog(StringTable.eyJ());
                return;
            }

            // Every picked path becomes a new entry, and SelectedImportFile ends on the last one
            // added.
            foreach (var path in paths)
            {
                var importFile = new GnssImportFile
                {
                    SourcePath = path,
                    FileKind = ClassifyFileKind(path),
                    ReceiverFormat = DescribeFileExtension(path),
                    Status = StringTable.eyj(),
                };
                ImportFiles.Add(importFile);
                SelectedImportFile = importFile;

                // Kinds are compared without regard to case. A navigation-kind path is added only
                // if it is not already listed (also case-insensitive). Any other kind keeps its
                // initial status and is only queued.
                if (importFile.FileKind.Equals(StringTable.aBo(), StringComparison.OrdinalIgnoreCase))
                {
                    await RunCommandAsync(path);
                    importFile.Status = StringTable.DAj();
                }
                else if (importFile.FileKind.Equals(StringTable.acn(), StringComparison.OrdinalIgnoreCase)
                    && !Project.NavigationFilePaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                {
                    Project.NavigationFilePaths.Add(path);
                    importFile.Status = StringTable.eyK();
                }
            }

            // Reprocessing runs once after the whole batch rather than once per file.
            PushStateToProject(true);
            await ProcessNetworkAsync(true);
        }

        private async Task BrowseOutputFolderAsync()
        {
            // With no folder picker, or a blank result, OutputFolder is left as it was and no
            // reprocessing happens.
            if (PickOutputFolderAsync == null)
            {
                return;
            }

            var path = await PickOutputFolderAsync();
            if (!string.IsNullOrWhiteSpace(path))
            {
                OutputFolder = path;
                await ProcessNetworkAsync(true);
            }
        }

        private async Task RunAdjustmentAsync()
        {
            try
            {
                // The adjustment runs only after the project saves successfully; a cancelled or
                // failed save ends the command silently.
                if (!await TrySaveProjectAsync())
                {
                    return;
                }

                PushStateToProject(true);
                AppendLog(StringTable.eyk());
                // These counts match what the adjustment consumes: stations with Use set, and
                // enabled baselines whose Result reports Success (a null Result counts as not
                // successful).
                AppendLog($"{StringTable.eyL()}{Project.Stations.Count(static station => station.Use)}");
                AppendLog($"{StringTable.eyl()}{Project.Baselines.Count(static baseline => baseline.IsEnabled && baseline.Result?.Success == true)}");
                var result = gnssValidator.ValidateForAdjustment(Project);
                LogValidationResult(result);
                // On invalid input the summary, log and workspace bindings are updated and the
                // failure is reported, but networkAdjuster is never called.
                if (!result.IsValid)
                {
                    SummaryText = StringTable.eyM();
                    AppendLog(StringTable.eym());
                    NotifyWorkspaceProperties();
                    await ReportProcessingFailureAsync(SummarizeValidationErrors(result));
                    return;
                }

                AppendLog(StringTable.eyN());
                var networkResult = networkAdjuster.Adjust(Project);
                SummaryText = networkResult.Summary;
                // The summary is logged on both success and failure, with a different prefix for
                // each.
                AppendLog(networkResult.Success
                    ? StringTable.eyO() + networkResult.Summary
                    : StringTable.eyn() + networkResult.Summary);
                AppendLog($"{StringTable.eyo()}{networkResult.Stations.Count}");
                AppendLog($"{StringTable.eyP()}{networkResult.CoordinateComparisons.Count}");
                AppendLog($"{StringTable.eyp()}{networkResult.ObservationCount}");
                AppendLog($"{StringTable.eyQ()}{networkResult.UnknownComponentCount}");
                AppendLog($"{StringTable.eyq()}{networkResult.DegreesOfFreedom}");
                AppendLog($"{StringTable.eyR()}{networkResult.Redundancy}");
                // A redundancy of zero or less selects the alternate wording for both lines. For
                // example, redundancy 0 takes the eys and cwv branch, while 3 takes the eyS and
                // dvE branch.
                AppendLog(StringTable.eyr() + (networkResult.Redundancy <= 0 ? StringTable.eys() : StringTable.eyS()));
                AppendLog(networkResult.Redundancy <= 0 ? StringTable.cwv() : StringTable.dvE());
                foreach (var warning in networkResult.Warnings)
                {
                    AppendLog(StringTable.GetString17819() + warning);
                }

                // The views are refreshed from the adjusted project before reporting, so the map
                // and QC summary match the dialog shown next.
                RefreshStations();
                RequestMapFit(true);
                RefreshQcSummary();
                NotifyWorkspaceProperties();
                // This call is started without being awaited, so the result dialog appears while
                // reprocessing runs.
                _ = ProcessNetworkAsync(true);
                if (networkResult.Success)
                {
                    ProcessingProgressText = StringTable.eyT();
                    await ShowMessageAsync(StringTable.eyt(), BuildAdjustmentSummary(networkResult));
                }
                else
                {
                    await ReportProcessingFailureAsync(string.IsNullOrWhiteSpace(networkResult.Summary) ? StringTable.eyU() : networkResult.Summary);
                }
            }
            catch (Exception exception)
            {
                // An exception from saving, validation, adjustment or the dialogs is reported by
                // its message instead of propagating out of the command.
                await ReportProcessingFailureAsync(exception.Message);
            }
        }

        private async Task ClearProjectAsync()
        {
            if (await RequestConfirmClearGnssProjectAsync())
            {
                ResetProject();
            }
        }

        private async Task<bool> ConfirmValidationAsync(GnssValidationResult validationResult)
        {
            // With no warnings the caller proceeds without prompting the user.
            if (validationResult.Warnings.Count == 0)
            {
                return true;
            }

            AppendLog($"{StringTable.eyu()}{validationResult.Warnings.Count}{StringTable.eyV()}");

            var decision = await RequestStationSetupReviewAsync(validationResult);
            // Only Continue returns true. ReviewStations switches the workflow to index 3, and any
            // other decision just logs; both of those return false.
            if (decision == GnssStationSetupDecision.Continue)
            {
                AppendLog(StringTable.eyv());
                return true;
            }

            if (decision == GnssStationSetupDecision.ReviewStations)
            {
                SelectedWorkflowIndex = 3;
                AppendLog(StringTable.eyW());
            }
            else
            {
                AppendLog(StringTable.eyw());
            }

            return false;
        }

        private async Task ConvertImportFilesAsync()
        {
            // Only entries accepted by IsActiveImportFile are converted; if there are none,
            // nothing is started and IsProcessing is never set.
            var sourceFiles = ImportFiles.Where(IsActiveImportFile).ToList();
            if (sourceFiles.Count == 0)
            {
                AppendLog(StringTable.eyX());
                return;
            }

            // IsProcessing covers the whole batch and is cleared in finally, even when a
            // conversion throws.
            IsProcessing = true;
            try
            {
                foreach (var file in sourceFiles)
                {
                    var request = new ConvbinOptions
                    {
                        ConvbinExecutablePath = Project.ProcessingSettings.ConvbinExecutablePath,
                        InputPath = file.SourcePath,
                        ReceiverFormat = file.ReceiverFormat,
                        OutputFolder = string.IsNullOrWhiteSpace(OutputFolder) ? LayerNames.ResolveOutputFolder(new[] { StringTable.eyx() }) : OutputFolder,
                        MarkerName = file.MarkerName,
                        ReceiverInfo = file.ReceiverType,
                        AntennaInfo = file.AntennaType,
                        Timeout = TimeSpan.FromMinutes(Math.Max(1, Project.ProcessingSettings.ProcessTimeoutMinutes)),
                    };

                    // Converter progress lines go straight to the log. The default token means a
                    // conversion cannot be cancelled from here.
                    var conversionResult = await convbinRunner.RunAsync(
                        request,
                        new Progress<string>(AppendLog),
                        default);

                    // Output paths, generated files and the error are recorded even on failure.
                    // ConvertedAt is cleared on failure so a stale timestamp is not kept.
                    file.OutputObservationPath = conversionResult.ObservationPath;
                    file.OutputNavigationPath = conversionResult.NavigationPath;
                    file.GeneratedFiles = conversionResult.GeneratedFiles.ToList();
                    file.Status = conversionResult.Success ? StringTable.eyx() : StringTable.eyY();
                    file.ErrorMessage = conversionResult.ErrorMessage;
                    file.ConvertedAt = conversionResult.Success ? DateTimeOffset.UtcNow : null;

                    if (!conversionResult.Success)
                    {
                        AppendLog(Path.GetFileName(file.SourcePath) + StringTable.bIz() + conversionResult.ErrorMessage);
                        // A failed file is logged and skipped, and the remaining files are still
                        // converted.
                        continue;
                    }

                    // The navigation output is registered only if the file exists and is not
                    // already listed, using the same case-insensitive check as direct import.
                    if (File.Exists(conversionResult.NavigationPath)
                        && !Project.NavigationFilePaths.Contains(conversionResult.NavigationPath, StringComparer.OrdinalIgnoreCase))
                    {
                        Project.NavigationFilePaths.Add(conversionResult.NavigationPath);
                    }

                    if (File.Exists(conversionResult.ObservationPath))
                    {
                        // An observation output that exists is passed to RunCommandAsync, just
                        // like a directly imported observation file.
                        await RunCommandAsync(conversionResult.ObservationPath);
                    }
                }

                // As with direct import, project state is pushed and reprocessing runs once for
                // the whole batch.
                PushStateToProject(true);
                await ProcessNetworkAsync(true);
            }
            finally
            {
                IsProcessing = false;
            }
        }
    }
}
