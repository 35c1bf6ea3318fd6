/*
 * Checks a GNSS project at three stages (before baseline processing, before network adjustment and
 * after it) and collects messages into a GnssValidationResult. In that result, Errors decide
 * validity and Warnings do not. Validate and ValidateForAdjustment start from ValidateStations.
 * Validate also classifies each enabled baseline and sends it to a check that depends on the
 * project's workflow. Validation changes the project: it overwrites GnssBaseline.BaselineType, and
 * it clears and rebuilds GnssStation.SetupWarning for used stations. Because of this, the workflow
 * checks depend on BaselineType having just been set, and setup warnings build up only after
 * ValidateStations has cleared them.
 */
namespace BaselineProcessing
{
    public sealed partial class GnssValidator
    {
        public const string KnownControlApproximateCoordinatesWarning = "Station is marked as Known Control but uses RINEX approximate coordinates. Use published or verified coordinates before final processing.";

        /// <summary>
        /// Runs the station checks with RINEX observation files required, then checks the project's
        /// baselines and navigation files. All findings go into the same result object.
        /// </summary>
        public GalriNor.App.Services.Gnss.GnssValidationResult Validate(GalriNor.App.Models.Gnss.GnssProject project)
        {
            GalriNor.App.Services.Gnss.GnssValidationResult result = (ValidateStations(project, true));
            // A project whose baselines are all disabled, or that has no baselines, gets one error
            // here, and the loop below then does nothing.
            if (!System.Linq.Enumerable.Any(project.Baselines, baseline => baseline.IsEnabled))
            {
                result.Errors.Add(Localization.StringTable.cYF());
            }
            // Stations are looked up among all project stations, not only used ones. If either
            // endpoint name matches no station, the baseline gets one error and is skipped, so its
            // BaselineType keeps its earlier value.
            foreach (GalriNor.App.Models.Gnss.GnssBaseline baseline in System.Linq.Enumerable.Where(project.Baselines, candidate => candidate.IsEnabled))
            {
                GalriNor.App.Models.Gnss.GnssStation fromStation = (FindStation(project, baseline.FromStationName));
                GalriNor.App.Models.Gnss.GnssStation toStation = (FindStation(project, baseline.ToStationName));
                if (fromStation is null || toStation is null)
                {
                    result.Errors.Add(Localization.StringTable.cYf() + baseline.FromStationName + Localization.StringTable.BBk() + baseline.ToStationName + Localization.StringTable.cYG());
                    continue;
                }
                // BaselineType must be written before ValidateBaselineForWorkflow. The
                // two-known-controls and network checks read it, so an old value would route the
                // baseline to the wrong check.
                baseline.BaselineType = ClassifyBaselineType(fromStation, toStation);
                ValidateBaselineForWorkflow(project, fromStation, toStation, baseline, result);
            }
            // This warning fires only when no navigation paths are listed and auto-discovery is
            // off. Separately, tie baselines get an error when none of the listed paths exists on
            // disk, whatever the auto-discovery setting is.
            if (project.NavigationFilePaths.Count is 0 && !project.ProcessingSettings.AutoDiscoverNavigationFiles)
            {
                result.Warnings.Add(Localization.StringTable.cYg());
            }
            return result;
        }

        public GalriNor.App.Services.Gnss.GnssValidationResult ValidateForAdjustment(GalriNor.App.Models.Gnss.GnssProject project)
        {
            // Station checks run here without the observation-file requirement, so missing or
            // absent RINEX paths add no error at this stage.
            GalriNor.App.Services.Gnss.GnssValidationResult result = (ValidateStations(project, false));
            // The station predicates a and b are tested only for their own adjustment mode. Any
            // other mode adds no mode-specific error.
            if (project.ProcessingSettings.AdjustmentMode == GalriNor.App.Models.Gnss.GnssAdjustmentMode.ConstrainedNetwork && !System.Linq.Enumerable.Any(project.Stations, a))
            {
                result.Errors.Add(Localization.StringTable.cYH());
            }
            if (project.ProcessingSettings.AdjustmentMode == GalriNor.App.Models.Gnss.GnssAdjustmentMode.MinimallyConstrained && !System.Linq.Enumerable.Any(project.Stations, b))
            {
                result.Errors.Add(Localization.StringTable.cYh());
            }
            // A baseline whose Result is null counts as unsuccessful through the "?? false"
            // fallback.
            if (!System.Linq.Enumerable.Any(project.Baselines, baseline => baseline.IsEnabled && (baseline.Result?.Success ?? false)))
            {
                result.Errors.Add(Localization.StringTable.cYI());
            }
            return result;
        }

