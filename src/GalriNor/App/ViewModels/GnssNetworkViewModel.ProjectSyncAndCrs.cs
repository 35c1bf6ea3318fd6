/*
 * Keeps the view model's observable collections and the project model in step, and settles the
 * project's coordinate reference system. PushStateToProject copies the collections into the
 * project, stamps the change time and rebuilds every derived view. LoadFromProject goes the other
 * way: it refills the collections and picks a first station and baseline. RebuildDerivedViews runs
 * ApplyCoordinateTransform, which resolves the CRS id and EPSG code before stations are
 * transformed, so each map, diagram and dashboard build reads transformed coordinates. Custom CRS
 * definitions are kept in the project keyed by id, ignoring case. The rest suggests a UTM CRS from
 * the stations' mean position and raises map zoom and fit requests by incrementing tokens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Each collection goes into the project as a new list, so later edits to the observable
    /// collections reach the project only on the next push. Passing false for includeBaselines
    /// leaves the project's baselines as they are. The method ends by rebuilding derived views and
    /// statuses, so it is not a cheap call.
    /// </summary>
    private void PushStateToProject(bool includeBaselines = true)
    {
        // Normalize runs only when Repair reports a change, and the status properties are raised
        // only in that case.
        if (global::BaselineProcessing.LayerNames.Repair(Project))
        {
            global::BaselineProcessing.LayerNames.Normalize(Project);
            RaiseStatusProperties();
        }

        Project.ImportFiles = ImportFiles.ToList();
        Project.DownloadedFiles = DownloadedFiles.ToList();
        Project.Stations = Stations.ToList();
        if (includeBaselines)
        {
            Project.Baselines = Baselines.ToList();
        }

        // Sessions has no view-model collection; it is only replaced by an empty list when it is
        // null, so later readers need not check for null.
        Project.Sessions ??= [];
        Project.ProcessingProfiles = ProcessingProfiles.ToList();
        if (SelectedProcessingProfile is not null)
        {
            Project.ActiveProcessingProfileId = SelectedProcessingProfile.ProfileId;
        }

        // The CAD output flag is copied over the processing setting on every push, so the CAD
        // value always wins.
        Project.ProcessingSettings.InsertCoordinateTable = Project.CadOutputSettings.InsertCoordinateTable;
        Project.ModifiedAt = DateTimeOffset.UtcNow;
        // RebuildDerivedViews assigns Project.Stations again before it builds the views.
        RebuildDerivedViews();
        UpdateWorkspaceStatuses();
        UpdateReportStatus();
    }

    /// <summary>
    /// The workflow is applied first, then the collections are refilled from the project.
    /// RefreshStations runs before the selection below, so Stations is current when it is searched.
    /// Nothing is pushed back to the project here.
    /// </summary>
    private void LoadFromProject()
    {
        ApplyWorkflowOption();
        ImportFiles.Clear();
        foreach (var file in Project.ImportFiles)
        {
            ImportFiles.Add(file);
        }

        DownloadedFiles.Clear();
        foreach (var file in Project.DownloadedFiles)
        {
            DownloadedFiles.Add(file);
        }

        RefreshStations();
        Baselines.Clear();
        foreach (var baseline in Project.Baselines)
        {
            Baselines.Add(baseline);
        }

        // Picks the first station that has an observation file or a valid coordinate. When none
        // qualifies it falls back to the first station, and to null when the list is empty.
        SelectedStation = Stations.FirstOrDefault(station => HasObservationFile(station) || station.HasValidCoordinate) ?? Stations.FirstOrDefault();
        SelectedBaseline = Baselines.FirstOrDefault();
    }

    /// <summary>
    /// Returns early when no option matches the project workflow or the match is already selected,
    /// so the label, the description and the change notice are set only on a real change. An
    /// existing description is kept; only a blank one is filled from the option.
    /// </summary>
    private void ApplyWorkflowOption()
    {
        var selected = WorkflowOptions.FirstOrDefault(IsProjectWorkflow);
        if (selected is null || ReferenceEquals(selectedWorkflowOption, selected))
        {
            return;
        }

        selectedWorkflowOption = selected;
        Project.WorkflowLabel = selected.Name;
        if (string.IsNullOrWhiteSpace(Project.WorkflowDescription))
        {
            Project.WorkflowDescription = selected.Description;
        }

        NotifyWorkflowChanged();
    }

    /// <summary>
    /// An existing entry is matched by source path ignoring case, so "A.obs" and "a.OBS" update the
    /// same entry. isNew is worked out before any field is set, and a new entry is appended only
    /// after it is filled.
    /// </summary>
    private void AddOrUpdateImportFile(string path, string kind, string receiverFormat, string status)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var file = ImportFiles.FirstOrDefault(item => string.Equals(item.SourcePath, path, StringComparison.OrdinalIgnoreCase))
                   ?? new GnssImportFile { SourcePath = path };

        var isNew = !ImportFiles.Contains(file);
        file.FileKind = kind;
        file.ReceiverFormat = receiverFormat;
        file.Status = status;

        // When the kind contains "RINEX" in any case, header data is copied from the project's
        // RINEX file with the same path. If no such file exists, the observation fields keep their
        // earlier values. Any other kind clears the observation times.
        if (kind.Contains("RINEX", StringComparison.OrdinalIgnoreCase))
        {
            var rinex = Project.RinexFiles.FirstOrDefault(item => string.Equals(item.FilePath, path, StringComparison.OrdinalIgnoreCase));
            if (rinex is not null)
            {
                file.MarkerName = rinex.MarkerName;
                file.ReceiverType = rinex.ReceiverType;
                file.AntennaType = rinex.AntennaType;
                file.ObservationStart = rinex.ObservationStart;
                file.ObservationEnd = rinex.ObservationEnd;
                file.ObservationIntervalSeconds = rinex.ObservationIntervalSeconds;
                file.ObservationTimeSource = rinex.ObservationTimeSource;
            }
        }
        else
        {
            file.ObservationStart = null;
            file.ObservationEnd = null;
            file.ObservationIntervalSeconds = null;
            file.ObservationTimeSource = string.Empty;
        }

        if (isNew)
        {
            ImportFiles.Add(file);
        }
    }

    private void AddProductFilePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // The project's profiles come before the view model's, and DistinctBy keeps the first
        // profile for each id, ignoring case. A view-model profile whose id is already in the
        // project is therefore skipped, and the project's copy is the one updated.
        foreach (var profile in Project.ProcessingProfiles
                     .Concat(ProcessingProfiles)
                     .DistinctBy(item => item.ProfileId, StringComparer.OrdinalIgnoreCase))
        {
            // Only profiles that use precise products get the path.
            if (!profile.UsePreciseProducts)
            {
                continue;
            }

            // The path is added to a profile at most once, compared ignoring case.
            if (!profile.ProductFilePaths.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                profile.ProductFilePaths.Add(path);
            }
        }
    }

    /// <summary>
    /// Stations are written to the project first, because ApplyCoordinateTransform and every
    /// builder read the project, not the view model. DashboardCards is cleared and refilled in
    /// place, while the other views are replaced whole. The fit-map command is re-checked last,
    /// once the map points exist.
    /// </summary>
    private void RebuildDerivedViews()
    {
        Project.Stations = Stations.ToList();
        ApplyCoordinateTransform();
        OccupationTimelineRows = optionFactory.BuildOccupationTimeline(Project);
        NetworkDiagramNodes = optionFactory.BuildNetworkDiagramNodes(Project);
        NetworkDiagramEdges = optionFactory.BuildNetworkDiagramEdges(Project);
        MapStationPoints = optionFactory.BuildMapStationPoints(Project);
        MapBaselineLines = optionFactory.BuildMapBaselineLines(Project);
        OccupationOverlapSummaryText = BuildOccupationDurationText(Project);
        DashboardCards.Clear();
        foreach (var card in optionFactory.BuildDashboardCards(Project))
        {
            DashboardCards.Add(card);
        }
        (FitMapToProjectCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Resolution order is: catalogue preset by CRS id, then preset by EPSG code, then custom
    /// definition by CRS id, then the project's selected custom definition, and finally the
    /// defaults. For example, a CrsId unknown to the catalogue but held by a stored custom
    /// definition is upserted into the project and takes that definition's base EPSG code.
    /// </summary>
    private void ResolveCoordinateMetadata()
    {
        var preset = crsCatalog.FindById(Project.CoordinateMetadata.CrsId)
                     ?? crsCatalog.FindById(Project.CoordinateMetadata.EpsgCode);
        if (preset is not null)
        {
            Project.CoordinateMetadata.CrsId = preset.Id;
            Project.CoordinateMetadata.EpsgCode = preset.EpsgCode;
            // A user-defined preset keeps the custom definition found for its id, which may be
            // null. A built-in preset clears the selected custom definition.
            Project.CoordinateMetadata.SelectedCustomCoordinateSystem = preset.IsUserDefined
                ? FindCustomCrs(preset.Id)
                : null;
        }
        else
        {
            var customDefinition = FindCustomCrs(Project.CoordinateMetadata.CrsId);
            if (customDefinition is not null)
            {
                UpsertCustomCrs(customDefinition);
                Project.CoordinateMetadata.SelectedCustomCoordinateSystem = global::Core.CustomCrsStore.CloneDefinition(customDefinition);
                Project.CoordinateMetadata.CrsId = customDefinition.Id;
                Project.CoordinateMetadata.EpsgCode = customDefinition.BaseEpsgCode;
            }
            else
            {
                var selectedCustomDefinition = Project.CoordinateMetadata.SelectedCustomCoordinateSystem;
                if (selectedCustomDefinition is not null)
                {
                    UpsertCustomCrs(selectedCustomDefinition);
                    Project.CoordinateMetadata.CrsId = selectedCustomDefinition.Id;
                    Project.CoordinateMetadata.EpsgCode = selectedCustomDefinition.BaseEpsgCode;
                }
                else
                {
                    // The fallback values are whatever a newly constructed GnssCoordinateMetadata
                    // holds.
                    Project.CoordinateMetadata.CrsId = DefaultCoordinateMetadata.CrsId;
                    Project.CoordinateMetadata.EpsgCode = DefaultCoordinateMetadata.EpsgCode;
                }
            }
        }
    }

    /// <summary>
    /// A fresh metadata object, read for the CRS id and EPSG code a new project starts with.
    /// </summary>
    private static readonly GnssCoordinateMetadata DefaultCoordinateMetadata = new();

    // Texts of the CRS suggestion made from the stations' mean position.
    private const string NoCrsSuggestionText = "No station position is available to suggest a CRS.";
    private const string NoCrsForCenterText = "No CRS is available for the network centre.";
    private const string SuggestedCrsPrefix = "Suggested CRS: ";

    /// <summary>
    /// ResolveCoordinateMetadata has to run before TransformProject so the transformer sees a
    /// settled CRS id and EPSG code. Every station's pending manual coordinate type is cleared
    /// after each transform.
    /// </summary>
    private void ApplyCoordinateTransform()
    {
        ResolveCoordinateMetadata();
        coordinateTransformer.TransformProject(Project);
        foreach (var station in Project.Stations)
        {
            station.ClearPendingManualCoordinateType();
        }

        CoordinateTransformStatus = Project.CoordinateMetadata.TransformStatus;
        NotifyDerivedProperties();
    }

    private void NotifyDerivedProperties()
    {
        OnPropertyChanged(nameof(CrsSearchText));
        OnPropertyChanged(nameof(ProjectCrsOptions));
        RefreshLocalizedText();
        RefreshCustomCrsCommands();
    }

    /// <summary>
    /// The search is capped at 240 results. The current preset is pinned first when the search
    /// hides it. A custom definition is pinned only when no preset matched. Later entries that
    /// have the id of an earlier one are skipped, so no option appears twice.
    /// </summary>
    private static bool IsSameCrs(string? firstId, string? secondId) =>
        !string.IsNullOrWhiteSpace(firstId) && string.Equals(firstId, secondId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: the current preset P is missing from the 240 search results, so P goes first and
    /// the results follow. If the search includes P, nothing is pinned and P stays where the search
    /// put it. A custom definition is looked up only when no preset matches the current id or EPSG
    /// code.
    /// </summary>
    private void RebuildProjectCrsOptions()
    {
        var currentSelection = crsCatalog.FindById(Project.CoordinateMetadata.CrsId)
                               ?? crsCatalog.FindById(Project.CoordinateMetadata.EpsgCode);
        var selectedCustomDefinition = currentSelection is null
            ? FindCustomCrs(Project.CoordinateMetadata.CrsId)
            : null;
        var filteredOptions = crsCatalog.Search(CrsSearchText, 240);

        ProjectCrsOptions.Clear();
        if (currentSelection is not null && !filteredOptions.Any(option => IsSameCrs(option.Id, currentSelection.Id)))
        {
            ProjectCrsOptions.Add(currentSelection);
        }
        else if (selectedCustomDefinition is not null)
        {
            ProjectCrsOptions.Add(global::Core.CustomCrsStore.ToCrsOption(selectedCustomDefinition));
        }

        foreach (var option in filteredOptions)
        {
            if (!ProjectCrsOptions.Any(item => IsSameCrs(item.Id, option.Id)))
            {
                ProjectCrsOptions.Add(option);
            }
        }

        OnPropertyChanged(nameof(CrsSearchText));
        OnPropertyChanged(nameof(ProjectCrsOptions));
        RefreshCustomCrsCommands();
    }

    /// <summary>
    /// The definition is stored and the metadata set before the options are rebuilt, so the option
    /// list can find the new id. RebuildDerivedViews then runs the coordinate transform a second
    /// time.
    /// </summary>
    private void ApplyCustomCrs(CustomCoordinateSystemDefinition definition)
    {
        UpsertCustomCrs(definition);
        Project.CoordinateMetadata.SelectedCustomCoordinateSystem = global::Core.CustomCrsStore.CloneDefinition(definition);
        Project.CoordinateMetadata.CrsId = definition.Id;
        Project.CoordinateMetadata.EpsgCode = definition.BaseEpsgCode;
        Project.CoordinateMetadata.Datum = definition.Datum;
        Project.CoordinateMetadata.Projection = definition.Projection;
        Project.CoordinateMetadata.Zone = definition.Zone;
        RebuildProjectCrsOptions();
        ApplyCoordinateTransform();
        RebuildDerivedViews();
    }

    /// <summary>
    /// Returns null for a blank id. The lookup order is the project's selected custom definition
    /// (returned through CloneDefinition), then the project's list, then crsStore, all compared
    /// ignoring case.
    /// </summary>
    private CustomCoordinateSystemDefinition? FindCustomCrs(string? identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return null;
        }

        var selectedCustomDefinition = Project.CoordinateMetadata.SelectedCustomCoordinateSystem;
        if (selectedCustomDefinition is not null &&
            selectedCustomDefinition.Id.Equals(identifier, StringComparison.OrdinalIgnoreCase))
        {
            return global::Core.CustomCrsStore.CloneDefinition(selectedCustomDefinition);
        }

        var projectDefinition = Project.CustomCoordinateSystems.FirstOrDefault(definition =>
            definition.Id.Equals(identifier, StringComparison.OrdinalIgnoreCase));
        return projectDefinition ?? crsStore.FindById(identifier);
    }

    /// <summary>
    /// A definition whose id matches an existing entry, ignoring case, replaces it at the same
    /// index, so list order is kept. Otherwise it is appended.
    /// </summary>
    private void UpsertCustomCrs(CustomCoordinateSystemDefinition definition)
    {
        var clone = global::Core.CustomCrsStore.CloneDefinition(definition);

        var existingIndex = Project.CustomCoordinateSystems.FindIndex(item => item.Id.Equals(clone.Id, StringComparison.OrdinalIgnoreCase));
        if (existingIndex >= 0)
        {
            Project.CustomCoordinateSystems[existingIndex] = clone;
            return;
        }

        Project.CustomCoordinateSystems.Add(clone);
    }

    private void RefreshCustomCrsCommands()
    {
        (NewCustomCrsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (EditCustomCrsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (SaveAsCustomCrsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (DeleteCustomCrsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ImportCustomCrsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ExportCustomCrsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    private const string CustomCrsTransferExtension = ".sccs";

    /// <summary>
    /// The suffix is added only when the value does not already contain it anywhere, ignoring case.
    /// "grid" becomes "grid.sccs", while "grid.SCCS" and "a.sccs.bak" are left unchanged.
    /// </summary>
    private static string EnsureDefaultSuffix(string value)
    {
        if (!value.Contains(CustomCrsTransferExtension, StringComparison.OrdinalIgnoreCase))
        {
            return value + CustomCrsTransferExtension;
        }

        return value;
    }

    /// <summary>
    /// Averages the latitude and longitude of every station whose position can be resolved and asks
    /// the catalogue for the UTM option at that centre. For example, stations at (60.0, 10.0) and
    /// (60.2, 10.4) give the centre (60.1, 10.2). The suggestion is always logged, but it is
    /// written to the project only when applyToProject is true and IsCrsUnset holds.
    /// </summary>
    internal void SuggestCrsFromStations(bool applyToProject)
    {
        var averageLatitude = Project.Stations
            .Select(GetStationPlanarCoordinate)
            .Where(static location => location is not null)
            .Select(static location => location!.Value)
            .ToList();

        if (averageLatitude.Count == 0)
        {
            SuggestedCrsText = NoCrsSuggestionText;
            return;
        }

        var latitude = averageLatitude.Average(item => item.Latitude);
        var longitude = averageLatitude.Average(item => item.Longitude);
        var suggested = crsCatalog.GetUtmOption(longitude, latitude);
        if (suggested is null)
        {
            SuggestedCrsText = NoCrsForCenterText;
            return;
        }

        SuggestedCrsText = $"{SuggestedCrsPrefix}{suggested.DisplayCode} {suggested.Name}";
        AppendLog(SuggestedCrsText);
        if (applyToProject && IsCrsUnset())
        {
            Project.CoordinateMetadata.CrsId = suggested.Id;
            Project.CoordinateMetadata.EpsgCode = suggested.EpsgCode;
            Project.CoordinateMetadata.Datum = suggested.Datum;
            Project.CoordinateMetadata.Projection = suggested.Projection;
            Project.CoordinateMetadata.Zone = suggested.Zone;
            // Here the transform runs before the option list is rebuilt, which is the reverse of
            // the order in ApplyCustomCrs.
            ApplyCoordinateTransform();
            RebuildProjectCrsOptions();
        }
    }

    /// <summary>
    /// The CRS counts as unset when the id is blank, equals the default, or equals the WGS84
    /// geographic id, or when the EPSG code is blank or equals the default. So a project still on
    /// the defaults or on WGS84 geographic can be overwritten by a suggestion.
    /// </summary>
    private bool IsCrsUnset()
    {
        var crsId = Project.CoordinateMetadata.CrsId;
        var epsg = Project.CoordinateMetadata.EpsgCode;

        return string.IsNullOrWhiteSpace(crsId) ||
               crsId.Equals(DefaultCoordinateMetadata.CrsId, StringComparison.OrdinalIgnoreCase) ||
               crsId.Equals(global::BaselineProcessing.CoordinateTransformer.Wgs84Geographic, StringComparison.OrdinalIgnoreCase) ||
               string.IsNullOrWhiteSpace(epsg) ||
               epsg.Equals(DefaultCoordinateMetadata.EpsgCode, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Latitude and longitude are each resolved on their own through adjusted, known, raw and then
    /// geographic values, so the pair can come from different sources. The ECEF fallback runs
    /// only when either axis is still null; a station with neither yields null and is left out of
    /// the suggestion.
    /// </summary>
    private (double Latitude, double Longitude)? GetStationPlanarCoordinate(GnssStation station)
    {
        var latitude = station.AdjustedLatitude
                       ?? station.KnownLatitude
                       ?? station.Latitude
                       ?? station.GeographicCoordinate.Latitude;
        var longitude = station.AdjustedLongitude
                        ?? station.KnownLongitude
                        ?? station.Longitude
                        ?? station.GeographicCoordinate.Longitude;

        if (latitude is not null && longitude is not null)
        {
            return (latitude.Value, longitude.Value);
        }

        var ecef = coordinateTransformer.ResolveEcefCoordinate(station);
        if (ecef is null)
        {
            return null;
        }

        // The ECEF point is turned into WGS84 geodetic latitude and longitude through the
        // transformer.
        var wgs84 = coordinateTransformer.EcefToGeodetic(ecef.Value.X, ecef.Value.Y, ecef.Value.Z);
        return (wgs84.Latitude, wgs84.Longitude);
    }

    /// <summary>
    /// Sets the reset action and requests a fit with bounds logging. MapZoomRequestToken is not
    /// incremented here.
    /// </summary>
    private void ResetMapZoom()
    {
        MapZoomActionId = GnssMapZoomActions.ResetScale;
        RequestMapFit(true);
    }

    /// <summary>
    /// Does nothing without visual prototype data. While the fit-all scale is selected, any zoom
    /// action becomes a reset. Otherwise the token is incremented, so it changes on every request
    /// even when actionId repeats.
    /// </summary>
    private void SetMapZoomAction(string actionId)
    {
        if (!HasVisualPrototypeData)
        {
            return;
        }

        if (SelectedMapScaleOption?.IsFitAll ?? false)
        {
            ResetMapZoom();
            return;
        }

        MapZoomActionId = actionId;
        MapZoomRequestToken++;
    }

    /// <summary>
    /// Both the map and the network fit tokens are incremented, so each view gets a new value per
    /// request. Nothing happens without visual prototype data.
    /// </summary>
    private void RequestMapFit(bool logBounds)
    {
        if (!HasVisualPrototypeData)
        {
            return;
        }

        MapFitRequestToken++;
        NetworkFitRequestToken++;
        if (logBounds)
        {
            LogMapBounds();
        }
    }

    /// <summary>
    /// Scales are listed by increasing width. Fit-all comes last with width 0 and IsFitAll set, and
    /// SetMapZoomAction checks that flag.
    /// </summary>
    private static IReadOnlyList<GnssMapScaleOption> CreateMapScaleOptions()
    {
        return
        [
            new GnssMapScaleOption { Id = "scale-30m", Name = "30 m", VisibleWidthMeters = 30d },
            new GnssMapScaleOption { Id = "scale-50m", Name = "50 m", VisibleWidthMeters = 50d },
            new GnssMapScaleOption { Id = "scale-100m", Name = "100 m", VisibleWidthMeters = 100d },
            new GnssMapScaleOption { Id = "scale-500m", Name = "500 m", VisibleWidthMeters = 500d },
            new GnssMapScaleOption { Id = "scale-1km", Name = "1 km", VisibleWidthMeters = 1000d },
            new GnssMapScaleOption { Id = "scale-5km", Name = "5 km", VisibleWidthMeters = 5000d },
            new GnssMapScaleOption { Id = "scale-20km", Name = "20 km", VisibleWidthMeters = 20000d },
            new GnssMapScaleOption { Id = "scale-100km", Name = "100 km", VisibleWidthMeters = 100000d },
            new GnssMapScaleOption { Id = "scale-fit-all", Name = "Fit all", VisibleWidthMeters = 0d, IsFitAll = true }
        ];
    }
}
