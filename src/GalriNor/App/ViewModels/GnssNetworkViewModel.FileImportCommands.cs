/*
 * Import commands for the GNSS network view model. Each one asks an optional picker delegate for
 * files or a folder, and returns or logs when the picker is missing or nothing was chosen. It then
 * merges the input into Project, refreshes the view model's lists and views, and, except for the
 * custom CRS import, ends with ProcessNetworkAsync(true) so the network is reprocessed from the
 * new inputs. RINEX observation files go through RunCommandAsync, which replaces or appends the
 * parsed file and binds it to a station. Folder import also adds precise product files found by
 * extension under the chosen folder.
 */
using BaselineProcessing;
using Localization;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    public async Task ImportCustomCrsAsync()
    {
        // A missing picker or a blank path returns without any log entry. Errors from importing or
        // applying the definition are shown through ShowMessageAsync, not rethrown.
        if (PickCustomCrsImportPathAsync is null)
        {
            return;
        }

        var path = await PickCustomCrsImportPathAsync();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            var definition = crsStore.Import(path);
            ApplyCustomCrs(definition);
            AppendLog($"{StringTable.CustomCrsImportedPrefix()}{definition.Name}");
        }
        catch (Exception exception)
        {
            await ShowMessageAsync(StringTable.CustomCrsImportFailed(), exception.Message);
        }
    }

    private async Task ImportNavigationFilesAsync()
    {
        // A missing picker is treated as an empty selection, so the "no files selected" log entry
        // is written in both cases.
        IReadOnlyList<string> files = PickImportFilesAsync is null
            ? Array.Empty<string>()
            : await PickImportFilesAsync();
        if (files.Count == 0)
        {
            AppendLog(StringTable.NoImportFilesSelected());
            return;
        }

        foreach (var path in files)
        {
            // The case-insensitive check keeps a re-picked path from being listed twice in the
            // project. Its import-file row is still added or updated each time, with the
            // unsupported status.
            if (!Project.NavigationFilePaths.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                Project.NavigationFilePaths.Add(path);
            }

            AddOrUpdateImportFile(path, StringTable.NavigationFileKind(), DescribeFileExtension(path), StringTable.UnsupportedStatus());
        }

        PushStateToProject(true);
        RebuildDerivedViews();

        AppendLog($"{StringTable.LoadedPrefix()}{files.Count}{StringTable.NavigationFileCountSuffix()}");

        await ProcessNetworkAsync(true);
    }

    private async Task ImportRinexFilesAsync()
    {
        IReadOnlyList<string> files = PickRinexFilesAsync is null
            ? Array.Empty<string>()
            : await PickRinexFilesAsync();
        // With nothing picked, the command falls back to re-reading the selected station's
        // observation file, if it has one.
        if (files.Count == 0)
        {
            var observationPath = SelectedStation?.RinexObservationPath;
            if (!string.IsNullOrWhiteSpace(observationPath))
            {
                files = [observationPath];
            }
        }

        if (files.Count == 0)
        {
            AppendLog(StringTable.NoRinexFilesSelected());
            return;
        }

        // Files are read one after another. An exception from the reader stops the loop, so later
        // files are not read and the project is not pushed or reprocessed.
        foreach (var path in files)
        {
            await RunCommandAsync(path);
        }

        PushStateToProject(true);
        SuggestCrsFromStations(true);
        await ProcessNetworkAsync(true);
    }

    private async Task ImportStationCsvFileAsync()
    {
        if (PickStationCsvFileAsync is null)
        {
            AppendLog(StringTable.PickStationCsvUnavailable());
            return;
        }

        var path = await PickStationCsvFileAsync();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // The existence check comes before PushStateToProject, so a missing file leaves the
        // project as it was.
        if (!File.Exists(path))
        {
            AppendLog($"{StringTable.StationCsvFileNotFoundPrefix()}{path}{StringTable.StationCsvFileNotFoundSuffix()}");
            return;
        }

        // The view state is pushed first so the importer works on current data. LoadFromProject
        // then rebuilds the view model from the changed project.
        PushStateToProject(true);
        var result = await projectImporter.ImportStationFolderCsvAsync(Project, path, CancellationToken.None);

        LoadFromProject();
        SuggestCrsFromStations(true);

        // Every RINEX file in the project is marked ready, not only those the CSV added.
        foreach (var file in Project.RinexFiles)
        {
            AddOrUpdateImportFile(file.FilePath, StringTable.ObservationFileKind(), StringTable.RinexContentType(), StringTable.ReadyStatus());
        }

        RebuildDerivedViews();

        AppendLog($"{StringTable.LoadedPrefix()}{result.StationCount}{StringTable.CsvStationsLoadedMiddle()}{Path.GetFileName(path)}{StringTable.CsvStationsLoadedSuffix()}");
        foreach (var warning in result.Warnings)
        {
            AppendLog(warning);
        }

        await ProcessNetworkAsync(true);
    }

    public async Task ImportGnssProjectFolderAsync()
    {
        if (PickGnssProjectFolderAsync is null)
        {
            AppendLog(StringTable.PickGnssProjectFolderUnavailable());
            return;
        }

        var path = await PickGnssProjectFolderAsync();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Unlike the CSV import, the folder import does not push view state into Project first.
        var result = await projectImporter.ImportProjectFolderAsync(Project, path, CancellationToken.None);
        // The folder import covers observation and navigation files; precise products are
        // gathered from the same folder here.
        IReadOnlyList<string> preciseProductFiles = FindPreciseProductFiles(path);

        LoadFromProject();
        SuggestCrsFromStations(true);

        foreach (var file in Project.RinexFiles)
        {
            AddOrUpdateImportFile(file.FilePath, StringTable.ObservationFileKind(), StringTable.RinexContentType(), StringTable.ReadyStatus());
        }

        foreach (var navigationPath in Project.NavigationFilePaths)
        {
            // Navigation files found in the folder are labelled as RINEX content, while the
            // navigation command labels them by file extension.
            AddOrUpdateImportFile(navigationPath, StringTable.NavigationFileKind(), StringTable.RinexContentType(), StringTable.UnsupportedStatus());
        }

        foreach (var precisePath in preciseProductFiles)
        {
            AddOrUpdateImportFile(precisePath, StringTable.PreciseFileKind(), DescribeFileExtension(precisePath), StringTable.PreciseProductStatus());
            // Each precise file gets an import-file row and is also registered as a product path.
            AddProductFilePath(precisePath);
        }

        PushStateToProject(true);
        RebuildDerivedViews();
        RequestMapFit(true);
        NotifyBaselineCommands();
        RefreshQcSummary();

        AppendLog($"{StringTable.ProjectFolderImportLoadedPrefix()}{Path.GetFileName(path)}{StringTable.NameValueSeparator()}{result.StationCount}{StringTable.ProjectFolderImportObservationMiddle()}{result.ObservationFileCount}{StringTable.ProjectFolderImportNavigationMiddle()}{result.NavigationFileCount}{StringTable.ProjectFolderImportPreciseMiddle()}{preciseProductFiles.Count}{StringTable.ProjectFolderImportLoadedSuffix()}");
        foreach (var diagnostic in result.Diagnostics)
        {
            AppendLog(diagnostic);
        }

        // These detail and status writers run after the counts line, so the log reads as a summary
        // followed by details, diagnostics before them and warnings after.
        WriteObservationDetails();
        WriteStationRoles(StringTable.ProjectFolderImportStatus());
        WriteBaselineStatus(StringTable.ProjectFolderImportStatus());
        AppendLog(StringTable.GnssInputsReset());
        foreach (var warning in result.Warnings)
        {
            AppendLog(warning);
        }

        await ProcessNetworkAsync(true);
    }

    /// <summary>
    /// Path.GetExtension returns the leading dot, so entries must keep it. The match ignores case,
    /// so ".SP3" also counts.
    /// </summary>
    private static readonly string[] PreciseProductExtensions = [".sp3", ".clk", ".erp", ".bia", ".eph"];

    /// <summary>
    /// Precise orbit, clock, earth-rotation and bias files anywhere under the folder, in path
    /// order; an unreadable folder gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> FindPreciseProductFiles(string folder)
    {
        try
        {
            // ToList forces the whole recursive walk inside the try. With lazy enumeration, an IO
            // or access error in a subfolder would surface after the catch had been left.
            return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Where(file => PreciseProductExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Two paths name the same file when their full forms are equal, ignoring case; a blank path
    /// matches nothing.
    /// </summary>
    private static bool IsSameFile(string? first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
        {
            return false;
        }

        try
        {
            // GetFullPath resolves relative parts against the current directory. For example,
            // "data/../A.obs" and "a.OBS" compare equal.
            return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // When a path cannot be made full, the trimmed strings are compared, ignoring case.
            return string.Equals(first.Trim(), second.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }

    private async Task RunCommandAsync(string path)
    {
        // The parsed file replaces the project entry whose path matches, so re-reading a file
        // keeps its list position; otherwise it is appended.
        var imported = await rinexFileReader.ReadFileAsync(path, CancellationToken.None);
        var existingIndex = Project.RinexFiles.FindIndex(file => IsSameFile(file.FilePath, path));
        if (existingIndex >= 0)
        {
            Project.RinexFiles[existingIndex] = imported;
        }
        else
        {
            Project.RinexFiles.Add(imported);
        }

        // A station is chosen in this order: the one already bound to this path, else the first
        // with no observation path, else a new one. With A bound to x.obs and B blank, importing
        // y.obs fills B.
        var station = Stations.FirstOrDefault(item => IsSameFile(item.RinexObservationPath, path))
            ?? Stations.FirstOrDefault(item => string.IsNullOrWhiteSpace(item.RinexObservationPath))
            ?? new GnssStation();
        // Membership is checked before the header copy, and a new station is added only after it
        // is filled.
        var addStation = !Stations.Contains(station);
        RinexFileReader.CopyHeaderToStation(station, imported);
        if (addStation)
        {
            Stations.Add(station);
        }

        AddOrUpdateImportFile(path, StringTable.ObservationFileKind(), StringTable.RinexContentType(), StringTable.ReadyStatus());
        // The log shows the station status as set after the header copy, followed by each parser
        // warning on its own line.
        AppendLog($"{Path.GetFileName(path)}{StringTable.NameValueSeparator()}{station.Status}");
        foreach (var warning in imported.Warnings)
        {
            AppendLog($"{StringTable.ParserWarningPrefix()}{warning}");
        }
    }
}