        public GalriNor.App.Services.Gnss.GnssValidationResult ValidateAdjustmentResult(GalriNor.App.Models.Gnss.GnssProject project)
        {
            GalriNor.App.Services.Gnss.GnssValidationResult result = (new GalriNor.App.Services.Gnss.GnssValidationResult());
            // A missing result, a failed result, or a result with zero stations adds this single
            // error. The else-if then skips the coordinate checks, so this method adds at most one
            // error.
            if (project.AdjustmentResult?.Success is not true || project.AdjustmentResult.Stations.Count is 0)
            {
                result.Errors.Add(Localization.StringTable.cYi());
            }
            else if (project.CoordinateMetadata.CrsId.Equals(Localization.StringTable.ctq(), System.StringComparison.OrdinalIgnoreCase) || !project.CoordinateMetadata.HasSurveyTransform || System.Linq.Enumerable.Any(project.AdjustmentResult.Stations, station => double.IsNaN(station.Easting) || double.IsNaN(station.Northing)))
            {
                // Reached only after a successful adjustment with stations. The error is added if
                // the CRS id equals the StringTable ctq value (ignoring case), if no survey
                // transform is set, or if any adjusted station has a NaN easting or northing.
                result.Errors.Add(Localization.StringTable.cYJ());
            }
            return result;
        }

        private static GalriNor.App.Services.Gnss.GnssValidationResult ValidateStations(GalriNor.App.Models.Gnss.GnssProject project, bool requireObservationFiles)
        {
            // Only stations with Use set are counted and checked. Fewer than two adds an error,
            // but the duplicate and per-station checks still run.
            GalriNor.App.Services.Gnss.GnssValidationResult result = (new GalriNor.App.Services.Gnss.GnssValidationResult());
            System.Collections.Generic.List<GalriNor.App.Models.Gnss.GnssStation> stations = (System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(project.Stations, station => station.Use)));
            if (stations.Count is < 2)
            {
                result.Errors.Add(Localization.StringTable.cYj());
            }
            // Names are trimmed and compared ignoring case, and blank names are left out. For
            // example, " A1" and "a1" form one group of two, which gives one error carrying the
            // key of that group.
            foreach (System.Linq.IGrouping<string, GalriNor.App.Models.Gnss.GnssStation> duplicate in System.Linq.Enumerable.Where(System.Linq.Enumerable.GroupBy(System.Linq.Enumerable.Where(stations, station => !string.IsNullOrWhiteSpace(station.StationName)), station => station.StationName.Trim(), System.StringComparer.OrdinalIgnoreCase), group => System.Linq.Enumerable.Count(group) > 1))
            {
                result.Errors.Add(Localization.StringTable.cYK() + duplicate.Key + Localization.StringTable.aRH());
            }
            foreach (GalriNor.App.Models.Gnss.GnssStation station in stations)
            {
                // Clears any earlier setup warning so this run rebuilds it. Stations with Use off
                // keep whatever text they had.
                station.SetupWarning = string.Empty;
                if (string.IsNullOrWhiteSpace(station.StationName))
                {
                    result.Errors.Add(Localization.StringTable.cYk());
                }
                // The else-if means File.Exists is tried only when a path is present, so a station
                // gets at most one observation-file error.
                if (requireObservationFiles && string.IsNullOrWhiteSpace(station.RinexObservationPath))
                {
                    result.Errors.Add(station.StationName + Localization.StringTable.cYL());
                }
                else if (requireObservationFiles && !System.IO.File.Exists(station.RinexObservationPath))
                {
                    result.Errors.Add(station.StationName + Localization.StringTable.cYl());
                }
                // Known-control stations for which B returns false get an error.
                if (station.IsKnownControl && !B(station))
                {
                    result.Errors.Add(station.StationName + Localization.StringTable.cYM());
                }
                WarnOnApproximateControlCoordinates(station, result);
            }
            return result;
        }

