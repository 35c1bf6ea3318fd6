/*
 * Builds sample GNSS survey projects for four named scenarios and turns any project into display
 * data: an occupation timeline, network-diagram nodes and edges, map points and baseline lines,
 * and dashboard cards. CreateProjectForScenario picks a private builder. That builder fills
 * stations, then sessions, then baselines, and ends with FinalizeProject. The order matters
 * because CreateBaseline looks up its endpoints among the stations already assigned.
 * FinalizeProject stores pairwise overlaps for each session and then a QC summary.
 * CreateSessionOverlap is the shared grading step, used by the timeline, by FinalizeProject and by
 * CreateBaseline.
 */
using System.Globalization;
using GalriNor.App.Models.Gnss;

namespace BaselineProcessing;

/// <summary>
/// Has no instance fields, so one instance can serve any number of calls; each builder and option
/// method returns newly created objects.
/// </summary>
public sealed class GnssSampleFactory
{
    /// <summary>
    /// The scenario ids are all lowercase because CreateProjectForScenario lower-cases its input
    /// before matching. An id containing capitals here would never match and would fall through to
    /// the star network.
    /// </summary>
    public const string StarNetworkScenarioId = "star-network";
    public const string TwoKnownControlsScenarioId = "two-known-controls";
    public const string LeapfrogScenarioId = "leapfrog";
    public const string MixedControlNetworkScenarioId = "mixed-control-network";

    /// <summary>
    /// This is 45 minutes, or 2700 seconds. A common observation window at least this long is
    /// graded ValidKnown by CreateSessionOverlap.
    /// </summary>
    private const double MinKnownControlSeconds = 45D * 60D;
    /// <summary>
    /// This is 15 minutes, or 900 seconds. An overlap from here up to just under 2700 seconds is
    /// graded ValidUnknown. Anything shorter, including no overlap at all, is TooShort.
    /// </summary>
    private const double MinUnknownControlSeconds = 15D * 60D;

    /// <summary>
    /// Builds a new list on every call, with one entry per scenario id constant; each Id is the
    /// value CreateProjectForScenario expects back.
    /// </summary>
    public IReadOnlyList<GnssVisualPrototypeScenario> GetVisualPrototypeScenarios() =>
    [
        new()
        {
            Id = StarNetworkScenarioId,
            Name = "Star Network",
            Description = "One known base with three rover unknown points."
        },
        new()
        {
            Id = TwoKnownControlsScenarioId,
            Name = "Two Known Controls",
            Description = "Two known anchors plus unknown points between controls and a checkpoint."
        },
        new()
        {
            Id = LeapfrogScenarioId,
            Name = "Leapfrog",
            Description = "Known base and moving rovers with a mixed-control link."
        },
        new()
        {
            Id = MixedControlNetworkScenarioId,
            Name = "Mixed Control Network",
            Description = "Known base/control points, rovers, checkpoints, and a computed control."
        }
    ];

    /// <summary>
    /// These entries describe workflow types only. CreateProjectForScenario switches on scenario
    /// ids, not on GnssControlWorkflowType, so choosing one of these options does not select a
    /// builder.
    /// </summary>
    public IReadOnlyList<GnssWorkflowOption> GetWorkflowOptions() =>
    [
        new()
        {
            WorkflowType = GnssControlWorkflowType.SingleKnownBase,
            Name = "Single Known Base",
            Description = "One known base with rover unknown points."
        },
        new()
        {
            WorkflowType = GnssControlWorkflowType.TwoKnownControls,
            Name = "Two Known Controls",
            Description = "Between or interior checks on two known anchors."
        },
        new()
        {
            WorkflowType = GnssControlWorkflowType.StarNetwork,
            Name = "Star Network",
            Description = "Known base, rover points, and closure checkpoint."
        },
        new()
        {
            WorkflowType = GnssControlWorkflowType.LeapfrogControl,
            Name = "Leapfrog Control",
            Description = "Known base with moving rover sessions."
        },
        new()
        {
            WorkflowType = GnssControlWorkflowType.MixedControlNetwork,
            Name = "Mixed Control Network",
            Description = "Known + unknown controls, rovers, checkpoints, and connection paths."
        }
    ];

    /// <summary>
    /// Each call builds a fresh list keyed by GnssMapProviderIds. The generated-prototype entry
    /// reuses its id constant as its display name.
    /// </summary>
    public IReadOnlyList<GnssMapProviderOption> GetMapProviderOptions() =>
    [
        new()
        {
            Id = GnssMapProviderIds.AvaloniaMaps,
            Name = "Avalonia.Maps",
            Description = "Future live map implementation using NetTopologySuite and SkiaSharp."
        },
        new()
        {
            Id = GnssMapProviderIds.PrototypeGenerated,
            Name = GnssMapProviderIds.PrototypeGenerated,
            Description = "Offline diagram-only view when full map tiles are unavailable."
        },
        new()
        {
            Id = GnssMapProviderIds.OpenStreetMap,
            Name = "OpenStreetMap",
            Description = "Placeholder tile fallback without live network access in prototype mode."
        }
    ];

    /// <summary>
    /// Both entries reuse their id constant as the display name, so renaming an id also changes the
    /// label shown.
    /// </summary>
    public IReadOnlyList<GnssViewModeOption> GetViewModeOptions() =>
    [
        new()
        {
            Id = GnssViewModeIds.GeographicMap,
            Name = GnssViewModeIds.GeographicMap,
            Description = "Latitude/longitude coordinates with tile basemap overlay placeholders."
        },
        new()
        {
            Id = GnssViewModeIds.LocalGridMap,
            Name = GnssViewModeIds.LocalGridMap,
            Description = "Local grid diagram with synthetic potential points."
        }
    ];

    /// <summary>
    /// Kept as a separate list from GetViewModeOptions and uses the same pattern of id used as
    /// name.
    /// </summary>
    public IReadOnlyList<GnssViewModeOption> GetSecondaryViewModeOptions() =>
    [
        new()
        {
            Id = GnssViewModeIds.NetworkDiagram,
            Name = GnssViewModeIds.NetworkDiagram,
            Description = "Abstract X/Y network-diagram coordinates."
        },
        new()
        {
            Id = GnssViewModeIds.GridDiagram,
            Name = GnssViewModeIds.GridDiagram,
            Description = "Local grid/projected diagram coordinates."
        }
    ];

    /// <summary>
    /// The default is the star network, the same project that CreateProjectForScenario falls back
    /// to.
    /// </summary>
    public GnssProject CreateDefaultProject() => CreateProjectForScenario(StarNetworkScenarioId);

    /// <summary>
    /// Null maps to the star id, and ToLowerInvariant makes matching case-insensitive, so
    /// "Leapfrog" and "LEAPFROG" both pick the leapfrog builder. Any unrecognised id also yields
    /// the star network rather than an error.
    /// </summary>
    public GnssProject CreateProjectForScenario(string scenarioId) =>
        (scenarioId ?? StarNetworkScenarioId).ToLowerInvariant() switch
        {
            TwoKnownControlsScenarioId => CreateTwoKnownControlsProject(),
            LeapfrogScenarioId => CreateLeapfrogProject(),
            MixedControlNetworkScenarioId => CreateMixedControlNetworkProject(),
            _ => CreateStarNetworkProject()
        };

