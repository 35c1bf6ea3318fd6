/*
 * Builds the display text and readiness checks for one GNSS baseline, and copies station data
 * between a stored station and an editable copy. Several properties pick a baseline the same way:
 * the selected one if it succeeded, otherwise the first successful one in Baselines. Result-field
 * properties take their baseline from ResolveSelectedOrDisplayBaseline and prefer values on its
 * Result over values stored on the baseline itself. For editing, CloneStation makes the working
 * copy; CopyStationFields later writes it back, using ResolveEditFrame to choose one coordinate
 * frame from a pending manual type or from which coordinate group changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GalriNor.App.Models.Gnss;
using CommonConstants = GalriNor.App.ViewModels.GnssNetworkTextFormats;
using GnssUi = GalriNor.App.ViewModels.GnssNetworkUiText;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    /// <summary>
    /// True only when a usable baseline exists, both end stations have RINEX observation files on
    /// disk, and the base station has known coordinates.
    /// </summary>
    public bool CanProcessSelectedBaseline
    {
        get
        {
            // A missing or unsuccessful selection falls back to the first successful baseline, so
            // the check can pass even while nothing is selected.
            var baseline = SelectedBaseline;
            if (baseline is null || !IsBaselineSuccessful(baseline))
            {
                baseline = Baselines.FirstOrDefault(IsBaselineSuccessful);
            }

            if (baseline is null)
            {
                return false;
            }

            // Stations are looked up by the names stored on the baseline, so a baseline whose
            // station names match no station yields null here.
            var baseStation = FindStationByName(baseline.FromStationName);
            var roverStation = FindStationByName(baseline.ToStationName);

            // File.Exists returns false for a null path, so when the base station is not found the
            // && chain stops before HasKnownCoordinates is reached.
            return File.Exists(baseStation?.RinexObservationPath) &&
                   File.Exists(roverStation?.RinexObservationPath) &&
                   HasKnownCoordinates(baseStation!);
        }
    }

    /// <summary>
    /// Uses HasCompletedStatus rather than IsBaselineSuccessful, so this can differ from
    /// CanProcessSelectedBaseline for the same list.
    /// </summary>
    public bool HasReadyBaselinesForProcessing =>
        Baselines.Any(HasCompletedStatus);

    /// <summary>
    /// A running calculation takes priority over any stored result. Otherwise the selected
    /// baseline's Result decides: Success true gives completed, false gives last-run-failed, and no
    /// selection or no result gives not-calculated.
    /// </summary>
    public string ProcessBaselineStatusText
    {
        get
        {
            if (IsProcessing)
            {
                return GnssUi.RunningCalculation;
            }

            var result = SelectedBaseline?.Result;
            if (result?.Success == true)
            {
                return GnssUi.CalculationCompleted;
            }

            if (result?.Success == false)
            {
                return GnssUi.LastRunFailed;
            }

            return GnssUi.NotCalculatedYet;
        }
    }

    /// <summary>
    /// Uses the same baseline choice and the same three checks as CanProcessSelectedBaseline, but
    /// collects every failing check so the user sees all missing inputs at once.
    /// </summary>
    public string ProcessBaselineReadinessText
    {
        get
        {
            var baseline = SelectedBaseline;
            if (baseline is null || !IsBaselineSuccessful(baseline))
            {
                baseline = Baselines.FirstOrDefault(IsBaselineSuccessful);
            }

            if (baseline is null)
            {
                return GnssUi.BaselineReadinessNoReadyBaseline;
            }

            var baseStation = FindStationByName(baseline.FromStationName);
            var roverStation = FindStationByName(baseline.ToStationName);
            // Issues are added in a fixed order (base observation, rover observation, coordinate
            // check), and the joined text keeps that order.
            var issues = new List<string>();

            if (!File.Exists(baseStation?.RinexObservationPath))
            {
                issues.Add(GnssUi.BaselineReadinessBaseObservation);
            }

            if (!File.Exists(roverStation?.RinexObservationPath))
            {
                issues.Add(GnssUi.BaselineReadinessRoverObservation);
            }

            // A base station without known coordinates is reported with the navigation readiness
            // text.
            if (!HasKnownCoordinates(baseStation!))
            {
                issues.Add(GnssUi.BaselineReadinessNavigation);
            }

            // With no issues the ready text is returned. For example, if only the rover file is
            // missing, the result is the not-ready prefix, the rover issue text and the suffix;
            // two issues are joined with the comma separator.
            return issues.Count == 0
                ? GnssUi.BaselineReadinessReady
                : GnssUi.BaselineReadinessNotReadyPrefix + string.Join(CommonConstants.CommaSeparator, issues) + GnssUi.BaselineReadinessNotReadySuffix;
        }
    }

    public bool IsMockProcessingSample =>
        Project.ProcessingSettings.UseDeterministicMockProcessing;

    /// <summary>
    /// Empty unless the project's settings turn on deterministic mock processing.
    /// </summary>
    public string MockProcessingSampleText =>
        !IsMockProcessingSample
            ? string.Empty
            : GnssUi.MockProcessingSampleResult;

    /// <summary>
    /// Based on ResolveDisplayBaseline, which may be a different baseline from the one the
    /// readiness properties choose.
    /// </summary>
    public bool HasStaticResults =>
        IsDisplayable(ResolveDisplayBaseline());

    /// <summary>
    /// Each summary string below has a private setter through SetProperty, so only this class
    /// assigns them; the getters only return the stored field.
    /// </summary>
    public string StaticResultsSummaryBaseStationText
    {
        get => staticResultsSummaryBaseStationText;
        private set => SetProperty(ref staticResultsSummaryBaseStationText, value);
    }

    public string StaticResultsSummaryBaseCoordinateText
    {
        get => staticResultsSummaryBaseCoordinateText;
        private set => SetProperty(ref staticResultsSummaryBaseCoordinateText, value);
    }

    public string StaticResultsSummaryBaseGeographicText
    {
        get => staticResultsSummaryBaseGeographicText;
        private set => SetProperty(ref staticResultsSummaryBaseGeographicText, value);
    }

    public string StaticResultsSummaryBaseSurveyCoordinateText
    {
        get => staticResultsSummaryBaseSurveyCoordinateText;
        private set => SetProperty(ref staticResultsSummaryBaseSurveyCoordinateText, value);
    }

    public string StaticResultsSummaryBaseEcefText
    {
        get => staticResultsSummaryBaseEcefText;
        private set => SetProperty(ref staticResultsSummaryBaseEcefText, value);
    }

    public string StaticResultsSummaryRoverStationText
    {
        get => staticResultsSummaryRoverStationText;
        private set => SetProperty(ref staticResultsSummaryRoverStationText, value);
    }

    public string StaticResultsSummaryComputedCoordinateText
    {
        get => staticResultsSummaryComputedCoordinateText;
        private set => SetProperty(ref staticResultsSummaryComputedCoordinateText, value);
    }

    public string StaticResultsSummaryRoverGeographicText
    {
        get => staticResultsSummaryRoverGeographicText;
        private set => SetProperty(ref staticResultsSummaryRoverGeographicText, value);
    }

    public string StaticResultsSummaryRoverSurveyCoordinateText
    {
        get => staticResultsSummaryRoverSurveyCoordinateText;
        private set => SetProperty(ref staticResultsSummaryRoverSurveyCoordinateText, value);
    }

    public string StaticResultsSummaryRoverEcefText
    {
        get => staticResultsSummaryRoverEcefText;
        private set => SetProperty(ref staticResultsSummaryRoverEcefText, value);
    }

    public string StaticResultsSummaryBaselineLengthText
    {
        get => staticResultsSummaryBaselineLengthText;
        private set => SetProperty(ref staticResultsSummaryBaselineLengthText, value);
    }

    public string StaticResultsSummarySolutionText
    {
        get => staticResultsSummarySolutionText;
        private set => SetProperty(ref staticResultsSummarySolutionText, value);
    }

    public string StaticResultsSummaryRatioText
    {
        get => staticResultsSummaryRatioText;
        private set => SetProperty(ref staticResultsSummaryRatioText, value);
    }

    public string StaticResultsSummaryRmsText
    {
        get => staticResultsSummaryRmsText;
        private set => SetProperty(ref staticResultsSummaryRmsText, value);
    }

    /// <summary>
    /// Passes a null name when no baseline is selected; GetRinexObservationPath decides what text
    /// that produces.
    /// </summary>
    public string SelectedBaselineBaseObservationText =>
        GetRinexObservationPath(SelectedBaseline?.FromStationName);

    public string SelectedBaselineRoverObservationText =>
        GetRinexObservationPath(SelectedBaseline?.ToStationName);

    /// <summary>
    /// Explicitly chosen navigation files are listed by file name only, joined with the comma
    /// separator. With none chosen, the message depends on whether auto-discovery of navigation
    /// files is on.
    /// </summary>
    public string SelectedBaselineNavigationText
    {
        get
        {
            if (Project.NavigationFilePaths.Count > 0)
            {
                return string.Join(CommonConstants.CommaSeparator, Project.NavigationFilePaths.Select(Path.GetFileName));
            }

            return Project.ProcessingSettings.AutoDiscoverNavigationFiles
                ? GnssUi.NoNavigationFilesSelected
                : GnssUi.ExactNavigationFileRequired;
        }
    }

    /// <summary>
    /// These three pass the selected station, which may be null, to the Describe helpers.
    /// </summary>
    public string SelectedStationGeographicText => DescribeGeographic(SelectedStation);

    public string SelectedStationProjectedText => DescribeProjected(SelectedStation);

    public string SelectedStationEcefText => DescribeEcef(SelectedStation);

    /// <summary>
    /// Setup status and detail are assigned only within this class through the private setters.
    /// </summary>
    public string StationSetupStatusText
    {
        get => stationSetupStatusText;
        private set => SetProperty(ref stationSetupStatusText, value);
    }

    public string StationSetupDetailText
    {
        get => stationSetupDetailText;
        private set => SetProperty(ref stationSetupDetailText, value);
    }

    /// <summary>
    /// Takes the base station from the display baseline's FromStationName. If there is no baseline
    /// or the name matches no station, FindBaseStation is tried, and the prompt is returned only
    /// when both fail.
    /// </summary>
    public string SelectedBaselineBaseCoordinateText
    {
        get
        {
            var sourceBaseline = ResolveSelectedOrDisplayBaseline();
            var baseStation = sourceBaseline is null ? null : FindStationByName(sourceBaseline.FromStationName);
            baseStation ??= FindBaseStation();

            if (baseStation is null)
            {
                return GnssUi.SelectBaselineBaseMessage;
            }

            return FormatStationInfo(baseStation);
        }
    }

    /// <summary>
    /// Needs a successful result. A matching rover station record is preferred. Without one, the
    /// rover ECEF from the result is converted to latitude, longitude and ellipsoid height, and
    /// both coordinate sets are shown.
    /// </summary>
    public string SelectedBaselineComputedRoverCoordinateText
    {
        get
        {
            var sourceBaseline = ResolveSelectedOrDisplayBaseline();
            var result = sourceBaseline?.Result;
            // Also covers a null baseline or null result, because the null-conditional chain makes
            // the comparison false.
            if (result?.Success != true)
            {
                return GnssUi.SelectSuccessfulBaselineMessage;
            }

            var roverStation = sourceBaseline is null ? null : FindStationByName(sourceBaseline.ToStationName);
            if (roverStation is not null)
            {
                return roverStation.StationName + GnssUi.ReportSummaryMetricPrefix + FormatStationInfo(roverStation);
            }

            // If any one of the three ECEF components is missing, no conversion is attempted and
            // the prompt is returned.
            if (result.RoverEcefX is null ||
                result.RoverEcefY is null ||
                result.RoverEcefZ is null)
            {
                return GnssUi.SelectSuccessfulBaselineMessage;
            }

            var ecefX = result.RoverEcefX.Value;
            var ecefY = result.RoverEcefY.Value;
            var ecefZ = result.RoverEcefZ.Value;
            // coordinateTransformer converts the earth-centred X/Y/Z in metres to geodetic
            // latitude, longitude and height. Latitude and longitude are then printed with seven
            // decimals and metre values with three.
            var (latitude, longitude, ellipsoidHeight) = coordinateTransformer.EcefToGeodetic(ecefX, ecefY, ecefZ);

            return $"{sourceBaseline?.ToStationName ?? GnssUi.ReportSummaryRoverFallback}{GnssUi.ReportSummaryMetricPrefix}{latitude.ToString(CommonConstants.DecimalCoordinate7Format)}° / {longitude.ToString(CommonConstants.DecimalCoordinate7Format)}° / {ellipsoidHeight.ToString(CommonConstants.DecimalMeter3Format)} WGS84 / ECEF {ecefX.ToString(CommonConstants.DecimalMeter3Format)} / {ecefY.ToString(CommonConstants.DecimalMeter3Format)} / {ecefZ.ToString(CommonConstants.DecimalMeter3Format)}";
        }
    }

    /// <summary>
    /// The result's length wins; the baseline's stored length is used only when the result or its
    /// length is null, and FormatOptionalValue handles the case where both are null.
    /// </summary>
    public string SelectedBaselineResultLengthText
    {
        get
        {
            var sourceBaseline = ResolveSelectedOrDisplayBaseline();
            var result = sourceBaseline?.Result;
            return FormatOptionalValue(result?.BaselineLength ?? sourceBaseline?.BaselineLength);
        }
    }

    public string SelectedBaselineResultFixedText
    {
        get
        {
            var sourceBaseline = ResolveSelectedOrDisplayBaseline();
            var result = sourceBaseline?.Result;
            // Same result-first fallback for fixed percentage, formatted through
            // FormatOptionalUnits instead of FormatOptionalValue.
            return FormatOptionalUnits(result?.FixedPercentage ?? sourceBaseline?.FixedPercentage);
        }
    }

    public string SelectedBaselineResultRmsText
    {
        get
        {
            var sourceBaseline = ResolveSelectedOrDisplayBaseline();
            var result = sourceBaseline?.Result;
            return FormatOptionalValue(result?.Rms ?? sourceBaseline?.Rms);
        }
    }

    /// <summary>
    /// The ratio uses invariant culture, so the decimal separator does not follow the user's
    /// locale. With no ratio on either source, the unavailable text is shown.
    /// </summary>
    public string SelectedBaselineResultRatioText
    {
        get
        {
            var sourceBaseline = ResolveSelectedOrDisplayBaseline();
            var result = sourceBaseline?.Result;
            var ratio = result?.Ratio ?? sourceBaseline?.Ratio;
            return ratio?.ToString(GnssUi.RatioFormat, CultureInfo.InvariantCulture) ?? GnssUi.ReportUnavailable;
        }
    }

    public string SelectedBaselineResultSolutionTypeText
    {
        get
        {
            var sourceBaseline = ResolveSelectedOrDisplayBaseline();
            var result = sourceBaseline?.Result;
            // The result's solution status wins, then the baseline's solution type, then a dash.
            return result?.SolutionStatus ?? sourceBaseline?.SolutionType ?? CommonConstants.Dash;
        }
    }

    /// <summary>
    /// Tries four sources in order: the result's satellite count, the baseline's satellites-used
    /// count, then the result's average satellite count formatted with RatioFormat plus " avg".
    /// Only when all are missing is the unavailable text returned.
    /// </summary>
    public string SelectedBaselineResultSatellitesText
    {
        get
        {
            var sourceBaseline = ResolveSelectedOrDisplayBaseline();
            var result = sourceBaseline?.Result;
            return result?.SatelliteCount?.ToString(CultureInfo.InvariantCulture) ??
                   sourceBaseline?.SatellitesUsed?.ToString(CultureInfo.InvariantCulture) ??
                   (result?.AverageSatellites is double averageSatellites
                       ? $"{averageSatellites.ToString(GnssUi.RatioFormat)} avg"
                       : GnssUi.ReportUnavailable);
        }
    }

    /// <summary>
    /// No result gives the default message. A failed result shows its error text, or a generic
    /// failure text if that is blank. A success builds a two-line summary from the station names,
    /// solution status, length and fixed percentage.
    /// </summary>
    public string SelectedBaselineResultStatusText
    {
        get
        {
            var sourceBaseline = ResolveSelectedOrDisplayBaseline();
            var result = sourceBaseline?.Result;
            if (result is null)
            {
                return GnssUi.ResultsDefaultMessage;
            }

            if (!result.Success)
            {
                return string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? GnssUi.GnssProcessingFailedDefault
                    : result.ErrorMessage;
            }

            // sourceBaseline cannot be null here because result was read from it. The second line
            // reuses the length and fixed properties, so it shows the same fallbacks they apply.
            return $"{sourceBaseline!.FromStationName}{GnssUi.ReportSummaryToMiddle}{sourceBaseline.ToStationName}{GnssUi.ReportSummaryBaselinePrefix}{result.SolutionStatus}\n{SelectedBaselineResultLengthText} / Fixed {SelectedBaselineResultFixedText}";
        }
    }

    /// <summary>
    /// These path texts read SelectedBaseline directly, not the display baseline, so they go
    /// blank-or-default when nothing is selected, even while results show another baseline.
    /// </summary>
    public string SelectedBaselineGeneratedConfigText =>
        NonBlankOrDefault(SelectedBaseline?.ConfigPath);

    public string SelectedBaselineGeneratedLogText =>
        NonBlankOrDefault(SelectedBaseline?.LogPath);

    public string SelectedBaselineGeneratedPosText =>
        NonBlankOrDefault(SelectedBaseline?.OutputPosPath);

    public string SelectedBaselineGeneratedOutputText =>
        GnssUi.ReportSummaryGenerateFilesPrefix + SelectedBaselineGeneratedLogText + GnssUi.ReportSummaryGenerateFilesMiddle + SelectedBaselineGeneratedPosText;

    /// <summary>
    /// The first workspace step for which IsActiveTab is true gives the title; if none is active,
    /// the project step title is used.
    /// </summary>
    public string CurrentStepTitle =>
        WorkspaceSteps.FirstOrDefault(IsActiveTab)?.Title ?? GnssUi.ProjectStepTitle;

    /// <summary>
    /// Checks the workflow stages in order and returns guidance for the first unmet one. For
    /// example, a named project with files, stations and baselines, but every baseline disabled,
    /// gets the review message before any processing or report check is made.
    /// </summary>
    public string WorkflowGuidanceText
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ProjectName))
            {
                return GnssUi.WorkflowStartProjectOrImport;
            }

            // Files waiting in ImportFiles count as well as files already in the project, so
            // either one moves the guidance past this step.
            if (ImportFiles.Count == 0 && Project.RinexFiles.Count == 0)
            {
                return GnssUi.WorkflowAddRinexFiles;
            }

            if (Stations.Count == 0)
            {
                return GnssUi.WorkflowCreateStations;
            }

            if (Baselines.Count == 0)
            {
                return GnssUi.WorkflowBuildBaselines;
            }

            if (!Baselines.Any(item => item.IsEnabled))
            {
                return GnssUi.WorkflowReviewStationsAndBaselines;
            }

            if (Project.AdjustmentResult is null)
            {
                return GnssUi.WorkflowRunProcessing;
            }

            if (string.IsNullOrWhiteSpace(Project.LastReportPath))
            {
                return GnssUi.WorkflowCreateReport;
            }

            return GnssUi.WorkflowReady;
        }
    }

    /// <summary>
    /// Pending UI edits are first pushed into Project so the new station is created from and added
    /// to current data. The station list is refreshed before selecting, so the new station is
    /// already in Stations when it becomes SelectedStation.
    /// </summary>
    private void AddStation()
    {
        PushStateToProject(true);
        var station = stationManager.CreateStation(Project);
        stationManager.AddStation(Project, station);
        RefreshStations();
        SelectedStation = station;
        RebuildDerivedViews();
        AppendLog($"{station.StationName} added.");
    }

    /// <summary>
    /// Returns an editable copy of a station. The three nested coordinate objects are new instances
    /// with their values copied, so editing the copy's nested coordinates does not change the
    /// original's.
    /// </summary>
    private static GnssStation CloneStation(GnssStation station)
    {
        var copy = new GnssStation
        {
            Id = station.Id,
            Use = station.Use,
            StationName = station.StationName,
            Description = station.Description,
            Role = station.Role,
            ControlType = station.ControlType,
            CoordinateSource = station.CoordinateSource,
            ManualCoordinateType = station.ManualCoordinateType,
            Latitude = station.Latitude,
            Longitude = station.Longitude,
            EllipsoidHeight = station.EllipsoidHeight,
            Elevation = station.Elevation,
            EcefX = station.EcefX,
            EcefY = station.EcefY,
            EcefZ = station.EcefZ,
            IsKnown = station.IsKnown,
            IsSolved = station.IsSolved,
            CreatedDate = station.CreatedDate,
            ModifiedDate = station.ModifiedDate,
            StationType = station.StationType,
            CoordinateStatus = station.CoordinateStatus,
            WorkflowRole = station.WorkflowRole,
            RinexObservationPath = station.RinexObservationPath,
            AntennaHeight = station.AntennaHeight,
            AntennaHeightType = station.AntennaHeightType,
            AntennaType = station.AntennaType,
            AntennaSerial = station.AntennaSerial,
            AntennaReferencePoint = station.AntennaReferencePoint,
            ApplyAntennaCorrection = station.ApplyAntennaCorrection,
            IsAntennaHeightUserOverride = station.IsAntennaHeightUserOverride,
            HeaderMarkerName = station.HeaderMarkerName,
            HeaderAntennaType = station.HeaderAntennaType,
            HeaderAntennaDeltaH = station.HeaderAntennaDeltaH,
            HeaderAntennaDeltaE = station.HeaderAntennaDeltaE,
            HeaderAntennaDeltaN = station.HeaderAntennaDeltaN,
            IsKnownControl = station.IsKnownControl,
            KnownLatitude = station.KnownLatitude,
            KnownLongitude = station.KnownLongitude,
            KnownEllipsoidalHeight = station.KnownEllipsoidalHeight,
            KnownEcefX = station.KnownEcefX,
            KnownEcefY = station.KnownEcefY,
            KnownEcefZ = station.KnownEcefZ,
            ApproxEcefX = station.ApproxEcefX,
            ApproxEcefY = station.ApproxEcefY,
            ApproxEcefZ = station.ApproxEcefZ,
            AdjustedLatitude = station.AdjustedLatitude,
            AdjustedLongitude = station.AdjustedLongitude,
            AdjustedEllipsoidalHeight = station.AdjustedEllipsoidalHeight,
            AdjustedEasting = station.AdjustedEasting,
            AdjustedNorthing = station.AdjustedNorthing,
            AdjustedElevation = station.AdjustedElevation,
            Easting = station.Easting,
            Northing = station.Northing,
            OrthometricHeight = station.OrthometricHeight,
            EcefCoordinate = new GnssEcefCoordinate
            {
                X = station.EcefCoordinate.X,
                Y = station.EcefCoordinate.Y,
                Z = station.EcefCoordinate.Z
            },
            GeographicCoordinate = new GnssGeographicCoordinate
            {
                Latitude = station.GeographicCoordinate.Latitude,
                Longitude = station.GeographicCoordinate.Longitude,
                EllipsoidHeight = station.GeographicCoordinate.EllipsoidHeight
            },
            ProjectedCoordinate = new GnssProjectedCoordinate
            {
                Easting = station.ProjectedCoordinate.Easting,
                Northing = station.ProjectedCoordinate.Northing,
                Elevation = station.ProjectedCoordinate.Elevation,
                CrsId = station.ProjectedCoordinate.CrsId,
                Status = station.ProjectedCoordinate.Status
            },
            ObservationStart = station.ObservationStart,
            ObservationEnd = station.ObservationEnd,
            ObservationIntervalSeconds = station.ObservationIntervalSeconds,
            OccupationDurationSeconds = station.OccupationDurationSeconds,
            Source = station.Source,
            ReceiverType = station.ReceiverType,
            Status = station.Status
        };
        // The copy starts with no pending manual coordinate type, so CopyStationFields falls back
        // to change detection unless the editor sets a type again.
        copy.ClearPendingManualCoordinateType();
        return copy;
    }

    /// <summary>
    /// Writes an edited copy back onto the stored station. Every change flag is computed before any
    /// assignment, because each compares the target's old values with the editor; assigning first
    /// would make every flag false.
    /// </summary>
    private static void CopyStationFields(GnssStation target, GnssStation editor)
    {
        // Only a difference in CoordinateSource is checked here; other identity fields are copied
        // without comparison.
        var identityChanged = target.CoordinateSource != editor.CoordinateSource;
        var geographicChanged = !AreCoordinatesEqual(target.Latitude, editor.Latitude) ||
            !AreCoordinatesEqual(target.Longitude, editor.Longitude) ||
            !AreCoordinatesEqual(target.EllipsoidHeight, editor.EllipsoidHeight);
        var projectedChanged = !AreCoordinatesEqual(target.Easting, editor.Easting) ||
            !AreCoordinatesEqual(target.Northing, editor.Northing) ||
            !AreCoordinatesEqual(target.Elevation, editor.Elevation);
        var ecefChanged = !AreCoordinatesEqual(target.EcefX, editor.EcefX) ||
            !AreCoordinatesEqual(target.EcefY, editor.EcefY) ||
            !AreCoordinatesEqual(target.EcefZ, editor.EcefZ);
        // The frame is resolved once and then drives the coordinate source, the manual type,
        // ApplyStationCoordinates and whether the approximate ECEF values are copied.
        var frame = ResolveEditFrame(
            editor.PendingManualCoordinateType,
            geographicChanged,
            projectedChanged,
            ecefChanged);
        // Any frame other than Geodetic means a frame was chosen, either from the pending type or
        // because a coordinate group changed.
        var explicitFrameChanged = frame != StationEditCoordinateFrame.Geodetic;
        // Antenna height counts as changed only beyond 0.0001, so 1.5000 against 1.50005 is
        // treated as unchanged. The text fields are compared ignoring case.
        var antennaHeightChanged = Math.Abs(target.AntennaHeight - editor.AntennaHeight) > 0.0001 ||
                                   !string.Equals(target.AntennaHeightType, editor.AntennaHeightType, StringComparison.OrdinalIgnoreCase) ||
                                   !string.Equals(target.AntennaModel, editor.AntennaModel, StringComparison.OrdinalIgnoreCase) ||
                                   !string.Equals(target.AntennaSerial, editor.AntennaSerial, StringComparison.OrdinalIgnoreCase) ||
                                   !string.Equals(target.AntennaReferencePoint, editor.AntennaReferencePoint, StringComparison.OrdinalIgnoreCase) ||
                                   target.ApplyAntennaCorrection != editor.ApplyAntennaCorrection;

        target.Use = editor.Use;
        target.StationName = editor.StationName;
        target.Description = editor.Description;
        target.Role = editor.Role;
        target.ControlType = editor.ControlType;
        // Both branches give ManualEntry exactly when a frame was chosen and the editor's source
        // otherwise. For example, if the source differs but no coordinates changed, the editor's
        // source is kept.
        target.CoordinateSource = !identityChanged || explicitFrameChanged
            ? explicitFrameChanged
                ? GnssCoordinateSource.ManualEntry
                : editor.CoordinateSource
            : editor.CoordinateSource;
        target.ManualCoordinateType = explicitFrameChanged
            ? ToManualCoordinateType(frame)
            : editor.ManualCoordinateType;
        // Coordinates are applied after the source and manual type are set and before the antenna
        // fields, using the frame chosen above.
        ApplyStationCoordinates(target, editor, frame);
        target.AntennaHeight = editor.AntennaHeight;
        target.AntennaHeightType = editor.AntennaHeightType;
        target.AntennaType = editor.AntennaType;
        target.AntennaSerial = editor.AntennaSerial;
        target.AntennaReferencePoint = editor.AntennaReferencePoint;
        target.ApplyAntennaCorrection = editor.ApplyAntennaCorrection;
        // Set if the editor already had the override or any compared antenna field differed by the
        // rules above; otherwise the editor's false value is kept.
        target.IsAntennaHeightUserOverride = editor.IsAntennaHeightUserOverride || antennaHeightChanged;
        target.RinexObservationPath = editor.RinexObservationPath;
        target.HeaderMarkerName = editor.HeaderMarkerName;
        target.HeaderAntennaType = editor.HeaderAntennaType;
        target.HeaderAntennaDeltaH = editor.HeaderAntennaDeltaH;
        target.HeaderAntennaDeltaE = editor.HeaderAntennaDeltaE;
        target.HeaderAntennaDeltaN = editor.HeaderAntennaDeltaN;
        // The approximate ECEF values are copied only when no frame was chosen, that is when no
        // coordinates were edited and no manual type was pending.
        if (frame == StationEditCoordinateFrame.Geodetic)
        {
            target.ApproxEcefX = editor.ApproxEcefX;
            target.ApproxEcefY = editor.ApproxEcefY;
            target.ApproxEcefZ = editor.ApproxEcefZ;
        }

        target.ObservationStart = editor.ObservationStart;
        target.ObservationEnd = editor.ObservationEnd;
        target.ObservationIntervalSeconds = editor.ObservationIntervalSeconds;
        target.OccupationDurationSeconds = editor.OccupationDurationSeconds;
        target.ReceiverType = editor.ReceiverType;
        // A blank Source or Status in the editor leaves the stored value in place instead of
        // erasing it.
        target.Source = string.IsNullOrWhiteSpace(editor.Source) ? target.Source : editor.Source;
        target.Status = string.IsNullOrWhiteSpace(editor.Status) ? target.Status : editor.Status;
        // The modified date is set to current UTC on every call, even when nothing differs.
        target.ModifiedDate = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// A pending manual type that maps to a frame wins. Otherwise the order is ECEF change, then
    /// projected change, then geographic change. For example, if both geographic and projected
    /// values changed with nothing pending, the result is Projected.
    /// </summary>
    private static StationEditCoordinateFrame ResolveEditFrame(
        GnssManualCoordinateType pendingManualCoordinateType,
        bool geographicChanged,
        bool projectedChanged,
        bool ecefChanged)
    {
        var pendingFrame = ToEditFrame(pendingManualCoordinateType);
        if (pendingFrame != StationEditCoordinateFrame.Geodetic)
        {
            return pendingFrame;
        }

        if (ecefChanged)
        {
            return StationEditCoordinateFrame.Local;
        }

        if (projectedChanged)
        {
            return StationEditCoordinateFrame.Projected;
        }

        if (geographicChanged)
        {
            return StationEditCoordinateFrame.Geocentric;
        }

        return StationEditCoordinateFrame.Geodetic;
    }

    /// <summary>
    /// Geodetic is the fallback for None and for any value not listed, and ResolveEditFrame treats
    /// that fallback as "no frame chosen".
    /// </summary>
    private static StationEditCoordinateFrame ToEditFrame(
        GnssManualCoordinateType manualCoordinateType) =>
        manualCoordinateType switch
        {
            GnssManualCoordinateType.Geographic => StationEditCoordinateFrame.Geocentric,
            GnssManualCoordinateType.Projected => StationEditCoordinateFrame.Projected,
            GnssManualCoordinateType.Ecef => StationEditCoordinateFrame.Local,
            _ => StationEditCoordinateFrame.Geodetic
        };

    /// <summary>
    /// Reverses ToEditFrame for the three mapped frames. Geodetic and any other value become None,
    /// so a converted frame maps back to the same manual type.
    /// </summary>
    private static GnssManualCoordinateType ToManualCoordinateType(
        StationEditCoordinateFrame frame) =>
        frame switch
        {
            StationEditCoordinateFrame.Geocentric => GnssManualCoordinateType.Geographic,
            StationEditCoordinateFrame.Projected => GnssManualCoordinateType.Projected,
            StationEditCoordinateFrame.Local => GnssManualCoordinateType.Ecef,
            _ => GnssManualCoordinateType.None
        };
}