        /// <summary>
        /// Gives the same classification Validate uses, but without writing BaselineType. An
        /// unknown station name gives Invalid through the null check in ClassifyBaselineType.
        /// </summary>
        public static GalriNor.App.Models.Gnss.GnssBaselineType ResolveBaselineType(GalriNor.App.Models.Gnss.GnssProject project, GalriNor.App.Models.Gnss.GnssBaseline baseline)
        {
            GalriNor.App.Models.Gnss.GnssStation fromStation = (FindStation(project, baseline.FromStationName));
            GalriNor.App.Models.Gnss.GnssStation toStation = (FindStation(project, baseline.ToStationName));
            return ClassifyBaselineType(fromStation, toStation);
        }

        /// <summary>Determines whether a baseline is a tie, control/rover, or control-check vector.</summary>
        public static GalriNor.App.Models.Gnss.GnssBaselineType ClassifyBaselineType(GalriNor.App.Models.Gnss.GnssStation fromStation, GalriNor.App.Models.Gnss.GnssStation toStation)
        {
            if (fromStation is null || toStation is null)
            {
                return GalriNor.App.Models.Gnss.GnssBaselineType.Invalid;
            }
            bool fromIsControl = (IsControlStation(fromStation));
            bool toIsControl = (IsControlStation(toStation));
            // Examples: control to control gives ControlToControlCheck, control to rover gives
            // ControlToRover, and rover to rover gives TieBaseline.
            if (fromIsControl & toIsControl)
            {
                return GalriNor.App.Models.Gnss.GnssBaselineType.ControlToControlCheck;
            }
            if (fromIsControl)
            {
                return GalriNor.App.Models.Gnss.GnssBaselineType.ControlToRover;
            }
            if (!toIsControl)
            {
                return GalriNor.App.Models.Gnss.GnssBaselineType.TieBaseline;
            }
            // The only case left is a non-control station pointing into a control station, for
            // example a rover to a known control, and it is classed Invalid.
            return GalriNor.App.Models.Gnss.GnssBaselineType.Invalid;
        }

        private static void ValidateBaselineForWorkflow(GalriNor.App.Models.Gnss.GnssProject project, GalriNor.App.Models.Gnss.GnssStation fromStation, GalriNor.App.Models.Gnss.GnssStation toStation, GalriNor.App.Models.Gnss.GnssBaseline baseline, GalriNor.App.Services.Gnss.GnssValidationResult result)
        {
            // TwoKnownControls and LeapfrogControl each have their own check. Every other workflow
            // value, including StarNetwork and MixedControlNetwork, goes to the network check.
            if (project.WorkflowType == GalriNor.App.Models.Gnss.GnssControlWorkflowType.TwoKnownControls)
            {
                ValidateTwoKnownControlsBaseline(fromStation, toStation, baseline, result);
                return;
            }
            if (project.WorkflowType is GalriNor.App.Models.Gnss.GnssControlWorkflowType.LeapfrogControl)
            {
                // The leapfrog check looks only at the origin station and the baseline. It does
                // not consult toStation or BaselineType.
                ValidateLeapfrogOrigin(fromStation, baseline, result);
                return;
            }
            ValidateNetworkBaseline(project, fromStation, toStation, baseline, result);
        }