    /// <summary>
    /// Produces one row for each station that has both an observation start and an observation end.
    /// For each one it finds a partner through ResolveConnectedKnownControl and grades their common
    /// window with CreateSessionOverlap. A known control, or a station with no partner, gets a
    /// self-overlap instead. Rows are sorted with known controls first, then by start time, then by
    /// name ignoring case.
    /// </summary>
    public IReadOnlyList<GnssOccupationTimelineRow> BuildOccupationTimeline(GnssProject project)
    {
        // This is the partner used when a station has no incoming baseline: the first known
        // control, or failing that the first station. It is null only when the project has no
        // stations.
        GnssStation? fallbackBase = project.Stations.FirstOrDefault(station => station.IsKnownControl) ?? project.Stations.FirstOrDefault();
        var rows = new List<GnssOccupationTimelineRow>();
        // Only stations with both timestamps pass this filter, which is why the later
        // ObservationStart!.Value and ObservationEnd!.Value reads always find a value.
        foreach (var station in project.Stations.Where(station => station.ObservationStart.HasValue && station.ObservationEnd.HasValue))
        {
            // For an unknown station this is the From end of its first incoming baseline, which
            // need not be a known control. In the leapfrog sample, UnknownB resolves to UnknownA
            // through the UnknownA→UnknownB baseline.
            var connectedBase = ResolveConnectedKnownControl(project, station, fallbackBase);
            // The self-overlap covers the station's own window and duration, using 0 when
            // OccupationDurationSeconds is missing. Its status is KnownControl for known controls
            // and TooShort otherwise, so an unknown station with no partner shows as too short.
            var overlap = connectedBase is not null && !ReferenceEquals(connectedBase, station)
                ? CreateSessionOverlap(connectedBase, station)
                : new GnssSessionOverlap
                {
                    FromStationName = station.StationName,
                    ToStationName = station.StationName,
                    StartTime = station.ObservationStart!.Value,
                    EndTime = station.ObservationEnd!.Value,
                    DurationSeconds = station.OccupationDurationSeconds ?? 0,
                    Status = station.IsKnownControl ? GnssVisualPrototypeCopy.KnownControl : GnssVisualPrototypeCopy.TooShort
                };
            // DurationSeconds prefers the stored occupation time and only otherwise uses end minus
            // start. OverlapStatus forces KnownControl for known stations and otherwise takes the
            // graded status. For example, star UnknownA (70–150 min) against Base1 (0–480 min)
            // overlaps for 4800 s and shows ValidKnown.
            rows.Add(new GnssOccupationTimelineRow
            {
                StationName = station.StationName,
                StationType = station.StationType,
                StartTime = station.ObservationStart!.Value,
                EndTime = station.ObservationEnd!.Value,
                DurationSeconds = station.OccupationDurationSeconds ?? (station.ObservationEnd!.Value - station.ObservationStart!.Value).TotalSeconds,
                OverlapStatus = station.IsKnownControl ? GnssVisualPrototypeCopy.KnownControl : overlap.Status,
                IsKnownControl = station.IsKnownControl,
                ReceiverType = station.ReceiverType,
                Tooltip = BuildOccupationTooltip(station, overlap)
            });
        }

        // OrderByDescending on a bool puts true first, so known controls lead. Rows with equal
        // start times are then ordered by name using a case-insensitive comparer.
        return rows
            .OrderByDescending(row => row.IsKnownControl)
            .ThenBy(row => row.StartTime)
            .ThenBy(row => row.StationName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Creates one node per station in project order, including stations whose Use flag is false. X
    /// prefers the adjusted easting, then the projected easting, then the raw easting. If none is
    /// set, nodes are spread by list index, so the third station lands at X 2000. Y follows the
    /// same order but falls back to 0.
    /// </summary>
    public IReadOnlyList<GnssNetworkDiagramNode> BuildNetworkDiagramNodes(GnssProject project)
    {
        var nodes = new List<GnssNetworkDiagramNode>();
        // The index is the position in the full Stations list, so stations that are not in use
        // still take up fallback slots.
        nodes.AddRange(project.Stations.Select((station, index) => new GnssNetworkDiagramNode
        {
            StationName = station.StationName,
            StationType = station.StationType,
            Role = station.Role,
            CoordinateStatus = station.CoordinateStatus,
            X = station.AdjustedEasting
                ?? station.ProjectedCoordinate.Easting
                ?? station.Easting
                ?? index * 1000,
            Y = station.AdjustedNorthing
                ?? station.ProjectedCoordinate.Northing
                ?? station.Northing
                ?? 0,
            IsKnownControl = station.IsKnownControl
        }));

        return nodes;
    }

    /// <summary>
    /// Edges come only from enabled baselines. Endpoint coordinates are taken from
    /// BuildNetworkDiagramNodes, so edges and nodes use the same coordinate choice.
    /// </summary>
    public IReadOnlyList<GnssNetworkDiagramEdge> BuildNetworkDiagramEdges(GnssProject project)
    {
        // Keys ignore case, so baseline endpoint names match station names whatever their case.
        // Two stations whose names differ only by case make ToDictionary throw ArgumentException.
        var nodesByStation = BuildNetworkDiagramNodes(project)
            .ToDictionary(node => node.StationName, StringComparer.OrdinalIgnoreCase);
        var edges = new List<GnssNetworkDiagramEdge>();
        // An endpoint with no matching station gets null X and Y instead of an error. Distance,
        // RMS and ratio prefer the processed Result and fall back to the baseline's own fields;
        // distance defaults to 0.
        edges.AddRange(project.Baselines
            .Where(baseline => baseline.IsEnabled)
            .Select(baseline => new GnssNetworkDiagramEdge
            {
                BaselineId = baseline.Id,
                FromStationName = baseline.FromStationName,
                ToStationName = baseline.ToStationName,
                FromX = nodesByStation.TryGetValue(baseline.FromStationName, out var fromNode) ? fromNode.X : null,
                FromY = nodesByStation.TryGetValue(baseline.FromStationName, out fromNode) ? fromNode.Y : null,
                ToX = nodesByStation.TryGetValue(baseline.ToStationName, out var toNode) ? toNode.X : null,
                ToY = nodesByStation.TryGetValue(baseline.ToStationName, out toNode) ? toNode.Y : null,
                DistanceMeters = baseline.Result?.BaselineLength ?? baseline.BaselineLength ?? 0,
                SolutionStatus = GetSolutionStatus(baseline),
                Rms = baseline.Result?.Rms ?? baseline.Rms,
                Ratio = baseline.Result?.Ratio ?? baseline.Ratio
            }));

        return edges;
    }

    /// <summary>
    /// Covers only stations whose Use flag is set. When both the station and a reference station
    /// resolve to ECEF, Easting and Northing take the East and North values that
    /// CoordinateConverter.EcefDeltaToEnu returns relative to the reference. Otherwise they fall
    /// back to projected, then adjusted, then raw grid values, and finally to index times 1000 and
    /// 0.
    /// </summary>
    public IReadOnlyList<GnssMapStationPoint> BuildMapStationPoints(GnssProject project)
    {
        // The reference is the first used station, in list order, whose ECEF resolves. If no
        // station resolves, every point uses the grid fallbacks.
        var referenceEcef = project.Stations
            .Where(station => station.Use)
            .Select(ResolveDecodableEcef)
            .FirstOrDefault(ecef => ecef.HasValue);
        var points = new List<GnssMapStationPoint>();
        // The index here counts only used stations, so the fallback spacing differs from
        // BuildNetworkDiagramNodes, which counts all stations.
        points.AddRange(project.Stations.Where(station => station.Use).Select((station, index) =>
        {
            // ECEF is resolved again for each station rather than reused from the reference
            // search; both calls read the same station data.
            var ecef = ResolveDecodableEcef(station);
            // Passing the ECEF lets a station with no stored latitude or longitude still get them
            // by conversion.
            var geodetic = ResolveStationGeodetic(station, ecef);
            (double East, double North, double Up)? enu = referenceEcef.HasValue && ecef.HasValue
                ? CoordinateConverter.EcefDeltaToEnu(
                    ecef.Value.X,
                    ecef.Value.Y,
                    ecef.Value.Z,
                    referenceEcef.Value.X,
                    referenceEcef.Value.Y,
                    referenceEcef.Value.Z)
                : null;
            // The fallback order here puts projected coordinates before adjusted ones, the reverse
            // of the diagram nodes. ProjectedEasting and ProjectedNorthing keep the grid values
            // even when Easting and Northing hold ENU values.
            return new GnssMapStationPoint
            {
                StationName = station.StationName,
                StationType = station.StationType,
                Role = station.Role,
                CoordinateStatus = station.CoordinateStatus,
                Easting = enu?.East
                    ?? station.ProjectedCoordinate.Easting
                    ?? station.AdjustedEasting
                    ?? station.Easting
                    ?? index * 1000,
                Northing = enu?.North
                    ?? station.ProjectedCoordinate.Northing
                    ?? station.AdjustedNorthing
                    ?? station.Northing
                    ?? 0,
                ProjectedEasting = station.ProjectedCoordinate.Easting ?? station.Easting,
                ProjectedNorthing = station.ProjectedCoordinate.Northing ?? station.Northing,
                AdjustedEasting = station.AdjustedEasting,
                AdjustedNorthing = station.AdjustedNorthing,
                Latitude = geodetic?.Latitude,
                Longitude = geodetic?.Longitude,
                IsKnownControl = station.IsKnownControl,
                Tooltip = BuildStationMapTooltip(station)
            };
        }));

        return points;
    }

    /// <summary>
    /// Has the same shape as BuildNetworkDiagramEdges but takes coordinates from the map points and
    /// adds a tooltip to each line.
    /// </summary>
    public IReadOnlyList<GnssMapBaselineLine> BuildMapBaselineLines(GnssProject project)
    {
        // Because this dictionary is built from map points, a baseline that touches a station not
        // in use finds no entry and gets null coordinates at that end.
        var stationsByName = BuildMapStationPoints(project)
            .ToDictionary(station => station.StationName, StringComparer.OrdinalIgnoreCase);
        var lines = new List<GnssMapBaselineLine>();
        // Only enabled baselines are drawn, and the endpoint lookups match names without regard to
        // case.
        lines.AddRange(project.Baselines
            .Where(baseline => baseline.IsEnabled)
            .Select(baseline => new GnssMapBaselineLine
            {
                BaselineId = baseline.Id,
                FromStationName = baseline.FromStationName,
                ToStationName = baseline.ToStationName,
                FromEasting = stationsByName.TryGetValue(baseline.FromStationName, out var fromPoint) ? fromPoint.Easting : null,
                FromNorthing = stationsByName.TryGetValue(baseline.FromStationName, out fromPoint) ? fromPoint.Northing : null,
                ToEasting = stationsByName.TryGetValue(baseline.ToStationName, out var toPoint) ? toPoint.Easting : null,
                ToNorthing = stationsByName.TryGetValue(baseline.ToStationName, out toPoint) ? toPoint.Northing : null,
                DistanceMeters = baseline.Result?.BaselineLength ?? baseline.BaselineLength ?? 0,
                SolutionStatus = GetSolutionStatus(baseline),
                Rms = baseline.Result?.Rms ?? baseline.Rms,
                Ratio = baseline.Result?.Ratio ?? baseline.Ratio,
                Tooltip = BuildBaselineMapTooltip(baseline)
            }));

        return lines;
    }

    /// <summary>
    /// Builds eleven cards in a fixed order. Station counts include only stations whose Use flag is
    /// set, while baseline counts include disabled baselines as well.
    /// </summary>
    public IReadOnlyList<GnssDashboardCard> BuildDashboardCards(GnssProject project)
    {
        // Fixed and float counts compare against the result's solution status, or the baseline's
        // SolutionType when there is no result, ignoring case.
        var fixedCount = project.Baselines.Count(baseline => IsSolutionStatus(baseline, GnssVisualPrototypeCopy.FixedSolutionStatus));
        var floatCount = project.Baselines.Count(baseline => IsSolutionStatus(baseline, GnssVisualPrototypeCopy.FloatSolutionStatus));
        // A baseline is counted as failed if its status reads failed or its result reports Success
        // false. It is counted once even when both hold.
        var failedCount = project.Baselines.Count(baseline => IsSolutionStatus(baseline, GnssVisualPrototypeCopy.FailedSolutionStatus) || baseline.Result?.Success == false);
        // RMS prefers the result value and falls back to the baseline field. Baselines with
        // neither are left out of the average rather than counted as zero. For example, the star
        // sample's 0.006, 0.024 and 0.115 average to 0.048 m. With no values the card shows
        // DashboardEmptyValue.
        var rmsValues = project.Baselines
            .Select(baseline => baseline.Result?.Rms ?? baseline.Rms)
            .Where(rms => rms.HasValue)
            .Select(rms => rms!.Value)
            .ToList();

        // The unknown-controls card also counts check points and computed controls, and the rovers
        // card excludes known controls. The observation-windows card counts baselines that are
        // blocked or whose Status starts with "Shortest".
        return
        [
            new GnssDashboardCard
            {
                // The Detail of the stations card shows WorkflowLabel, which CreateProject sets to
                // the same text as Location.
                Title = "Stations",
                Value = project.Stations.Count(station => station.Use).ToString(CultureInfo.InvariantCulture),
                Detail = project.WorkflowLabel
            },
            new GnssDashboardCard
            {
                Title = "Known controls",
                Value = project.Stations.Count(station => station.Use && station.Role == GnssStationRole.KnownControl).ToString(CultureInfo.InvariantCulture),
                Detail = GnssVisualPrototypeCopy.ControlsAnchor
            },
            new GnssDashboardCard
            {
                Title = "Unknown controls",
                Value = project.Stations.Count(station => station.Use && (station.Role == GnssStationRole.UnknownControl || station.Role == GnssStationRole.CheckPoint || station.Role == GnssStationRole.ComputedControl)).ToString(CultureInfo.InvariantCulture),
                Detail = GnssVisualPrototypeCopy.UnknownAndCheckPoint
            },
            new GnssDashboardCard
            {
                Title = "Rovers",
                Value = project.Stations.Count(station => station.Use && !station.IsKnownControl && IsRoverStation(station)).ToString(CultureInfo.InvariantCulture),
                Detail = GnssVisualPrototypeCopy.MovingPoints
            },
            new GnssDashboardCard
            {
                Title = "Buildings",
                Value = project.Stations.Count(station => station.Use && IsBuildingStation(station)).ToString(CultureInfo.InvariantCulture),
                Detail = GnssVisualPrototypeCopy.BuildingControlPoints
            },
            new GnssDashboardCard
            {
                Title = "Observation windows",
                Value = project.Baselines.Count(baseline => baseline.IsBlocked || baseline.Status.StartsWith("Shortest", StringComparison.OrdinalIgnoreCase)).ToString(CultureInfo.InvariantCulture),
                Detail = GnssVisualPrototypeCopy.BackupAfter718Days
            },
            new GnssDashboardCard
            {
                Title = "Baselines",
                Value = project.Baselines.Count.ToString(CultureInfo.InvariantCulture),
                Detail = GnssVisualPrototypeCopy.BaselinesDetail
            },
            new GnssDashboardCard
            {
                Title = "Fixed",
                Value = fixedCount.ToString(CultureInfo.InvariantCulture),
                Detail = GnssVisualPrototypeCopy.HighConfidenceBaseline
            },
            new GnssDashboardCard
            {
                Title = "Float",
                Value = floatCount.ToString(CultureInfo.InvariantCulture),
                Detail = GnssVisualPrototypeCopy.LowerConfidenceObservation
            },
            new GnssDashboardCard
            {
                Title = "Failed",
                Value = failedCount.ToString(CultureInfo.InvariantCulture),
                Detail = GnssVisualPrototypeCopy.RedoOrReclassify
            },
            new GnssDashboardCard
            {
                Title = "Average RMS",
                Value = rmsValues.Count > 0 ? $"{rmsValues.Average():0.000} m" : GnssVisualPrototypeCopy.DashboardEmptyValue,
                Detail = GnssVisualPrototypeCopy.PrototypeMetricFromQcSummaries
            }
        ];
    }

    /// <summary>
    /// Grades how long two stations observed at the same time. The common window runs from the
    /// later start to the earlier end. For example, Base1 (0–480 min) and UnknownA (70–150 min)
    /// share 70–150, which is 4800 s and ValidKnown. Leapfrog UnknownA (45–135) and UnknownB
    /// (120–220) share exactly 900 s, which meets the inclusive 15-minute threshold and is
    /// ValidUnknown. Argument order only decides which name is From and which is To.
    /// </summary>
    public GnssSessionOverlap CreateSessionOverlap(GnssStation base1, GnssStation base2)
    {
        // If either station lacks a start or an end, no window can be formed. A TooShort
        // placeholder is returned and the From and To name order is kept.
        if (!base1.ObservationStart.HasValue || !base1.ObservationEnd.HasValue || !base2.ObservationStart.HasValue || !base2.ObservationEnd.HasValue)
        {
            return CreateEmptyOverlap(base1.StationName, base2.StationName);
        }

        var start = base1.ObservationStart.Value > base2.ObservationStart.Value ? base1.ObservationStart.Value : base2.ObservationStart.Value;
        var end = base1.ObservationEnd.Value < base2.ObservationEnd.Value ? base1.ObservationEnd.Value : base2.ObservationEnd.Value;
        // Windows that do not meet give a negative span, which is clamped to 0 here. For example,
        // leapfrog Base1 (0–180 min) against Cp1 (205–285 min) gives −25 min, so 0 s and TooShort.
        var duration = Math.Max(0, (end - start).TotalSeconds);
        // Both thresholds are inclusive (>=) and are checked longest first.
        var status = duration >= MinKnownControlSeconds
            ? GnssVisualPrototypeCopy.ValidKnown
            : duration >= MinUnknownControlSeconds
                ? GnssVisualPrototypeCopy.ValidUnknown
                : GnssVisualPrototypeCopy.TooShort;

        // When there is no positive overlap, the times are left at default(DateTimeOffset) rather
        // than the inverted window. Callers such as CreateBaseline therefore check DurationSeconds
        // before using the times.
        return new GnssSessionOverlap
        {
            FromStationName = base1.StationName,
            ToStationName = base2.StationName,
            StartTime = duration > 0 ? start : default,
            EndTime = duration > 0 ? end : default,
            DurationSeconds = duration,
            Status = status
        };
    }

    /// <summary>
    /// One known base observes for eight hours. Three other stations each occupy their own window
    /// inside that span, and each is linked to the base by one baseline of a different solution
    /// type.
    /// </summary>
    private GnssProject CreateStarNetworkProject()
    {
        var base1Start = new DateTimeOffset(2026, 6, 11, 8, 0, 0, TimeSpan.FromHours(8));
        var overlapStart = base1Start;
        // Every station and session window below is an offset from overlapStart, so Base1's window
        // and Session1 coincide exactly.
        var overlapEnd = base1Start.AddHours(8);
        // The arguments are name, description, location and notes. The location text becomes the
        // workflow label and the zone, and the grid name goes into notes.
        var project = CreateProject(
            "Star Network Visual Prototype",
            "Local GNSS QC prototype",
            GnssVisualPrototypeCopy.ScenarioStarNetwork,
            "Dinagat Zone 1 Prototype Grid");

        // Set after CreateProject, because that helper assigns no workflow type.
        project.WorkflowType = GnssControlWorkflowType.StarNetwork;

        // Stations must be assigned before baselines, because CreateBaseline looks up both
        // endpoints here by exact name.
        project.Stations =
        [
            CreateStation(GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.KnownCor, GnssVisualPrototypeCopy.Known, true, 0, 0, 100, overlapStart, overlapEnd, GnssVisualPrototypeCopy.LeicaGr25),
            CreateStation(GnssVisualPrototypeCopy.UnknownA, GnssVisualPrototypeCopy.FreePoint, GnssVisualPrototypeCopy.CoordinateStatusUnknown, false, 1450, 850, 104, overlapStart.AddMinutes(70), overlapStart.AddMinutes(150), GnssVisualPrototypeCopy.LeicaGr18),
            CreateStation(GnssVisualPrototypeCopy.UnknownB, GnssVisualPrototypeCopy.FreePoint, GnssVisualPrototypeCopy.CoordinateStatusUnknown, false, 2720, -620, 98, overlapStart.AddMinutes(190), overlapStart.AddMinutes(270), GnssVisualPrototypeCopy.LeicaGr20),
            CreateStation(GnssVisualPrototypeCopy.Cp1, GnssVisualPrototypeCopy.CheckPoint, GnssVisualPrototypeCopy.CoordinateStatusUnknown, false, 3820, 1320, 111, overlapStart.AddMinutes(340), overlapStart.AddMinutes(405), GnssVisualPrototypeCopy.LeicaGr25)
        ];

        // Session1 holds only the base, so FinalizeProject finds no pairs in it. Each later
        // session pairs the base with one station over that station's own window.
        project.Sessions =
        [
            CreateSession(GnssVisualPrototypeCopy.Session1, GnssVisualPrototypeCopy.ScenarioStarNetwork, overlapStart, overlapEnd, [GnssVisualPrototypeCopy.Base1]),
            CreateSession(GnssVisualPrototypeCopy.Session2, GnssVisualPrototypeCopy.FreePoint, overlapStart.AddMinutes(70), overlapStart.AddMinutes(150), [GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.UnknownA]),
            CreateSession(GnssVisualPrototypeCopy.Session3, GnssVisualPrototypeCopy.FreePoint, overlapStart.AddMinutes(190), overlapStart.AddMinutes(270), [GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.UnknownB]),
            CreateSession(GnssVisualPrototypeCopy.Session4, GnssVisualPrototypeCopy.FreePoint, overlapStart.AddMinutes(340), overlapStart.AddMinutes(405), [GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.Cp1])
        ];

        // Length, RMS, ratio, fixed percentage and satellite count are passed in directly, not
        // derived from coordinates. For example, Base1 to UnknownA has grid deltas of 1450, 850
        // and 4, but its length comes from the 1680.030 argument.
        project.Baselines =
        [
            CreateBaseline(project, GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.UnknownA, GnssVisualPrototypeCopy.Fixed, 1680.030, 0.006, 18.4, 100, 14),
            CreateBaseline(project, GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.UnknownB, GnssVisualPrototypeCopy.Float, 2_789.780, 0.024, 2.8, 72, 11),
            CreateBaseline(project, GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.Cp1, GnssVisualPrototypeCopy.Failed, 4_042.280, 0.115, 1.1, 0, 7)
        ];

        // Called last so the QC summary is built from the complete station, session and baseline
        // lists.
        FinalizeProject(project);
        return project;
    }

    /// <summary>
    /// Base1 observes for eight hours and Base2 from 20 minutes to 444 minutes in, so every other
    /// station's window falls inside both. Each unknown station has a baseline from both bases,
    /// while Cp1, typed as a rover here, has a baseline only from Base1.
    /// </summary>
    private GnssProject CreateTwoKnownControlsProject()
    {
        var start = new DateTimeOffset(2026, 6, 11, 8, 0, 0, TimeSpan.FromHours(8));
        var project = CreateProject(
            "Two Known Controls Visual Prototype",
            "Interior local GNSS control-check scenario",
            GnssVisualPrototypeCopy.ScenarioTwoKnownControls,
            GnssVisualPrototypeCopy.WorkflowTwoKnownControlsLabel);

        project.WorkflowType = GnssControlWorkflowType.TwoKnownControls;

        project.Stations =
        [
            CreateStation(GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.KnownCor, GnssVisualPrototypeCopy.Known, true, 0, 0, 100, start, start.AddHours(8), GnssVisualPrototypeCopy.LeicaGr25),
            CreateStation(GnssVisualPrototypeCopy.Base2, GnssVisualPrototypeCopy.KnownCor, GnssVisualPrototypeCopy.Known, true, 4180, 110, 97, start.AddMinutes(20), start.AddHours(7.4), GnssVisualPrototypeCopy.LeicaGr25),
            CreateStation(GnssVisualPrototypeCopy.UnknownA, GnssVisualPrototypeCopy.FreePoint, GnssVisualPrototypeCopy.CoordinateStatusUnknown, false, 1360, 1120, 104, start.AddMinutes(80), start.AddMinutes(170), GnssVisualPrototypeCopy.LeicaGr18),
            CreateStation(GnssVisualPrototypeCopy.UnknownB, GnssVisualPrototypeCopy.FreePoint, GnssVisualPrototypeCopy.CoordinateStatusUnknown, false, 2860, -760, 96, start.AddMinutes(210), start.AddMinutes(310), GnssVisualPrototypeCopy.LeicaGr20),
            CreateStation(GnssVisualPrototypeCopy.Cp1, GnssVisualPrototypeCopy.Rover, GnssVisualPrototypeCopy.CoordinateStatusUnknown, false, 3460, 1450, 109, start.AddMinutes(345), start.AddMinutes(430), GnssVisualPrototypeCopy.LeicaGr25)
        ];

        // Sessions 3 to 5 each hold both bases plus one station. FinalizeProject therefore stores
        // overlaps for every ordered pair in them, including both Base1→Base2 and Base2→Base1.
        project.Sessions =
        [
            CreateSession(GnssVisualPrototypeCopy.Session1, GnssVisualPrototypeCopy.BetweenControls, start, start.AddHours(8), [GnssVisualPrototypeCopy.Base1]),
            CreateSession(GnssVisualPrototypeCopy.Session2, GnssVisualPrototypeCopy.BetweenControls, start.AddMinutes(20), start.AddHours(7.4), [GnssVisualPrototypeCopy.Base2]),
            CreateSession(GnssVisualPrototypeCopy.Session3, GnssVisualPrototypeCopy.BetweenControls, start.AddMinutes(80), start.AddMinutes(170), [GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.Base2, GnssVisualPrototypeCopy.UnknownA]),
            CreateSession(GnssVisualPrototypeCopy.Session4, GnssVisualPrototypeCopy.BetweenControls, start.AddMinutes(210), start.AddMinutes(310), [GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.Base2, GnssVisualPrototypeCopy.UnknownB]),
            CreateSession(GnssVisualPrototypeCopy.Session5, GnssVisualPrototypeCopy.BetweenControls, start.AddMinutes(345), start.AddMinutes(430), [GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.Base2, GnssVisualPrototypeCopy.Cp1])
        ];

        // Four baselines use the Fixed solution text and one uses Float; none use Failed.
        project.Baselines =
        [
            CreateBaseline(project, GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.UnknownA, GnssVisualPrototypeCopy.Fixed, 1761.820, 0.005, 22.6, 100, 15),
            CreateBaseline(project, GnssVisualPrototypeCopy.Base2, GnssVisualPrototypeCopy.UnknownA, GnssVisualPrototypeCopy.Fixed, 3036.020, 0.007, 16.3, 100, 14),
            CreateBaseline(project, GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.UnknownB, GnssVisualPrototypeCopy.Float, 2_959.380, 0.021, 2.9, 74, 11),
            CreateBaseline(project, GnssVisualPrototypeCopy.Base2, GnssVisualPrototypeCopy.UnknownB, GnssVisualPrototypeCopy.Fixed, 1_580.130, 0.009, 12.7, 100, 13),
            CreateBaseline(project, GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.Cp1, GnssVisualPrototypeCopy.Fixed, 3_752.930, 0.012, 9.1, 100, 12)
        ];

        FinalizeProject(project);
        return project;
    }

    /// <summary>
    /// The base observes for three hours and the later windows are staggered, so consecutive
    /// stations overlap only briefly. Baselines walk Base1→UnknownA→UnknownB→Cp1, and a direct
    /// Base1→Cp1 baseline closes the chain.
    /// </summary>
    private GnssProject CreateLeapfrogProject()
    {
        var start = new DateTimeOffset(2026, 6, 11, 8, 0, 0, TimeSpan.FromHours(8));
        var project = CreateProject(
            "Leapfrog Visual Prototype",
            GnssVisualPrototypeCopy.ScenarioLeapfrog,
            GnssVisualPrototypeCopy.ScenarioLeapfrog,
            "Dinagat Zone 1 Leapfrog Grid");

        project.WorkflowType = GnssControlWorkflowType.LeapfrogControl;

        project.Stations =
        [
            CreateStation(GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.KnownCor, GnssVisualPrototypeCopy.Known, true, 0, 0, 100, start, start.AddHours(3), GnssVisualPrototypeCopy.LeicaGr25),
            CreateStation(GnssVisualPrototypeCopy.UnknownA, GnssVisualPrototypeCopy.Rover, GnssVisualPrototypeCopy.CoordinateStatusUnknown, false, 1040, 380, 102, start.AddMinutes(45), start.AddMinutes(135), GnssVisualPrototypeCopy.LeicaGr18),
            CreateStation(GnssVisualPrototypeCopy.UnknownB, GnssVisualPrototypeCopy.Rover, GnssVisualPrototypeCopy.CoordinateStatusUnknown, false, 2110, 850, 106, start.AddMinutes(120), start.AddMinutes(220), GnssVisualPrototypeCopy.LeicaGr20),
            CreateStation(GnssVisualPrototypeCopy.Cp1, GnssVisualPrototypeCopy.FreePoint, GnssVisualPrototypeCopy.CoordinateStatusUnknown, false, 3180, 360, 101, start.AddMinutes(205), start.AddMinutes(285), GnssVisualPrototypeCopy.LeicaGr25)
        ];

        // Session3 and Session4 contain no known control, so the overlaps stored for them are
        // between unknown stations only.
        project.Sessions =
        [
            CreateSession(GnssVisualPrototypeCopy.Session1, GnssVisualPrototypeCopy.ScenarioLeapfrog, start, start.AddHours(3), [GnssVisualPrototypeCopy.Base1]),
            CreateSession(GnssVisualPrototypeCopy.Session2, GnssVisualPrototypeCopy.ScenarioLeapfrog, start.AddMinutes(45), start.AddMinutes(135), [GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.UnknownA]),
            CreateSession(GnssVisualPrototypeCopy.Session3, GnssVisualPrototypeCopy.ScenarioLeapfrog, start.AddMinutes(120), start.AddMinutes(220), [GnssVisualPrototypeCopy.UnknownA, GnssVisualPrototypeCopy.UnknownB]),
            CreateSession(GnssVisualPrototypeCopy.Session4, GnssVisualPrototypeCopy.ScenarioLeapfrog, start.AddMinutes(205), start.AddMinutes(285), [GnssVisualPrototypeCopy.UnknownB, GnssVisualPrototypeCopy.Cp1])
        ];

        // UnknownA→UnknownB and UnknownB→Cp1 overlap for exactly 900 s each, which is
        // ValidUnknown. Base1→Cp1 shares no time, because Base1 ends at 180 min and Cp1 starts at
        // 205, so CreateBaseline takes Cp1's own window instead.
        project.Baselines =
        [
            CreateBaseline(project, GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.UnknownA, GnssVisualPrototypeCopy.Fixed, 1108.060, 0.006, 15.9, 100, 14),
            CreateBaseline(project, GnssVisualPrototypeCopy.UnknownA, GnssVisualPrototypeCopy.UnknownB, GnssVisualPrototypeCopy.Fixed, 1168.120, 0.011, 10.8, 100, 13),
            CreateBaseline(project, GnssVisualPrototypeCopy.UnknownB, GnssVisualPrototypeCopy.Cp1, GnssVisualPrototypeCopy.Float, 1_176.400, 0.032, 2.4, 68, 10),
            CreateBaseline(project, GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.Cp1, GnssVisualPrototypeCopy.Failed, 3_200.310, 0.128, 0.9, 0, 6)
        ];

        FinalizeProject(project);
        return project;
    }

    /// <summary>
    /// Both bases observe for the full six hours, and a single session lists all five stations. No
    /// baselines are created, so the project holds stations, one session and the overlaps that
    /// FinalizeProject derives.
    /// </summary>
    private GnssProject CreateMixedControlNetworkProject()
    {
        var start = new DateTimeOffset(2026, 6, 11, 8, 0, 0, TimeSpan.FromHours(8));
        var project = CreateProject(
            "Mixed Control Network Visual Prototype",
            GnssVisualPrototypeCopy.ScenarioMixedControlNetwork,
            GnssVisualPrototypeCopy.ScenarioMixedControlNetworkShort,
            GnssVisualPrototypeCopy.WorkflowMixedLabel);

        project.WorkflowType = GnssControlWorkflowType.MixedControlNetwork;

        project.Stations =
        [
            CreateStation(GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.KnownCor, GnssVisualPrototypeCopy.Known, true, 0, 0, 100, start, start.AddHours(6), GnssVisualPrototypeCopy.LeicaGr25),
            CreateStation(GnssVisualPrototypeCopy.Base2, GnssVisualPrototypeCopy.KnownCor, GnssVisualPrototypeCopy.Known, true, 4200, 160, 98, start, start.AddHours(6), GnssVisualPrototypeCopy.LeicaGr25),
            CreateStation(GnssVisualPrototypeCopy.UnknownA, GnssVisualPrototypeCopy.FreePoint, GnssVisualPrototypeCopy.CoordinateStatusUnknown, false, 1280, 920, 102, start.AddMinutes(45), start.AddMinutes(135), GnssVisualPrototypeCopy.LeicaGr18),
            CreateStation(GnssVisualPrototypeCopy.UnknownB, GnssVisualPrototypeCopy.FreePoint, GnssVisualPrototypeCopy.CoordinateStatusUnknown, false, 2400, 1220, 105, start.AddMinutes(130), start.AddMinutes(220), GnssVisualPrototypeCopy.LeicaGr20),
            CreateStation(GnssVisualPrototypeCopy.Cp1, GnssVisualPrototypeCopy.FreePoint, GnssVisualPrototypeCopy.CoordinateStatusUnknown, false, 3600, 540, 101, start.AddMinutes(215), start.AddMinutes(310), GnssVisualPrototypeCopy.LeicaGr25)
        ];

        // With five stations, FinalizeProject checks 20 ordered pairs and keeps the 18 with
        // positive overlap, because UnknownA (45–135 min) and Cp1 (215–310 min) never meet.
        // UnknownA/UnknownB and UnknownB/Cp1 share only 5 minutes but are still stored, graded
        // TooShort.
        project.Sessions =
        [
            CreateSession(GnssVisualPrototypeCopy.Session1, GnssVisualPrototypeCopy.BetweenControls, start, start.AddHours(6), [GnssVisualPrototypeCopy.Base1, GnssVisualPrototypeCopy.Base2, GnssVisualPrototypeCopy.UnknownA, GnssVisualPrototypeCopy.UnknownB, GnssVisualPrototypeCopy.Cp1])
        ];

        // Assigned as an empty list before FinalizeProject, so the QC summary is built with no
        // baselines.
        project.Baselines = [];
        FinalizeProject(project);

        return project;
    }

    /// <summary>
    /// Builds the shared project skeleton. Location also fills WorkflowLabel and the coordinate
    /// Zone. The metadata uses the prototype CRS, datum, projection and transform constants, with a
    /// local grid whose origin is 0,0, whose scale is 1.0 and which is keyed to a fixed
    /// station-name string. OutputFolder starts empty.
    /// </summary>
    private static GnssProject CreateProject(string name, string description, string location, string notes) =>
        new()
        {
            ProjectName = name,
            Description = description,
            Location = location,
            WorkflowLabel = location,
            GeoidModel = GnssVisualPrototypeCopy.GeoidModelEvg2012,
            Notes = notes,
            OutputFolder = string.Empty,
            CoordinateMetadata = new GnssCoordinateMetadata
            {
                CrsId = GnssCoordinateMetadata.PrototypeProjectedCrsId,
                Datum = GnssCoordinateMetadata.PrototypeDatum,
                Projection = GnssCoordinateMetadata.PrototypeProjection,
                Zone = location,
                HasSurveyTransform = true,
                TransformStatus = GnssCoordinateMetadata.PrototypeTransformReady,
                LocalGrid = new GnssLocalGridSettings
                {
                    OriginStationName = "BASE_01",
                    OriginEasting = 0,
                    OriginNorthing = 0,
                    ScaleFactor = 1.0
                }
            }
        };

    /// <summary>
    /// For each session, pairs every occupied station with every other one and stores the graded
    /// overlap in that session's ValidOverlaps, then computes the project's QC summary. Names are
    /// matched ignoring case, and names with no matching station are skipped.
    /// </summary>
    private void FinalizeProject(GnssProject project)
    {
        foreach (var session in project.Sessions)
        {
            foreach (var stationName in session.OccupiedStations)
            {
                // When several stations share a name ignoring case, only the first one found is
                // used.
                var station = project.Stations.FirstOrDefault(candidate =>
                    candidate.StationName.Equals(stationName, StringComparison.OrdinalIgnoreCase));
                if (station is null)
                {
                    continue;
                }

                // Both directions, A→B and B→A, are visited and stored separately, because the
                // duplicate test compares From and To in order.
                foreach (var otherName in session.OccupiedStations.Where(name => !name.Equals(stationName, StringComparison.OrdinalIgnoreCase)))
                {
                    var otherStation = project.Stations.FirstOrDefault(candidate =>
                        candidate.StationName.Equals(otherName, StringComparison.OrdinalIgnoreCase));
                    if (otherStation is null)
                    {
                        continue;
                    }

                    var overlap = CreateSessionOverlap(station, otherStation);
                    // Any positive duration is enough to store an overlap, whatever its grade, so
                    // TooShort entries can appear in ValidOverlaps. An existing entry with the
                    // same From and To names blocks a second copy, so calling this again on the
                    // same project adds no duplicate pairs.
                    if (overlap.DurationSeconds > 0
                        && !session.ValidOverlaps.Any(existing =>
                            existing.FromStationName.Equals(overlap.FromStationName, StringComparison.OrdinalIgnoreCase)
                            && existing.ToStationName.Equals(overlap.ToStationName, StringComparison.OrdinalIgnoreCase)))
                    {
                        session.ValidOverlaps.Add(overlap);
                    }
                }
            }
        }

        // Computed after all the overlap loops and assigned over any earlier LastQcSummary.
        project.LastQcSummary = new GnssQcReporter().BuildQcSummary(project);
    }

    /// <summary>
    /// Builds one station with Use set. The known flag decides the role, coordinate source, antenna
    /// values and status, and whether known latitude, longitude and ellipsoidal height are filled;
    /// unknown stations get null for these. Raw and adjusted grid coordinates start out equal. The
    /// occupation duration is end minus start, so 70 to 150 minutes gives 4800 s. Only the
    /// KnownControl and UnknownControl roles are produced here.
    /// </summary>
    private static GnssStation CreateStation(
        string stationName,
        string stationType,
        string status,
        bool isKnownControl,
        double easting,
        double northing,
        double height,
        DateTimeOffset observationStart,
        DateTimeOffset observationEnd,
        string receiverType) =>
        new()
        {
            Use = true,
            StationName = stationName,
            StationType = stationType,
            Role = isKnownControl ? GnssStationRole.KnownControl : GnssStationRole.UnknownControl,
            CoordinateStatus = status,
            IsKnownControl = isKnownControl,
            CoordinateSource = isKnownControl ? GnssCoordinateSource.FieldKnownJson : GnssCoordinateSource.ComputedPath,
            KnownLatitude = isKnownControl ? 14.0 : null,
            KnownLongitude = isKnownControl ? 121.0 : null,
            KnownEllipsoidalHeight = isKnownControl ? height : null,
            Easting = easting,
            Northing = northing,
            OrthometricHeight = height,
            AdjustedEasting = easting,
            AdjustedNorthing = northing,
            AdjustedElevation = height,
            ObservationStart = observationStart,
            ObservationEnd = observationEnd,
            OccupationDurationSeconds = (observationEnd - observationStart).TotalSeconds,
            Source = GnssVisualPrototypeCopy.GnssPlaceholder,
            ReceiverType = receiverType,
            AntennaType = isKnownControl ? GnssVisualPrototypeCopy.AntennaTrmInvHeight : GnssVisualPrototypeCopy.AntennaTrmZ0,
            AntennaHeight = isKnownControl ? 1.65 : 2.0,
            Status = isKnownControl ? GnssVisualPrototypeCopy.CoordinateStatusKnown : GnssVisualPrototypeCopy.NotRun
        };

    /// <summary>
    /// Stores the given station-name list as the session's occupied stations; FinalizeProject later
    /// matches these names against the project's stations.
    /// </summary>
    private static GnssSession CreateSession(
        string sessionName,
        string sessionType,
        DateTimeOffset start,
        DateTimeOffset end,
        List<string> stations) =>
        new()
        {
            SessionName = sessionName,
            SessionType = sessionType,
            StartTime = start,
            EndTime = end,
            OccupiedStations = stations
        };

    /// <summary>
    /// Builds a baseline from the supplied quality figures and adds simulated epoch counts. Both
    /// endpoints are found with First using exact, case-sensitive name equality, so a name not yet
    /// in project.Stations throws InvalidOperationException. The grid differences are written to
    /// both the delta fields and the delta-ECEF fields.
    /// </summary>
    private GnssBaseline CreateBaseline(
        GnssProject project,
        string fromStationName,
        string toStationName,
        string solutionType,
        double distance,
        double rms,
        double ratio,
        double fixedPercentage,
        int satellites)
    {
        var fromStation = project.Stations.First(station => station.StationName == fromStationName);
        var toStation = project.Stations.First(station => station.StationName == toStationName);
        var overlap = CreateSessionOverlap(fromStation, toStation);
        // Missing coordinates count as 0. For example, Base1 (0, 0, 100) to star UnknownA (1450,
        // 850, 104) gives deltas of 1450, 850 and 4.
        var deltaEasting = (toStation.Easting ?? 0) - (fromStation.Easting ?? 0);
        var deltaNorthing = (toStation.Northing ?? 0) - (fromStation.Northing ?? 0);
        var deltaHeight = (toStation.OrthometricHeight ?? 0) - (fromStation.OrthometricHeight ?? 0);
        // Without a positive overlap, the start comes from the To station's window, then the From
        // station's, and finally MinValue. The leapfrog Base1→Cp1 failure therefore takes Cp1's
        // 205–285 minute window.
        var start = overlap.DurationSeconds > 0 ? overlap.StartTime : (toStation.ObservationStart ?? fromStation.ObservationStart ?? DateTimeOffset.MinValue);
        // The end uses the same fallback order and ends at start when neither station has an end.
        var end = overlap.DurationSeconds > 0 ? overlap.EndTime : (toStation.ObservationEnd ?? fromStation.ObservationEnd ?? start);
        // Any solution type other than the failed status text, compared ignoring case, counts as
        // success.
        var isSuccess = !solutionType.Equals(GnssVisualPrototypeCopy.FailedSolutionStatus, StringComparison.OrdinalIgnoreCase);

        // Epoch counts assume one epoch per 30 s of overlap, truncated and never below 1 where
        // they apply, so Base1→UnknownA's 4800 s gives 160. Failed solutions get 0 epochs and an
        // error message. FloatPercentage is 100 minus the fixed share for float solutions only, so
        // 72 fixed gives 28. North RMS is scaled by 1.2 and height RMS by 1.8, so 0.006 becomes
        // 0.0072 and 0.0108.
        return new GnssBaseline
        {
            IsEnabled = true,
            FromStationName = fromStationName,
            ToStationName = toStationName,
            StartTime = start,
            EndTime = end,
            OverlapDurationSeconds = overlap.DurationSeconds,
            BaselineLength = distance,
            DeltaX = deltaEasting,
            DeltaY = deltaNorthing,
            DeltaZ = deltaHeight,
            DeltaEasting = deltaEasting,
            DeltaNorthing = deltaNorthing,
            DeltaHeight = deltaHeight,
            SolutionType = solutionType,
            FixedPercentage = fixedPercentage,
            Rms = rms,
            Ratio = ratio,
            SatellitesUsed = satellites,
            ProcessingLog = GnssVisualPrototypeCopy.SimulatedBaselineLogPrefix + solutionType + GnssVisualPrototypeCopy.SimulatedBaselineLogSuffix,
            Status = solutionType,
            Result = new GnssBaselineResult
            {
                Success = isSuccess,
                SolutionStatus = solutionType,
                DeltaEcefX = deltaEasting,
                DeltaEcefY = deltaNorthing,
                DeltaEcefZ = deltaHeight,
                BaselineLength = distance,
                Rms = rms,
                Ratio = ratio,
                EpochCount = isSuccess ? Math.Max(1, (int)(overlap.DurationSeconds / 30)) : 0,
                FixedEpochCount = solutionType.Equals(GnssVisualPrototypeCopy.FixedSolutionStatus, StringComparison.OrdinalIgnoreCase) ? Math.Max(1, (int)(overlap.DurationSeconds / 30)) : 0,
                FloatEpochCount = solutionType.Equals(GnssVisualPrototypeCopy.FloatSolutionStatus, StringComparison.OrdinalIgnoreCase) ? Math.Max(1, (int)(overlap.DurationSeconds / 30)) : 0,
                FixedPercentage = fixedPercentage,
                FloatPercentage = solutionType.Equals(GnssVisualPrototypeCopy.FloatSolutionStatus, StringComparison.OrdinalIgnoreCase) ? 100 - fixedPercentage : 0,
                AverageSatellites = satellites,
                OccupationDurationSeconds = overlap.DurationSeconds,
                RmsEast = rms,
                RmsNorth = rms * 1.2,
                RmsHeight = rms * 1.8,
                SatelliteCount = satellites,
                ErrorMessage = isSuccess ? string.Empty : GnssVisualPrototypeCopy.SimulatedFailedResultMessage
            }
        };
    }

    /// <summary>
    /// Placeholder for a window that cannot be formed. Only the names and the TooShort status are
    /// set here; times and duration are left unset.
    /// </summary>
    private static GnssSessionOverlap CreateEmptyOverlap(string from, string to) =>
        new()
        {
            FromStationName = from,
            ToStationName = to,
            Status = GnssVisualPrototypeCopy.TooShort
        };

    /// <summary>
    /// Joins the station name, start, end, duration, receiver type and overlap status in that
    /// order. Timestamps use the round-trip "O" format in the invariant culture, and missing values
    /// show DashboardEmptyValue.
    /// </summary>
    private static string BuildOccupationTooltip(GnssStation station, GnssSessionOverlap overlap)
    {
        var start = station.ObservationStart?.ToString("O", CultureInfo.InvariantCulture) ?? GnssVisualPrototypeCopy.DashboardEmptyValue;
        var end = station.ObservationEnd?.ToString("O", CultureInfo.InvariantCulture) ?? GnssVisualPrototypeCopy.DashboardEmptyValue;
        // The "hh" custom format shows only the hours component, so a duration of a day or more
        // wraps around. For example, 4800 s reads 01:20:00.
        var duration = station.OccupationDurationSeconds is not null
            ? TimeSpan.FromSeconds(station.OccupationDurationSeconds.Value).ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture)
            : GnssVisualPrototypeCopy.DashboardEmptyValue;

        // The same DashboardEmptyValue constant that marks missing fields also sits between the
        // start and end values.
        return $"{station.StationName}{GnssVisualPrototypeCopy.TooltipSummarySeparator}{start}{GnssVisualPrototypeCopy.DashboardEmptyValue}{end}{GnssVisualPrototypeCopy.TooltipSummarySeparator}{duration}{GnssVisualPrototypeCopy.TooltipSummarySeparator}{station.ReceiverType}{GnssVisualPrototypeCopy.TooltipSummarySeparator}{overlap.Status}";
    }

    /// <summary>
    /// Returns the station itself when it is a known control. Otherwise it takes the baseline
    /// ending at this station with the lowest positive ProcessingOrder, treating 0 or negative
    /// values as last, and returns that baseline's From station. With no such baseline, or no
    /// station matching its From name, it returns fallbackBase.
    /// </summary>
    private static GnssStation? ResolveConnectedKnownControl(GnssProject project, GnssStation station, GnssStation? fallbackBase)
    {
        if (station.IsKnownControl)
        {
            return station;
        }

        // OrderBy is stable, so baselines with equal or non-positive order are tried in list
        // order. Only the To end is matched, so a station that appears only as a From end gets the
        // fallback.
        var connectedBaseline = project.Baselines
            .OrderBy(baseline => baseline.ProcessingOrder > 0 ? baseline.ProcessingOrder : int.MaxValue)
            .FirstOrDefault(baseline => baseline.ToStationName.Equals(station.StationName, StringComparison.OrdinalIgnoreCase));
        if (connectedBaseline is null)
        {
            return fallbackBase;
        }

        // The station returned may itself be unknown, as in the leapfrog chain.
        return project.Stations.FirstOrDefault(candidate =>
            candidate.StationName.Equals(connectedBaseline.FromStationName, StringComparison.OrdinalIgnoreCase)) ?? fallbackBase;
    }

    /// <summary>
    /// Tooltip coordinates prefer projected, then adjusted, then raw grid values, defaulting to 0.
    /// Each is printed with the two-decimal format constant in the invariant culture.
    /// </summary>
    private static string BuildStationMapTooltip(GnssStation station)
    {
        var easting = station.ProjectedCoordinate.Easting ?? station.AdjustedEasting ?? station.Easting ?? 0;
        var northing = station.ProjectedCoordinate.Northing ?? station.AdjustedNorthing ?? station.Northing ?? 0;
        return $"{station.StationName}{GnssVisualPrototypeCopy.TooltipSummarySeparator}{station.StationType}{GnssVisualPrototypeCopy.TooltipSummarySeparator}{station.CoordinateStatus}{GnssVisualPrototypeCopy.CoordinatesPrefix}{easting.ToString(GnssVisualPrototypeCopy.DecimalTwoFormat, CultureInfo.InvariantCulture)}{GnssVisualPrototypeCopy.CommaSeparator}{northing.ToString(GnssVisualPrototypeCopy.DecimalTwoFormat, CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Looks for ECEF coordinates in a fixed order: a known control's stored known ECEF, then
    /// approximate ECEF, then known ECEF for any station, and finally a conversion from latitude
    /// and longitude. An ECEF triple counts only when all three parts are present. Returns null
    /// when nothing resolves.
    /// </summary>
    private static (double X, double Y, double Z)? ResolveDecodableEcef(GnssStation station)
    {
        // For known controls, the known triple takes priority over the approximate one. For other
        // stations the approximate triple wins, and known ECEF is only a later fallback.
        if (station.IsKnownControl)
        {
            if (station.KnownEcefX.HasValue && station.KnownEcefY.HasValue && station.KnownEcefZ.HasValue)
            {
                return (
                    (double)station.KnownEcefX.Value,
                    (double)station.KnownEcefY.Value,
                    (double)station.KnownEcefZ.Value);
            }
        }

        if (station.ApproxEcefX.HasValue && station.ApproxEcefY.HasValue && station.ApproxEcefZ.HasValue)
        {
            return (
                (double)station.ApproxEcefX.Value,
                (double)station.ApproxEcefY.Value,
                (double)station.ApproxEcefZ.Value);
        }

        if (station.KnownEcefX.HasValue && station.KnownEcefY.HasValue && station.KnownEcefZ.HasValue)
        {
            return (
                (double)station.KnownEcefX.Value,
                (double)station.KnownEcefY.Value,
                (double)station.KnownEcefZ.Value);
        }

        // Latitude and longitude each take the first available adjusted, known or geographic value
        // independently, so the two can come from different sources.
        double? latitude = station.AdjustedLatitude
            ?? station.KnownLatitude
            ?? station.GeographicCoordinate.Latitude;
        double? longitude = station.AdjustedLongitude
            ?? station.KnownLongitude
            ?? station.GeographicCoordinate.Longitude;

        if (latitude.HasValue && longitude.HasValue)
        {
            // Height falls back through adjusted ellipsoidal height, known ellipsoidal height,
            // geographic ellipsoid height and orthometric height, then 0, before the conversion.
            var height = station.AdjustedEllipsoidalHeight
                ?? station.KnownEllipsoidalHeight
                ?? station.GeographicCoordinate.EllipsoidHeight
                ?? station.OrthometricHeight
                ?? 0;
            return CoordinateConverter.GeodeticToEcef(
                latitude.Value,
                longitude.Value,
                height);
        }

        return null;
    }

    /// <summary>
    /// Prefers stored latitude and longitude, using the same source order as ResolveDecodableEcef,
    /// so no conversion round trip is needed. Only when either value is missing does it convert the
    /// given ECEF, and it returns null when there is no ECEF either.
    /// </summary>
    private static (double Latitude, double Longitude, double Height)? ResolveStationGeodetic(
        GnssStation station,
        (double X, double Y, double Z)? ecef)
    {
        double? latitude = station.AdjustedLatitude ?? station.KnownLatitude ?? station.GeographicCoordinate.Latitude;
        double? longitude = station.AdjustedLongitude ?? station.KnownLongitude ?? station.GeographicCoordinate.Longitude;

        // Both values must be present; a station with a latitude but no longitude goes to the ECEF
        // branch.
        if (latitude.HasValue && longitude.HasValue)
        {
            var height = station.AdjustedEllipsoidalHeight
                ?? station.KnownEllipsoidalHeight
                ?? station.GeographicCoordinate.EllipsoidHeight
                ?? station.OrthometricHeight
                ?? 0D;
            return (latitude.Value, longitude.Value, height);
        }

        if (ecef is null)
        {
            return null;
        }

        return CoordinateConverter.EcefToGeodetic(
            ecef.Value.X,
            ecef.Value.Y,
            ecef.Value.Z);
    }

    /// <summary>
    /// Shows the endpoints, the distance with two decimals and the meter unit, the solution status
    /// and the RMS with three decimals. Distance falls back to 0, and a missing RMS prints
    /// DashboardEmptyValue. For example, an RMS of 0.006 prints as 0.006 followed by the unit
    /// constant.
    /// </summary>
    private static string BuildBaselineMapTooltip(GnssBaseline baseline)
    {
        // Uses the same status precedence as the map lines and diagram edges, so the tooltip text
        // matches the status stored on the line.
        var status = GetSolutionStatus(baseline);
        var distance = baseline.Result?.BaselineLength ?? baseline.BaselineLength ?? 0;
        var rms = baseline.Result?.Rms ?? baseline.Rms;
        var rmsText = rms is not null
            ? $"{rms.Value.ToString(GnssVisualPrototypeCopy.DecimalThreeFormat, CultureInfo.InvariantCulture)}{GnssVisualPrototypeCopy.UnitMeter}"
            : GnssVisualPrototypeCopy.DashboardEmptyValue;
        return $"{baseline.FromStationName}{GnssVisualPrototypeCopy.DashboardEmptyValue}{baseline.ToStationName}{GnssVisualPrototypeCopy.TooltipSummarySeparator}{distance.ToString(GnssVisualPrototypeCopy.DecimalTwoFormat, CultureInfo.InvariantCulture)} {GnssVisualPrototypeCopy.UnitMeter}{GnssVisualPrototypeCopy.TooltipBaselineSeparator}{status}{GnssVisualPrototypeCopy.TooltipBaselineDashRms}{rmsText}";
    }

    /// <summary>
    /// Returns the first non-blank value of the result status and the baseline Status; otherwise it
    /// returns SolutionType unchanged, even if blank.
    /// </summary>
    private static string GetSolutionStatus(GnssBaseline baseline)
    {
        if (!string.IsNullOrWhiteSpace(baseline.Result?.SolutionStatus))
        {
            return baseline.Result!.SolutionStatus!;
        }

        return !string.IsNullOrWhiteSpace(baseline.Status)
            ? baseline.Status
            : baseline.SolutionType;
    }

    /// <summary>
    /// Unlike GetSolutionStatus, this ignores Status and falls back to SolutionType only when the
    /// result or its status is null, so a blank result status does not fall back. The comparison
    /// ignores case.
    /// </summary>
    private static bool IsSolutionStatus(GnssBaseline baseline, string status) =>
        (baseline.Result?.SolutionStatus ?? baseline.SolutionType).Equals(status, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when any of four text checks matches: the station type or coordinate status equals the
    /// rover text, the coordinate status equals the moving-points text, or Status contains the
    /// rover text. All checks ignore case.
    /// </summary>
    private static bool IsRoverStation(GnssStation station) =>
        string.Equals(station.StationType, GnssVisualPrototypeCopy.Rover, StringComparison.OrdinalIgnoreCase)
        || station.CoordinateStatus.Equals(GnssVisualPrototypeCopy.Rover, StringComparison.OrdinalIgnoreCase)
        || station.CoordinateStatus.Equals(GnssVisualPrototypeCopy.MovingPoints, StringComparison.OrdinalIgnoreCase)
        || station.Status.Contains(GnssVisualPrototypeCopy.Rover, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the coordinate status equals the building-point text or Status contains the failed
    /// text, ignoring case.
    /// </summary>
    private static bool IsBuildingStation(GnssStation station) =>
        station.CoordinateStatus.Equals(GnssVisualPrototypeCopy.BuildingPoint, StringComparison.OrdinalIgnoreCase)
        || station.Status.Contains(GnssVisualPrototypeCopy.Failed, StringComparison.OrdinalIgnoreCase);
}
