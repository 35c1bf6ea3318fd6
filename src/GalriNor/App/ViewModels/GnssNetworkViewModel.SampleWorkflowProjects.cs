/*
 * Sets up one of several built-in sample GNSS control workflows in the view model and reports on
 * exported scenario files. LoadWorkflowProject first checks that the three sample input files
 * exist. It then rewrites the project's metadata and processing settings for deterministic mock
 * processing, fills stations and sessions from the two builders, copies the project lists into the
 * bound collections, and refreshes the dependent views. Stations and sessions are built from the
 * same StringTable name entries and the same start instant, so each session's occupied-station
 * names and time window line up with the stations. ShowNetworkFileStatus is separate: it exports
 * scenario reports and summarises the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaselineProcessing;
using Localization;
using GalriNor.App.Models.Gnss;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Replaces the whole current project with the sample for workflowType. If any input file is
    /// missing, only the comparison reset, a log line and the status text happen, and the existing
    /// project is left untouched.
    /// </summary>
    private void LoadWorkflowProject(GnssControlWorkflowType workflowType)
    {
        // Runs before the file check, so comparison state is cleared even when the load aborts.
        ResetComparison();
        string sampleRoot = ResolveExistingPath(Path.Combine(StringTable.cWh(), StringTable.Zv(), StringTable.cWI()));
        string rtklibDirectory = ResolveExistingPath(Path.Combine(StringTable.aUK(), StringTable.cWi()));
        string baseObservationPath = Path.Combine(sampleRoot, StringTable.dwb());
        string roverObservationPath = Path.Combine(sampleRoot, StringTable.dwC());
        string navigationPath = Path.Combine(sampleRoot, StringTable.dwc());
        // All three files are required; one missing file stops the load before any project field
        // is written.
        if (!File.Exists(baseObservationPath) || !File.Exists(roverObservationPath) || !File.Exists(navigationPath))
        {
            AppendLog(StringTable.dwD());
            SampleProjectStatusText = StringTable.dwd();
            return;
        }

        SelectControlWorkflow(workflowType);
        string workflowLabel = GetControlWorkflowLabel(workflowType);
        // The output folder is keyed by the enum name, so each workflow type writes to its own
        // folder.
        string projectFolder = LayerNames.ResolveOutputFolder(new[] { workflowType.ToString() });
        // Fixed UTC start instant shared by every station and session below; all of their windows
        // are offsets from it, which keeps the occupations consistent between runs.
        DateTimeOffset startBase = new DateTimeOffset(2005, 4, 2, 0, 0, 0, TimeSpan.Zero);
        Project.ProjectName = StringTable.dWQ() + workflowLabel + StringTable.dwE();
        Project.Description = StringTable.dwe() + workflowLabel + StringTable.dwF();
        Project.Location = StringTable.dwf() + workflowLabel + StringTable.dwG();
        Project.Notes = StringTable.dwg();
        Project.OutputFolder = projectFolder;
        Project.ProcessingSettings.OutputFolder = projectFolder;
        Project.ProcessingSettings.RtklibDirectory = rtklibDirectory;
        // Navigation data comes only from the single path assigned to NavigationFilePaths below,
        // so auto-discovery is switched off.
        Project.ProcessingSettings.AutoDiscoverNavigationFiles = false;
        // Only StarNetwork turns this on; it is not a case in either builder, so it is served by
        // their default branches.
        Project.ProcessingSettings.BuildRedundantUnknownBaselines = workflowType == GnssControlWorkflowType.StarNetwork;
        Project.ProcessingSettings.UseDeterministicMockProcessing = true;
        Project.ProcessingSettings.MockProcessingLabel = StringTable.dwH() + workflowLabel + StringTable.dwh();
        Project.ProcessingSettings.MockFailureStationName = string.Empty;
        Project.NavigationFilePaths = new List<string> { navigationPath };
        // Earlier artifacts, adjustment and QC results are discarded so nothing from a previous
        // project survives into this one.
        Project.GeneratedRtklibArtifacts.Clear();
        Project.AdjustmentResult = null;
        Project.LastQcSummary = null;
        // Stations and sessions are both built from startBase, so session windows fall inside the
        // station occupation times.
        Project.Stations = BuildWorkflowStations(workflowType, baseObservationPath, roverObservationPath, startBase);
        Project.Baselines = new List<GnssBaseline>();
        Project.Sessions = BuildWorkflowSessions(workflowType, startBase);
        Project.RinexFiles = new List<GnssRinexFile>();
        Project.DownloadedFiles = new List<GnssDownloadedFile>();
        // Both observation files share one file kind and carry a marker name; the navigation entry
        // uses a different kind and has no marker.
        Project.ImportFiles =
        [
            new GnssImportFile { SourcePath = baseObservationPath, FileKind = StringTable.aBo(), ReceiverFormat = StringTable.cvh(), MarkerName = StringTable.cxE(), Status = StringTable.dwI() },
            new GnssImportFile { SourcePath = roverObservationPath, FileKind = StringTable.aBo(), ReceiverFormat = StringTable.cvh(), MarkerName = StringTable.dwi(), Status = StringTable.dwJ() },
            new GnssImportFile { SourcePath = navigationPath, FileKind = StringTable.acn(), ReceiverFormat = StringTable.cvh(), Status = StringTable.dwI() }
        ];

        // The bound collections are rebuilt from the project lists; DownloadedFiles stays empty
        // because the project's list was just replaced with an empty one.
        ImportFiles.Clear();
        DownloadedFiles.Clear();
        foreach (GnssImportFile item in Project.ImportFiles)
        {
            ImportFiles.Add(item);
        }

        Stations.Clear();
        foreach (GnssStation station in Project.Stations)
        {
            Stations.Add(station);
        }

        Baselines.Clear();
        // Every builder branch creates at least one known control station, so this selects the
        // first one rather than null.
        SelectedStation = Stations.FirstOrDefault(static item => item.IsKnownControl);
        SelectedBaseline = null;
        ProcessingProgressValue = 0d;
        ProcessingProgressText = workflowLabel + StringTable.dwj();

        // Validation and derived views are refreshed before the map fit, QC and preview, and the
        // property notifications come last, once all state is in place.
        UpdateValidationSummary();
        RebuildDerivedViews();
        RequestMapFit(true);
        RefreshQcSummary();
        UpdateProcessingPreview();
        NotifyBaselineCommands();
        OnPropertyChanged(nameof(ProjectName));
        OnPropertyChanged(nameof(OutputFolder));
        OnPropertyChanged(StringTable.acs());
        OnPropertyChanged(StringTable.acS());
        NotifyAllProperties();

        SampleProjectStatusText = StringTable.bQb() + workflowLabel + StringTable.dwK();
        AppendLog(StringTable.bQb() + workflowLabel + StringTable.dwk());
    }

    /// <summary>
    /// Every branch reuses the same site coordinates; known stations get knownObservationPath and
    /// unknown ones get unknownObservationPath. The default branch covers StarNetwork and any value
    /// not listed.
    /// </summary>
    private static List<GnssStation> BuildWorkflowStations(
        GnssControlWorkflowType workflowType,
        string knownObservationPath,
        string unknownObservationPath,
        DateTimeOffset start)
    {
        switch (workflowType)
        {
            // Two known stations observe for the full five hours; the two unknowns split the time,
            // one from 0:10 to 2:00 and the other from 2:00 to 4:00.
            case GnssControlWorkflowType.TwoKnownControls:
                return
                [
                    CreateStation(StringTable.DDS(), StringTable.cwy(), true, knownObservationPath, start, start.AddHours(5), 14.5995, 121.0233, 500000.000d, 1600000.000d, 42.000d, StringTable.cwy()),
                    CreateStation(StringTable.DDs(), StringTable.cwy(), true, knownObservationPath, start, start.AddHours(5), 14.6014, 121.0372, 501495.000d, 1600210.000d, 43.000d, StringTable.cwy()),
                    CreateStation(StringTable.cxF(), StringTable.cUW(), false, unknownObservationPath, start.AddMinutes(10), start.AddHours(2), 14.6036, 121.0271, 500410.000d, 1600455.000d, 44.000d, StringTable.cUW()),
                    CreateStation(StringTable.cxf(), StringTable.cUW(), false, unknownObservationPath, start.AddHours(2), start.AddHours(4), 14.6007, 121.0310, 500830.000d, 1600132.000d, 45.000d, StringTable.cUW())
                ];
            // One known station observes from 0:00 to 1:45. The unknowns are staggered so each
            // overlaps the next by an hour (1:00–3:00, 2:00–4:00, 3:00–5:00), forming a chain.
            // Their stationType differs from the explicit role argument.
            case GnssControlWorkflowType.LeapfrogControl:
                return
                [
                    CreateStation(StringTable.cxE(), StringTable.cwy(), true, knownObservationPath, start, start.AddHours(1).AddMinutes(45), 14.5995, 121.0233, 500000.000d, 1600000.000d, 42.000d, StringTable.cwy()),
                    CreateStation(StringTable.cxF(), StringTable.cwE(), false, unknownObservationPath, start.AddMinutes(10), start.AddHours(2), 14.6036, 121.0271, 500410.000d, 1600455.000d, 44.000d, StringTable.cUW()),
                    CreateStation(StringTable.cxf(), StringTable.cwE(), false, unknownObservationPath, start.AddHours(1), start.AddHours(3), 14.6007, 121.0310, 500830.000d, 1600132.000d, 45.000d, StringTable.cUW()),
                    CreateStation(StringTable.cwC(), StringTable.cwE(), false, unknownObservationPath, start.AddHours(2), start.AddHours(4), 14.5965, 121.0282, 500529.000d, 1599667.000d, 40.000d, StringTable.cUW()),
                    CreateStation(StringTable.cxG(), StringTable.cwe(), false, unknownObservationPath, start.AddHours(3), start.AddHours(5), 14.5969, 121.0194, 499581.000d, 1599711.000d, 38.000d, StringTable.cUW())
                ];
            // Uses the same two known stations as TwoKnownControls plus three unknowns whose
            // windows step by one hour.
            case GnssControlWorkflowType.MixedControlNetwork:
                return
                [
                    CreateStation(StringTable.DDS(), StringTable.cwy(), true, knownObservationPath, start, start.AddHours(5), 14.5995, 121.0233, 500000.000d, 1600000.000d, 42.000d, StringTable.cwy()),
                    CreateStation(StringTable.DDs(), StringTable.cwy(), true, knownObservationPath, start, start.AddHours(5), 14.6014, 121.0372, 501495.000d, 1600210.000d, 43.000d, StringTable.cwy()),
                    CreateStation(StringTable.cxF(), StringTable.cUW(), false, unknownObservationPath, start.AddMinutes(10), start.AddHours(2), 14.6036, 121.0271, 500410.000d, 1600455.000d, 44.000d, StringTable.cUW()),
                    CreateStation(StringTable.cxf(), StringTable.cUW(), false, unknownObservationPath, start.AddHours(1), start.AddHours(3), 14.6007, 121.0310, 500830.000d, 1600132.000d, 45.000d, StringTable.cUW()),
                    CreateStation(StringTable.cwC(), StringTable.cUW(), false, unknownObservationPath, start.AddHours(2), start.AddHours(4), 14.5965, 121.0282, 500529.000d, 1599667.000d, 40.000d, StringTable.cUW())
                ];
            // One known station observes for five hours while four unknowns take shorter,
            // staggered windows; the first runs 0:10 to 1:45, which gives 5700 seconds.
            default:
                return
                [
                    CreateStation(StringTable.cxE(), StringTable.cwy(), true, knownObservationPath, start, start.AddHours(5), 14.5995, 121.0233, 500000.000d, 1600000.000d, 42.000d, StringTable.cwy()),
                    CreateStation(StringTable.cxF(), StringTable.cUW(), false, unknownObservationPath, start.AddMinutes(10), start.AddHours(1).AddMinutes(45), 14.6036, 121.0271, 500410.000d, 1600455.000d, 44.000d, StringTable.cUW()),
                    CreateStation(StringTable.cxf(), StringTable.cUW(), false, unknownObservationPath, start.AddHours(1), start.AddHours(2).AddMinutes(45), 14.6007, 121.0310, 500830.000d, 1600132.000d, 45.000d, StringTable.cUW()),
                    CreateStation(StringTable.cwC(), StringTable.cUW(), false, unknownObservationPath, start.AddHours(2), start.AddHours(3).AddMinutes(30), 14.5965, 121.0282, 500529.000d, 1599667.000d, 40.000d, StringTable.cUW()),
                    CreateStation(StringTable.cxG(), StringTable.cUW(), false, unknownObservationPath, start.AddHours(3), start.AddHours(4).AddMinutes(20), 14.5969, 121.0194, 499581.000d, 1599711.000d, 38.000d, StringTable.cUW())
                ];
        }
    }

    /// <summary>
    /// Session occupied-station lists use the same StringTable entries as BuildWorkflowStations, so
    /// names match station by station for each workflow type.
    /// </summary>
    private static List<GnssSession> BuildWorkflowSessions(GnssControlWorkflowType workflowType, DateTimeOffset start)
    {
        switch (workflowType)
        {
            // A single five-hour session contains all four stations.
            case GnssControlWorkflowType.TwoKnownControls:
                return
                [
                    new GnssSession
                    {
                        SessionName = StringTable.dwL(),
                        SessionType = StringTable.DDK(),
                        StartTime = start,
                        EndTime = start.AddHours(5),
                        OccupiedStations = [StringTable.DDS(), StringTable.DDs(), StringTable.cxF(), StringTable.cxf()]
                    }
                ];
            // Four sessions, each pairing two consecutive stations of the chain. These windows are
            // narrower than the stations' own occupation times; for example, the second session
            // ends at 2:00 while its first station runs until 2:00 and its second until 3:00.
            case GnssControlWorkflowType.LeapfrogControl:
                return
                [
                    new GnssSession
                    {
                        SessionName = StringTable.dwl(),
                        SessionType = StringTable.Dcg(),
                        StartTime = start.AddMinutes(10),
                        EndTime = start.AddHours(1).AddMinutes(45),
                        OccupiedStations = [StringTable.cxE(), StringTable.cxF()]
                    },
                    new GnssSession
                    {
                        SessionName = StringTable.dwM(),
                        SessionType = StringTable.Dcg(),
                        StartTime = start.AddHours(1),
                        EndTime = start.AddHours(2),
                        OccupiedStations = [StringTable.cxF(), StringTable.cxf()]
                    },
                    new GnssSession
                    {
                        SessionName = StringTable.dwm(),
                        SessionType = StringTable.Dcg(),
                        StartTime = start.AddHours(2),
                        EndTime = start.AddHours(3),
                        OccupiedStations = [StringTable.cxf(), StringTable.cwC()]
                    },
                    new GnssSession
                    {
                        SessionName = StringTable.dwN(),
                        SessionType = StringTable.Dcg(),
                        StartTime = start.AddHours(3),
                        EndTime = start.AddHours(4),
                        OccupiedStations = [StringTable.cwC(), StringTable.cxG()]
                    }
                ];
            // A single five-hour session covers both known stations and the three unknowns.
            case GnssControlWorkflowType.MixedControlNetwork:
                return
                [
                    new GnssSession
                    {
                        SessionName = StringTable.dwn(),
                        SessionType = StringTable.DDt(),
                        StartTime = start,
                        EndTime = start.AddHours(5),
                        OccupiedStations = [StringTable.DDS(), StringTable.DDs(), StringTable.cxF(), StringTable.cxf(), StringTable.cwC()]
                    }
                ];
            // A single five-hour session holds all five stations of the default station set.
            default:
                return
                [
                    new GnssSession
                    {
                        SessionName = StringTable.dwO(),
                        SessionType = StringTable.cxl(),
                        StartTime = start,
                        EndTime = start.AddHours(5),
                        OccupiedStations = [StringTable.cxE(), StringTable.cxF(), StringTable.cxf(), StringTable.cwC(), StringTable.cxG()]
                    }
                ];
        }
    }

    /// <summary>
    /// isKnown decides which coordinate fields are filled. A known station fixes the Known* values,
    /// while an unknown one seeds the Adjusted* and Approx* values with the same inputs as starting
    /// estimates.
    /// </summary>
    private static GnssStation CreateStation(
        string stationName,
        string stationType,
        bool isKnown,
        string observationPath,
        DateTimeOffset start,
        DateTimeOffset end,
        double latitude,
        double longitude,
        double easting,
        double northing,
        double height,
        string workflowRole = "")
    {
        // WorkflowRole falls back to stationType when blank. OrthometricHeight is given the same
        // value as the ellipsoidal height. The duration is derived from the window: start to
        // start+5h gives 18000 seconds.
        GnssStation station = new GnssStation
        {
            StationName = stationName,
            StationType = stationType,
            CoordinateStatus = isKnown ? StringTable.Wm() : StringTable.cwD(),
            WorkflowRole = string.IsNullOrWhiteSpace(workflowRole) ? stationType : workflowRole,
            RinexObservationPath = observationPath,
            IsKnownControl = isKnown,
            KnownLatitude = isKnown ? latitude : null,
            KnownLongitude = isKnown ? longitude : null,
            KnownEllipsoidalHeight = isKnown ? height : null,
            AdjustedLatitude = isKnown ? null : latitude,
            AdjustedLongitude = isKnown ? null : longitude,
            AdjustedEllipsoidalHeight = isKnown ? null : height,
            GeographicCoordinate = new GnssGeographicCoordinate
            {
                Latitude = latitude,
                Longitude = longitude,
                EllipsoidHeight = height
            },
            ObservationStart = start,
            ObservationEnd = end,
            OccupationDurationSeconds = (end - start).TotalSeconds,
            Easting = easting,
            Northing = northing,
            OrthometricHeight = height,
            Source = StringTable.dwo(),
            Status = StringTable.DbR()
        };

        (double x, double y, double z) = CoordinateConverter.GeodeticToEcef(latitude, longitude, height);
        // The ECEF triple computed from the geodetic inputs goes into the Known* fields for
        // control stations and the Approx* fields otherwise; the other triple is left unassigned.
        if (isKnown)
        {
            station.KnownEcefX = x;
            station.KnownEcefY = y;
            station.KnownEcefZ = z;
        }
        else
        {
            station.ApproxEcefX = x;
            station.ApproxEcefY = y;
            station.ApproxEcefZ = z;
        }

        return station;
    }

    /// <summary>
    /// Exports the scenario reports into the resolved report folder. The status text reports how
    /// many files were written and where, and the log lists their file names.
    /// </summary>
    private void ShowNetworkFileStatus()
    {
        string reportFolder = ResolveReportFolder();
        IReadOnlyList<string> files = reportWriter.ExportScenarioReports(reportFolder);
        SampleProjectStatusText = $"{StringTable.CcL()}{files.Count}{StringTable.dwP()}{reportFolder}{StringTable.aRH()}";
        // Only the file names, without directories, are joined for the log entry.
        AppendLog(StringTable.dwp() + string.Join(StringTable.iR(), files.Select(path => Path.GetFileName(path))));
    }
}