        private static void ValidateTwoKnownControlsBaseline(GalriNor.App.Models.Gnss.GnssStation fromStation, GalriNor.App.Models.Gnss.GnssStation toStation, GalriNor.App.Models.Gnss.GnssBaseline baseline, GalriNor.App.Services.Gnss.GnssValidationResult result)
        {
            // Only control-to-rover vectors that end at a non-control station are accepted. Any
            // other type, including ControlToControlCheck and TieBaseline, adds one error and
            // skips the origin check.
            if (baseline.BaselineType != GalriNor.App.Models.Gnss.GnssBaselineType.ControlToRover || IsControlStation(toStation))
            {
                result.Errors.Add(baseline.FromStationName + Localization.StringTable.bOi() + baseline.ToStationName + Localization.StringTable.cYm());
                return;
            }
            ValidateControlOrigin(fromStation, baseline, result);
        }

        private static void ValidateNetworkBaseline(GalriNor.App.Models.Gnss.GnssProject project, GalriNor.App.Models.Gnss.GnssStation fromStation, GalriNor.App.Models.Gnss.GnssStation toStation, GalriNor.App.Models.Gnss.GnssBaseline baseline, GalriNor.App.Services.Gnss.GnssValidationResult result)
        {
            // Both control-origin types get the same origin check. Tie baselines get the position,
            // navigation and timing checks instead.
            switch (baseline.BaselineType)
            {
                case GalriNor.App.Models.Gnss.GnssBaselineType.ControlToRover:
                case GalriNor.App.Models.Gnss.GnssBaselineType.ControlToControlCheck:
                    ValidateControlOrigin(fromStation, baseline, result);
                    return;
                case GalriNor.App.Models.Gnss.GnssBaselineType.TieBaseline:
                    ValidateTieBaseline(project, fromStation, toStation, baseline, result);
                    return;
            }
            // Invalid, or any type not listed in the switch, reaches this error, which includes
            // the project's workflow display name.
            result.Errors.Add(baseline.FromStationName + Localization.StringTable.bOi() + baseline.ToStationName + Localization.StringTable.cYN() + GetWorkflowDisplayName(project.WorkflowType) + Localization.StringTable.cYn());
        }

        private static void ValidateTieBaseline(GalriNor.App.Models.Gnss.GnssProject project, GalriNor.App.Models.Gnss.GnssStation fromStation, GalriNor.App.Models.Gnss.GnssStation toStation, GalriNor.App.Models.Gnss.GnssBaseline baseline, GalriNor.App.Services.Gnss.GnssValidationResult result)
        {
            string baselineLabel = baseline.FromStationName + Localization.StringTable.bOi() + baseline.ToStationName;
            // A tie baseline needs some usable position at both ends. Without one, this error is
            // the only message added and the later checks are skipped.
            if (!HasAnyPosition(fromStation) || !HasAnyPosition(toStation))
            {
                result.Errors.Add(baselineLabel + Localization.StringTable.cYO());
                return;
            }
            if (!HasNavigationFiles(project))
            {
                result.Errors.Add(baselineLabel + Localization.StringTable.cYo());
            }
            // Timing is compared only when both stations have start and end times. If any of the
            // four is missing, the check is skipped without a message.
            if (HaveObservationWindows(fromStation, toStation) && !ObservationsOverlap(fromStation, toStation))
            {
                result.Errors.Add(baselineLabel + Localization.StringTable.cYP());
            }
            // Once both positions exist, this warning is added to both stations even if the errors
            // above were recorded. AddSetupWarning keeps one copy in Warnings.
            string warning = baselineLabel + Localization.StringTable.cYp();
            AddSetupWarning(fromStation, result, warning);
            AddSetupWarning(toStation, result, warning);
        }

        private static void ValidateControlOrigin(GalriNor.App.Models.Gnss.GnssStation station, GalriNor.App.Models.Gnss.GnssBaseline baseline, GalriNor.App.Services.Gnss.GnssValidationResult result)
        {
            // Every caller passes the baseline's from-station, which is why the messages use
            // FromStationName.
            if (!B(station))
            {
                result.Errors.Add(baseline.FromStationName + Localization.StringTable.cYQ());
            }
            // A known control with an invalid antenna height is only a warning, recorded on the
            // station and in the result.
            if (station.IsKnownControl && !station.HasValidAntennaHeight)
            {
                AddSetupWarning(station, result, baseline.FromStationName + Localization.StringTable.cYq());
            }
        }

