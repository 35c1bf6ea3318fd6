/*
 * Builds a ready-to-process sample project from a fixture dataset and pushes it into the view
 * model. LoadSampleProject gets the fixture paths, stops with a status message if they fail to
 * load or required files are missing, and reads both RINEX observation files to derive a shared
 * observation window. It then rewrites the Project model: stations, baseline, session, import
 * records, processing settings and a sample processing profile. After that it copies those lists
 * into the bound collections and raises change notifications. The smaller helpers pick profiles,
 * read RINEX files without throwing on I/O errors, and merge optional timestamps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BaselineProcessing;
using Localization;
using GalriNor.App.Models.Gnss;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Any fixture or file problem only sets the status text and logs a message. The current
    /// project is then left untouched. On success the project contents are replaced as a whole
    /// rather than merged.
    /// </summary>
    private void LoadSampleProject()
    {
        DatasetPaths dataset;
        try
        {
            // Only I/O, invalid-data and access errors are turned into a status message; any other
            // exception type leaves this method.
            dataset = datasetValidator.LoadStaticRinex2005FixturePaths();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            AppendLog(StringTable.SampleLoadFailedPrefix() + ex.Message);
            SampleProjectStatusText = StringTable.SampleUnavailableStatus();
            return;
        }

        // The rnx2rtkp executable path is built under this resolved tools directory. The same
        // directory is later stored as the RTKLIB directory.
        var sourceRootDirectory = ResolveExistingPath(Path.Combine(StringTable.ToolsRootFolderName(), StringTable.RtklibFolderName()));
        var baseObservationPath = dataset.BaseObservationPath;
        var roverObservationPath = dataset.RoverObservationPath;
        var navigationPath = dataset.NavigationPath;
        var rnx2RtkpExecutablePath = Path.Combine(sourceRootDirectory, StringTable.Rnx2RtkpBinFolderName(), StringTable.Rnx2RtkpExecutableName());
        var referenceConfigPath = dataset.ReferenceConfigPath;
        // The reference config path is not part of this check. EnsureProcessingProfile falls back
        // to empty config text when that file is absent.
        if (!File.Exists(baseObservationPath) || !File.Exists(roverObservationPath) || !File.Exists(navigationPath) || !File.Exists(rnx2RtkpExecutablePath))
        {
            AppendLog(StringTable.SampleFilesMissingPrefix() + dataset.DatasetId + StringTable.SampleFilesMissingSuffix());
            SampleProjectStatusText = StringTable.SampleUnavailableStatus();
            return;
        }

        // ReadRinexFile returns a placeholder instead of throwing on read errors, so the
        // timestamps below may be missing and the fallbacks then apply.
        var baseRinex = ReadRinexFile(baseObservationPath);
        var roverRinex = ReadRinexFile(roverObservationPath);
        // The start is the later of the two file starts, so the window covers only the time both
        // receivers observed. For example, a base start of 00:00:00 and a rover start of 00:00:30
        // give 00:00:30. If neither file has a start, the metadata string is tried, then the fixed
        // date.
        var observationStart = LaterOf(baseRinex.ObservationStart, roverRinex.ObservationStart)
            ?? ParseOptionalTime(dataset.Metadata.ObservationStart)
            ?? new DateTimeOffset(2005, 4, 2, 0, 0, 0, TimeSpan.Zero);
        // The end is the earlier of the two file ends. The fallbacks are the metadata end, then
        // the start plus the metadata duration if it is positive, else plus 3570 seconds. For
        // example, a start of 00:00:00 with no duration gives an end of 00:59:30.
        var observationEnd = EarlierOf(baseRinex.ObservationEnd, roverRinex.ObservationEnd)
            ?? ParseOptionalTime(dataset.Metadata.ObservationEnd)
            ?? observationStart.AddSeconds(dataset.Metadata.ObservationDurationSeconds > 0d ? dataset.Metadata.ObservationDurationSeconds : 3570d);
        // Clamped at zero, so windows whose end falls before their start (non-overlapping files)
        // give a zero duration instead of a negative one.
        var durationSeconds = Math.Max(0d, (observationEnd - observationStart).TotalSeconds);
        // Name priority is metadata name, then RINEX marker name, then a default. After a failed
        // read, the marker name is the file name without extension.
        var baseMarkerName = string.IsNullOrWhiteSpace(dataset.Metadata.BaseStationName)
            ? string.IsNullOrWhiteSpace(baseRinex.MarkerName) ? StringTable.DefaultBaseStationName() : baseRinex.MarkerName
            : dataset.Metadata.BaseStationName;
        var roverMarkerName = string.IsNullOrWhiteSpace(dataset.Metadata.RoverStationName)
            ? string.IsNullOrWhiteSpace(roverRinex.MarkerName) ? StringTable.DefaultRoverStationName() : roverRinex.MarkerName
            : dataset.Metadata.RoverStationName;
        // The known geodetic coordinates come from the reference ECEF coordinate, not the RINEX
        // approximate position. This keeps the base's known latitude, longitude and height on the
        // same point as its known ECEF values.
        var (baseLatitude, baseLongitude, baseHeight) = CoordinateConverter.EcefToGeodetic(
            dataset.ReferenceResult.ReferenceBaseCoordinate.EcefX,
            dataset.ReferenceResult.ReferenceBaseCoordinate.EcefY,
            dataset.ReferenceResult.ReferenceBaseCoordinate.EcefZ);
        var outputFolder = LayerNames.ResolveOutputFolder(new[] { dataset.DatasetId });

        Project.ProjectName = StringTable.SampleProjectNamePrefix() + dataset.Metadata.DatasetName;
        Project.Description = StringTable.SampleProjectDescription();
        Project.Location = StringTable.SampleProjectLocation();
        // The workflow is selected before the remaining project fields are written. The
        // assignments below therefore win for any of those same fields it sets.
        SelectControlWorkflow(GnssControlWorkflowType.SingleKnownBase);

        Project.Notes = dataset.Metadata.Notes;
        Project.OutputFolder = outputFolder;
        Project.ProcessingSettings.OutputFolder = outputFolder;
        Project.ProcessingSettings.RtklibDirectory = sourceRootDirectory;
        Project.ProcessingSettings.Rnx2RtkpExecutablePath = rnx2RtkpExecutablePath;
        Project.ProcessingSettings.StaticConfigTemplatePath = referenceConfigPath;
        // Navigation discovery is turned off because the navigation list is set explicitly below.
        // Mock processing is off so the real rnx2rtkp path is used.
        Project.ProcessingSettings.AutoDiscoverNavigationFiles = false;
        Project.ProcessingSettings.BuildRedundantUnknownBaselines = false;
        Project.ProcessingSettings.UseDeterministicMockProcessing = false;
        Project.ProcessingSettings.MockProcessingLabel = string.Empty;
        Project.ProcessingSettings.MockFailureStationName = string.Empty;

        Project.NavigationFilePaths = new List<string> { navigationPath };
        // Earlier artifacts, adjustment results and QC summaries are cleared so results from a
        // previous project do not carry over.
        Project.GeneratedRtklibArtifacts.Clear();
        Project.AdjustmentResult = null;
        Project.LastQcSummary = null;
        EnsureProcessingProfile(dataset);

        // The base is a known control with its coordinate source set to ECEF. The rover is an
        // unknown control with only approximate coordinates. Both share the same window and
        // duration.
        Project.Stations = new List<GnssStation>
        {
            new()
            {
                StationName = baseMarkerName,
                Role = GnssStationRole.KnownControl,
                ControlType = GnssControlType.ProjectControl,
                CoordinateSource = GnssCoordinateSource.Ecef,
                StationType = StringTable.BaseStationType(),
                CoordinateStatus = StringTable.KnownControlCoordinateStatus(),
                RinexObservationPath = baseObservationPath,
                IsKnownControl = true,
                IsKnown = true,
                IsSolved = true,
                KnownLatitude = baseLatitude,
                KnownLongitude = baseLongitude,
                KnownEllipsoidalHeight = baseHeight,
                KnownEcefX = dataset.ReferenceResult.ReferenceBaseCoordinate.EcefX,
                KnownEcefY = dataset.ReferenceResult.ReferenceBaseCoordinate.EcefY,
                KnownEcefZ = dataset.ReferenceResult.ReferenceBaseCoordinate.EcefZ,
                ApproxEcefX = baseRinex.ApproxEcefX,
                ApproxEcefY = baseRinex.ApproxEcefY,
                ApproxEcefZ = baseRinex.ApproxEcefZ,
                ObservationStart = observationStart,
                ObservationEnd = observationEnd,
                OccupationDurationSeconds = durationSeconds,
                ReceiverType = baseRinex.ReceiverType,
                AntennaType = baseRinex.AntennaType,
                Source = dataset.Metadata.DatasetName,
                Status = GetRinexStatusMessage(baseRinex)
            },
            new()
            {
                StationName = roverMarkerName,
                Role = GnssStationRole.UnknownControl,
                ControlType = GnssControlType.ProjectControl,
                StationType = StringTable.RoverStationType(),
                CoordinateStatus = StringTable.UnknownControlCoordinateStatus(),
                RinexObservationPath = roverObservationPath,
                IsKnownControl = false,
                ApproxEcefX = roverRinex.ApproxEcefX,
                ApproxEcefY = roverRinex.ApproxEcefY,
                ApproxEcefZ = roverRinex.ApproxEcefZ,
                ObservationStart = observationStart,
                ObservationEnd = observationEnd,
                OccupationDurationSeconds = durationSeconds,
                ReceiverType = roverRinex.ReceiverType,
                AntennaType = roverRinex.AntennaType,
                Source = dataset.Metadata.DatasetName,
                Status = GetRinexStatusMessage(roverRinex)
            }
        };

        // One enabled baseline from base to rover spans the whole common window.
        Project.Baselines = new List<GnssBaseline>
        {
            new()
            {
                FromStationName = baseMarkerName,
                ToStationName = roverMarkerName,
                StartTime = observationStart,
                EndTime = observationEnd,
                OverlapDurationSeconds = durationSeconds,
                IsEnabled = true,
                Status = StringTable.SampleBaselineStatus()
            }
        };

        // A single session holds both stations and one valid overlap equal to the baseline window.
        Project.Sessions = new List<GnssSession>
        {
            new()
            {
                SessionName = dataset.Metadata.DatasetName + StringTable.SampleSessionSuffix(),
                SessionType = StringTable.StaticBaseRoverSessionType(),
                StartTime = observationStart,
                EndTime = observationEnd,
                OccupiedStations = new List<string> { baseMarkerName, roverMarkerName },
                ValidOverlaps = new List<GnssSessionOverlap>
                {
                    new()
                    {
                        FromStationName = baseMarkerName,
                        ToStationName = roverMarkerName,
                        StartTime = observationStart,
                        EndTime = observationEnd,
                        DurationSeconds = durationSeconds,
                        Status = StringTable.ValidOverlapStatus()
                    }
                }
            }
        };

        // RINEX and download lists are emptied. The import list records the two raw logs, the two
        // observation files, the navigation file and the reference result.
        Project.RinexFiles = new List<GnssRinexFile>();
        Project.DownloadedFiles = new List<GnssDownloadedFile>();
        Project.ImportFiles = new List<GnssImportFile>
        {
            new()
            {
                SourcePath = dataset.Metadata.RawBaseFile,
                FileKind = StringTable.RawReceiverLogKind(),
                ReceiverFormat = StringTable.SampleReceiverFormat(),
                MarkerName = baseMarkerName,
                Status = StringTable.PreservedSourceStatus()
            },
            new()
            {
                SourcePath = dataset.Metadata.RawRoverFile,
                FileKind = StringTable.RawReceiverLogKind(),
                ReceiverFormat = StringTable.SampleReceiverFormat(),
                MarkerName = roverMarkerName,
                Status = StringTable.PreservedSourceStatus()
            },
            new()
            {
                SourcePath = baseObservationPath,
                FileKind = StringTable.RinexObservationKind(),
                ReceiverFormat = StringTable.SampleReceiverFormat(),
                MarkerName = baseMarkerName,
                Status = StringTable.LoadedIntoDatasetStatus()
            },
            new()
            {
                SourcePath = roverObservationPath,
                FileKind = StringTable.RinexObservationKind(),
                ReceiverFormat = StringTable.SampleReceiverFormat(),
                MarkerName = roverMarkerName,
                Status = StringTable.LoadedIntoDatasetStatus()
            },
            new()
            {
                SourcePath = navigationPath,
                FileKind = StringTable.NavigationFileKind(),
                ReceiverFormat = StringTable.SampleReceiverFormat(),
                Status = StringTable.LoadedIntoDatasetStatus()
            },
            new()
            {
                SourcePath = dataset.ReferenceResultPath,
                FileKind = StringTable.ReferenceResultKind(),
                ReceiverFormat = StringTable.JsonFormat(),
                Status = StringTable.ReferenceSourceStatus()
            }
        };

        // The dataset is kept for later use. The reference comparison is made with null in place
        // of a processed result, because none exists yet.
        pendingDataset = dataset;
        referenceComparison = datasetValidator.CompareBaseline(dataset.ReferenceResult, null);

        // The bound collections are rebuilt from the Project lists so the UI shows the new model.
        // DownloadedFiles is cleared to match the empty Project list.
        ImportFiles.Clear();
        DownloadedFiles.Clear();
        foreach (var importFile in Project.ImportFiles)
        {
            ImportFiles.Add(importFile);
        }

        Stations.Clear();
        foreach (var station in Project.Stations)
        {
            Stations.Add(station);
        }

        Baselines.Clear();
        foreach (var baseline in Project.Baselines)
        {
            Baselines.Add(baseline);
        }

        // The base is the only station with IsKnownControl set, so it becomes the selection.
        SelectedStation = Stations.FirstOrDefault(static station => station.IsKnownControl);
        SelectedBaseline = Baselines.FirstOrDefault();
        // Progress is reset and every dependent view, summary and command is refreshed after all
        // model lists and selections are in place.
        ProcessingProgressValue = 0d;
        ProcessingProgressText = StringTable.IdleProgressText();
        WriteStationRoles(StringTable.ReadyStatus());
        WriteBaselineStatus(StringTable.ReadyStatus());
        UpdateValidationSummary();
        RaiseSummaryPropertiesChanged();
        RebuildDerivedViews();
        RequestMapFit(true);
        RefreshQcSummary();
        UpdateProcessingPreview();
        NotifyBaselineCommands();
        OnPropertyChanged(StringTable.DependentPropertyName1());
        OnPropertyChanged(StringTable.DependentPropertyName2());
        OnPropertyChanged(StringTable.DependentPropertyName3());
        OnPropertyChanged(StringTable.DependentPropertyName4());
        NotifyAllProperties();

        // The log lines use parameterless ToString, so dates and numbers follow the current
        // culture. A duration of 3570 seconds is logged as 59.5 minutes.
        SampleProjectStatusText = StringTable.LoadedSamplePrefix() + dataset.Metadata.DatasetName + StringTable.SentenceEnd();
        AppendLog($"{StringTable.LoadedSamplePrefix()}{dataset.Metadata.DatasetName}{StringTable.LoadedSampleFixtureInfix()}{dataset.DatasetId}{StringTable.SentenceEnd()}");
        AppendLog($"{StringTable.ObservationWindowPrefix()}{observationStart.ToString()}{StringTable.ObservationWindowTo()}{observationEnd.ToString()}{StringTable.ObservationDurationInfix()}{(durationSeconds / 60d).ToString()}{StringTable.MinutesSuffix()}");
        AppendLog($"{StringTable.ReferenceSolutionPrefix()}{dataset.ReferenceResult.Solution}{StringTable.BaselineLengthInfix()}{dataset.ReferenceResult.BaselineLength.ToString()}{StringTable.RmsInfix()}{dataset.ReferenceResult.RMS.ToString()}{StringTable.RatioInfix()}{dataset.ReferenceResult.Ratio.ToString()}{StringTable.SentenceEnd()}");
    }

    /// <summary>
    /// The sample profile is looked up in the project by its id, or created if absent. Its settings
    /// are overwritten on every call, so reloading the sample resets any edits. It is added to
    /// either list only when that id is absent, which avoids duplicates, and then it is made
    /// active.
    /// </summary>
    private void EnsureProcessingProfile(DatasetPaths dataset)
    {
        var profile = Project.ProcessingProfiles.FirstOrDefault(static item => item.ProfileId == StringTable.SampleProfileId())
            ?? new GnssProcessingProfile { ProfileId = StringTable.SampleProfileId() };

        profile.Name = StringTable.SampleProfileName();
        profile.WorkflowKind = StringTable.StaticWorkflowKind();
        profile.RtklibPositioningMode = StringTable.StaticPositioningMode();
        // Two frequencies are fixed for this profile regardless of the dataset.
        profile.FrequencyCount = 2;
        profile.SolutionType = StringTable.SampleSolutionType();
        profile.ElevationMaskDegrees = StringTable.SampleElevationMask();
        profile.AmbiguityResolutionMode = StringTable.SampleAmbiguityResolutionMode();
        profile.AmbiguityValidationThreshold = StringTable.SampleAmbiguityThreshold();
        profile.OutputCoordinateFormat = StringTable.SampleOutputCoordinateFormat();
        // A missing reference config gives empty config text instead of an exception.
        profile.RawConfigText = File.Exists(dataset.ReferenceConfigPath)
            ? File.ReadAllText(dataset.ReferenceConfigPath)
            : string.Empty;
        // The overrides are replaced rather than merged. Keys compare case-insensitively, so keys
        // differing only in case would collide.
        profile.OptionOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.ConfigOverrideKey1()] = StringTable.ConfigOverrideValue1(),
            [StringTable.ConfigOverrideKey2()] = StringTable.ConfigOverrideValue2(),
            [StringTable.ConfigOverrideKey3()] = StringTable.ConfigOverrideValue3(),
            [StringTable.ConfigOverrideKey4()] = StringTable.ConfigOverrideValue4(),
            [StringTable.ConfigOverrideKey5()] = StringTable.ConfigOverrideValue5(),
            [StringTable.ConfigOverrideKey6()] = StringTable.ConfigOverrideValue6()
        };

        if (!Project.ProcessingProfiles.Any(static item => item.ProfileId == StringTable.SampleProfileId()))
        {
            Project.ProcessingProfiles.Add(profile);
        }

        if (!ProcessingProfiles.Any(static item => item.ProfileId == StringTable.SampleProfileId()))
        {
            ProcessingProfiles.Add(profile);
        }

        SelectedProcessingProfile = ProcessingProfiles.FirstOrDefault(static item => item.ProfileId == StringTable.SampleProfileId());
        Project.ActiveProcessingProfileId = StringTable.SampleProfileId();
    }

    /// <summary>
    /// The default profile is searched in the bound list first, then in the project. Nothing
    /// changes if neither holds it. A profile found only in the project is added to the bound list
    /// before it is selected.
    /// </summary>
    private void SelectDefaultProcessingProfile()
    {
        var profile = ProcessingProfiles.FirstOrDefault(static item => item.ProfileId == StringTable.DefaultProfileId())
            ?? Project.ProcessingProfiles.FirstOrDefault(static item => item.ProfileId == StringTable.DefaultProfileId());
        if (profile is null)
        {
            return;
        }

        if (!ProcessingProfiles.Any(item => item.ProfileId == profile.ProfileId))
        {
            ProcessingProfiles.Add(profile);
        }

        // First finds a match because the profile was added above whenever it was missing.
        SelectedProcessingProfile = ProcessingProfiles.First(item => item.ProfileId == profile.ProfileId);
        Project.ActiveProcessingProfileId = profile.ProfileId;
    }

    /// <summary>
    /// The async reader is run synchronously, blocking the calling thread. GetAwaiter().GetResult()
    /// rethrows the original exception rather than an AggregateException, which lets the type
    /// filter below match. On those errors it returns a placeholder that carries the path, a marker
    /// name taken from the file name, and the error text as a warning.
    /// </summary>
    private static GnssRinexFile ReadRinexFile(string path)
    {
        try
        {
            return new RinexFileReader().ReadFileAsync(path, default).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return new GnssRinexFile
            {
                FilePath = path,
                MarkerName = Path.GetFileNameWithoutExtension(path),
                Warnings = new List<string> { ex.Message }
            };
        }
    }

    /// <summary>
    /// Validity is checked first. Otherwise the warnings are joined, which after a failed read
    /// gives the exception message. If there are no warnings either, a generic invalid status is
    /// returned.
    /// </summary>
    private static string GetRinexStatusMessage(GnssRinexFile rinexFile)
    {
        if (rinexFile.IsValidObservationFile)
        {
            return StringTable.ValidObservationStatus();
        }

        if (rinexFile.Warnings.Count != 0)
        {
            return string.Join(StringTable.WarningSeparator(), rinexFile.Warnings);
        }

        return StringTable.InvalidObservationStatus();
    }

    /// <summary>
    /// Blank or unparsable text gives null, so the caller moves on to its next fallback. Parsing
    /// uses the invariant culture. Strings without an offset are taken as UTC, and any given offset
    /// is converted to UTC. For example, 03:00 +02:00 becomes 01:00 +00:00.
    /// </summary>
    private static DateTimeOffset? ParseOptionalTime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
        {
            return null;
        }

        return parsed;
    }

    /// <summary>
    /// Equal values return the first. If only one value exists it is returned. Two nulls give null,
    /// which sends the caller to its fallbacks.
    /// </summary>
    private static DateTimeOffset? LaterOf(DateTimeOffset? first, DateTimeOffset? second)
    {
        if (first.HasValue && second.HasValue)
        {
            return first.Value >= second.Value ? first.Value : second.Value;
        }

        return first ?? second;
    }

    /// <summary>
    /// This mirrors LaterOf: equal values return the first, one null returns the other, and two
    /// nulls return null.
    /// </summary>
    private static DateTimeOffset? EarlierOf(DateTimeOffset? first, DateTimeOffset? second)
    {
        if (first.HasValue && second.HasValue)
        {
            return first.Value <= second.Value ? first.Value : second.Value;
        }

        return first ?? second;
    }

    /// <summary>
    /// The single-known-base workflow is loaded through the shared workflow loader.
    /// </summary>
    private void ApplySingleKnownBaseWorkflow()
    {
        LoadWorkflowProject(GnssControlWorkflowType.SingleKnownBase);
    }
}
