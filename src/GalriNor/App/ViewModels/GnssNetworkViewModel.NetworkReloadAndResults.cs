/*
 * Loads a saved project into the view model, rebuilds the baseline network from the current state,
 * and writes each baseline result back onto its rover station, logging every stage. ApplyProject
 * copies a project's metadata, stations, sessions and baselines into the live Project. It then
 * refills the observable Stations and Baselines collections and picks the initial selections.
 * ReloadNetwork pushes the UI state into Project and has baselineBuilder regenerate
 * Project.Baselines. It then mirrors them into Baselines and logs stations, roles, status and a
 * workflow summary. AddBaselineResult updates rover coordinates before merging and refreshing, and
 * the Stations and Baselines collections are kept in step with Project's lists.
 */
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using GalriNor.App.Models.Gnss;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    /// <summary>
    /// File lists, navigation paths, the adjustment result and report paths are reset rather than
    /// copied, and mock processing is switched off. Only the network definition, metadata and last
    /// QC summary carry over from the loaded project.
    /// </summary>
    private void ApplyProject(GnssProject project)
    {
        Project.ProjectName = project.ProjectName;
        Project.Description = project.Description;
        Project.Location = project.Location;
        Project.WorkflowType = project.WorkflowType;
        Project.WorkflowLabel = project.WorkflowLabel;
        Project.WorkflowDescription = project.WorkflowDescription;
        Project.GeoidModel = project.GeoidModel;
        Project.Notes = project.Notes;
        Project.OutputFolder = project.OutputFolder;
        Project.CoordinateMetadata = project.CoordinateMetadata;
        Project.Stations = project.Stations;
        Project.Sessions = project.Sessions;
        Project.Baselines = project.Baselines;
        Project.RinexFiles = [];
        Project.ImportFiles = [];
        Project.DownloadedFiles = [];
        Project.NavigationFilePaths = [];
        Project.AdjustmentResult = null;
        Project.LastQcSummary = project.LastQcSummary;
        Project.LastReportPath = string.Empty;
        Project.LastTextReportPath = string.Empty;
        Project.ProcessingSettings.UseDeterministicMockProcessing = false;
        Project.ProcessingSettings.MockProcessingLabel = string.Empty;
        Project.ProcessingSettings.MockFailureStationName = string.Empty;
        Project.ModifiedAt = DateTimeOffset.UtcNow;

        // The backing field is set directly and the change is announced by hand on the next two
        // lines; if no option matches the workflow type, the previous selection stays.
        selectedWorkflowOption = WorkflowOptions.FirstOrDefault(option => option.WorkflowType == Project.WorkflowType) ?? selectedWorkflowOption;
        NotifyWorkflowChanged();
        OnPropertyChanged(nameof(SelectedWorkflowOption));

        // These two collections are emptied to match the file lists reset on Project above.
        ImportFiles.Clear();
        DownloadedFiles.Clear();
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

        // Prefers the first known control station, then the first station, and stays null when
        // there are no stations.
        SelectedStation = Stations.FirstOrDefault(item => item.IsKnownControl) ?? Stations.FirstOrDefault();
        SelectedBaseline = Baselines.FirstOrDefault();

        // Derived views are rebuilt only after the collections and selections are set, so they
        // read the new data.
        RebuildDerivedViews();
        NotifyBaselineCommands();
        NotifyAllProperties();
    }

    private void ReloadNetwork()
    {
        // State is pushed first so the builder works from the user's latest edits rather than
        // stale project values.
        PushStateToProject(true);
        baselineBuilder.BuildBaselines(Project);
        Baselines.Clear();
        foreach (var baseline in Project.Baselines)
        {
            Baselines.Add(baseline);
        }

        // Selection preference is the first completed baseline, then the first enabled one, then
        // the first of any kind, and null when the list is empty. With three baselines where only
        // the third is completed, the third is chosen even if the first is enabled.
        var selectedBaseline = Baselines.FirstOrDefault(HasCompletedStatus);
        if (selectedBaseline is null)
        {
            selectedBaseline = Baselines.FirstOrDefault(baseline => baseline.IsEnabled) ?? Baselines.FirstOrDefault();
        }

        SelectedBaseline = selectedBaseline;
        var completedCount = Baselines.Count(HasCompletedStatus);
        // Pending counts every baseline that is not completed, disabled ones included; five
        // baselines with two completed log pending=3.
        var pendingCount = Baselines.Count - completedCount;
        AppendLog($"Baselines rebuilt: {Baselines.Count} for {ProjectWorkflowTitle}; completed={completedCount}; pending={pendingCount}.");
        WriteStationsAndBaselines();
        WriteStationRoles("Network rebuild");
        WriteBaselineStatus("Network rebuild");
        if (Project.WorkflowType == GnssControlWorkflowType.MixedControlNetwork)
        {
            AppendLog("Mixed control network: known control points and new rover stations are processed in one baseline group.");
        }

        // Refreshes run after the rebuild logging, and the workflow summary comes last because it
        // reads counts such as MapVectorCount that these refreshes update.
        RebuildDerivedViews();
        RequestMapFit(true);
        RefreshQcSummary();
        UpdateWorkspaceStatuses();
        NotifyBaselineCommands();
        NotifyReportProperties();
        RefreshStaticResults();
        WriteWorkflowSummary();
    }

    private void WriteStationsAndBaselines()
    {
        // Stations are logged by name, ignoring case, and baselines by ProcessingOrder, so the log
        // order is stable across rebuilds.
        foreach (var station in Stations.OrderBy(item => item.StationName, StringComparer.OrdinalIgnoreCase))
        {
            AppendLog($"  Station {station.StationName}: {FormatOptionalUnits(station.ObservationStart)} to {FormatOptionalUnits(station.ObservationEnd)}.");
        }

        foreach (var baseline in Baselines.OrderBy(item => item.ProcessingOrder))
        {
            // A missing or non-positive overlap is reported as no common window; an overlap of
            // 5400 seconds is formatted as a 1 h 30 min duration.
            var overlapText = baseline.OverlapDurationSeconds is double overlapSeconds && overlapSeconds > 0d
                ? FormatDuration(TimeSpan.FromSeconds(overlapSeconds))
                : "no common observation window";
            // Enabled baselines get no suffix; disabled ones repeat their status as the reason.
            var disabledText = baseline.IsEnabled ? string.Empty : "; disabled: " + baseline.Status;
            AppendLog($"  Baseline {baseline.FromStationName} -> {baseline.ToStationName}: overlap={overlapText}; status={baseline.Status}{disabledText}.");
        }
    }

    private void WriteStationRoles(string title)
    {
        AppendLog(title + " station roles:");
        foreach (var station in Stations.OrderBy(item => item.StationName, StringComparer.OrdinalIgnoreCase))
        {
            AppendLog($"  {station.StationName}: role={station.Role}; known-control-point={station.IsKnownControl}; RINEX={station.RinexObservationPath}");
        }
    }

    private void WriteBaselineStatus(string title)
    {
        AppendLog(title + " baseline status:");
        // An empty collection logs a placeholder line and stops, so the heading is never left
        // without a body.
        if (Baselines.Count == 0)
        {
            AppendLog("  No baselines available.");
            return;
        }

        foreach (var baseline in Baselines.OrderBy(item => item.ProcessingOrder))
        {
            AppendLog($"  {baseline.FromStationName} -> {baseline.ToStationName}; status={baseline.Status}; enabled={baseline.IsEnabled}");
        }
    }

    /// <summary>
    /// These properties are computed values, so the summary reflects the state only after
    /// RebuildDerivedViews has run.
    /// </summary>
    private void WriteWorkflowSummary()
    {
        AppendLog("  Project Base/Primary Station=" + WorkflowBaseStationName);
        AppendLog($"  Workflow Baseline Count={WorkflowBaselineCount}");
        AppendLog($"  Map Vector={MapVectorCount}");
        AppendLog($"  Network Vector={NetworkVectorCount}");
        AppendLog($"  QC Baseline Count={QcBaselineCount}");
    }

    /// <summary>
    /// Repairs the active collection in three ordered steps: restore it from Project when it is
    /// empty, re-add a selected baseline that is missing from it, then pick a selection if there is
    /// none.
    /// </summary>
    private void EnsureSelectedBaseline()
    {
        if (Baselines.Count == 0 && Project.Baselines.Count > 0)
        {
            var previousCount = Baselines.Count;
            foreach (var baseline in Project.Baselines)
            {
                Baselines.Add(baseline);
            }

            LogBaselineCounts("Restored baselines from project model", previousCount, Baselines.Count);
        }

        // Membership is checked by reference, so an equal but distinct baseline object does not
        // count as present and the selected one is appended.
        if (SelectedBaseline is not null && Baselines.All(baseline => !ReferenceEquals(baseline, SelectedBaseline)))
        {
            var previousCount = Baselines.Count;
            Baselines.Add(SelectedBaseline);
            LogBaselineCounts("Re-added selected baseline into active baseline collection", previousCount, Baselines.Count);
        }

        if (SelectedBaseline is null && Baselines.Count > 0)
        {
            // Falls back to the first enabled baseline, else the first entry; the Count check
            // above guarantees index 0 exists.
            SelectedBaseline = Baselines.FirstOrDefault(baseline => baseline.IsEnabled) ?? Baselines[0];
        }
    }

    internal void AddBaselineResult(GnssBaseline baseline, GnssBaselineResult result, bool allowQcUpdate)
    {
        // If Project has no stations but the view does, a copy of the view's list is stored, so
        // the rover lookup in ApplyBaselineResult can find its station.
        if (Project.Stations.Count == 0 && Stations.Count > 0)
        {
            Project.Stations = Stations.ToList();
        }

        // Coordinates are written before MergeBaselineResultIntoProject and the view refresh, so both see
        // the updated station.
        ApplyBaselineResult(baseline, result);
        var selectedBaseline = MergeBaselineResultIntoProject(baseline, result);
        Project.ModifiedAt = DateTimeOffset.UtcNow;
        RefreshBaselineViews(selectedBaseline, allowQcUpdate);
        WriteBaselineStationCoordinates(selectedBaseline);
    }

    private void ApplyBaselineResult(GnssBaseline baseline, GnssBaselineResult result)
    {
        // Coordinates are written only when all three rover ECEF components are present; any null
        // leaves the station untouched.
        if (result.RoverEcefX is not double roverX
            || result.RoverEcefY is not double roverY
            || result.RoverEcefZ is not double roverZ)
        {
            return;
        }

        // The rover is matched to ToStationName ignoring case; if no station matches, nothing is
        // changed and no transform runs.
        var station = Project.Stations.FirstOrDefault(item => string.Equals(item.StationName, baseline.ToStationName, StringComparison.OrdinalIgnoreCase));
        if (station is null)
        {
            return;
        }

        station.ApproxEcefX = roverX;
        station.ApproxEcefY = roverY;
        station.ApproxEcefZ = roverZ;
        station.EcefCoordinate.X = roverX;
        station.EcefCoordinate.Y = roverY;
        station.EcefCoordinate.Z = roverZ;
        // Coordinates and their source are overwritten even when result.Success is false; only the
        // two status texts keep their earlier values on failure.
        station.CoordinateSource = GnssCoordinateSource.ComputedByRTKLIB;
        station.CoordinateStatus = result.Success ? "Adjusted ECEF available" : station.CoordinateStatus;
        station.Status = result.Success ? "Adjusted coordinate available: " + result.SolutionStatus : station.Status;
        // Geodetic values come from the same rover ECEF triple, and the whole project is then
        // passed to TransformProject after this station changes.
        var (latitude, longitude, ellipsoidalHeight) = coordinateTransformer.EcefToGeodetic(roverX, roverY, roverZ);
        station.AdjustedLatitude = latitude;
        station.AdjustedLongitude = longitude;
        station.AdjustedEllipsoidalHeight = ellipsoidalHeight;
        station.GeographicCoordinate.Latitude = latitude;
        station.GeographicCoordinate.Longitude = longitude;
        station.GeographicCoordinate.EllipsoidHeight = ellipsoidalHeight;
        coordinateTransformer.TransformProject(Project);
    }

    private void WriteBaselineStationCoordinates(GnssBaseline baseline)
    {
        // Looks the rover up again by name, ignoring case, on the baseline returned from the
        // merge, and logs nothing if it is absent.
        var station = Project.Stations.FirstOrDefault(item => string.Equals(item.StationName, baseline.ToStationName, StringComparison.OrdinalIgnoreCase));
        if (station is null)
        {
            return;
        }

        AppendLog("Geodetic Latitude: " + FormatOptionalRaw(station.GeographicCoordinate.Latitude));
        AppendLog("Geodetic Longitude: " + FormatOptionalRaw(station.GeographicCoordinate.Longitude));
        AppendLog("Projected X / Easting: " + FormatOptionalRaw(station.ProjectedCoordinate.Easting));
        AppendLog("Projected Y / Northing: " + FormatOptionalRaw(station.ProjectedCoordinate.Northing));
        AppendLog($"Cartesian coordinate: X={FormatOptionalRaw(station.EcefCoordinate.X)} | Y={FormatOptionalRaw(station.EcefCoordinate.Y)} | Z={FormatOptionalRaw(station.EcefCoordinate.Z)}");
    }

    private void WriteBaselineDetails(GnssBaseline baseline, GnssBaselineResult result)
    {
        var fromStation = FindStationByName(baseline.FromStationName);
        var toStation = FindStationByName(baseline.ToStationName);
        // toStation may be null here; it is passed as-is to ResolveRoverPosition, and the RINEX
        // lines below fall back to empty text.
        var (latitude, longitude, ellipsoidalHeight, elevation) = ResolveRoverPosition(result, toStation);

        AppendLog("Baseline processing result:");
        AppendLog("Baseline: " + baseline.FromStationName + " -> " + baseline.ToStationName);
        AppendLog("Base station: " + baseline.FromStationName);
        AppendLog("Rover station: " + baseline.ToStationName);
        AppendLog("Base RINEX: " + (fromStation?.RinexObservationPath ?? string.Empty));
        AppendLog("Rover RINEX: " + (toStation?.RinexObservationPath ?? string.Empty));
        AppendLog("Config file: " + result.ConfigPath);
        AppendLog("Output POS file: " + result.OutputPosPath);
        AppendLog("Output STAT file: " + result.StatPath);
        AppendLog("POS file name: " + Path.GetFileName(result.OutputPosPath));
        AppendLog("STAT file name: " + Path.GetFileName(result.StatPath));
        AppendLog("Parsed POS source: " + (result.PosSolution?.SourcePath ?? result.OutputPosPath));
        // RuntimeHelpers.GetHashCode gives the identity hash, ignoring any override, so log lines
        // written from the same result instance can be matched.
        AppendLog($"Result object id: {RuntimeHelpers.GetHashCode(result)}");
        AppendLog("Baseline length: " + FormatOptionalRaw(result.BaselineLength));
        AppendLog("RMS: " + FormatOptionalRaw(result.Rms));
        AppendLog("Ratio: " + FormatOptionalRaw(result.Ratio));

        // Uses the common satellite count, then the total satellite count, and writes n/a only
        // when both are null.
        var satelliteText = result.CommonSatelliteCount?.ToString(CultureInfo.InvariantCulture)
            ?? result.SatelliteCount?.ToString(CultureInfo.InvariantCulture)
            ?? "n/a";
        AppendLog("Common satellites: " + satelliteText);
        // Uses the common observation duration when present, otherwise the occupation duration.
        AppendLog("Common observation duration: " + FormatDurationText(result.CommonObservationDurationSeconds ?? result.OccupationDurationSeconds));
        AppendLog("Final quality code: " + (result.FinalQualityCode?.ToString(CultureInfo.InvariantCulture) ?? "n/a"));
        AppendLog("Ambiguity ratio: " + FormatOptionalRaw(result.Ratio));
        AppendLog("Fixed epochs: " + result.FixedEpochCount.ToString(CultureInfo.InvariantCulture));
        // A float reason is logged only when it has visible text.
        if (!string.IsNullOrWhiteSpace(result.FloatReason))
        {
            AppendLog("Float reason: " + result.FloatReason);
        }

        AppendLog($"Rover ECEF: {FormatOptionalRaw(result.RoverEcefX)} | {FormatOptionalRaw(result.RoverEcefY)} | {FormatOptionalRaw(result.RoverEcefZ)}");
        AppendLog($"Rover position: lat={FormatOptionalRaw(latitude)}; lon={FormatOptionalRaw(longitude)}; h={FormatOptionalRaw(ellipsoidalHeight)}; H={FormatOptionalRaw(elevation)}");
        AppendLog("Final baseline length: " + FormatOptionalRaw(result.BaselineLength));
        AppendLog("Final RMS: " + FormatOptionalRaw(result.Rms));
        AppendLog("Final ratio: " + FormatOptionalRaw(result.Ratio));
        AppendLog("Solution status: " + result.SolutionStatus);
    }
}