        private static void ValidateLeapfrogOrigin(GalriNor.App.Models.Gnss.GnssStation station, GalriNor.App.Models.Gnss.GnssBaseline baseline, GalriNor.App.Services.Gnss.GnssValidationResult result)
        {
            // The origin counts as computed control if the baseline names a station it depends on,
            // if its role is ComputedControl, or if its CoordinateStatus equals either StringTable
            // value (ignoring case).
            bool isComputedControl = !string.IsNullOrWhiteSpace(baseline.DependsOnStationName) || station.Role == GalriNor.App.Models.Gnss.GnssStationRole.ComputedControl || station.CoordinateStatus.Equals(Localization.StringTable.cwd(), System.StringComparison.OrdinalIgnoreCase) || station.CoordinateStatus.Equals(Localization.StringTable.cuD(), System.StringComparison.OrdinalIgnoreCase);
            if (!station.IsKnownControl && !isComputedControl)
            {
                result.Errors.Add(baseline.FromStationName + Localization.StringTable.cYR());
            }
            // Computed-control origins are exempt from the coordinate check. Other origins are
            // tested with HasValidCoordinate.
            if (!isComputedControl && !station.HasValidCoordinate)
            {
                result.Errors.Add(baseline.FromStationName + Localization.StringTable.cYQ());
            }
            if (station.IsKnownControl && !station.HasValidAntennaHeight)
            {
                AddSetupWarning(station, result, baseline.FromStationName + Localization.StringTable.cYq());
            }
        }

        private static void WarnOnApproximateControlCoordinates(GalriNor.App.Models.Gnss.GnssStation station, GalriNor.App.Services.Gnss.GnssValidationResult result)
        {
            // Applies only to known controls whose coordinates come from the RINEX approximate
            // source. The message is kept on the station and in Warnings.
            if (station.IsKnownControl && station.CoordinateSource == GalriNor.App.Models.Gnss.GnssCoordinateSource.RinexApproximate)
            {
                AddSetupWarning(station, result, station.StationName + Localization.StringTable.cYr());
            }
        }

        private static void AddSetupWarning(GalriNor.App.Models.Gnss.GnssStation station, GalriNor.App.Services.Gnss.GnssValidationResult result, string warning)
        {
            // Keeps one copy of each warning in the result, compared ignoring case, because tie
            // baselines add the same text for both stations.
            if (!System.Linq.Enumerable.Contains(result.Warnings, warning, System.StringComparer.OrdinalIgnoreCase))
            {
                result.Warnings.Add(warning);
            }
            // The station keeps a joined list. With SetupWarning "X" and warning "Y", the result
            // is X, then the bDQ separator, then Y. Adding "y" later changes nothing because the
            // substring test ignores case.
            station.SetupWarning = string.IsNullOrWhiteSpace(station.SetupWarning) ? warning : station.SetupWarning.Contains(warning, System.StringComparison.OrdinalIgnoreCase) ? station.SetupWarning : station.SetupWarning + Localization.StringTable.bDQ() + warning;
        }

