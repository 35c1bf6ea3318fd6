/*
 * Imports GNSS survey data into a GnssProject from three sources: a folder of RINEX files, a
 * baseline CSV and a station CSV. A folder import walks the folder and a fixed list of subfolders
 * and classifies each file by extension. It expands accepted gzip files and converts compact
 * observation files into a work directory. It then turns each accepted observation file into a
 * station and records navigation files, and it can also apply a JSON metadata file found in the
 * folder or its parent. Both CSV readers share one quote-aware splitter and alias-based header
 * lookup, update records matched case-insensitively by name and append new ones. Every import
 * changes the passed project in place and collects rejection reasons for missing files and bad
 * rows in its result instead of throwing.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Localization;
using Platform;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services;
using GalriNor.App.Services.Gnss;

namespace BaselineProcessing;

public sealed partial class GnssProjectImporter
{
    internal const string HatanakaConverterMissingMessage = "Hatanaka compressed RINEX file detected.\n\nSeltaNo needs crx2rnx.exe to convert *.crx / *.d files to standard RINEX observation files.\n\nPlease install RNXCMP/crx2rnx or use already converted RINEX files.";

    /// <summary>
    /// Shared by every importer instance. When it is non-null it replaces the default converter
    /// search entirely, so an empty list means no converter is ever found.
    /// </summary>
    private static IReadOnlyList<string>? hatanakaConverterSearchPathsOverride;

    /// <summary>
    /// Blank entries are skipped, and relative entries resolve against the process current
    /// directory at the time the search runs.
    /// </summary>
    internal static IReadOnlyList<string>? HatanakaConverterSearchPathsOverride
    {
        get => hatanakaConverterSearchPathsOverride;
        set => hatanakaConverterSearchPathsOverride = value;
    }

    /// <summary>
    /// Every read goes through ReadRinexFileAsync, so each parsed file is also stored in the
    /// project's RinexFiles list.
    /// </summary>
    private readonly RinexFileReader rinexFileReader = new();
    /// <summary>
    /// Called per station inside the import loops, and for the whole project at the end of a folder
    /// import or a station CSV import.
    /// </summary>
    private readonly GnssStationManager stationManager = new();

    /// <summary>
    /// Used only for the UTM projection in ApplyDemoCoordinates.
    /// </summary>
    private readonly CoordinateTransformer coordinateTransformer = new();

    /// <summary>
    /// First choice for turning compact observation files into plain RINEX; the external converter
    /// is tried only when this throws NotSupportedException.
    /// </summary>
    private readonly RinexSmoother rinexSmoother = new();

    /// <summary>
    /// Resolves every file before importing any of them, so all decompression and conversion
    /// happens up front and the diagnostics list every file. Existing stations and navigation paths
    /// are kept; matching records are updated and new ones are appended.
    /// </summary>
    public async Task<GnssProjectFolderImportResult> ImportProjectFolderAsync(
        GnssProject project,
        string folderPath,
        CancellationToken cancellationToken = default)
    {
        // A blank or missing folder returns a failed result with all counts zero and one reason,
        // before anything in the project is touched.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return new GnssProjectFolderImportResult(
                false,
                0,
                0,
                0,
                0,
                0,
                Array.Empty<string>(),
                ["The selected GNSS project folder does not exist."],
                Array.Empty<string>()
            );
        }

        // One list gathers reasons from every step: decompression and conversion failures, a
        // missing converter and the no-observation case.
        List<string> rejectedReasons = new();
        List<string> diagnostics = [];
        List<string> compressedFiles = [];
        int createdStationCount = 0;

        List<RinexFileEntry> entries = [];

        // Each file is resolved in turn, and later steps read EffectivePath, which points into the
        // work directory for expanded or converted files.
        foreach (string filePath in EnumerateProjectFiles(folderPath))
        {
            RinexFileEntry entry = await ResolveRinexFileAsync(project, folderPath, filePath, rejectedReasons, cancellationToken);

            entries.Add(entry);
        }

        foreach (RinexFileEntry entry in entries)
        {
            // One diagnostic block per file, in enumeration order, with each label on its own line
            // followed by its value; booleans are written as lowercase true or false.
            diagnostics.Add(
                $"File name:{Environment.NewLine}" +
                $"Original path:{Environment.NewLine}{entry.OriginalPath}{Environment.NewLine}" +
                $"Effective path:{Environment.NewLine}{entry.EffectivePath}{Environment.NewLine}" +
                $"RINEX extension:{Environment.NewLine}{entry.RinexExtension}{Environment.NewLine}" +
                $"Is compressed:{Environment.NewLine}{entry.IsCompressed.ToString().ToLowerInvariant()}{Environment.NewLine}" +
                $"Accepted as observation:{Environment.NewLine}{entry.AcceptedAsObservation.ToString().ToLowerInvariant()}{Environment.NewLine}" +
                $"Accepted as navigation:{Environment.NewLine}{entry.AcceptedAsNavigation.ToString().ToLowerInvariant()}{Environment.NewLine}" +
                $"Rejection reason:{Environment.NewLine}{entry.RejectedReason}");
        }

        // A folder named reference, compared case-insensitively, skips the metadata search
        // entirely, so its stations get no validation metadata.
        ValidationDataset? validationDataset = IsNotReferenceFolder(folderPath) ? LoadValidationDataset(folderPath) : null;
        int acceptedObservationCount = 0;

        // Only accepted observation entries become stations. This count includes files whose
        // station already existed, while createdStationCount counts only the new ones.
        foreach (RinexFileEntry entry in from entry in entries where entry.AcceptedAsObservation select entry)
        {
            acceptedObservationCount++;

            if (await ImportValidatedStationAsync(project, entry.EffectivePath, entry.OriginalPath, validationDataset, cancellationToken))
            {
                createdStationCount++;
            }

            // Looks up the parsed file that was just read for this path; when it is found, a
            // parsed-time description follows the per-file blocks.
            GnssRinexFile? rinexFile =
                project.RinexFiles.FirstOrDefault(
                    file =>
                        file.FilePath.Equals(
                            entry.EffectivePath,
                            StringComparison.OrdinalIgnoreCase
                        )
                );

            if (rinexFile is not null)
            {
                diagnostics.Add(
                    DescribeRinexFile(
                        rinexFile
                    )
                );
            }
        }

        // A folder with no accepted observation still runs the remaining steps, but the result
        // reports failure.
        if (acceptedObservationCount == 0)
        {
            rejectedReasons.Add("No RINEX 4.x observation files were accepted from the project folder.");
        }

        int navigationFileCount = 0;

        // Navigation files are recorded as paths only, not parsed. The count includes paths
        // already in the project, while the list gains only paths missing under a case-insensitive
        // compare.
        foreach (string navigationPath in from entry in entries where entry.AcceptedAsNavigation select entry.EffectivePath)
        {
            navigationFileCount++;

            if (!project.NavigationFilePaths.Contains(navigationPath, StringComparer.OrdinalIgnoreCase))
            {
                project.NavigationFilePaths.Add(navigationPath);
            }
        }

        // A gzip file that expanded successfully has an effective path in the work directory
        // without .gz. This therefore lists only archives still in their first form, such as gzip
        // files that were not accepted, failed decompressions and zip files.
        foreach (string compressedPath in from entry in entries where IsCompressedArchive(entry.EffectivePath) select entry.EffectivePath)
        {
            if (!compressedFiles.Contains(compressedPath, StringComparer.OrdinalIgnoreCase))
            {
                compressedFiles.Add(compressedPath);
            }
        }

        // Only a blank or default name is replaced, so a user-chosen project name survives; the
        // folder's last path segment becomes the name.
        project.ProjectName = string.IsNullOrWhiteSpace(project.ProjectName)
                        || project.ProjectName.Equals(
                            "New GNSS Project",
                            StringComparison.OrdinalIgnoreCase)
            ? Path.GetFileName(folderPath)
            : project.ProjectName;

        project.ModifiedAt = DateTimeOffset.UtcNow;
        // Stations are prepared here even when there is no metadata. A second pass runs after the
        // metadata changes the workflow and baselines, because this pass saw the project before
        // those changes.
        stationManager.PrepareAllStations(project);

        int metadataBaselineCount = 0;
        DatasetMetadata? metadata = validationDataset?.Metadata;

        if (metadata is not null)
        {
            // Metadata is applied after the stations exist, because its baselines look up stations
            // by name to classify the baseline and compute overlap.
            ApplyDatasetMetadata(project, metadata);

            metadataBaselineCount = ImportMetadataBaselines(project, metadata);

            stationManager.PrepareAllStations(project);
        }

        // Success is true whenever at least one observation file was accepted, even if other files
        // were rejected.
        return new GnssProjectFolderImportResult(
            acceptedObservationCount > 0,
            createdStationCount,
            metadataBaselineCount,
            acceptedObservationCount,
            navigationFileCount,
            compressedFiles.Count,
            compressedFiles,
            rejectedReasons,
            diagnostics);
    }

    /// <summary>
    /// Merges baseline rows from a CSV into the project. The count is the number of data rows
    /// applied, so a pair repeated in the file is counted once per row.
    /// </summary>
    public async Task<GnssBaselineCsvImportResult> ImportBaselineCsvAsync(
        GnssProject project,
        string csvPath,
        CancellationToken cancellationToken = default)
    {
        // A missing file gives a zero count and one reason, and the project's modified time is not
        // updated.
        if (string.IsNullOrWhiteSpace(csvPath) || !File.Exists(csvPath))
        {
            return new GnssBaselineCsvImportResult(
                0,
                [
                    "The selected baseline CSV file does not exist."
                ]
            );
        }

        List<string> rejectedReasons = [];

        IReadOnlyList<GnssBaseline> baselines =
            await ReadBaselinesAsync(project, csvPath, rejectedReasons, cancellationToken);

        // The modified time is stamped even when every row was rejected.
        project.ModifiedAt = DateTimeOffset.UtcNow;

        return new GnssBaselineCsvImportResult(
            baselines.Count,
            rejectedReasons
        );
    }

    /// <summary>
    /// Reads the whole file at once and treats the first line as the header. Columns are found by
    /// normalized aliases, so From Station, from_station and FROM all match the From column.
    /// </summary>
    private async Task<IReadOnlyList<GnssBaseline>> ReadBaselinesAsync(
        GnssProject project,
        string csvPath,
        List<string> rejectedReasons,
        CancellationToken cancellationToken)
    {
        string[] lines =
            await File.ReadAllLinesAsync(csvPath, cancellationToken);

        // Only a zero-line file is rejected here; a file holding just a header passes this check
        // and imports nothing.
        if (lines.Length == 0)
        {
            rejectedReasons.Add(
                "The selected baseline CSV file is empty."
            );

            return Array.Empty<GnssBaseline>();
        }

        string[] header =
            SplitCsvLine(lines[0]);

        int fromIndex =
            FindColumn(
                header,
                "from",
                "fromstation"
            );

        int toIndex =
            FindColumn(
                header,
                "to",
                "tostation"
            );

        int workflowIndex =
            FindColumn(
                header,
                "workflow",
                "workflowtype"
            );

        // An absent optional column gives -1, and GetColumn then yields an empty string, so each
        // optional field falls back to its default.
        int orderIndex =
            FindColumn(
                header,
                "processingorder",
                "order",
                "sequence"
            );

        int dependsOnIndex =
            FindColumn(
                header,
                "dependson",
                "parentstation",
                "dependency"
            );

        // From and To are the only required columns; without either one, no row is read.
        if (fromIndex < 0 ||
            toIndex < 0)
        {
            rejectedReasons.Add(
                "The CSV file must contain From and To columns."
            );

            return Array.Empty<GnssBaseline>();
        }

        List<GnssBaseline> imported =
            new();

        for (int lineIndex = 1; lineIndex < lines.Length; lineIndex++)
        {
            // Blank lines are skipped without a reason being recorded.
            if (string.IsNullOrWhiteSpace(
                    lines[lineIndex]))
            {
                continue;
            }

            string[] columns =
                SplitCsvLine(lines[lineIndex]);

            string fromName =
                GetColumn(
                    columns,
                    fromIndex
                );

            string toName =
                GetColumn(
                    columns,
                    toIndex
                );

            if (string.IsNullOrWhiteSpace(fromName) ||
                string.IsNullOrWhiteSpace(toName))
            {
                rejectedReasons.Add(
                    $"Line {lineIndex + 1}: From and To are required."
                );

                continue;
            }

            // An existing baseline with the same From and To, compared case-insensitively, is
            // updated in place. Direction matters, so B to A is a different baseline from A to B.
            GnssBaseline baseline =
                project.Baselines.FirstOrDefault(
                    item =>
                        item.FromStationName.Equals(
                            fromName,
                            StringComparison.OrdinalIgnoreCase
                        )
                        &&
                        item.ToStationName.Equals(
                            toName,
                            StringComparison.OrdinalIgnoreCase
                        )
                )
                ??
                new GnssBaseline();

            // Taken before any field changes, because the reference is the only thing that tells a
            // found baseline from a fresh one.
            bool isNew =
                !project.Baselines.Contains(
                    baseline
                );

            baseline.FromStationName =
                fromName.Trim();

            baseline.ToStationName =
                toName.Trim();

            // With no order column or a non-integer value, the zero-based line index is used, so
            // rows without an explicit order keep file order: the first data row gets 1, the next
            // gets 2.
            baseline.ProcessingOrder =
                ParseInt(
                    GetColumn(
                        columns,
                        orderIndex
                    )
                ) ??
                lineIndex;

            // Reduces the dependency cell to a station name: BLLM-COP1 becomes COP1, while a value
            // that does not split into exactly two non-empty dash parts is kept whole.
            baseline.DependsOnStationName =
                ParseDependsOn(
                    GetColumn(
                        columns,
                        dependsOnIndex
                    )
                );

            // Solution type, status and the enabled flag are reset on every imported row, new or
            // existing; other fields such as a stored result are left as they were.
            baseline.SolutionType =
                "WAITING";

            baseline.Status =
                "Imported from CSV";

            baseline.IsEnabled =
                true;

            // A workflow cell sets the project-wide workflow, so across several rows the last
            // parsable one wins. The parse ignores case and also accepts numeric enum text; blank
            // or unknown text leaves the workflow unchanged.
            if (Enum.TryParse<GnssControlWorkflowType>(
                    GetColumn(
                        columns,
                        workflowIndex
                    ),
                    true,
                    out GnssControlWorkflowType workflowType))
            {
                project.WorkflowType =
                    workflowType;

                project.WorkflowLabel =
                    GetWorkflowLabel(
                        workflowType
                    );
            }

            if (isNew)
            {
                project.Baselines.Add(
                    baseline
                );
            }

            imported.Add(
                baseline
            );
        }

        // The whole list is re-sorted by processing order, with ties broken by From name ignoring
        // case. OrderBy is stable, so rows with equal keys keep their earlier order.
        project.Baselines =
            project.Baselines
                .OrderBy(
                    baseline =>
                        baseline.ProcessingOrder
                )
                .ThenBy(
                    baseline =>
                        baseline.FromStationName,
                    StringComparer.OrdinalIgnoreCase
                )
                .ToList();

        return imported;
    }

    /// <summary>
    /// Merges station rows from a CSV. Relative observation-file paths resolve against the CSV's
    /// own folder, or against the current directory when no directory can be taken from the CSV
    /// path, as for a root path.
    /// </summary>
    public async Task<GnssStationFolderCsvImportResult> ImportStationFolderCsvAsync(
        GnssProject project,
        string csvPath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(csvPath) || !File.Exists(csvPath))
        {
            return new GnssStationFolderCsvImportResult(
                0,
                [
                    "The selected station CSV file does not exist."
                ]
            );
        }

        List<string> rejectedReasons = [];

        IReadOnlyList<GnssStation> stations =
            await ReadStationsAsync(
                project,
                Path.GetDirectoryName(csvPath) ??
                Environment.CurrentDirectory,
                csvPath,
                rejectedReasons,
                cancellationToken
            );

        project.ModifiedAt = DateTimeOffset.UtcNow;

        // Runs after the per-row PrepareStation calls, so the whole set is prepared once more with
        // every imported station in place.
        stationManager.PrepareAllStations(
            project
        );

        return new GnssStationFolderCsvImportResult(
            stations.Count,
            rejectedReasons
        );
    }

    /// <summary>
    /// Uses the same header and row rules as the baseline reader; only a station name column is
    /// required.
    /// </summary>
    private async Task<IReadOnlyList<GnssStation>> ReadStationsAsync(
        GnssProject project,
        string folderPath,
        string csvPath,
        List<string> rejectedReasons,
        CancellationToken cancellationToken)
    {
        string[] lines =
            await File.ReadAllLinesAsync(csvPath, cancellationToken);

        if (lines.Length == 0)
        {
            rejectedReasons.Add(
                "The selected station CSV file is empty."
            );

            return Array.Empty<GnssStation>();
        }

        string[] header =
            SplitCsvLine(lines[0]);

        // Header cells are scanned left to right, so a header with both Station and Name uses
        // whichever comes first.
        int nameIndex =
            FindColumn(
                header,
                "name",
                "stationname",
                "station",
                "stationid"
            );

        int roleIndex =
            FindColumn(
                header,
                "role",
                "stationrole"
            );

        int controlTypeIndex =
            FindColumn(
                header,
                "controltype",
                "control"
            );

        int latitudeIndex =
            FindColumn(
                header,
                "latitude",
                "lat"
            );

        int longitudeIndex =
            FindColumn(
                header,
                "longitude",
                "lon",
                "lng"
            );

        int heightIndex =
            FindColumn(
                header,
                "ellipsoidheight",
                "height",
                "ellipsoidalheight"
            );

        // The short aliases x, y and z map to easting, northing and elevation, not to geocentric
        // coordinates.
        int eastingIndex =
            FindColumn(
                header,
                "easting",
                "x",
                "projectedeasting"
            );

        int northingIndex =
            FindColumn(
                header,
                "northing",
                "y",
                "projectednorthing"
            );

        int elevationIndex =
            FindColumn(
                header,
                "elevation",
                "z",
                "orthometricheight"
            );

        int observationFileIndex =
            FindColumn(
                header,
                "observationfile",
                "rinexfile",
                "filepath"
            );

        if (nameIndex < 0)
        {
            rejectedReasons.Add(
                "The CSV file must contain a station Name column."
            );

            return Array.Empty<GnssStation>();
        }

        List<GnssStation> imported =
            new();

        for (int lineIndex = 1; lineIndex < lines.Length; lineIndex++)
        {
            if (string.IsNullOrWhiteSpace(
                    lines[lineIndex]))
            {
                continue;
            }

            string[] columns =
                SplitCsvLine(lines[lineIndex]);

            string stationName =
                GetColumn(
                    columns,
                    nameIndex
                );

            if (string.IsNullOrWhiteSpace(
                    stationName))
            {
                rejectedReasons.Add(
                    $"Line {lineIndex + 1}: station Name is required."
                );

                continue;
            }

            // Stations are matched by name, ignoring case, and a matched station is updated in
            // place.
            GnssStation station =
                project.Stations.FirstOrDefault(
                        item =>
                            item.StationName.Equals(
                                stationName,
                                StringComparison.OrdinalIgnoreCase
                            )
                    )
                ??
                new GnssStation();

            bool isNew =
                !project.Stations.Contains(
                    station
                );

            station.StationName =
                stationName.Trim();

            // Role and control type fall back to UnknownControl and UserDefined when the cell is
            // blank or is not an enum name.
            station.Role =
                ParseEnum(
                    GetColumn(
                        columns,
                        roleIndex
                    ),
                    GnssStationRole.UnknownControl
                );

            station.ControlType =
                ParseEnum(
                    GetColumn(
                        columns,
                        controlTypeIndex
                    ),
                    GnssControlType.UserDefined
                );

            // Every coordinate field is overwritten on each import, so a missing or unparsable
            // cell sets it to null, and re-importing a CSV without latitude clears a stored
            // latitude. Numbers use the invariant culture: 35.16 parses, 35,16 does not.
            station.Latitude =
                ParseDouble(
                    GetColumn(
                        columns,
                        latitudeIndex
                    )
                );

            station.Longitude =
                ParseDouble(
                    GetColumn(
                        columns,
                        longitudeIndex
                    )
                );

            station.EllipsoidHeight =
                ParseDouble(
                    GetColumn(
                        columns,
                        heightIndex
                    )
                );

            station.Easting =
                ParseDouble(
                    GetColumn(
                        columns,
                        eastingIndex
                    )
                );

            station.Northing =
                ParseDouble(
                    GetColumn(
                        columns,
                        northingIndex
                    )
                );

            station.Elevation =
                ParseDouble(
                    GetColumn(
                        columns,
                        elevationIndex
                    )
                );

            // Orthometric height mirrors the CSV elevation exactly, including null.
            station.OrthometricHeight =
                station.Elevation;

            // Geographic wins when latitude and longitude are both present, even if easting and
            // northing are also given. Projected needs both easting and northing; otherwise the
            // source is None.
            station.CoordinateSource =
                station.Latitude is not null &&
                station.Longitude is not null
                    ? GnssCoordinateSource.Geographic
                    : station.Easting is not null &&
                      station.Northing is not null
                        ? GnssCoordinateSource.Projected
                        : GnssCoordinateSource.None;

            station.Source =
                "CSV import";

            station.Status =
                "Imported from CSV";

            string observationFile =
                GetColumn(
                    columns,
                    observationFileIndex
                );

            if (!string.IsNullOrWhiteSpace(
                    observationFile))
            {
                // The path is stored on the station even when the file is missing, and a missing
                // file only adds a reason; the row is still imported.
                string observationPath =
                    ResolveCsvPath(
                        folderPath,
                        observationFile
                    );

                station.RinexObservationPath =
                    observationPath;

                if (File.Exists(observationPath))
                {
                    // Reading the file here also records it in the project's RinexFiles list.
                    GnssRinexFile rinexFile =
                        await ReadRinexFileAsync(
                            project,
                            observationPath,
                            cancellationToken
                        );

                    RinexFileReader.CopyHeaderToStation(
                        station,
                        rinexFile
                    );

                    // Reapplied after the header copy, so the trimmed CSV name is kept whatever
                    // the header copy set.
                    station.StationName =
                        stationName.Trim();
                }
                else
                {
                    rejectedReasons.Add(
                        stationName +
                        ": observation file does not exist - " +
                        observationFile
                    );
                }
            }

            if (isNew)
            {
                project.Stations.Add(
                    station
                );
            }

            // Each station is prepared as soon as it is in the project, before later rows are
            // read.
            stationManager.PrepareStation(
                project,
                station
            );

            imported.Add(
                station
            );
        }

        return imported;
    }

    /// <summary>
    /// Turns one accepted observation file into a station and returns true only when the station is
    /// new. The station is looked up first by its stored observation path, then by the file name
    /// without extension, both ignoring case.
    /// </summary>
    private async Task<bool> ImportValidatedStationAsync(
        GnssProject project,
        string effectivePath,
        string originalPath,
        ValidationDataset? validationDataset,
        CancellationToken cancellationToken)
    {
        GnssRinexFile rinexFile =
            await ReadRinexFileAsync(
                project,
                effectivePath,
                cancellationToken
            );

        string fileStationName =
            Path.GetFileNameWithoutExtension(
                effectivePath
            );

        GnssStation? station =
            project.Stations.FirstOrDefault(
                item =>
                    item.RinexObservationPath.Equals(
                        effectivePath,
                        StringComparison.OrdinalIgnoreCase
                    )
            )
            ??
            project.Stations.FirstOrDefault(
                item =>
                    item.StationName.Equals(
                        fileStationName,
                        StringComparison.OrdinalIgnoreCase
                    )
            );

        bool created =
            false;

        if (station is null)
        {
            station =
                new GnssStation
                {
                    StationName = fileStationName,
                    Role = GnssStationRole.UnknownControl,
                    ControlType = GnssControlType.ProjectControl,
                    CoordinateSource = GnssCoordinateSource.Geographic,
                    Source = "CSV import"
                };

            project.Stations.Add(
                station
            );

            created =
                true;
        }

        // Role, control type, source and the current name are saved before the header copy and
        // written back afterwards, so the header can fill other fields but not these four.
        GnssStationRole role =
            station.Role;

        GnssControlType controlType =
            station.ControlType;

        // A blank source becomes CSV import, the same label given to newly created stations.
        string source =
            string.IsNullOrWhiteSpace(
                station.Source
            )
                ? "CSV import"
                : station.Source;

        string existingName =
            created
                ? string.Empty
                : station.StationName;

        bool isReferenceDemo =
            IsReferenceDemoPath(
                effectivePath
            );

        RinexFileReader.CopyHeaderToStation(
            station,
            rinexFile
        );

        // A new station, or one with a blank name, is named by ChooseStationName; an existing
        // named station keeps its name.
        station.StationName =
            string.IsNullOrWhiteSpace(
                existingName
            )
                ? ChooseStationName(
                    fileStationName,
                    rinexFile.MarkerName
                )
                : existingName;

        station.Role =
            role;

        station.ControlType =
            controlType;

        station.Source =
            source;

        // Files under the reference demo path get fixed coordinates and observation windows. All
        // other files go through the optional validation metadata, which can still override name,
        // role and coordinates.
        if (isReferenceDemo)
        {
            ApplyDemoCoordinates(
                station
            );

            GenerateDemoObservationTimes(
                station
            );
        }
        else
        {
            ApplyValidationMetadata(
                station,
                effectivePath,
                originalPath,
                validationDataset
            );
        }

        // Prepared after all name and role changes, so preparation works on the final values.
        stationManager.PrepareStation(
            project,
            station
        );

        return created;
    }

    /// <summary>
    /// Uses the header marker name only when the file name contains an underscore and the marker is
    /// not blank. For example, file site_a with marker SITA gives SITA, while file COP1 stays COP1.
    /// </summary>
    private static string ChooseStationName(
        string fileStationName,
        string markerName)
    {
        if (!string.IsNullOrWhiteSpace(
                markerName
            ) &&
            fileStationName.Contains(
                '_',
                StringComparison.Ordinal
            ))
        {
            return markerName;
        }

        return fileStationName;
    }

    /// <summary>
    /// Lazily yields the files of the folder itself, then those of a fixed list of subfolders
    /// directly below it; subfolders that do not exist are skipped.
    /// </summary>
    private static IEnumerable<string> EnumerateProjectFiles(
        string folderPath)
    {
        foreach (string filePath in EnumerateCustomPickerFiles(folderPath))
        {
            yield return
                filePath;
        }

        string[] subfolders =
        [
            StringTable.bnw(),
            StringTable.cvh(),
            StringTable.eEu(),
            StringTable.eEV(),
            StringTable.EAs(),
            StringTable.EAT(),
            StringTable.eEv()
        ];

        foreach (string subfolder in subfolders)
        {
            string subfolderPath =
                Path.Combine(
                    folderPath,
                    subfolder
                );

            if (!Directory.Exists(
                    subfolderPath
                ))
            {
                continue;
            }

            foreach (string filePath in EnumerateCustomPickerFiles(subfolderPath))
            {
                yield return
                    filePath;
            }
        }
    }

    /// <summary>
    /// Directory entries and entries with a blank path are dropped, so only file paths reach
    /// classification.
    /// </summary>
    private static IEnumerable<string> EnumerateCustomPickerFiles(
        string folderPath)
    {
        CustomPickerEnumerationResult result =
            FileEnumerator.A(
                folderPath,
                OperatingSystem.IsAndroid()
            );

        foreach (Workflows.FileEntry entry in result.Entries)
        {
            if (entry.IsDirectory ||
                string.IsNullOrWhiteSpace(
                    entry.FullPath
                ))
            {
                continue;
            }

            yield return
                entry.FullPath;
        }
    }

    /// <summary>
    /// Replaces an entry with the same path, compared ignoring case, or appends a new one, so
    /// repeated imports of a file keep a single entry holding the latest parse.
    /// </summary>
    private async Task<GnssRinexFile> ReadRinexFileAsync(
        GnssProject project,
        string filePath,
        CancellationToken cancellationToken)
    {
        GnssRinexFile rinexFile =
            await rinexFileReader.ReadFileAsync(
                filePath,
                cancellationToken
            );

        int index =
            project.RinexFiles.FindIndex(
                file =>
                    file.FilePath.Equals(
                        filePath,
                        StringComparison.OrdinalIgnoreCase
                    )
            );

        if (index >= 0)
        {
            project.RinexFiles[index] =
                rinexFile;
        }
        else
        {
            project.RinexFiles.Add(
                rinexFile
            );
        }

        return rinexFile;
    }

    /// <summary>
    /// Both slash styles are turned into the platform separator first, so a CSV path written with
    /// either style resolves. For example, obs/a.26o in a CSV under folder data becomes the full
    /// path of data/obs/a.26o. Rooted paths come back with only the separator change.
    /// </summary>
    private static string ResolveCsvPath(
        string folderPath,
        string filePath)
    {
        string normalized =
            filePath
                .Replace(
                    '/',
                    Path.DirectorySeparatorChar
                )
                .Replace(
                    '\\',
                    Path.DirectorySeparatorChar
                );

        if (!Path.IsPathRooted(
                normalized
            ))
        {
            return Path.GetFullPath(
                Path.Combine(
                    folderPath,
                    normalized
                )
            );
        }

        return normalized;
    }

    /// <summary>
    /// Classification uses the first path, where a trailing .gz is ignored, so site.26o.gz counts
    /// as an observation file before it is expanded. Each failure clears the acceptance flags and
    /// points EffectivePath back at the file on disk, so later steps skip it.
    /// </summary>
    private async Task<RinexFileEntry> ResolveRinexFileAsync(
        GnssProject project,
        string folderPath,
        string filePath,
        List<string> rejectedReasons,
        CancellationToken cancellationToken)
    {
        string originalPath =
            Path.GetFullPath(
                filePath
            );

        string extension =
            GetEffectiveExtension(
                originalPath
            );

        bool isGzip =
            IsGzipFile(
                originalPath
            );

        bool acceptedAsObservation =
            IsObservationFile(
                originalPath
            );

        bool acceptedAsNavigation =
            IsNavigationFile(
                originalPath
            );

        string effectivePath =
            originalPath;

        // Computed before any decompression or conversion. It is empty for an accepted file, and
        // is replaced below only when processing an accepted file fails.
        string rejectedReason =
            GetRejectedReason(
                originalPath,
                extension,
                acceptedAsObservation,
                acceptedAsNavigation
            );

        // Only accepted gzip files are expanded; a gzip file of any other type stays compressed
        // and appears in the compressed list.
        if (isGzip &&
            (acceptedAsObservation ||
             acceptedAsNavigation))
        {
            try
            {
                effectivePath =
                    await DecompressGzipAsync(
                        project,
                        folderPath,
                        originalPath,
                        cancellationToken
                    );
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                // Only I/O, data-format and access errors are caught here; any other exception
                // ends the whole folder import.
                rejectedReasons.Add(
                    Path.GetFileName(
                        originalPath
                    ) +
                    StringTable.eeO() +
                    exception.Message
                );

                // Both flags are cleared, because the file's role came from its name alone.
                acceptedAsObservation =
                    false;

                acceptedAsNavigation =
                    false;

                effectivePath =
                    originalPath;

                rejectedReason =
                    StringTable.eeo();
            }
        }

        // Runs on the expanded path, so site.26d.gz is first expanded to site.26d and then
        // converted.
        if (acceptedAsObservation &&
            IsCompressedObservation(
                effectivePath
            ))
        {
            try
            {
                effectivePath =
                    await ConvertCompressedObservationAsync(
                        project,
                        folderPath,
                        effectivePath,
                        cancellationToken
                    );
            }
            catch (ConverterUnavailableException)
            {
                // A missing converter is reported once per file name; AddConverterMissingReason
                // keeps duplicate messages out.
                AddConverterMissingReason(
                    rejectedReasons,
                    originalPath
                );

                acceptedAsObservation =
                    false;

                effectivePath =
                    originalPath;

                rejectedReason =
                    StringTable.eeP();
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or FormatException)
            {
                // FormatException is caught here as well, unlike in the gzip step.
                rejectedReasons.Add(
                    Path.GetFileName(
                        originalPath
                    ) +
                    StringTable.eep() +
                    exception.Message
                );

                acceptedAsObservation =
                    false;

                effectivePath =
                    originalPath;

                rejectedReason =
                    StringTable.eeQ();
            }
        }

        return new RinexFileEntry(
            originalPath,
            effectivePath,
            extension,
            isGzip,
            acceptedAsObservation,
            acceptedAsNavigation,
            rejectedReason
        );
    }

    /// <summary>
    /// Accepts .obs, .rnx, .crx, .26o and .26d, plus any two-digit-year o or d extension such as
    /// .05o or .05d. An .rnx name with a navigation suffix is turned away before the extension
    /// test.
    /// </summary>
    internal static bool IsObservationFile(
        string filePath)
    {
        string extension =
            GetEffectiveExtension(
                filePath
            );

        if (IsVendorStatusExtension(
                extension
            ))
        {
            return false;
        }

        if (IsNavigationRinexName(
                filePath
            ))
        {
            return false;
        }

        return
        extension.Equals(
            ".26o",
            StringComparison.OrdinalIgnoreCase
        ) ||
        extension.Equals(
            ".obs",
            StringComparison.OrdinalIgnoreCase
        ) ||
        extension.Equals(
            ".crx",
            StringComparison.OrdinalIgnoreCase
        ) ||
        extension.Equals(
            ".26d",
            StringComparison.OrdinalIgnoreCase
        ) ||
        extension.Equals(
            ".rnx",
            StringComparison.OrdinalIgnoreCase
        ) ||
        HasYearExtension(
            extension,
            'd'
        ) ||
        HasYearExtension(
            extension,
            'o'
        );
    }

    /// <summary>
    /// Accepts .nav, any two-digit-year n extension such as .05n, and .rnx names with a navigation
    /// suffix, all judged after a trailing .gz is stripped.
    /// </summary>
    internal static bool IsNavigationFile(
        string filePath)
    {
        string extension =
            GetEffectiveExtension(
                filePath
            );

        if (IsVendorStatusExtension(
                extension
            ))
        {
            return false;
        }

        // A ".rnx" file counts as navigation only by a navigation product suffix, the same test
        // that keeps it from being read as observation, so each .rnx file takes one role.
        return extension.Equals(
                   ".nav",
                   StringComparison.OrdinalIgnoreCase
               ) ||
               IsNavigationRinexName(
                   filePath
               ) ||
               HasYearExtension(
                   extension,
                   'n'
               );
    }

    /// <summary>
    /// Uses the raw last extension, not the effective one, so site.26o.gz counts as an archive
    /// while site.26o does not.
    /// </summary>
    private static bool IsCompressedArchive(
        string filePath)
    {
        string extension =
            Path.GetExtension(
                filePath
            );

        return extension.Equals(
                   ".gz",
                   StringComparison.OrdinalIgnoreCase
               ) ||
               extension.Equals(
                   ".zip",
                   StringComparison.OrdinalIgnoreCase
               );
    }

    /// <summary>
    /// Looks one extension deeper only when the last one is .gz: a.26o.gz gives .26o, and a plain
    /// a.gz gives an empty string.
    /// </summary>
    internal static string GetEffectiveExtension(
        string filePath)
    {
        string extension =
            Path.GetExtension(
                filePath
            );

        if (!extension.Equals(
                ".gz",
                StringComparison.OrdinalIgnoreCase
            ))
        {
            return extension;
        }

        return Path.GetExtension(
            Path.GetFileNameWithoutExtension(
                filePath
            )
        );
    }

    private static bool IsGzipFile(
        string filePath)
    {
        return Path.GetExtension(
                   filePath
               )
               .Equals(
                   ".gz",
                   StringComparison.OrdinalIgnoreCase
               );
    }

    /// <summary>
    /// True only for exactly four characters: a dot, two digits and the given letter in either
    /// case. With the letter o, .05o and .99O match, while .o and .2005o do not.
    /// </summary>
    private static bool HasYearExtension(
        string extension,
        char suffix)
    {
        return extension.Length == 4 &&
               extension[0] == '.' &&
               char.IsDigit(
                   extension[1]
               ) &&
               char.IsDigit(
                   extension[2]
               ) &&
               char.ToLowerInvariant(
                   extension[3]
               ) ==
               char.ToLowerInvariant(
                   suffix
               );
    }

    /// <summary>
    /// Only .rnx files, possibly gzip-wrapped, can qualify. The test is a plain suffix match on the
    /// bare name, so site_daily.rnx.gz gives site_daily and matches, and any name ending in those
    /// letters, such as comsat.rnx, counts as navigation.
    /// </summary>
    private static bool IsNavigationRinexName(
        string filePath)
    {
        if (!GetEffectiveExtension(
                filePath
            )
            .Equals(
                ".rnx",
                StringComparison.OrdinalIgnoreCase
            ))
        {
            return false;
        }

        string name =
            Path.GetFileNameWithoutExtension(
                filePath
            );

        // Only in the gzip case does .rnx remain on the name here, since
        // GetFileNameWithoutExtension removed just the .gz.
        if (name.EndsWith(
                ".rnx",
                StringComparison.OrdinalIgnoreCase
            ))
        {
            name =
                Path.GetFileNameWithoutExtension(
                    name
                );
        }

        return
        name.EndsWith(
            "daily",
            StringComparison.OrdinalIgnoreCase
        ) ||
        name.EndsWith(
            "hourly",
            StringComparison.OrdinalIgnoreCase
        ) ||
        name.EndsWith(
            "mgex",
            StringComparison.OrdinalIgnoreCase
        ) ||
        name.EndsWith(
            "monthly",
            StringComparison.OrdinalIgnoreCase
        ) ||
        name.EndsWith(
            "multi",
            StringComparison.OrdinalIgnoreCase
        ) ||
        name.EndsWith(
            "quarter",
            StringComparison.OrdinalIgnoreCase
        ) ||
        name.EndsWith(
            "sat",
            StringComparison.OrdinalIgnoreCase
        ) ||
        name.EndsWith(
            "yearly",
            StringComparison.OrdinalIgnoreCase
        );
    }

    private static bool IsVendorStatusExtension(
        string extension)
    {
        return
        extension.Equals(
            "screen",
            StringComparison.OrdinalIgnoreCase
        ) ||
        extension.Equals(
            "screen-preview",
            StringComparison.OrdinalIgnoreCase
        ) ||
        extension.Equals(
            "file",
            StringComparison.OrdinalIgnoreCase
        ) ||
        extension.Equals(
            "fileuri",
            StringComparison.OrdinalIgnoreCase
        ) ||
        extension.Equals(
            "stream",
            StringComparison.OrdinalIgnoreCase
        ) ||
        extension.Equals(
            "picturestream",
            StringComparison.OrdinalIgnoreCase
        ) ||
        extension.Equals(
            "bookmark",
            StringComparison.OrdinalIgnoreCase
        ) ||
        extension.Equals(
            "ondemand",
            StringComparison.OrdinalIgnoreCase
        );
    }

    /// <summary>
    /// Returns the first matching reason in a fixed order: vendor extension, gzip wrapper,
    /// unsupported extension, then no extension. For example, notes.txt gives the unsupported .txt
    /// message.
    /// </summary>
    private static string GetRejectedReason(
        string filePath,
        string extension,
        bool acceptedAsObservation,
        bool acceptedAsNavigation)
    {
        if (acceptedAsObservation ||
            acceptedAsNavigation)
        {
            return string.Empty;
        }

        if (IsVendorStatusExtension(
                extension
            ))
        {
            return
                "Rejected reference vendor/status file: " +
                extension +
                ".";
        }

        if (IsGzipFile(
                filePath
            ) &&
            extension.Equals(
                ".gz",
                StringComparison.OrdinalIgnoreCase
            ))
        {
            return "Rejected unsupported reference compressed file.";
        }

        if (!string.IsNullOrWhiteSpace(
                extension
            ))
        {
            return
                "Rejected by GNSS file rules: unsupported RINEX extension " +
                extension +
                ".";
        }

        return "Rejected by GNSS file rules: file does not have a supported RINEX extension.";
    }

    /// <summary>
    /// Trailing separators are trimmed first, because GetFileName of a path ending in a separator
    /// is empty; data/Reference/ gives Reference, which matches.
    /// </summary>
    private static bool IsNotReferenceFolder(
        string folderPath)
    {
        string folderName =
            Path.GetFileName(
                Path.GetFullPath(
                    folderPath
                )
                .TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar
                )
            );

        return !folderName.Equals(
            "reference",
            StringComparison.OrdinalIgnoreCase
        );
    }

    /// <summary>
    /// Only .crx and d-type names need conversion; .rnx and o-type files are used as they are.
    /// </summary>
    private static bool IsCompressedObservation(
        string filePath)
    {
        string extension =
            GetEffectiveExtension(
                filePath
            );

        return extension.Equals(
                   ".crx",
                   StringComparison.OrdinalIgnoreCase
               ) ||
               extension.Equals(
                   ".26d",
                   StringComparison.OrdinalIgnoreCase
               ) ||
               HasYearExtension(
                   extension,
                   'd'
               );
    }

    /// <summary>
    /// The message is built from the file name alone, so two files with the same name in different
    /// folders share one reason.
    /// </summary>
    private static void AddConverterMissingReason(
        List<string> rejectedReasons,
        string filePath)
    {
        string reason =
            Path.GetFileName(
                filePath
            ) +
            " - failed to process: crx2rnx.exe was not found.";

        if (rejectedReasons.Contains(
                reason,
                StringComparer.OrdinalIgnoreCase
            ))
        {
            return;
        }

        rejectedReasons.Add(
            reason
        );
    }

    /// <summary>
    /// The first existing candidate wins, so the search order decides which converter runs.
    /// </summary>
    private static bool TryFindConverter(
        out string converterPath)
    {
        foreach (string candidate in EnumerateConverterCandidates())
        {
            if (!File.Exists(
                    candidate
                ))
            {
                continue;
            }

            converterPath =
                candidate;

            return true;
        }

        converterPath =
            string.Empty;

        return false;
    }

    /// <summary>
    /// When the override list is set, it is the whole search. Otherwise three fixed relative paths
    /// are tried under each base directory, one base directory at a time.
    /// </summary>
    private static IEnumerable<string> EnumerateConverterCandidates()
    {
        if (HatanakaConverterSearchPathsOverride is not null)
        {
            foreach (string candidate in HatanakaConverterSearchPathsOverride)
            {
                if (string.IsNullOrWhiteSpace(
                        candidate
                    ))
                {
                    continue;
                }

                yield return
                    System.IO.Path.GetFullPath(
                        candidate
                    );
            }

            yield break;
        }

        string[] relativeCandidates =
        [
            Path.Combine(
                "Tools",
                "RNXCMP",
                "bin",
                StringTable.GetString16648()
            ),
            Path.Combine(
                "Tools",
                StringTable.GetString16646(),
                StringTable.GetString16648()
            ),
            Path.Combine(
                "Tools",
                StringTable.GetString16646(),
                StringTable.eEW()
            )
        ];

        foreach (string baseDirectory in EnumerateBaseDirectories())
        {
            foreach (string relativeCandidate in relativeCandidates)
            {
                yield return Path.GetFullPath(Path.Combine(baseDirectory, relativeCandidate));
            }
        }
    }

    /// <summary>
    /// Yields the app base directory, then the current directory, then the base directory again
    /// followed by up to seven of its ancestors, eight paths from that walk. Duplicates are not
    /// removed, so some paths are checked twice.
    /// </summary>
    private static IEnumerable<string> EnumerateBaseDirectories()
    {
        yield return
            AppContext.BaseDirectory;

        yield return
            Directory.GetCurrentDirectory();

        DirectoryInfo? current =
            new DirectoryInfo(
                AppContext.BaseDirectory
            );

        for (int index = 0;
             index < 8 &&
             current is not null;
             index++)
        {
            yield return
                current.FullName;

            current =
                current.Parent;
        }
    }

    /// <summary>
    /// Writes the converted file into the work directory under the source name with .rnx, and
    /// reuses it when its write time is not older than the source's. Only a NotSupportedException
    /// from the smoothing block falls back to the external converter; any other exception reaches
    /// the caller.
    /// </summary>
    private async Task<string> ConvertCompressedObservationAsync(
        GnssProject project,
        string folderPath,
        string sourcePath,
        CancellationToken cancellationToken)
    {
        string workDirectory =
            GetWorkDirectory(
                project,
                folderPath
            );

        Directory.CreateDirectory(
            workDirectory
        );

        string outputPath =
            Path.Combine(
                workDirectory,
                Path.GetFileNameWithoutExtension(
                    sourcePath
                ) +
                ".rnx"
            );

        // After conversion the output is stamped with the source's write time, so an unchanged
        // source finds an equal time here and is not converted again.
        if (File.Exists(
                outputPath
            ) &&
            File.GetLastWriteTimeUtc(
                outputPath
            ) >=
            File.GetLastWriteTimeUtc(
                sourcePath
            ))
        {
            return outputPath;
        }

        try
        {
            // Smoothing writes to a temporary name that is moved into place, so a failed or
            // cancelled run never leaves a partial file at the output path.
            string temporaryPath =
                outputPath + ".rinex4.tmp";

            try
            {
                await rinexSmoother.SmoothFileAsync(
                    sourcePath,
                    temporaryPath,
                    cancellationToken
                );
            }
            catch
            {
                // The partial temporary file is removed before rethrowing, whatever the exception.
                TryDeleteFile(
                    temporaryPath
                );

                throw;
            }

            // File.Move without overwrite fails when the target exists, so the old output is
            // deleted first.
            if (File.Exists(
                    outputPath
                ))
            {
                File.Delete(
                    outputPath
                );
            }

            File.Move(
                temporaryPath,
                outputPath
            );

            // The source's time is copied, not the current time, so the freshness check compares
            // against the source exactly.
            File.SetLastWriteTimeUtc(
                outputPath,
                File.GetLastWriteTimeUtc(
                    sourcePath
                )
            );

            // Returns once the output opens with non-zero length, or when the polling runs out.
            await WaitForFileAsync(
                outputPath,
                cancellationToken
            );

            return outputPath;
        }
        catch (NotSupportedException)
        {
        }

        // Reached only after smoothing threw NotSupportedException. A missing converter becomes
        // ConverterUnavailableException, which the caller handles apart from other failures.
        if (!TryFindConverter(
                out string converterPath
            ))
        {
            throw new ConverterUnavailableException();
        }

        return await RunConverterAsync(
            project,
            folderPath,
            sourcePath,
            converterPath,
            cancellationToken
        );
    }

    /// <summary>
    /// Best effort: I/O and access errors are swallowed, so cleanup never replaces the exception
    /// being rethrown.
    /// </summary>
    private static void TryDeleteFile(
        string filePath)
    {
        try
        {
            if (File.Exists(
                    filePath
                ))
            {
                File.Delete(
                    filePath
                );
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Runs the external converter on a copy of the source inside the work directory, so the
    /// expected output path, computed next to the input, is in the work directory too. The copy and
    /// the output are both reused when they are not older than their source.
    /// </summary>
    private static async Task<string> RunConverterAsync(
        GnssProject project,
        string folderPath,
        string sourcePath,
        string converterPath,
        CancellationToken cancellationToken)
    {
        string workDirectory =
            GetWorkDirectory(
                project,
                folderPath
            );

        Directory.CreateDirectory(
            workDirectory
        );

        string inputPath =
            sourcePath;

        // A source already in the work directory, such as an expanded gzip file, is used in place;
        // the folder compare ignores case.
        if (!(Path.GetDirectoryName(
                  Path.GetFullPath(
                      sourcePath
                  )
              ) ??
              workDirectory)
            .Equals(
                workDirectory,
                StringComparison.OrdinalIgnoreCase
            ))
        {
            inputPath =
                Path.Combine(
                    workDirectory,
                    Path.GetFileName(sourcePath)
                );

            // The copy is refreshed when it is missing or older than the source, then given the
            // source's write time for the later freshness checks.
            if (!File.Exists(
                    inputPath
                ) ||
                File.GetLastWriteTimeUtc(
                    inputPath
                ) <
                File.GetLastWriteTimeUtc(
                    sourcePath
                ))
            {
                File.Copy(
                    sourcePath,
                    inputPath,
                    true
                );

                File.SetLastWriteTimeUtc(
                    inputPath,
                    File.GetLastWriteTimeUtc(
                        sourcePath
                    )
                );
            }
        }

        // The expected name comes from GetConvertedPath: site.05d becomes site.05o, and site.crx
        // becomes site.rnx.
        string expectedPath =
            GetConvertedPath(
                inputPath
            );

        if (File.Exists(
                expectedPath
            ) &&
            File.GetLastWriteTimeUtc(
                expectedPath
            ) >=
            File.GetLastWriteTimeUtc(
                inputPath
            ))
        {
            return expectedPath;
        }

        // An expected file that exists at this point is stale. It is remembered so the fallback
        // search below never returns it.
        string? previousOutputPath =
            File.Exists(
                expectedPath
            )
                ? expectedPath
                : null;

        // No shell is used, and both streams are redirected so their text can go into the failure
        // message. The input path is passed as a single argument, so spaces in it need no quoting.
        ProcessStartInfo startInfo =
            new()
            {
                FileName = converterPath,
                WorkingDirectory = workDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

        startInfo.ArgumentList.Add(
            inputPath
        );

        Process? startedProcess =
            Process.Start(
                startInfo
            );

        // Process.Start returns null when no new process was started; that is raised as a data
        // error, so the caller rejects the file.
        if (startedProcess is null)
        {
            throw new InvalidDataException(
                "RINEX4_COMPRESSED_CONVERTER_START_FAILED"
            );
        }

        using Process process =
            startedProcess;

        // Both streams are read to the end before waiting for exit, so the child cannot block on a
        // full pipe buffer. Stdout and stderr are drained at the same time.
        Task<string> standardOutputTask =
            process.StandardOutput.ReadToEndAsync(cancellationToken);

        Task<string> standardErrorTask =
            process.StandardError.ReadToEndAsync(cancellationToken);

        string standardOutput =
            await standardOutputTask;

        string standardError =
            await standardErrorTask;

        // Cancellation makes this method throw; the child process is not killed here.
        await process.WaitForExitAsync(cancellationToken);

        if (process.ExitCode != 0)
        {
            // Empty streams are left out, so when the converter printed nothing the message ends
            // with the exit code and a dot.
            string detail =
                string.Join(
                    " ",
                    new[]
                    {
                        standardOutput.Trim(),
                        standardError.Trim()
                    }.Where(
                        value =>
                            !string.IsNullOrWhiteSpace(
                                value
                            )
                    )
                );

            throw new InvalidDataException(!string.IsNullOrWhiteSpace(detail) ? $"RINEX4_COMPRESSED_CONVERTER_FAILED_EXIT_CODE:{process.ExitCode}:{detail}" : $"RINEX4_COMPRESSED_CONVERTER_FAILED_EXIT_CODE:{process.ExitCode}.");
        }

        // If the converter wrote a different name than expected, the newest observation-like file
        // in the work directory is taken, skipping the stale expected file. That can be any such
        // file in the folder, not only one from this run.
        if (!File.Exists(
                expectedPath
            ))
        {
            string? latestOutputPath =
                Directory.EnumerateFiles(
                        workDirectory,
                        "*",
                        SearchOption.TopDirectoryOnly
                    )
                    .Where(
                        path =>
                            IsObservationOutput(
                                path
                            )
                    )
                    .Where(
                        path =>
                            previousOutputPath is null ||
                            !path.Equals(
                                previousOutputPath,
                                StringComparison.OrdinalIgnoreCase
                            )
                    )
                    .OrderByDescending(
                        path =>
                            File.GetLastWriteTimeUtc(
                                path
                            )
                    )
                    .FirstOrDefault();

            if (latestOutputPath is null)
            {
                throw new InvalidDataException(
                    "RINEX4_COMPRESSED_EXPECTED_OUTPUT_FILE_WAS_NOT_CREATED"
                );
            }

            await WaitForFileAsync(
                latestOutputPath,
                cancellationToken
            );

            return latestOutputPath;
        }

        // Stamped with the input's write time, so the next run's freshness check skips conversion
        // for an unchanged input; the fallback output found above is not stamped.
        File.SetLastWriteTimeUtc(
            expectedPath,
            File.GetLastWriteTimeUtc(
                inputPath
            )
        );
        await WaitForFileAsync(
            expectedPath,
            cancellationToken
        );

        return expectedPath;
    }

    /// <summary>
    /// Polls up to 20 times, 100 ms apart, about two seconds in all, until the file opens with
    /// non-zero length. I/O and access errors are ignored on the first 19 tries and thrown on the
    /// last; a file still empty after every try returns without error.
    /// </summary>
    private static async Task WaitForFileAsync(
        string filePath,
        CancellationToken cancellationToken)
    {
        for (int attempt = 0; attempt < 20; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                using FileStream stream =
                    File.Open(
                        filePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite
                    );

                // A zero-length file counts as not ready and is polled again.
                if (stream.Length > 0)
                {
                    return;
                }
            }
            catch (IOException) when (attempt < 19)
            {
            }
            catch (UnauthorizedAccessException) when (attempt < 19)
            {
            }

            // The delay honours cancellation, so a cancelled wait throws right away instead of
            // finishing the remaining tries.
            await Task.Delay(
                100,
                cancellationToken
            );
        }
    }

    /// <summary>
    /// Maps a compact name to the plain name the converter is expected to write: .crx gives .rnx
    /// and a two-digit-year d gives o, as in .05d to .05o. Anything else gets .rnx.
    /// </summary>
    private static string GetConvertedPath(
        string filePath)
    {
        string extension =
            GetEffectiveExtension(
                filePath
            );

        if (extension.Equals(
                ".crx",
                StringComparison.OrdinalIgnoreCase
            ))
        {
            return
                Path.ChangeExtension(
                    filePath,
                    ".rnx"
                );
        }

        if (HasYearExtension(
                extension,
                'd'
            ))
        {
            // The range drops the last letter, so .05d gives .05, and o is then appended.
            string convertedExtension =
                extension[
                    ..^1] +
                'o';

            return
                Path.ChangeExtension(
                    filePath,
                    convertedExtension
                );
        }

        if (extension.Equals(
                ".26d",
                StringComparison.OrdinalIgnoreCase
            ))
        {
            return
                Path.ChangeExtension(
                    filePath,
                    ".26o"
                );
        }

        return
            Path.ChangeExtension(
                filePath,
                ".rnx"
            );
    }

    /// <summary>
    /// Observation-like names used to pick a converter output when the expected name is missing.
    /// </summary>
    private static bool IsObservationOutput(
        string filePath)
    {
        string extension =
            GetEffectiveExtension(
                filePath
            );

        return extension.Equals(
                   ".26o",
                   StringComparison.OrdinalIgnoreCase
               ) ||
               extension.Equals(
                   ".obs",
                   StringComparison.OrdinalIgnoreCase
               ) ||
               extension.Equals(
                   ".rnx",
                   StringComparison.OrdinalIgnoreCase
               ) ||
               HasYearExtension(
                   extension,
                   'o'
               );
    }

    /// <summary>
    /// Writes the expanded file into the work directory under the source name minus .gz, so
    /// site.26o.gz gives site.26o, and reuses it when it is not older than the source.
    /// </summary>
    private static async Task<string> DecompressGzipAsync(
        GnssProject project,
        string folderPath,
        string sourcePath,
        CancellationToken cancellationToken)
    {
        string workDirectory =
            GetWorkDirectory(
                project,
                folderPath
            );

        Directory.CreateDirectory(
            workDirectory
        );

        string outputPath =
            Path.Combine(
                workDirectory,
                Path.GetFileNameWithoutExtension(
                    sourcePath
                )
            );

        if (File.Exists(
                outputPath
            ) &&
            File.GetLastWriteTimeUtc(
                outputPath
            ) >=
            File.GetLastWriteTimeUtc(
                sourcePath
            ))
        {
            return outputPath;
        }

        // Decompresses to a temporary file that is moved into place afterwards, so the output path
        // never holds a partly written file.
        string temporaryPath =
            outputPath + ".rinex4.tmp";

        // The nested using blocks close and flush the target before the move below.
        await using (FileStream source = File.OpenRead(sourcePath))
        {
            await using (GZipStream gzip = new(source, CompressionMode.Decompress))
            {
                await using (FileStream target = File.Create(temporaryPath))
                {
                    await gzip.CopyToAsync(
                        target,
                        cancellationToken
                    );
                }
            }
        }

        // The old output is deleted because File.Move does not overwrite; the new file then takes
        // the source's write time for the freshness test above.
        if (File.Exists(
                outputPath
            ))
        {
            File.Delete(
                outputPath
            );
        }

        File.Move(
            temporaryPath,
            outputPath
        );

        File.SetLastWriteTimeUtc(
            outputPath,
            File.GetLastWriteTimeUtc(
                sourcePath
            )
        );

        return outputPath;
    }

    /// <summary>
    /// With an output folder set, work files go four levels below it; otherwise they go two levels
    /// below the import folder. Decompression and both conversion paths call this, so they share
    /// one directory.
    /// </summary>
    private static string GetWorkDirectory(
        GnssProject project,
        string folderPath)
    {
        if (!string.IsNullOrWhiteSpace(
                project.OutputFolder
            ))
        {
            return Path.Combine(
                project.OutputFolder,
                StringTable.Hl(),
                StringTable.Zv(),
                StringTable.cXM(),
                StringTable.aCn()
            );
        }

        return Path.Combine(
            Path.GetFullPath(
                folderPath
            ),
            StringTable.Zv(),
            StringTable.aCn()
        );
    }

    /// <summary>
    /// Invalid file-name characters split the name, and the pieces are joined with underscores, so
    /// a run of invalid characters becomes one underscore; which characters are invalid depends on
    /// the platform. A name left blank becomes imported-project.
    /// </summary>
    private static string SanitizeFileName(
        string name)
    {
        string sanitized =
            string.Join(
                    '_',
                    name.Split(
                        Path.GetInvalidFileNameChars(),
                        StringSplitOptions.RemoveEmptyEntries
                    )
                )
                .Trim();

        return string.IsNullOrWhiteSpace(
            sanitized
        )
            ? "imported-project"
            : sanitized;
    }

    /// <summary>
    /// Lower-casing the full path makes the test ignore case against the lower-case marker. Any
    /// path containing reference, window300s and files as consecutive whole folder names matches,
    /// whatever comes before them.
    /// </summary>
    private static bool IsReferenceDemoPath(
        string filePath)
    {
        string normalizedPath =
            Path.GetFullPath(
                    filePath
                )
                .Replace(
                    Path.AltDirectorySeparatorChar,
                    Path.DirectorySeparatorChar
                )
                .ToLowerInvariant();

        string marker =
            $"{Path.DirectorySeparatorChar}reference{Path.DirectorySeparatorChar}window300s{Path.DirectorySeparatorChar}files{Path.DirectorySeparatorChar}";

        return
        normalizedPath.Contains(
            marker,
            StringComparison.Ordinal
        );
    }

    /// <summary>
    /// A station with a demo entry gets one coordinate set copied into the plain, geographic,
    /// adjusted, ECEF and projected fields. A name without an entry leaves the station untouched.
    /// </summary>
    private void ApplyDemoCoordinates(
        GnssStation station)
    {
        if (!TryGetDemoCoordinates(
                station.StationName,
                out double latitude,
                out double longitude,
                out double ellipsoidHeight))
        {
            return;
        }

        station.CoordinateSource =
            GnssCoordinateSource.Geographic;

        station.Latitude =
            latitude;

        station.Longitude =
            longitude;

        station.EllipsoidHeight =
            ellipsoidHeight;

        station.GeographicCoordinate.Latitude =
            latitude;

        station.GeographicCoordinate.Longitude =
            longitude;

        station.GeographicCoordinate.EllipsoidHeight =
            ellipsoidHeight;

        station.AdjustedLatitude =
            latitude;

        station.AdjustedLongitude =
            longitude;

        station.AdjustedEllipsoidalHeight =
            ellipsoidHeight;

        (double ecefX, double ecefY, double ecefZ) =
            CoordinateConverter.GeodeticToEcef(latitude, longitude, ellipsoidHeight);

        // ECEF is derived from the same latitude, longitude and height, so the approximate and
        // stored ECEF values agree exactly.
        station.ApproxEcefX =
            ecefX;

        station.ApproxEcefY =
            ecefY;

        station.ApproxEcefZ =
            ecefZ;

        station.EcefCoordinate.X =
            ecefX;

        station.EcefCoordinate.Y =
            ecefY;

        station.EcefCoordinate.Z =
            ecefZ;

        // The zone depends only on longitude: below 126 degrees gives 51, otherwise 52. Every demo
        // entry lies near 139.6 degrees, so demo stations use 52.
        int utmZone =
            longitude <
            126.0
                ? 51
                : 52;

        (double easting, double northing, double orthometricHeight) =
            coordinateTransformer.ProjectToUtm(latitude, longitude, ellipsoidHeight, utmZone);

        station.Easting =
            easting;

        station.Northing =
            northing;

        station.OrthometricHeight =
            orthometricHeight;

        station.ProjectedCoordinate.Easting =
            easting;

        station.ProjectedCoordinate.Northing =
            northing;

        station.ProjectedCoordinate.Elevation =
            orthometricHeight;

        // The CRS id follows the zone chosen above.
        station.ProjectedCoordinate.CrsId =
            utmZone ==
            51
                ? "EPSG:3099"
                : "EPSG:3100";

        station.ProjectedCoordinate.Status =
            "present-demo-projection";

        // Only BLLM becomes known control, with its coordinates and ECEF copied into the known
        // fields.
        if (station.StationName.Equals(
                "BLLM",
                StringComparison.OrdinalIgnoreCase
            ))
        {
            station.Role =
                GnssStationRole.KnownControl;

            station.ControlType =
                GnssControlType.Bllm;

            station.IsKnown =
                true;

            station.IsKnownControl =
                true;

            station.StationType =
                "BLLM known station";

            station.CoordinateStatus =
                "Known";

            station.KnownLatitude =
                latitude;

            station.KnownLongitude =
                longitude;

            station.KnownEllipsoidalHeight =
                ellipsoidHeight;

            station.KnownEcefX =
                ecefX;

            station.KnownEcefY =
                ecefY;

            station.KnownEcefZ =
                ecefZ;

            return;
        }

        if (station.StationName.StartsWith(
                "UNK",
                StringComparison.OrdinalIgnoreCase
            ))
        {
            station.Role =
                GnssStationRole.UnknownControl;

            station.ControlType =
                GnssControlType.ProjectControl;

            station.IsKnown =
                false;

            station.IsKnownControl =
                false;

            station.StationType =
                "Unknown station";

            station.CoordinateStatus =
                "Processed";

            station.KnownLatitude =
                null;

            station.KnownLongitude =
                null;

            station.KnownEllipsoidalHeight =
                null;

            station.KnownEcefX =
                null;

            station.KnownEcefY =
                null;

            station.KnownEcefZ =
                null;
        }
    }

    /// <summary>
    /// Looks the name up in a fixed table, ignoring case. An unknown name gives zeros and false, so
    /// the zero pair is the not-found signal.
    /// </summary>
    private static bool TryGetDemoCoordinates(
        string stationName,
        out double latitude,
        out double longitude,
        out double ellipsoidHeight)
    {
        var coordinates = stationName.ToUpperInvariant() switch
        {
            "BLLM" => (Latitude: 35.1608750390d, Longitude: 139.6138372530d, EllipsoidHeight: 70.153d),
            "COP1" => (Latitude: 35.1616500d, Longitude: 139.6172000d, EllipsoidHeight: 72.0d),
            "EDU1" => (Latitude: 35.1579000d, Longitude: 139.6195000d, EllipsoidHeight: 68.5d),
            "IND1" => (Latitude: 35.1548000d, Longitude: 139.6119000d, EllipsoidHeight: 74.2d),
            "TSUN3" => (Latitude: 35.1642000d, Longitude: 139.6087000d, EllipsoidHeight: 69.3d),
            _ => (Latitude: 0d, Longitude: 0d, EllipsoidHeight: 0d)
        };

        latitude = coordinates.Latitude;
        longitude = coordinates.Longitude;
        ellipsoidHeight = coordinates.EllipsoidHeight;

        return !(latitude == 0 &&
                 longitude == 0);
    }

    /// <summary>
    /// Leaves a valid window alone, meaning both ends are set and the end is after the start.
    /// Otherwise it fills one from the table: COP1 gets 10 to 105 minutes after midnight, a
    /// duration of 5700 seconds.
    /// </summary>
    private static void GenerateDemoObservationTimes(
        GnssStation station)
    {
        if (station.ObservationStart is not null &&
            station.ObservationEnd is not null &&
            station.ObservationEnd >
            station.ObservationStart)
        {
            return;
        }

        if (!TryGetDemoObservationWindow(
                station.StationName,
                station.ObservationStart,
                out DateTimeOffset start,
                out DateTimeOffset end))
        {
            return;
        }

        station.ObservationStart =
            start;

        station.ObservationEnd =
            end;

        station.OccupationDurationSeconds =
            (end - start)
            .TotalSeconds;

        // The interval defaults to 30 seconds only when none was read.
        station.ObservationIntervalSeconds ??=
            30;

        // The status is appended after a semicolon rather than replaced, so earlier notes stay.
        station.Status =
            string.IsNullOrWhiteSpace(
                station.Status
            )
                ? "Generated observation start/end time"
                : station.Status +
                  "; generated observation start/end time";
    }

    /// <summary>
    /// Used for the diagnostics after each accepted observation is imported; times print in UTC, or
    /// as null.
    /// </summary>
    private static string DescribeRinexFile(
        GnssRinexFile rinexFile)
    {
        return
            $"Demo RINEX parser recognized observation metadata from: {Environment.NewLine}" +
            $"{StringTable.cxI()}{Path.GetFileName(rinexFile.FilePath)}{Environment.NewLine}" +
            $"Demo parsed observation start time: {FormatUtc(rinexFile.ObservationStart)}{Environment.NewLine}" +
            $"Demo parsed observation end time: {FormatUtc(rinexFile.ObservationEnd)}{Environment.NewLine}" +
            $"Time source: {rinexFile.ObservationTimeSource}";
    }

    /// <summary>
    /// Converts to UTC before formatting with the invariant culture; 09:30 at +09:00 prints as
    /// 00:30 UTC on the same date.
    /// </summary>
    private static string FormatUtc(
        DateTimeOffset? value)
    {
        if (value is null)
        {
            return "null";
        }

        DateTimeOffset utc =
            value.Value;

        utc =
            utc.ToUniversalTime();

        return utc.ToString(
            "yyyy-MM-dd HH:mm:ss 'UTC'",
            CultureInfo.InvariantCulture
        );
    }

    /// <summary>
    /// The window is anchored at midnight of the existing start's date in that start's own offset,
    /// or at a fixed default date in UTC when there is no start. Times within the day come from a
    /// per-station table; IND1, for example, runs from 2:00 to 3:30.
    /// </summary>
    private static bool TryGetDemoObservationWindow(
        string stationName,
        DateTimeOffset? existingStart,
        out DateTimeOffset start,
        out DateTimeOffset end)
    {
        DateTimeOffset baseDate =
            existingStart is DateTimeOffset existing
                ? new DateTimeOffset(
                    existing.Year,
                    existing.Month,
                    existing.Day,
                    0,
                    0,
                    0,
                    existing.Offset
                )
                : new DateTimeOffset(
                    2005,
                    4,
                    2,
                    0,
                    0,
                    0,
                    TimeSpan.Zero
                );

        (TimeSpan Start, TimeSpan End)? window =
            stationName.ToUpperInvariant() switch
            {
                "BLLM" => (TimeSpan.FromHours(0), TimeSpan.FromHours(5)),
                "COP1" => (TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(105)),
                "EDU1" => (TimeSpan.FromMinutes(70), TimeSpan.FromMinutes(175)),
                "IND1" => (TimeSpan.FromHours(2), TimeSpan.FromMinutes(210)),
                "TSUN3" => (TimeSpan.FromHours(3), TimeSpan.FromMinutes(260)),
                _ => null
            };

        if (window is null)
        {
            start =
                default;

            end =
                default;

            return false;
        }

        start =
            baseDate.Add(
                window.Value.Start
            );

        end =
            baseDate.Add(
                window.Value.End
            );

        return true;
    }

    /// <summary>
    /// A blank value gives an empty string and A-B gives B, while A-B-C and -B are returned
    /// trimmed, as written.
    /// </summary>
    private static string ParseDependsOn(
        string value)
    {
        if (string.IsNullOrWhiteSpace(
                value
            ))
        {
            return string.Empty;
        }

        string[] parts =
            value.Split(
                '-',
                StringSplitOptions.RemoveEmptyEntries |
                StringSplitOptions.TrimEntries
            );

        if (parts.Length != 2)
        {
            return value.Trim();
        }

        return parts[1];
    }

    /// <summary>
    /// Any unmatched value, including SingleKnownBase, gets the default label.
    /// </summary>
    private static string GetWorkflowLabel(
        GnssControlWorkflowType workflowType)
    {
        return
            workflowType switch
            {
                GnssControlWorkflowType
                .TwoKnownControls =>
                "Two known controls",

                GnssControlWorkflowType
                .LeapfrogControl =>
                "Leapfrog control",

                GnssControlWorkflowType
                .MixedControlNetwork =>
                "Mixed control network",

                GnssControlWorkflowType
                .StarNetwork =>
                "Star network",

                _ =>
                "Single known base"
            };
    }

    /// <summary>
    /// Tests substrings of the normalized text in a fixed order, and the first match wins. For
    /// example, Two known + unknown normalizes to twoknownunknown and becomes mixed, not two known
    /// controls. Text with no match returns the fallback.
    /// </summary>
    private static GnssControlWorkflowType ParseWorkflowType(
        string value,
        GnssControlWorkflowType fallback)
    {
        string normalized =
            NormalizeColumnName(
                value
            );

        if (normalized.Contains(
                "mixed",
                StringComparison.OrdinalIgnoreCase
            ) ||
            normalized.Contains(
                "mixedcontrolnetwork",
                StringComparison.OrdinalIgnoreCase
            ) ||
            normalized.Contains(
                "unknown",
                StringComparison.OrdinalIgnoreCase
            ))
        {
            return
                GnssControlWorkflowType
                    .MixedControlNetwork;
        }

        if (normalized.Contains(
                "two",
                StringComparison.OrdinalIgnoreCase
            ))
        {
            return
                GnssControlWorkflowType
                    .TwoKnownControls;
        }

        if (normalized.Contains(
                "leapfrog",
                StringComparison.OrdinalIgnoreCase
            ))
        {
            return
                GnssControlWorkflowType
                    .LeapfrogControl;
        }

        if (normalized.Contains(
                "star",
                StringComparison.OrdinalIgnoreCase
            ))
        {
            return
                GnssControlWorkflowType
                    .StarNetwork;
        }

        if (normalized.Contains(
                "single",
                StringComparison.OrdinalIgnoreCase
            ))
        {
            return
                GnssControlWorkflowType
                    .SingleKnownBase;
        }

        return fallback;
    }

    /// <summary>
    /// Ignores case. Enum.TryParse also accepts numeric text, which parses to that underlying value
    /// even if no member has it. Blank or unknown text gives the fallback.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(
        string value,
        TEnum fallback)
        where TEnum : struct
    {
        return
            Enum.TryParse<TEnum>(
                value,
                true,
                out TEnum parsed
            )
                ? parsed
                : fallback;
    }

    /// <summary>
    /// Uses the invariant culture and allows an optional sign; blank, decimal or out-of-range text
    /// gives null.
    /// </summary>
    private static int? ParseInt(
        string value)
    {
        return
            int.TryParse(
                value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int parsed
            )
                ? parsed
                : null;
    }

    /// <summary>
    /// NumberStyles.Float allows a decimal point and an exponent but no thousands separator, so 1e3
    /// parses and 1,500 gives null.
    /// </summary>
    private static double? ParseDouble(
        string value)
    {
        return
            double.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double parsed
            )
                ? parsed
                : null;
    }

    /// <summary>
    /// Header cells are checked left to right, and the first cell matching any alias wins. Both
    /// sides are normalized, so aliases can be written with or without punctuation.
    /// </summary>
    private static int FindColumn(
        string[] header,
        params string[] names)
    {
        for (int index = 0;
             index <
             header.Length;
             index++)
        {
            string normalized =
                NormalizeColumnName(
                    header[index]
                );

            if (names.Any(
                    name =>
                        normalized.Equals(
                            NormalizeColumnName(
                                name
                            ),
                            StringComparison.OrdinalIgnoreCase
                        )
                ))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Keeps only letters and digits, lower-cased: Ellipsoid Height (m) becomes ellipsoidheightm,
    /// which matches none of the height aliases.
    /// </summary>
    private static string NormalizeColumnName(
        string value)
    {
        return new string(
            value
                .Where(
                    char.IsLetterOrDigit
                )
                .ToArray()
        )
            .ToLowerInvariant();
    }

    /// <summary>
    /// Any index out of range, including the -1 of a missing column and positions past the end of a
    /// short row, gives an empty string; values are trimmed.
    /// </summary>
    private static string GetColumn(
        string[] columns,
        int index)
    {
        return
            index < 0 ||
            index >=
            columns.Length
                ? string.Empty
                : columns[index]
                    .Trim();
    }

    /// <summary>
    /// Splits on commas outside double quotes. Quotes are removed, and a doubled quote inside
    /// quotes becomes one quote, so a,"b,c","d""e" gives a, b,c and d"e. An empty line yields one
    /// empty field, a trailing comma adds an empty last field, and fields are not trimmed here.
    /// </summary>
    private static string[] SplitCsvLine(
        string line)
    {
        List<string> fields =
            [];

        StringBuilder current =
            new();

        bool inQuotes =
            false;

        for (int index = 0; index < line.Length; index++)
        {
            char character =
                line[index];

            if (character ==
                '"')
            {
                if (inQuotes &&
                    index + 1 <
                    line.Length &&
                    line[index + 1] ==
                    '"')
                {
                    current.Append(
                        '"'
                    );

                    index++;
                }
                else
                {
                    inQuotes =
                        !inQuotes;
                }

                continue;
            }

            if (character ==
                ',' &&
                !inQuotes)
            {
                fields.Add(
                    current.ToString()
                );

                current.Clear();

                continue;
            }

            current.Append(
                character
            );
        }

        fields.Add(
            current.ToString()
        );

        return fields.ToArray();
    }

    /// <summary>
    /// Looks for the metadata file in the folder, then in its parent. The first folder that has it
    /// becomes the dataset root for resolving relative paths, and the reference-result file beside
    /// it is optional.
    /// </summary>
    private static ValidationDataset? LoadValidationDataset(
        string folderPath)
    {
        foreach (string directory in EnumerateSelfAndParent(folderPath))
        {
            string metadataPath =
                Path.Combine(
                    directory,
                    StringTable.cxp()
                );

            string referenceResultPath =
                Path.Combine(
                    directory,
                    StringTable.cxQ()
                );

            if (!File.Exists(
                    metadataPath
                ))
            {
                continue;
            }

            try
            {
                DatasetMetadata? metadata =
                    JsonSerializer.Deserialize<DatasetMetadata>(
                        File.ReadAllText(
                            metadataPath
                        ),
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive =
                                true
                        }
                    );

                GnssReferenceResult? referenceResult =
                    File.Exists(
                        referenceResultPath
                    )
                        ? JsonSerializer.Deserialize<GnssReferenceResult>(
                            File.ReadAllText(
                                referenceResultPath
                            ),
                            new JsonSerializerOptions
                            {
                                PropertyNameCaseInsensitive =
                                    true
                            }
                        )
                        : null;

                // A file that deserializes to null, such as the JSON literal null, moves the
                // search on to the parent.
                if (metadata is not null)
                {
                    return new ValidationDataset(directory, metadata, referenceResult);
                }
            }
            catch (JsonException)
            {
                // A read or parse error ends the search with no dataset, and the parent folder is
                // not tried.
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Yields at most two paths; a root folder has no parent, so only the root itself is yielded.
    /// </summary>
    private static IEnumerable<string> EnumerateSelfAndParent(
        string folderPath)
    {
        string fullPath =
            Path.GetFullPath(
                folderPath
            );

        yield return
            fullPath;

        DirectoryInfo? parent =
            Directory.GetParent(
                fullPath
            );

        if (parent is not null)
        {
            yield return
                parent.FullName;
        }
    }

    /// <summary>
    /// Tries three matches in order and applies only the first that fits: a per-station entry whose
    /// observation file equals the first or the effective path, then the dataset's base file, then
    /// its rover file. The base and rover checks compare only the effective path, so they match a
    /// file used in place, not one expanded into the work directory.
    /// </summary>
    private static void ApplyValidationMetadata(
        GnssStation station,
        string effectivePath,
        string originalPath,
        ValidationDataset? validationDataset)
    {
        if (validationDataset is null)
        {
            return;
        }

        string fullEffectivePath =
            Path.GetFullPath(
                effectivePath
            );

        string fullOriginalPath =
            Path.GetFullPath(
                originalPath
            );

        StationMetadata? stationMetadata =
            validationDataset.Metadata.Stations
               .FirstOrDefault(
                   item =>
                       !string.IsNullOrWhiteSpace(
                           item.ObservationFile
                       ) &&
                       (
                           fullOriginalPath.Equals(
                               ResolveDatasetPath(
                                   validationDataset.DatasetRoot,
                                   item.ObservationFile
                               ),
                               StringComparison.OrdinalIgnoreCase
                           ) ||
                           fullEffectivePath.Equals(
                               ResolveDatasetPath(
                                   validationDataset.DatasetRoot,
                                   item.ObservationFile
                               ),
                               StringComparison.OrdinalIgnoreCase
                           )
                       )
               );

        if (stationMetadata is not null)
        {
            ApplyStationMetadata(
                station,
                stationMetadata,
                validationDataset.Metadata.DatasetName
            );

            return;
        }

        if (!string.IsNullOrWhiteSpace(
                validationDataset.Metadata.BaseObservationFile
            ) &&
            fullEffectivePath.Equals(
                ResolveDatasetPath(
                    validationDataset.DatasetRoot,
                    validationDataset.Metadata.BaseObservationFile
                ),
                StringComparison.OrdinalIgnoreCase
            ))
        {
            // A blank metadata name keeps the current station name.
            station.StationName =
                string.IsNullOrWhiteSpace(
                    validationDataset.Metadata.BaseStationName
                )
                    ? station.StationName
                    : validationDataset.Metadata.BaseStationName;

            station.Role =
                GnssStationRole.KnownControl;

            station.ControlType =
                GnssControlType.ProjectControl;

            station.CoordinateSource =
                GnssCoordinateSource.PublishedCors;

            station.Source =
                validationDataset.Metadata.DatasetName;

            station.Status =
                AppendStatus(
                    station.Status,
                    "Reference CORS station"
                );

            // Known ECEF is set only when the reference-result file was loaded and holds a base
            // coordinate.
            EcefPoint? baseCoordinate =
                validationDataset.ReferenceResult?.ReferenceBaseCoordinate;

            if (baseCoordinate is not null)
            {
                station.KnownEcefX =
                    baseCoordinate.EcefX;

                station.KnownEcefY =
                    baseCoordinate.EcefY;

                station.KnownEcefZ =
                    baseCoordinate.EcefZ;
            }

            return;
        }

        // A rover match sets the unknown role and leaves the coordinates as read from the header.
        if (!string.IsNullOrWhiteSpace(
                validationDataset.Metadata.RoverObservationFile
            ) &&
            fullEffectivePath.Equals(
                ResolveDatasetPath(
                    validationDataset.DatasetRoot,
                    validationDataset.Metadata.RoverObservationFile
                ),
                StringComparison.OrdinalIgnoreCase
            ))
        {
            station.StationName =
                string.IsNullOrWhiteSpace(
                    validationDataset.Metadata.RoverStationName
                )
                    ? station.StationName
                    : validationDataset.Metadata.RoverStationName;

            station.Role =
                GnssStationRole.UnknownControl;

            station.ControlType =
                GnssControlType.ProjectControl;

            station.Source =
                validationDataset.Metadata.DatasetName;

            station.Status =
                AppendStatus(
                    station.Status,
                    "Rover / unknown station"
                );
        }
    }

    /// <summary>
    /// Metadata values override station values only when they are present, so missing fields keep
    /// what the header or earlier imports set, unlike the station CSV import, which overwrites with
    /// null.
    /// </summary>
    private static void ApplyStationMetadata(
        GnssStation station,
        StationMetadata metadata,
        string datasetName)
    {
        if (!string.IsNullOrWhiteSpace(
                metadata.Name
            ))
        {
            station.StationName =
                metadata.Name;
        }

        station.ControlType =
            GnssControlType.ProjectControl;

        station.Source =
            string.IsNullOrWhiteSpace(
                datasetName
            )
                ? "Measurement environment"
                : datasetName;

        // Published CORS only when all three ECEF values are given; otherwise None, even if
        // geographic values are present.
        station.CoordinateSource =
            metadata.EcefX is not null &&
            metadata.EcefY is not null &&
            metadata.EcefZ is not null
                ? GnssCoordinateSource.PublishedCors
                : GnssCoordinateSource.None;

        station.Latitude =
            metadata.LatitudeDegrees ??
            station.Latitude;

        station.Longitude =
            metadata.LongitudeDegrees ??
            station.Longitude;

        station.EllipsoidHeight =
            metadata.EllipsoidHeightMeters ??
            station.EllipsoidHeight;

        station.GeographicCoordinate.Latitude =
            metadata.LatitudeDegrees ??
            station.GeographicCoordinate.Latitude;

        station.GeographicCoordinate.Longitude =
            metadata.LongitudeDegrees ??
            station.GeographicCoordinate.Longitude;

        station.GeographicCoordinate.EllipsoidHeight =
            metadata.EllipsoidHeightMeters ??
            station.GeographicCoordinate.EllipsoidHeight;

        station.EcefX =
            metadata.EcefX ??
            station.EcefX;

        station.EcefY =
            metadata.EcefY ??
            station.EcefY;

        station.EcefZ =
            metadata.EcefZ ??
            station.EcefZ;

        station.EcefCoordinate.X =
            metadata.EcefX ??
            station.EcefCoordinate.X;

        station.EcefCoordinate.Y =
            metadata.EcefY ??
            station.EcefCoordinate.Y;

        station.EcefCoordinate.Z =
            metadata.EcefZ ??
            station.EcefCoordinate.Z;

        // Times without an offset are read as UTC, and blank or unparsable text keeps the current
        // value.
        station.ObservationStart =
            ParseUtc(
                metadata.ObservationStartUtc
            ) ??
            station.ObservationStart;

        station.ObservationEnd =
            ParseUtc(
                metadata.ObservationEndUtc
            ) ??
            station.ObservationEnd;

        station.ObservationIntervalSeconds =
            metadata.IntervalSeconds ??
            station.ObservationIntervalSeconds;

        // The duration is recomputed only for a valid window; otherwise the previous duration
        // stays.
        if (station.ObservationStart is DateTimeOffset start &&
            station.ObservationEnd is DateTimeOffset end &&
            end > start)
        {
            station.OccupationDurationSeconds =
                (end - start).TotalSeconds;
        }

        // A role of known, reference or control, matched exactly but ignoring case, makes the
        // station known control; any other text, blank included, makes it unknown.
        if (IsKnownRole(
                metadata.Role
            ))
        {
            station.Role =
                GnssStationRole.KnownControl;

            station.IsKnown =
                true;

            station.IsKnownControl =
                true;

            station.KnownLatitude =
                metadata.LatitudeDegrees ??
                station.KnownLatitude;

            station.KnownLongitude =
                metadata.LongitudeDegrees ??
                station.KnownLongitude;

            station.KnownEllipsoidalHeight =
                metadata.EllipsoidHeightMeters ??
                station.KnownEllipsoidalHeight;

            station.KnownEcefX =
                metadata.EcefX ??
                station.KnownEcefX;

            station.KnownEcefY =
                metadata.EcefY ??
                station.KnownEcefY;

            station.KnownEcefZ =
                metadata.EcefZ ??
                station.KnownEcefZ;

            station.Status =
                AppendStatus(
                    station.Status,
                    "Reference CORS station"
                );

            return;
        }

        station.Role =
            GnssStationRole.UnknownControl;

        station.IsKnown =
            false;

        station.IsKnownControl =
            false;

        // Unknown stations take the metadata ECEF only as an approximate position, not as known
        // values.
        station.ApproxEcefX =
            metadata.EcefX ??
            station.ApproxEcefX;

        station.ApproxEcefY =
            metadata.EcefY ??
            station.ApproxEcefY;

        station.ApproxEcefZ =
            metadata.EcefZ ??
            station.ApproxEcefZ;

        station.Status =
            AppendStatus(
                station.Status,
                "Rover / unknown station"
            );
    }

    /// <summary>
    /// The dataset name replaces only a blank or default project name. A blank workflow leaves the
    /// current one; otherwise the workflow is parsed with the current value as fallback, and the
    /// label is refreshed from the result.
    /// </summary>
    private static void ApplyDatasetMetadata(
        GnssProject project,
        DatasetMetadata metadata)
    {
        if (!string.IsNullOrWhiteSpace(
                metadata.DatasetName
            ))
        {
            if (string.IsNullOrWhiteSpace(
                    project.ProjectName
                ) ||
                project.ProjectName.Equals(
                    "New GNSS Project",
                    StringComparison.OrdinalIgnoreCase
                ))
            {
                project.ProjectName =
                    metadata.DatasetName;
            }
        }

        if (string.IsNullOrWhiteSpace(
                metadata.Workflow
            ))
        {
            return;
        }

        project.WorkflowType =
            ParseWorkflowType(
                metadata.Workflow,
                project.WorkflowType
            );

        project.WorkflowLabel =
            GetWorkflowLabel(
                project.WorkflowType
            );
    }

    /// <summary>
    /// Merges metadata baselines much like the CSV reader, but also resets the dependency and
    /// result, classifies the baseline type from both stations and computes their overlap. A
    /// station not found by name is passed on as null.
    /// </summary>
    private static int ImportMetadataBaselines(
        GnssProject project,
        DatasetMetadata metadata)
    {
        if (metadata.Baselines.Count == 0)
        {
            return 0;
        }

        List<GnssBaseline> imported =
            new();

        // Starts at 1 and advances only for kept entries, so skipped blank entries leave no gaps.
        // An explicit Sequence overrides the value, but the counter still advances.
        int sequence =
            1;

        foreach (SequenceLink baseline in metadata.Baselines)
        {
            string fromName =
                baseline.From.Trim();

            string toName =
                baseline.To.Trim();

            if (string.IsNullOrWhiteSpace(
                    fromName
                ) ||
                string.IsNullOrWhiteSpace(
                    toName
                ))
            {
                continue;
            }

            GnssStation? fromStation =
                project.Stations
                    .FirstOrDefault(
                        station =>
                            station.StationName.Equals(
                                fromName,
                                StringComparison.OrdinalIgnoreCase
                            )
                    );

            GnssStation? toStation =
                project.Stations
                    .FirstOrDefault(
                        station =>
                            station.StationName.Equals(
                                toName,
                                StringComparison.OrdinalIgnoreCase
                            )
                    );

            GnssBaseline target =
                project.Baselines
                    .FirstOrDefault(
                        item =>
                            item.FromStationName.Equals(
                                fromName,
                                StringComparison.OrdinalIgnoreCase
                            ) &&
                            item.ToStationName.Equals(
                                toName,
                                StringComparison.OrdinalIgnoreCase
                            )
                    )
                ??
                new GnssBaseline();

            bool add =
                !project.Baselines.Contains(
                    target
                );

            target.FromStationName =
                fromName;

            target.ToStationName =
                toName;

            target.ProcessingOrder =
                baseline.Sequence ??
                sequence;

            target.DependsOnStationName =
                string.Empty;

            // The previous result is dropped, because the baseline is queued again as waiting.
            target.Result =
                null;

            target.SolutionType =
                "WAITING";

            target.BaselineType =
                GnssValidator.ClassifyBaselineType(
                    fromStation,
                    toStation
                );

            ApplyOverlap(
                target,
                fromStation,
                toStation
            );

            if (add)
            {
                project.Baselines.Add(
                    target
                );
            }

            imported.Add(
                target
            );

            sequence++;
        }

        // Sorted the same way as the CSV import: by order, then by From name ignoring case.
        project.Baselines =
            project.Baselines
                .OrderBy(
                    baseline =>
                        baseline.ProcessingOrder
                )
                .ThenBy(
                    baseline =>
                        baseline.FromStationName,
                    StringComparer.OrdinalIgnoreCase
                )
                .ToList();

        return imported.Count;
    }

    /// <summary>
    /// Overlap runs from the later start to the earlier end, clamped at zero, and the baseline is
    /// enabled only at 2700 seconds or more. With the demo windows: BLLM 0:00-5:00 with COP1
    /// 0:10-1:45 gives 5700 s and OK; IND1 2:00-3:30 with TSUN3 3:00-4:20 gives 1800 s and
    /// Insufficient overlap; EDU1 ending 2:55 with TSUN3 starting 3:00 gives No overlap.
    /// </summary>
    private static void ApplyOverlap(
        GnssBaseline baseline,
        GnssStation? fromStation,
        GnssStation? toStation)
    {
        // If either station or any of the four times is missing, the baseline is enabled as OK
        // without overlap times.
        if (fromStation
                ?.ObservationStart is not DateTimeOffset fromStart ||
            fromStation
                .ObservationEnd is not DateTimeOffset fromEnd ||
            toStation
                ?.ObservationStart is not DateTimeOffset toStart ||
            toStation
                .ObservationEnd is not DateTimeOffset toEnd)
        {
            baseline.IsEnabled =
                true;

            baseline.Status =
                "OK";

            return;
        }

        DateTimeOffset start =
            fromStart > toStart
                ? fromStart
                : toStart;

        DateTimeOffset end =
            fromEnd < toEnd
                ? fromEnd
                : toEnd;

        double overlapSeconds =
            Math.Max(
                0,
                (end - start)
                .TotalSeconds
            );

        // Start and end are stored even when there is no overlap, so StartTime can fall after
        // EndTime.
        baseline.StartTime =
            start;

        baseline.EndTime =
            end;

        baseline.OverlapDurationSeconds =
            overlapSeconds;

        baseline.IsEnabled =
            overlapSeconds >= 45.0 * 60.0;

        baseline.Status =
            baseline.IsEnabled
                ? "OK"
                : overlapSeconds > 0
                    ? "Insufficient overlap"
                    : "No overlap";
    }

    /// <summary>
    /// Blank or unparsable text gives null. Text with an offset is converted to UTC, and text
    /// without one is taken as UTC.
    /// </summary>
    private static DateTimeOffset? ParseUtc(
        string value)
    {
        return
            DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal |
                DateTimeStyles.AdjustToUniversal,
                out DateTimeOffset parsed
            )
                ? parsed
                : null;
    }

    private static bool IsKnownRole(
        string role)
    {
        return
            role.Equals(
                "known",
                StringComparison.OrdinalIgnoreCase
            ) ||
            role.Equals(
                "reference",
                StringComparison.OrdinalIgnoreCase
            ) ||
            role.Equals(
                "control",
                StringComparison.OrdinalIgnoreCase
            );
    }

    /// <summary>
    /// Forward slashes become the platform separator and the result is made absolute, so
    /// ../obs/a.26o resolves above the dataset root; a rooted path ignores the root.
    /// </summary>
    private static string ResolveDatasetPath(
        string datasetRoot,
        string relativePath)
    {
        return
            Path.GetFullPath(
                Path.Combine(
                    datasetRoot,
                    relativePath.Replace(
                        '/',
                        Path.DirectorySeparatorChar
                    )
                )
            );
    }

    /// <summary>
    /// Appends after a semicolon without checking for repeats, so importing the same station twice
    /// repeats the note.
    /// </summary>
    private static string AppendStatus(
        string status,
        string addition)
    {
        return string.IsNullOrWhiteSpace(
                status
            )
            ? addition
            : status +
              "; " +
              addition;
    }
}
