/*
 * Exposes the bindable state behind the map, network diagram, occupation timeline, epoch QC and
 * benchmark validation panels of the GNSS network view model. Most properties wrap backing fields
 * with private setters that go through SetProperty, so other code in the class fills them and the
 * view receives change notifications. The rest are computed on every read from Baselines,
 * Stations, Project, selectedPosSolution and referenceComparison, using a shared set of static
 * baseline and station predicates. Selection setters cascade: a new map provider recomputes the
 * tile status text, a new view mode or tab requests a map fit, and a new CRS rewrites project
 * coordinate metadata before transforming coordinates, rebuilding views and notifying dependents.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using BaselineProcessing;
using GalriNor.App.Models;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Counts the baselines that pass HasSucceededResult. The count is recomputed on every read, so
    /// it needs no notification of its own.
    /// </summary>
    private int SuccessfulAdjustmentBaselineCount => Baselines.Count(HasSucceededResult);

    public string SampleProjectStatusText
    {
        get => sampleProjectStatusText;
        private set => SetProperty(ref sampleProjectStatusText, value);
    }

    public GnssVisualPrototypeScenario? SelectedSampleScenario
    {
        get => selectedVisualPrototypeScenario;
        set
        {
            // The setter continues only when SetProperty reports an actual change and the new
            // value is not null. Clearing the selection therefore leaves the previous status text
            // in place.
            if (!SetProperty(ref selectedVisualPrototypeScenario, value) || value is null)
            {
                return;
            }

            // Joins name and description with a single space. For example, a scenario named "Demo"
            // with description "two bases" gives "Demo two bases".
            SampleProjectStatusText = $"{value.Name} {value.Description}";
        }
    }

    public GnssWorkflowOption? SelectedWorkflowOption
    {
        get => selectedWorkflowOption;
        set
        {
            // Guarded like the sample scenario setter, so ApplyWorkflowOption runs once per real
            // change to a non-null option. Reselecting the same option, or clearing it, applies
            // nothing.
            if (!SetProperty(ref selectedWorkflowOption, value) || value is null)
            {
                return;
            }

            ApplyWorkflowOption(value);
        }
    }

    /// <summary>
    /// A project label that is null, empty or whitespace falls back to the label derived from the
    /// project's workflow type.
    /// </summary>
    public string ProjectWorkflowTitle => !string.IsNullOrWhiteSpace(Project.WorkflowLabel)
        ? Project.WorkflowLabel
        : GetControlWorkflowLabel(Project.WorkflowType);

    /// <summary>
    /// Falls back to the selected option's description, then to an empty string, so bindings never
    /// receive null.
    /// </summary>
    public string ProjectWorkflowDescription => !string.IsNullOrWhiteSpace(Project.WorkflowDescription)
        ? Project.WorkflowDescription
        : SelectedWorkflowOption?.Description ?? string.Empty;

    public IReadOnlyList<GnssOccupationTimelineRow> OccupationTimelineRows
    {
        get => occupationTimelineRows;
        private set => SetProperty(ref occupationTimelineRows, value);
    }

    public IReadOnlyList<GnssNetworkDiagramNode> NetworkDiagramNodes
    {
        get => diagramNodes;
        private set => SetProperty(ref diagramNodes, value);
    }

    public IReadOnlyList<GnssNetworkDiagramEdge> NetworkDiagramEdges
    {
        get => diagramEdges;
        private set => SetProperty(ref diagramEdges, value);
    }

    public IReadOnlyList<GnssMapStationPoint> MapStationPoints
    {
        get => mapStationPoints;
        private set => SetProperty(ref mapStationPoints, value);
    }

    public IReadOnlyList<GnssMapBaselineLine> MapBaselineLines
    {
        get => mapBaselineLines;
        private set => SetProperty(ref mapBaselineLines, value);
    }

    /// <summary>
    /// Shows "-" when FindBaseStation returns null.
    /// </summary>
    public string WorkflowBaseStationName => FindBaseStation()?.StationName ?? "-";

    /// <summary>
    /// Uses the same predicate as BaselineCount. A disabled baseline, or one missing either station
    /// name, is excluded from both.
    /// </summary>
    public int WorkflowBaselineCount => Baselines.Count(IsConfiguredBaselineVector);

    public int MapVectorCount => MapBaselineLines.Count;

    /// <summary>
    /// The map can be zoomed once there is data to show and a map provider is chosen.
    /// </summary>
    public bool IsMapZoomEnabled => HasVisualPrototypeData && SelectedMapProvider is not null;

    // Baseline and station tests the counts and lookups of this view use.
    private static bool IsConfiguredBaselineVector(GnssBaseline baseline)
        => baseline.IsEnabled
            && !string.IsNullOrWhiteSpace(baseline.FromStationName)
            && !string.IsNullOrWhiteSpace(baseline.ToStationName);

    /// <summary>
    /// Counts as processed only when Result is non-null and Success is true. A failed run and a
    /// baseline never processed both give false.
    /// </summary>
    private static bool HasProcessedResults(GnssBaseline baseline) => baseline.Result is { Success: true };

    private static bool IsProcessedBaselineVector(GnssBaseline baseline)
        => IsConfiguredBaselineVector(baseline) && HasProcessedResults(baseline);

    private static bool IsFixedSolution(GnssBaseline baseline) => HasSolution(baseline, GnssSolutionStatus.Fixed);

    private static bool IsFloatSolution(GnssBaseline baseline) => HasSolution(baseline, GnssSolutionStatus.Float);

    private static bool IsSingleSolution(GnssBaseline baseline) => HasSolution(baseline, GnssSolutionStatus.Single);

    /// <summary>
    /// The ! on Result relies on HasProcessedResults having confirmed it is non-null, because
    /// &amp;&amp; short-circuits. The status match ignores case, so a status that differs from the
    /// constant only in letter case still counts.
    /// </summary>
    private static bool HasSolution(GnssBaseline baseline, string solutionStatus)
        => HasProcessedResults(baseline)
            && baseline.Result!.SolutionStatus.Equals(solutionStatus, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only KnownControl stations are treated as bases. Every other role counts as a rover in the
    /// file counts below.
    /// </summary>
    private static bool IsBaseStation(GnssStation station) => station.Role == GnssStationRole.KnownControl;

    public int NetworkVectorCount => NetworkDiagramEdges.Count;

    /// <summary>
    /// Prefers the enabled count stored with the last QC summary. Without a summary it counts
    /// Project.Baselines that are both configured and successfully processed.
    /// </summary>
    public int QcBaselineCount => Project.LastQcSummary?.EnabledBaselineCount ?? Project.Baselines.Count(IsProcessedBaselineVector);

    public GnssMapProviderOption? SelectedMapProvider
    {
        get => selectedMapProvider;
        set
        {
            // No null check here, unlike the scenario and workflow setters, so clearing the
            // provider still refreshes the status text using the fallback provider id.
            if (!SetProperty(ref selectedMapProvider, value))
            {
                return;
            }

            // Assigning through MapTileStatusText also raises MapProviderStatusText from that
            // setter.
            MapTileStatusText = SolutionTypeLabel(SelectedMapProviderId, IsOnlineMapAvailable);
            // IsMapZoomEnabled is computed from SelectedMapProvider, so it has to be raised by
            // hand when the provider changes.
            OnPropertyChanged(nameof(IsMapZoomEnabled));
            OnPropertyChanged(nameof(MapProviderStatusText));
        }
    }

    /// <summary>
    /// With no provider selected, the generated prototype provider id is used.
    /// </summary>
    public string SelectedMapProviderId => SelectedMapProvider?.Id ?? GnssMapProviderIds.PrototypeGenerated;

    public GnssMapScaleOption? SelectedMapScaleOption
    {
        get => selectedMapScale;
        set
        {
            if (!SetProperty(ref selectedMapScale, value))
            {
                return;
            }

            OnPropertyChanged(nameof(SelectedMapScaleMeters));
            // Only a non-null option flagged as fit-all resets the zoom. Choosing a fixed scale
            // keeps the current zoom, and only SelectedMapScaleMeters is re-announced.
            if (value?.IsFitAll == true)
            {
                ResetMapZoom();
            }
        }
    }

    /// <summary>
    /// Returns 50 both when no scale is chosen and when fit-all is chosen. Otherwise it returns the
    /// option's visible width, for example 200 for a 200 m option.
    /// </summary>
    public double SelectedMapScaleMeters => SelectedMapScaleOption is { IsFitAll: false }
        ? SelectedMapScaleOption.VisibleWidthMeters
        : 50d;

    public GnssViewModeOption? SelectedMapViewMode
    {
        get => selectedViewMode;
        set
        {
            // The dependent id property and the fit request follow only a real change. Setting the
            // same mode again does neither.
            if (SetProperty(ref selectedViewMode, value))
            {
                OnPropertyChanged(nameof(SelectedMapViewModeId));
                RequestMapFit(false);
            }
        }
    }

    /// <summary>
    /// Defaults to the geographic map when no mode is selected.
    /// </summary>
    public string SelectedMapViewModeId => SelectedMapViewMode?.Id ?? GnssViewModeIds.GeographicMap;

    /// <summary>
    /// True only for the local grid mode id, matched without regard to case. The default geographic
    /// mode gives false.
    /// </summary>
    private bool IsProjectedGridMapMode => SelectedMapViewModeId.Equals(GnssViewModeIds.LocalGridMap, StringComparison.OrdinalIgnoreCase);

    public GnssViewModeOption? SelectedNetworkViewMode
    {
        get => secondaryViewMode;
        set
        {
            // Mirrors the map view mode setter for the secondary network view, with the network
            // diagram as its default id.
            if (SetProperty(ref secondaryViewMode, value))
            {
                OnPropertyChanged(nameof(SelectedNetworkViewModeId));
                RequestMapFit(false);
            }
        }
    }

    public string SelectedNetworkViewModeId => SelectedNetworkViewMode?.Id ?? GnssViewModeIds.NetworkDiagram;

    /// <summary>
    /// Queried from the operating system on every read rather than cached. It reports whether a
    /// network interface is up, which does not prove that any tile server is reachable.
    /// </summary>
    public bool IsOnlineMapAvailable => System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();

    /// <summary>
    /// An alias of MapTileStatusText. The MapTileStatusText setter keeps the two in step by raising
    /// this name too.
    /// </summary>
    public string MapProviderStatusText => MapTileStatusText;

    public string MapTileStatusText
    {
        get => mapTileStatusText;
        set
        {
            if (SetProperty(ref mapTileStatusText, value))
            {
                OnPropertyChanged(nameof(MapProviderStatusText));
            }
        }
    }

    public string MapRenderDiagnosticsText
    {
        get => mapRenderDiagnosticsText;
        set
        {
            // Logs only when the text actually changes and is not blank. Setting the same report
            // twice logs it once.
            if (SetProperty(ref mapRenderDiagnosticsText, value) && !string.IsNullOrWhiteSpace(value))
            {
                // Splitting with StringSplitOptions.None keeps empty lines, so a blank line inside
                // the report is logged as an empty entry. Text separated by another newline form
                // than Environment.NewLine stays as one line.
                foreach (var line in value.Split(Environment.NewLine, StringSplitOptions.None))
                {
                    AppendLog(line);
                }
            }
        }
    }

    public GnssCrsOption? SelectedProjectCrsOption
    {
        // Resolved on every read. It first tries the listed options by CrsId through IsSameCrs,
        // then looks CrsId up in the catalog, then falls back to the catalog by EPSG code. It
        // returns null only when all three lookups fail.
        get =>
            ProjectCrsOptions.FirstOrDefault(item => IsSameCrs(item.Id, Project.CoordinateMetadata.CrsId))
            ?? crsCatalog.FindById(Project.CoordinateMetadata.CrsId)
            ?? crsCatalog.FindById(Project.CoordinateMetadata.EpsgCode);
        set
        {
            // A null CrsId is allowed and simply never matches a non-null id. The id comparison ignores
            // case, so "abc" and "ABC" count as the same CRS and nothing is reapplied.
            if (value is null || string.Equals(Project.CoordinateMetadata.CrsId, value.Id, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Copies every field of the chosen option into the project metadata, so a partly
            // updated CRS is never left behind.
            Project.CoordinateMetadata.CrsId = value.Id;
            Project.CoordinateMetadata.EpsgCode = value.EpsgCode;
            Project.CoordinateMetadata.Datum = value.Datum;
            Project.CoordinateMetadata.Projection = value.Projection;
            Project.CoordinateMetadata.Zone = value.Zone;
            // A custom definition is attached only for user-defined options. Choosing an official
            // CRS clears any earlier custom definition.
            Project.CoordinateMetadata.SelectedCustomCoordinateSystem = value.IsUserDefined
                ? FindCustomCrs(value.Id)
                : null;

            // Runs after all metadata has been written, so the transform, the view rebuild and the
            // notifications in that order all see the new CRS.
            ApplyCoordinateTransform();
            RebuildDerivedViews();
            NotifyDerivedProperties();
        }
    }

    /// <summary>
    /// Both this flag and IsSelectedProjectCrsOfficial are false when no option resolves, so the
    /// view can show neither state.
    /// </summary>
    public bool IsSelectedProjectCrsUserDefined => SelectedProjectCrsOption?.IsUserDefined == true;

    public bool IsSelectedProjectCrsOfficial => SelectedProjectCrsOption is { IsUserDefined: false };

    public bool CanEditSelectedCustomCrs => IsSelectedProjectCrsUserDefined;

    /// <summary>
    /// Any resolved option can be saved as custom, official ones included. Editing, deleting and
    /// exporting are limited to user-defined options.
    /// </summary>
    public bool CanSaveSelectedCrsAsCustom => SelectedProjectCrsOption is not null;

    public bool CanDeleteSelectedCustomCrs => IsSelectedProjectCrsUserDefined;

    public bool CanExportSelectedCustomCrs => IsSelectedProjectCrsUserDefined;

    public string GnssSourceFrameText => "WGS84 Geographic (Lat/Lon/Height)";

    /// <summary>
    /// Prefers the resolved option's display name, then the raw CrsId. The WGS84 geographic text is
    /// used only when both are null.
    /// </summary>
    public string SurveyOutputCrsText =>
        SelectedProjectCrsOption?.DisplayName
        ?? Project.CoordinateMetadata.CrsId
        ?? "WGS84 Geographic (Lat/Lon/Height)";

    /// <summary>
    /// This token and the other request tokens below have private setters, so only this class can
    /// change them. A change raises PropertyChanged for the view to observe.
    /// </summary>
    public int MapFitRequestToken
    {
        get => mapFitRequestToken;
        private set => SetProperty(ref mapFitRequestToken, value);
    }

    public string MapZoomActionId
    {
        get => mapZoomActionId;
        private set => SetProperty(ref mapZoomActionId, value);
    }

    public int MapZoomRequestToken
    {
        get => mapZoomRequestToken;
        private set => SetProperty(ref mapZoomRequestToken, value);
    }

    public int NetworkFitRequestToken
    {
        get => networkFitRequestToken;
        private set => SetProperty(ref networkFitRequestToken, value);
    }

    public int SelectedMapVisualTabIndex
    {
        get => selectedMapVisualTabIndex;
        set
        {
            // The tab index is clamped to 0 through 3 before it is stored; for example 7 becomes 3
            // and -1 becomes 0. A fit is requested only when the clamped value differs from the
            // current one.
            if (SetProperty(ref selectedMapVisualTabIndex, Math.Clamp(value, 0, 3)))
            {
                RequestMapFit(false);
            }
        }
    }

    public string OccupationOverlapSummaryText
    {
        get => occupationOverlapSummaryText;
        private set => SetProperty(ref occupationOverlapSummaryText, value);
    }

    /// <summary>
    /// All three collections must be non-empty. A timeline with no map points, for instance, still
    /// counts as no data.
    /// </summary>
    public bool HasVisualPrototypeData =>
        OccupationTimelineRows.Count > 0
        && NetworkDiagramNodes.Count > 0
        && MapStationPoints.Count > 0;

    public bool HasNoVisualPrototypeData => !HasVisualPrototypeData;

    public string ProjectSummaryName => !string.IsNullOrWhiteSpace(ProjectName)
        ? ProjectName
        : "Unsaved GNSS Network";

    /// <summary>
    /// Stations with an observation file, split by role: known control stations count as base
    /// files, every other station as a rover file.
    /// </summary>
    public int RoverFileCount => Stations.Count(station => HasObservationFile(station) && !IsBaseStation(station));

    /// <summary>
    /// A station is counted only when its observation path is not blank. Stations without a file
    /// fall in neither count.
    /// </summary>
    public int BaseFileCount => Stations.Count(station => HasObservationFile(station) && IsBaseStation(station));

    private static bool HasObservationFile(GnssStation station) => !string.IsNullOrWhiteSpace(station.RinexObservationPath);

    public int RinexFileCount => Project.RinexFiles.Count;
    public int SessionCount => Project.Sessions.Count;

    /// <summary>
    /// Counts only enabled baselines that have both station names.
    /// </summary>
    public int BaselineCount => Baselines.Count(IsConfiguredBaselineVector);

    /// <summary>
    /// The solution counts do not require a configured baseline, and successful results with any
    /// other status fall in none of them. Fixed, float, single and none therefore need not add up
    /// to BaselineCount.
    /// </summary>
    public int FixedSolutionCount => Baselines.Count(IsFixedSolution);

    public int FloatSolutionCount => Baselines.Count(IsFloatSolution);

    public int SingleSolutionCount => Baselines.Count(IsSingleSolution);

    /// <summary>
    /// Counts every baseline without a successful result, including disabled or incomplete ones.
    /// </summary>
    public int NoSolutionCount => Baselines.Count(item => !HasProcessedResults(item));

    public bool HasProcessedSolutions => Baselines.Any(HasProcessedResults);

    /// <summary>
    /// With no selected solution the lifted comparison of null with 0 yields false, so the result
    /// is a plain bool.
    /// </summary>
    public bool HasEpochQcData => selectedPosSolution?.Epochs.Count > 0;

    public int EpochCount => selectedPosSolution?.Epochs.Count ?? 0;

    public IReadOnlyList<GnssPlotPoint> PositionScatterPoints
    {
        get => plotPoints;
        private set => SetProperty(ref plotPoints, value);
    }

    public IReadOnlyList<double> EastResidualSeries
    {
        get => plotValuesX;
        private set => SetProperty(ref plotValuesX, value);
    }

    public IReadOnlyList<double> NorthResidualSeries
    {
        get => plotValuesY;
        private set => SetProperty(ref plotValuesY, value);
    }

    public IReadOnlyList<double> HeightResidualSeries
    {
        get => plotValuesZ;
        private set => SetProperty(ref plotValuesZ, value);
    }

    public IReadOnlyList<GnssEpochSolution> TimelineEpochs
    {
        get => epochSolutions;
        private set => SetProperty(ref epochSolutions, value);
    }

    public double SatelliteAverageCount
    {
        get => satelliteAverageCount;
        private set => SetProperty(ref satelliteAverageCount, value);
    }

    public double SatelliteMinimumCount
    {
        get => satelliteMinimumCount;
        private set => SetProperty(ref satelliteMinimumCount, value);
    }

    public double SatelliteMaximumCount
    {
        get => satelliteMaximumCount;
        private set => SetProperty(ref satelliteMaximumCount, value);
    }

    public double SatelliteLastCount
    {
        get => satelliteLastCount;
        private set => SetProperty(ref satelliteLastCount, value);
    }

    public string PositionScatterStatsText
    {
        get => positionScatterStatsText;
        private set => SetProperty(ref positionScatterStatsText, value);
    }

    public string EastResidualStatsText
    {
        get => eastResidualStatsText;
        private set => SetProperty(ref eastResidualStatsText, value);
    }

    public string NorthResidualStatsText
    {
        get => northResidualStatsText;
        private set => SetProperty(ref northResidualStatsText, value);
    }

    public string HeightResidualStatsText
    {
        get => heightResidualStatsText;
        private set => SetProperty(ref heightResidualStatsText, value);
    }

    public string TimelineStatsText
    {
        get => timelineStatsText;
        private set => SetProperty(ref timelineStatsText, value);
    }

    public string SatelliteStatsText
    {
        get => satelliteStatsText;
        private set => SetProperty(ref satelliteStatsText, value);
    }

    public string BaselineLengthQcText
    {
        get => baselineLengthQcText;
        private set => SetProperty(ref baselineLengthQcText, value);
    }

    public string OccupationDurationText
    {
        get => occupationDurationText;
        private set => SetProperty(ref occupationDurationText, value);
    }

    public string FixedPercentText
    {
        get => fixedPercentText;
        private set => SetProperty(ref fixedPercentText, value);
    }

    public string FloatPercentText
    {
        get => floatPercentText;
        private set => SetProperty(ref floatPercentText, value);
    }

    public string AverageSatellitesQcText
    {
        get => averageSatellitesQcText;
        private set => SetProperty(ref averageSatellitesQcText, value);
    }

    public string RatioQcText
    {
        get => ratioQcText;
        private set => SetProperty(ref ratioQcText, value);
    }

    public string ProcessingStartTimeText
    {
        get => processingStartTimeText;
        private set => SetProperty(ref processingStartTimeText, value);
    }

    public string ProcessingEndTimeText
    {
        get => processingEndTimeText;
        private set => SetProperty(ref processingEndTimeText, value);
    }

    public string ProcessingEpochCountText
    {
        get => processingEpochCountText;
        private set => SetProperty(ref processingEpochCountText, value);
    }

    public string ProcessingRmsEastText
    {
        get => processingRmsEastText;
        private set => SetProperty(ref processingRmsEastText, value);
    }

    public string ProcessingRmsNorthText
    {
        get => processingRmsNorthText;
        private set => SetProperty(ref processingRmsNorthText, value);
    }

    public string ProcessingRmsHeightText
    {
        get => processingRmsHeightText;
        private set => SetProperty(ref processingRmsHeightText, value);
    }

    public string SkyPlotStatusText
    {
        get => skyPlotStatusText;
        private set => SetProperty(ref skyPlotStatusText, value);
    }

    public string SatelliteTrackStatusText
    {
        get => satelliteTrackStatusText;
        private set => SetProperty(ref satelliteTrackStatusText, value);
    }

    public string SnrPlotStatusText
    {
        get => snrPlotStatusText;
        private set => SetProperty(ref snrPlotStatusText, value);
    }

    public bool HasBaselineVectors => Baselines.Count > 0;

    public string RmsSummaryText
    {
        get
        {
            // Only baselines with an RMS value take part. For example, values 0.01, missing and
            // 0.03 average to 0.02 and display as "0.02m".
            var values = Baselines
                .Select(item => item.Rms)
                .Where(static value => value.HasValue)
                .Select(static value => value!.Value)
                .ToList();

            // Shows "-" when no baseline has an RMS, which avoids calling Average on an empty
            // list.
            return values.Count == 0
                ? "-"
                : $"{values.Average():0.##}m";
        }
    }

    /// <summary>
    /// While processing is running, the progress label replaces SummaryText.
    /// </summary>
    public string ProcessingStatusSummary => IsProcessing ? "Processing..." : SummaryText;

    public string ProcessingProgressText
    {
        get => processingProgressText;
        private set => SetProperty(ref processingProgressText, value);
    }

    public double ProcessingProgressValue
    {
        get => progressValue;
        private set => SetProperty(ref progressValue, value);
    }

    public string ValidationSummaryText
    {
        get => validationSummaryText;
        private set => SetProperty(ref validationSummaryText, value);
    }

    /// <summary>
    /// Shows "-" until a dataset is pending, and the kind label defaults to a single baseline.
    /// </summary>
    public string ValidationDatasetNameText => pendingDataset?.Metadata.DatasetName ?? "-";

    public string ValidationDatasetKindText => pendingDataset?.Metadata.DatasetKind ?? "Single baseline";

    public string ValidationReferenceResultText
    {
        get
        {
            var reference = referenceComparison.Reference;
            // A blank dataset name is the sign that no reference result has been loaded.
            if (string.IsNullOrWhiteSpace(reference.DatasetName))
            {
                return "No official benchmark result loaded.";
            }

            return string.Join(
                Environment.NewLine,
                $"Solution: {reference.Solution}",
                $"Baseline length: {reference.BaselineLength:0.###}m",
                $"RMS: {reference.RMS:0.###}m",
                $"Ratio: {reference.Ratio:0.##}",
                $"Rover ECEF: {reference.RoverCoordinate.EcefX:0.###}, {reference.RoverCoordinate.EcefY:0.###}, {reference.RoverCoordinate.EcefZ:0.###}");
        }
    }

    public string ValidationSeltaNoResultText
    {
        get
        {
            // The pattern fails when the baseline length has no value. A computed result is
            // detected by its length alone, even if other fields are empty.
            if (referenceComparison.SeltaNoBaselineLength is not double seltaNoBaselineLength)
            {
                return "Ready to compare with GalriNor output.";
            }

            return string.Join(
                Environment.NewLine,
                $"Solution: {referenceComparison.SeltaNoSolution}",
                $"Baseline length: {seltaNoBaselineLength:0.###}m",
                $"RMS: {FormatOptionalWith(referenceComparison.SeltaNoRms, "0.###")}m",
                $"Ratio: {FormatOptionalWith(referenceComparison.SeltaNoRatio, "0.##")}",
                $"Rover ECEF: {FormatOptionalWith(referenceComparison.SeltaNoRoverEcefX, "0.###")}, {FormatOptionalWith(referenceComparison.SeltaNoRoverEcefY, "0.###")}, {FormatOptionalWith(referenceComparison.SeltaNoRoverEcefZ, "0.###")}");
        }
    }

    public string ValidationDifferenceText
    {
        get
        {
            // This panel is gated on the reference being loaded, not on a computed result. Before
            // processing it can show the comparison with empty computed values.
            if (string.IsNullOrWhiteSpace(referenceComparison.Reference.DatasetName))
            {
                return "No comparison available yet.";
            }

            // FormatSummary receives the reference value, the computed value, their difference and
            // a unit label. The notes are appended as the final line.
            return string.Join(
                Environment.NewLine,
                $"Comparison: {referenceComparison.Status}",
                GnssDatasetValidator.FormatSummary("Length", referenceComparison.Reference.BaselineLength, referenceComparison.SeltaNoBaselineLength, referenceComparison.BaselineLengthDifference, "mm"),
                GnssDatasetValidator.FormatSummary("RMS", referenceComparison.Reference.RMS, referenceComparison.SeltaNoRms, referenceComparison.RmsDifference, "mm"),
                GnssDatasetValidator.FormatSummary("Ratio", referenceComparison.Reference.Ratio, referenceComparison.SeltaNoRatio, referenceComparison.RatioDifference, "pt"),
                $"Rover coordinate difference: {FormatOptionalWith(referenceComparison.RoverCoordinateDifference, "0.###")}m",
                referenceComparison.Notes);
        }
    }
}
