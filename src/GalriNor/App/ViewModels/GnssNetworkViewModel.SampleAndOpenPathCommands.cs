/*
 * Loads a bundled sample GNSS project, derives a custom CRS from the current selection, exports
 * prototype captures, and opens files or the project folder through the shell, writing every
 * outcome to the log. The sample load empties the project's collections and pins its processing
 * settings before the importer fills it from disk. It then reads the project back into view-model
 * state and pushes it out again, so derived views, QC summary and preview all agree. Path opening
 * checks for existence first, then logs either the launcher's message or the caught exception text
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;
using GalriNor.App.Services.Shell;
using StringTable = global::Localization.StringTable;
using LicenseFeature = Core.LicenseFeature;
using CustomCrsStore = Core.CustomCrsStore;
using LayerNames = BaselineProcessing.LayerNames;
using GnssProjectFolderImportResult = BaselineProcessing.GnssProjectFolderImportResult;
using FileExplorerLauncher = App.BluetoothTransfer.FileExplorerLauncher;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Writes one SVG capture per prototype scenario into the default GNSS output folder and logs
    /// each written file; a failure is reported like other processing failures.
    /// </summary>
    private async Task ExportPrototypeCapturesAsync()
    {
        try
        {
            string folder = LayerNames.ResolveOutputFolder("GNSS", "Prototype captures");
            // Task.Run keeps the file writing off the calling thread; the returned list holds the
            // paths actually written, and its Count feeds the summary line.
            IReadOnlyList<string> written = await Task.Run(() => reportWriter.ExportScenarioReports(folder));
            foreach (string path in written)
            {
                AppendLog(path);
            }

            AppendLog($"{written.Count} prototype capture(s) written to {folder}");
        }
        catch (Exception ex)
        {
            // Only the exception message is forwarded to the shared failure reporting.
            await ReportProcessingFailureAsync(ex.Message);
        }
    }

    private async Task RunProcessingAsync(string folderName, string sampleName, string projectName, string description, string location, string notes, string statusText, string logLabel)
    {
        // The comparison is cleared before anything else, so even the early return for a missing
        // folder leaves no stale comparison behind.
        ResetComparison();
        string folder = ResolveExistingPath(Path.Combine(StringTable.ZV(), StringTable.Zv(), StringTable.DbW(), folderName));

        // A missing folder changes only the log and the status text; the project itself is left as
        // it was.
        if (!Directory.Exists(folder))
        {
            AppendLog(sampleName + StringTable.eZz() + folderName + StringTable.ezA());
            SampleProjectStatusText = sampleName + StringTable.eza();
            return;
        }

        Project.ProjectName = projectName;
        Project.Description = description;
        Project.Location = location;
        Project.Notes = notes;
        SelectControlWorkflow(GnssControlWorkflowType.MixedControlNetwork);
        // Each collection is replaced with a fresh empty list, and the generated artifacts are
        // cleared in place, so the import starts from an empty project rather than merging into
        // the previous one.
        Project.Stations = new List<GnssStation>();
        Project.Baselines = new List<GnssBaseline>();
        Project.Sessions = new List<GnssSession>();
        Project.RinexFiles = new List<GnssRinexFile>();
        Project.ImportFiles = new List<GnssImportFile>();
        Project.DownloadedFiles = new List<GnssDownloadedFile>();
        Project.NavigationFilePaths = new List<string>();
        Project.GeneratedRtklibArtifacts.Clear();
        Project.AdjustmentResult = null;
        Project.LastQcSummary = null;
        // The settings are pinned: navigation auto-discovery off, redundant unknown baselines on,
        // and mock processing off with its label and failure station emptied.
        Project.ProcessingSettings.AutoDiscoverNavigationFiles = false;
        Project.ProcessingSettings.BuildRedundantUnknownBaselines = true;
        Project.ProcessingSettings.UseDeterministicMockProcessing = false;
        Project.ProcessingSettings.MockProcessingLabel = string.Empty;
        Project.ProcessingSettings.MockFailureStationName = string.Empty;
        Project.ProcessingSettings.AdjustmentMode = GnssAdjustmentMode.ConstrainedNetwork;

        // The importer fills Project directly; the result is read only for the counts and warnings
        // logged below.
        GnssProjectFolderImportResult result = await projectImporter.ImportProjectFolderAsync(Project, folder);
        // LoadFromProject must come first because the profile choice and the CRS suggestion work
        // from the imported state.
        LoadFromProject();
        SelectDefaultProcessingProfile();
        SuggestCrsFromStations(true);

        // Observation and navigation paths are registered with the same middle label but different
        // first and last labels.
        foreach (GnssRinexFile rinexFile in Project.RinexFiles)
            AddOrUpdateImportFile(rinexFile.FilePath, StringTable.aBo(), StringTable.cvh(), StringTable.DAj());

        foreach (string navigationPath in Project.NavigationFilePaths)
            AddOrUpdateImportFile(navigationPath, StringTable.acn(), StringTable.cvh(), StringTable.eyK());

        // The state is pushed back before the derived views, command states, QC and preview are
        // rebuilt, and the property notifications come last so bindings see the final values.
        PushStateToProject(true);
        RebuildDerivedViews();
        NotifyBaselineCommands();
        RefreshQcSummary();
        UpdateProcessingPreview();
        OnPropertyChanged(nameof(ProjectName));
        OnPropertyChanged(nameof(OutputFolder));
        OnPropertyChanged(StringTable.acs());
        OnPropertyChanged(StringTable.acS());
        NotifyAllProperties();
        // The status text is set only on this success path; the log then lists the station,
        // baseline, observation-file and navigation-file counts, the active profile and any import
        // warnings.
        SampleProjectStatusText = statusText;
        AppendLog(StringTable.bQb() + logLabel + StringTable.dWW() + folderName + StringTable.aRH());
        AppendLog(StringTable.bZc() + result.StationCount + StringTable.ezB() + result.BaselineCount + StringTable.dza() + result.ObservationFileCount + StringTable.ezb() + result.NavigationFileCount + StringTable.ezC());
        AppendLog(StringTable.ezc());
        AppendLog(StringTable.ezD());
        AppendLog(StringTable.ezd());
        AppendLog(StringTable.ezE());
        AppendLog(StringTable.eze() + ActiveProcessingProfileName);
        foreach (string warning in result.Warnings)
            AppendLog(warning);
    }

    private async Task LoadSampleProjectAsync()
    {
        // The same string-table entry serves as both the project name and the log label.
        await RunProcessingAsync(StringTable.ezF(), StringTable.ezf(), StringTable.ezG(), StringTable.ezg(), StringTable.ezH(), StringTable.ezh(), StringTable.ezI(), StringTable.ezG());
    }

    private async Task CreateCustomCrsFromSelectionAsync()
    {
        GnssCrsOption selected = SelectedProjectCrsOption;
        GnssCrsOption baseOption;
        // With no selection, or a user-defined one, the base falls back through the project's EPSG
        // code, then its CRS id, then a fixed id, then the first catalog entry. For example, if
        // the EPSG code has no match but the CRS id does, that option is used.
        if (selected == null || selected.IsUserDefined)
        {
            baseOption = crsCatalog.FindById(Project.CoordinateMetadata.EpsgCode)
                         ?? crsCatalog.FindById(Project.CoordinateMetadata.CrsId)
                         ?? crsCatalog.FindById(StringTable.ctM())
                         ?? crsCatalog.GetAll()[0];
        }
        else
        {
            baseOption = selected;
        }

        // The new definition is built from the base option under a string-table name, and saving
        // is left to SaveCustomCrsAsync.
        CustomCoordinateSystemDefinition definition = CustomCrsStore.FromCrsOption(baseOption, StringTable.aaC());
        await SaveCustomCrsAsync(definition);
    }

    private async Task OpenPathAsync(string filePath, string label)
    {
        // A null, blank or nonexistent path logs the label with a notice and returns without
        // launching anything.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            AppendLog(label + StringTable.ezi());
            return;
        }

        try
        {
            GnssPathOpenResult result = await LaunchFilePathAsync(filePath);
            AppendLog(result.Message);
        }
        catch (Exception ex)
        {
            AppendLog(StringTable.ezJ() + label + StringTable.eAA() + ex.Message);
        }
    }

    private static async Task<GnssPathOpenResult> RevealFileDefaultAsync(string path)
    {
        // Each call creates its own launcher and maps Succeeded to Success or Failure, carrying
        // the launcher's message either way.
        FileExplorerLaunchResult result = await new FileExplorerLauncher().RevealFileAsync(path);
        return result.Succeeded
            ? GnssPathOpenResult.Success(result.Message)
            : GnssPathOpenResult.Failure(result.Message);
    }

    private static async Task<GnssPathOpenResult> OpenFolderDefaultAsync(string path)
    {
        FileExplorerLaunchResult result = await new FileExplorerLauncher().OpenFolderAsync(path);
        return result.Succeeded
            ? GnssPathOpenResult.Success(result.Message)
            : GnssPathOpenResult.Failure(result.Message);
    }

    private async Task OpenProjectFolderAsync()
    {
        if (!LayerNames.HasProjectFolder(Project))
        {
            AppendLog(StringTable.ezj());
            return;
        }

        string rootFolder = LayerNames.Ensure(Project).RootFolder;
        // Status properties are raised after Ensure and before the root check, so bindings refresh
        // even when the folder turns out to be missing.
        RaiseStatusProperties();
        if (string.IsNullOrWhiteSpace(rootFolder) || !Directory.Exists(rootFolder))
        {
            AppendLog(StringTable.ezK());
            return;
        }

        try
        {
            GnssPathOpenResult result = await LaunchFolderPathAsync(rootFolder);
            AppendLog(result.Message);
        }
        catch (Exception ex)
        {
            // Launch exceptions are logged with their message rather than passed on to the caller.
            AppendLog(StringTable.ezk() + ex.Message);
        }
    }
}