        private static GalriNor.App.Models.Gnss.GnssStation FindStation(GalriNor.App.Models.Gnss.GnssProject project, string stationName)
        {
            // Returns the first station whose name matches, ignoring case, whether or not its Use
            // flag is set. Returns null when no station matches.
            return System.Linq.Enumerable.FirstOrDefault(project.Stations, station => station.StationName.Equals(stationName, System.StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsControlStation(GalriNor.App.Models.Gnss.GnssStation station)
        {
            // Any one of the three signals is enough: the known-control flag, the KnownControl
            // role, or a StationType equal to the StringTable value.
            return station.IsKnownControl || station.Role == GalriNor.App.Models.Gnss.GnssStationRole.KnownControl || station.StationType.Equals(Localization.StringTable.cwy(), System.StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasAnyPosition(GalriNor.App.Models.Gnss.GnssStation station)
        {
            // This call runs before any test, so the checks below read the station as it is after
            // ApplyKnownEcefCoordinates.
            CoordinateConverter.ApplyKnownEcefCoordinates(station);
            // Sources are tried in order: approximate ECEF, ECEF, the ECEF coordinate object,
            // latitude/longitude, then the geographic coordinate. Any source with every component
            // set returns true.
            if (!station.ApproxEcefX.HasValue || !station.ApproxEcefY.HasValue || !station.ApproxEcefZ.HasValue)
            {
                if (!station.EcefX.HasValue || !station.EcefY.HasValue || !station.EcefZ.HasValue)
                {
                    if (!station.EcefCoordinate.X.HasValue || !station.EcefCoordinate.Y.HasValue || !station.EcefCoordinate.Z.HasValue)
                    {
                        if (!station.Latitude.HasValue || !station.Longitude.HasValue)
                        {
                            // The last fallback needs both latitude and longitude. A latitude
                            // alone returns false.
                            if (!station.GeographicCoordinate.Latitude.HasValue)
                            {
                                return false;
                            }
                            return station.GeographicCoordinate.Longitude.HasValue;
                        }
                    }
                }
            }
            return true;
        }

        private static bool HasNavigationFiles(GalriNor.App.Models.Gnss.GnssProject project)
        {
            // True only if at least one listed path exists on disk. An empty list gives false.
            return System.Linq.Enumerable.Any(project.NavigationFilePaths, System.IO.File.Exists);
        }

        private static bool HaveObservationWindows(GalriNor.App.Models.Gnss.GnssStation first, GalriNor.App.Models.Gnss.GnssStation second)
        {
            if (first.ObservationStart.HasValue && first.ObservationEnd.HasValue && second.ObservationStart.HasValue)
            {
                return second.ObservationEnd.HasValue;
            }
            return false;
        }

        private static bool ObservationsOverlap(GalriNor.App.Models.Gnss.GnssStation first, GalriNor.App.Models.Gnss.GnssStation second)
        {
            if (!first.ObservationStart.HasValue || !first.ObservationEnd.HasValue || !second.ObservationStart.HasValue || !second.ObservationEnd.HasValue)
            {
                return false;
            }
            System.DateTimeOffset firstStart = (first.ObservationStart.GetValueOrDefault());
            System.DateTimeOffset firstEnd = (first.ObservationEnd.GetValueOrDefault());
            System.DateTimeOffset secondStart = (second.ObservationStart.GetValueOrDefault());
            System.DateTimeOffset secondEnd = (second.ObservationEnd.GetValueOrDefault());
            // The overlap runs from the later start to the earlier end. For example, windows of
            // 10:00–11:00 and 10:30–12:00 give 10:30–11:00.
            System.DateTimeOffset overlapStart = (firstStart > secondStart ? firstStart : secondStart);
            System.DateTimeOffset overlapEnd = (firstEnd < secondEnd ? firstEnd : secondEnd);
            // The comparison is strict, so windows that only touch, such as 10:00–11:00 and
            // 11:00–12:00, do not overlap.
            return overlapEnd > overlapStart;
        }

        private static string GetWorkflowDisplayName(GalriNor.App.Models.Gnss.GnssControlWorkflowType workflowType)
        {
            string displayName;
            switch (workflowType)
            {
                case GalriNor.App.Models.Gnss.GnssControlWorkflowType.TwoKnownControls:
                    displayName = Localization.StringTable.cxj();
                    break;
                case GalriNor.App.Models.Gnss.GnssControlWorkflowType.StarNetwork:
                    displayName = Localization.StringTable.cxL();
                    break;
                case GalriNor.App.Models.Gnss.GnssControlWorkflowType.LeapfrogControl:
                    displayName = Localization.StringTable.cxK();
                    break;
                case GalriNor.App.Models.Gnss.GnssControlWorkflowType.MixedControlNetwork:
                    displayName = Localization.StringTable.cxk();
                    break;
                // Workflow values not listed here, including any added later, show the cxl text.
                default:
                    displayName = Localization.StringTable.cxl();
                    break;
            }
            return displayName;
        }
    }
}
