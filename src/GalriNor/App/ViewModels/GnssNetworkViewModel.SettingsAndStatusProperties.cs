/*
 * Binds the project model to the screen. Most setters write a value straight into one of the
 * project's settings objects, such as its processing, CORS download, CAD output or coordinate
 * metadata settings. Each skips the work when the value has not changed, then raises change
 * notifications, and some also start a recompute: coordinate edits re-run the transform, the
 * profile choice rebuilds the processing preview, and several edits refresh every bound property.
 * The status and workflow texts have private setters, so only the view model writes them. The
 * adjustment and CAD figures are computed on each read, from the last adjustment result or from
 * freshly built control points, and fall back to estimates or placeholder text when no data
 * exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaselineProcessing;
using Collections;
using Core;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Gnss;

namespace GalriNor.App.ViewModels
{
    public sealed partial class GnssNetworkViewModel : ViewModelBase
    {
        /// <summary>
        /// Selected baseline in the network; reads come straight from the backing field, while
        /// writes pass through ResolveBaseline first.
        /// </summary>
        public GnssBaseline? SelectedBaseline
        {
            get => selectedBaseline;
            set
            {
                // ResolveBaseline runs before the equality test, so SetProperty compares the
                // resolved baseline and not the raw input; a write that resolves to the current
                // baseline raises nothing.
                var sanitizedBaseline = ResolveBaseline(value);
                if (SetProperty(ref selectedBaseline, sanitizedBaseline))
                {
                    // Notifies the dependent property whose name StringTable.adD() returns, then
                    // refreshes the static results summary, passing true only when there are no
                    // unsaved changes.
                    OnPropertyChanged(StringTable.adD());
                    UpdateStaticResultsSummary(!hasUnsavedChanges);
                }
            }
        }

        /// <summary>
        /// Text form of SelectedStation for name-based bindings; it reads an empty string when no
        /// station is selected.
        /// </summary>
        public string SelectedStationName
        {
            get => SelectedStation?.StationName ?? string.Empty;
            set
            {
                // A blank or whitespace name clears the selection rather than searching for a
                // station with an empty name.
                if (string.IsNullOrWhiteSpace(value))
                {
                    SelectedStation = null;
                    return;
                }

                // Matching ignores case, so "base1" selects a station named "BASE1"; with
                // duplicate names, the first one in Stations wins.
                GnssStation? station = Stations.FirstOrDefault(candidate =>
                    string.Equals(candidate.StationName, value, StringComparison.OrdinalIgnoreCase));
                // A name that matches no station leaves the current selection as it is instead of
                // clearing it.
                if (station is not null)
                {
                    SelectedStation = station;
                }
            }
        }

        /// <summary>
        /// Works like SelectedStationName but looks up Baselines by Id; blank clears the selection,
        /// and an unknown Id is ignored.
        /// </summary>
        public string SelectedBaselineId
        {
            get => SelectedBaseline?.Id ?? string.Empty;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    SelectedBaseline = null;
                    return;
                }

                // Case-insensitive, first-match lookup; the result goes through the
                // SelectedBaseline setter, so it is resolved and notified there.
                GnssBaseline? baseline = Baselines.FirstOrDefault(candidate =>
                    string.Equals(candidate.Id, value, StringComparison.OrdinalIgnoreCase));
                if (baseline is not null)
                {
                    SelectedBaseline = baseline;
                }
            }
        }

        /// <summary>
        /// Selected processing profile, kept in step with the project's active profile id.
        /// </summary>
        public GnssProcessingProfile? SelectedProcessingProfile
        {
            get => selectedProcessingProfile;
            set
            {
                // A null value still replaces the backing field, but the && stops before the
                // project update, so ActiveProcessingProfileId keeps its previous id and no
                // preview rebuild runs.
                if (SetProperty(ref selectedProcessingProfile, value)
                    && value is not null)
                {
                    // The project id is written before UpdateProcessingPreview, so the preview is
                    // built against the newly chosen profile.
                    Project.ActiveProcessingProfileId = value.ProfileId;
                    UpdateProcessingPreview();
                    OnPropertyChanged(nameof(ActiveProcessingProfileName));
                    NotifyAllProperties();
                }
            }
        }

        /// <summary>
        /// Display name with three fallbacks: the selected profile, then the first project profile
        /// that IsActiveProcessingProfile accepts, then a fixed placeholder text.
        /// </summary>
        public string ActiveProcessingProfileName =>
            SelectedProcessingProfile?.Name
                ?? Project.ProcessingProfiles.FirstOrDefault(IsActiveProcessingProfile)?.Name
                ?? "Not loaded";

        /// <summary>
        /// Adjustment mode stored in the project's processing settings; the view model keeps no
        /// copy of it.
        /// </summary>
        public GnssAdjustmentMode SelectedAdjustmentMode
        {
            get => Project.ProcessingSettings.AdjustmentMode;
            set
            {
                // Returns early on an unchanged value so that the notifications below, including
                // the full refresh, fire only on real edits.
                if (Project.ProcessingSettings.AdjustmentMode == value)
                {
                    return;
                }

                Project.ProcessingSettings.AdjustmentMode = value;
                // Raises the two property names that StringTable supplies, then refreshes every
                // bound property, since the mode feeds texts such as AdjustmentOverviewText.
                OnPropertyChanged(StringTable.aeW());
                OnPropertyChanged(StringTable.aeu());
                NotifyAllProperties();
            }
        }

        /// <summary>
        /// Project name passthrough; unlike the neighbouring text setters, a null value is stored
        /// as given and not turned into an empty string.
        /// </summary>
        public string ProjectName
        {
            get => Project.ProjectName;
            set
            {
                if (Project.ProjectName != value)
                {
                    Project.ProjectName = value;
                    OnPropertyChanged(nameof(ProjectName));
                    NotifyAllProperties();
                }
            }
        }

        /// <summary>
        /// Description, location, geoid model and notes below share one pattern: compare the raw
        /// value, store null as an empty string, notify the property, then refresh all properties.
        /// </summary>
        public string ProjectDescription
        {
            get => Project.Description;
            set
            {
                if (Project.Description != value)
                {
                    Project.Description = value ?? string.Empty;
                    OnPropertyChanged(nameof(ProjectDescription));
                    NotifyAllProperties();
                }
            }
        }

        public string ProjectLocation
        {
            get => Project.Location;
            set
            {
                if (Project.Location != value)
                {
                    Project.Location = value ?? string.Empty;
                    OnPropertyChanged(nameof(ProjectLocation));
                    NotifyAllProperties();
                }
            }
        }

        public string GeoidModel
        {
            get => Project.GeoidModel;
            set
            {
                if (Project.GeoidModel != value)
                {
                    Project.GeoidModel = value ?? string.Empty;
                    OnPropertyChanged(nameof(GeoidModel));
                    NotifyAllProperties();
                }
            }
        }

        public string ProjectNotes
        {
            get => Project.Notes;
            set
            {
                if (Project.Notes != value)
                {
                    Project.Notes = value ?? string.Empty;
                    OnPropertyChanged(nameof(ProjectNotes));
                    NotifyAllProperties();
                }
            }
        }

        /// <summary>
        /// The value is copied into Project.OutputFolder as well, so the two fields match after any
        /// edit made here; the status properties are raised because they depend on the output
        /// location.
        /// </summary>
        public string OutputFolder
        {
            get => Project.ProcessingSettings.OutputFolder;
            set
            {
                if (Project.ProcessingSettings.OutputFolder != value)
                {
                    Project.ProcessingSettings.OutputFolder = value ?? string.Empty;
                    // Reads back the coalesced setting rather than using value, so a null input
                    // leaves both fields holding an empty string.
                    Project.OutputFolder = Project.ProcessingSettings.OutputFolder;
                    OnPropertyChanged(nameof(OutputFolder));
                    RaiseStatusProperties();
                    NotifyAllProperties();
                }
            }
        }

        /// <summary>
        /// Filter text for the coordinate reference system list; null is stored as an empty string.
        /// </summary>
        public string CrsSearchText
        {
            get => crsSearchText;
            set
            {
                // The option list is rebuilt only when the stored text changes, so repeated writes
                // of the same filter cost nothing.
                if (SetProperty(ref crsSearchText, value ?? string.Empty))
                {
                    RebuildProjectCrsOptions();
                }
            }
        }

        /// <summary>
        /// Suggestion text with a private setter; only the view model's own code can write it.
        /// </summary>
        public string SuggestedCrsText
        {
            get => suggestedCrsText;
            private set => SetProperty(ref suggestedCrsText, value);
        }

        /// <summary>
        /// Shows the saved project file path, or the StringTable fallback text when the path is
        /// blank or whitespace.
        /// </summary>
        public string ProjectPathText =>
            !string.IsNullOrWhiteSpace(Project.ProjectFilePath)
                ? Project.ProjectFilePath
                : StringTable.dVU();

        /// <summary>
        /// GetLayout is called only after HasProjectFolder returns true; otherwise the StringTable
        /// fallback text is shown.
        /// </summary>
        public string GnssOutputPathText =>
            LayerNames.HasProjectFolder(Project)
                ? LayerNames.GetLayout(Project).RootFolder
                : StringTable.dVu();

        /// <summary>
        /// The CORS download settings below write into Project.CorsDownloadSettings and notify only
        /// their own property; none of them refreshes the other bindings.
        /// </summary>
        public string CorsSourceName
        {
            get => Project.CorsDownloadSettings.SourceName;
            set
            {
                if (Project.CorsDownloadSettings.SourceName != value)
                {
                    Project.CorsDownloadSettings.SourceName = value ?? string.Empty;
                    OnPropertyChanged(nameof(CorsSourceName));
                }
            }
        }

        public string CorsStationId
        {
            get => Project.CorsDownloadSettings.StationId;
            set
            {
                if (Project.CorsDownloadSettings.StationId != value)
                {
                    Project.CorsDownloadSettings.StationId = value ?? string.Empty;
                    OnPropertyChanged(nameof(CorsStationId));
                }
            }
        }

        public string CorsObservationDate
        {
            get => Project.CorsDownloadSettings.ObservationDate;
            set
            {
                if (Project.CorsDownloadSettings.ObservationDate != value)
                {
                    Project.CorsDownloadSettings.ObservationDate = value ?? string.Empty;
                    OnPropertyChanged(nameof(CorsObservationDate));
                }
            }
        }

        /// <summary>
        /// Clamps to 1–168 hours before the change test: 0 is stored as 1 and 200 as 168, so an
        /// out-of-range entry that clamps to the current value raises nothing.
        /// </summary>
        public int CorsDurationHours
        {
            get => Project.CorsDownloadSettings.DurationHours;
            set
            {
                int hours = Math.Clamp(value, 1, 168);
                if (Project.CorsDownloadSettings.DurationHours != hours)
                {
                    Project.CorsDownloadSettings.DurationHours = hours;
                    OnPropertyChanged(nameof(CorsDurationHours));
                }
            }
        }

        public string CorsOutputFolder
        {
            get => Project.CorsDownloadSettings.OutputFolder;
            set
            {
                if (Project.CorsDownloadSettings.OutputFolder != value)
                {
                    Project.CorsDownloadSettings.OutputFolder = value ?? string.Empty;
                    OnPropertyChanged(nameof(CorsOutputFolder));
                }
            }
        }

        public bool IncludeCorsObservationFile
        {
            get => Project.CorsDownloadSettings.IncludeObservationFile;
            set
            {
                if (Project.CorsDownloadSettings.IncludeObservationFile != value)
                {
                    Project.CorsDownloadSettings.IncludeObservationFile = value;
                    OnPropertyChanged(nameof(IncludeCorsObservationFile));
                }
            }
        }

        public bool IncludeBroadcastNavigation
        {
            get => Project.CorsDownloadSettings.IncludeBroadcastNavigation;
            set
            {
                if (Project.CorsDownloadSettings.IncludeBroadcastNavigation != value)
                {
                    Project.CorsDownloadSettings.IncludeBroadcastNavigation = value;
                    OnPropertyChanged(nameof(IncludeBroadcastNavigation));
                }
            }
        }

        public bool IncludePreciseOrbitClock
        {
            get => Project.CorsDownloadSettings.IncludePreciseOrbitClock;
            set
            {
                if (Project.CorsDownloadSettings.IncludePreciseOrbitClock != value)
                {
                    Project.CorsDownloadSettings.IncludePreciseOrbitClock = value;
                    OnPropertyChanged(nameof(IncludePreciseOrbitClock));
                }
            }
        }

        /// <summary>
        /// Bound to the Rnx2RtkpExecutablePath setting; the property name differs from the field it
        /// stores to.
        /// </summary>
        public string RtklibPath
        {
            get => Project.ProcessingSettings.Rnx2RtkpExecutablePath;
            set
            {
                if (Project.ProcessingSettings.Rnx2RtkpExecutablePath != value)
                {
                    Project.ProcessingSettings.Rnx2RtkpExecutablePath = value ?? string.Empty;
                    OnPropertyChanged(nameof(RtklibPath));
                }
            }
        }

        public string RtklibDirectory
        {
            get => Project.ProcessingSettings.RtklibDirectory;
            set
            {
                if (Project.ProcessingSettings.RtklibDirectory != value)
                {
                    Project.ProcessingSettings.RtklibDirectory = value ?? string.Empty;
                    OnPropertyChanged(nameof(RtklibDirectory));
                }
            }
        }

        public string ConvbinPath
        {
            get => Project.ProcessingSettings.ConvbinExecutablePath;
            set
            {
                if (Project.ProcessingSettings.ConvbinExecutablePath != value)
                {
                    Project.ProcessingSettings.ConvbinExecutablePath = value ?? string.Empty;
                    OnPropertyChanged(nameof(ConvbinPath));
                }
            }
        }

        /// <summary>
        /// Tool paths and template path are stored as entered, with null turned into an empty
        /// string, and no check is made here that the file exists.
        /// </summary>
        public string StaticConfigTemplatePath
        {
            get => Project.ProcessingSettings.StaticConfigTemplatePath;
            set
            {
                if (Project.ProcessingSettings.StaticConfigTemplatePath != value)
                {
                    Project.ProcessingSettings.StaticConfigTemplatePath = value ?? string.Empty;
                    OnPropertyChanged(nameof(StaticConfigTemplatePath));
                }
            }
        }

        /// <summary>
        /// Processing option toggles; each stores the flag and notifies only itself, and nothing
        /// else is recomputed.
        /// </summary>
        public bool BuildRedundantUnknownBaselines
        {
            get => Project.ProcessingSettings.BuildRedundantUnknownBaselines;
            set
            {
                if (Project.ProcessingSettings.BuildRedundantUnknownBaselines != value)
                {
                    Project.ProcessingSettings.BuildRedundantUnknownBaselines = value;
                    OnPropertyChanged(nameof(BuildRedundantUnknownBaselines));
                }
            }
        }

        public bool AutoDiscoverNavigationFiles
        {
            get => Project.ProcessingSettings.AutoDiscoverNavigationFiles;
            set
            {
                if (Project.ProcessingSettings.AutoDiscoverNavigationFiles != value)
                {
                    Project.ProcessingSettings.AutoDiscoverNavigationFiles = value;
                    OnPropertyChanged(nameof(AutoDiscoverNavigationFiles));
                }
            }
        }

        /// <summary>
        /// The flag is written to both CadOutputSettings and ProcessingSettings, but only the CAD
        /// copy is compared, so the processing copy is synced only when the CAD copy changes.
        /// </summary>
        public bool InsertCoordinateTable
        {
            get => Project.CadOutputSettings.InsertCoordinateTable;
            set
            {
                if (Project.CadOutputSettings.InsertCoordinateTable != value)
                {
                    Project.CadOutputSettings.InsertCoordinateTable = value;
                    Project.ProcessingSettings.InsertCoordinateTable = value;
                    OnPropertyChanged(nameof(InsertCoordinateTable));
                }
            }
        }

        /// <summary>
        /// CAD toggles and layer names below touch only CadOutputSettings and notify only their own
        /// property.
        /// </summary>
        public bool InsertStationPoints
        {
            get => Project.CadOutputSettings.InsertStationPoints;
            set
            {
                if (Project.CadOutputSettings.InsertStationPoints != value)
                {
                    Project.CadOutputSettings.InsertStationPoints = value;
                    OnPropertyChanged(nameof(InsertStationPoints));
                }
            }
        }

        public bool InsertStationLabels
        {
            get => Project.CadOutputSettings.InsertStationLabels;
            set
            {
                if (Project.CadOutputSettings.InsertStationLabels != value)
                {
                    Project.CadOutputSettings.InsertStationLabels = value;
                    OnPropertyChanged(nameof(InsertStationLabels));
                }
            }
        }

        public bool InsertBaselineLines
        {
            get => Project.CadOutputSettings.InsertBaselineLines;
            set
            {
                if (Project.CadOutputSettings.InsertBaselineLines != value)
                {
                    Project.CadOutputSettings.InsertBaselineLines = value;
                    OnPropertyChanged(nameof(InsertBaselineLines));
                }
            }
        }

        public string ControlLayerName
        {
            get => Project.CadOutputSettings.ControlLayerName;
            set
            {
                if (Project.CadOutputSettings.ControlLayerName != value)
                {
                    Project.CadOutputSettings.ControlLayerName = value ?? string.Empty;
                    OnPropertyChanged(nameof(ControlLayerName));
                }
            }
        }

        public string BaselineLayerName
        {
            get => Project.CadOutputSettings.BaselineLayerName;
            set
            {
                if (Project.CadOutputSettings.BaselineLayerName != value)
                {
                    Project.CadOutputSettings.BaselineLayerName = value ?? string.Empty;
                    OnPropertyChanged(nameof(BaselineLayerName));
                }
            }
        }

        /// <summary>
        /// Datum, projection and zone setters run ApplyCoordinateTransform before notifying, so
        /// bindings that read the new values see coordinates that were already transformed.
        /// </summary>
        public string CoordinateDatum
        {
            get => Project.CoordinateMetadata.Datum;
            set
            {
                if (Project.CoordinateMetadata.Datum != value)
                {
                    Project.CoordinateMetadata.Datum = value ?? string.Empty;
                    ApplyCoordinateTransform();
                    OnPropertyChanged(nameof(CoordinateDatum));
                    // NotifyDerivedProperties refreshes only the dependent values rather than
                    // every binding.
                    NotifyDerivedProperties();
                }
            }
        }

        public string CoordinateProjection
        {
            get => Project.CoordinateMetadata.Projection;
            set
            {
                if (Project.CoordinateMetadata.Projection != value)
                {
                    Project.CoordinateMetadata.Projection = value ?? string.Empty;
                    ApplyCoordinateTransform();
                    OnPropertyChanged(nameof(CoordinateProjection));
                    NotifyDerivedProperties();
                }
            }
        }

        public string CoordinateZone
        {
            get => Project.CoordinateMetadata.Zone;
            set
            {
                if (Project.CoordinateMetadata.Zone != value)
                {
                    Project.CoordinateMetadata.Zone = value ?? string.Empty;
                    ApplyCoordinateTransform();
                    OnPropertyChanged(nameof(CoordinateZone));
                    NotifyDerivedProperties();
                }
            }
        }

        /// <summary>
        /// Plain passthrough with no transform run, since it only records the status text.
        /// </summary>
        public string CoordinateTransformStatus
        {
            get => Project.CoordinateMetadata.TransformStatus;
            set
            {
                if (Project.CoordinateMetadata.TransformStatus != value)
                {
                    Project.CoordinateMetadata.TransformStatus = value ?? string.Empty;
                    OnPropertyChanged(nameof(CoordinateTransformStatus));
                }
            }
        }

        /// <summary>
        /// Local grid edits re-run the transform and then RebuildDerivedViews, in that order, so
        /// the rebuilt views use the updated coordinates.
        /// </summary>
        public string LocalGridOriginStationName
        {
            get => Project.CoordinateMetadata.LocalGrid.OriginStationName;
            set
            {
                if (Project.CoordinateMetadata.LocalGrid.OriginStationName != value)
                {
                    Project.CoordinateMetadata.LocalGrid.OriginStationName = value ?? string.Empty;
                    ApplyCoordinateTransform();
                    RebuildDerivedViews();
                    OnPropertyChanged(nameof(LocalGridOriginStationName));
                }
            }
        }

        public double LocalGridOriginEasting
        {
            get => Project.CoordinateMetadata.LocalGrid.OriginEasting;
            set
            {
                // double.Epsilon is the smallest positive double, so any difference at all counts
                // as a change; a NaN input fails the test, because comparisons with NaN are false,
                // and is not stored.
                if (Math.Abs(Project.CoordinateMetadata.LocalGrid.OriginEasting - value) > double.Epsilon)
                {
                    Project.CoordinateMetadata.LocalGrid.OriginEasting = value;
                    ApplyCoordinateTransform();
                    RebuildDerivedViews();
                    OnPropertyChanged(nameof(LocalGridOriginEasting));
                }
            }
        }

        public double LocalGridOriginNorthing
        {
            get => Project.CoordinateMetadata.LocalGrid.OriginNorthing;
            set
            {
                if (Math.Abs(Project.CoordinateMetadata.LocalGrid.OriginNorthing - value) > double.Epsilon)
                {
                    Project.CoordinateMetadata.LocalGrid.OriginNorthing = value;
                    ApplyCoordinateTransform();
                    RebuildDerivedViews();
                    OnPropertyChanged(nameof(LocalGridOriginNorthing));
                }
            }
        }

        /// <summary>
        /// Rotation is stored in degrees as entered, with no wrapping, so 370 stays 370.
        /// </summary>
        public double LocalGridRotationAngleDegrees
        {
            get => Project.CoordinateMetadata.LocalGrid.RotationAngleDegrees;
            set
            {
                if (Math.Abs(Project.CoordinateMetadata.LocalGrid.RotationAngleDegrees - value) > double.Epsilon)
                {
                    Project.CoordinateMetadata.LocalGrid.RotationAngleDegrees = value;
                    ApplyCoordinateTransform();
                    RebuildDerivedViews();
                    OnPropertyChanged(nameof(LocalGridRotationAngleDegrees));
                }
            }
        }

        public double LocalGridScaleFactor
        {
            get => Project.CoordinateMetadata.LocalGrid.ScaleFactor;
            set
            {
                // Zero is replaced by 1, since a zero scale would collapse every local coordinate:
                // entering 0 stores 1, while 0.9996 is kept as is.
                double scaleFactor = value == 0d ? 1d : value;
                if (Math.Abs(Project.CoordinateMetadata.LocalGrid.ScaleFactor - scaleFactor) > double.Epsilon)
                {
                    Project.CoordinateMetadata.LocalGrid.ScaleFactor = scaleFactor;
                    ApplyCoordinateTransform();
                    RebuildDerivedViews();
                    OnPropertyChanged(nameof(LocalGridScaleFactor));
                }
            }
        }

        /// <summary>
        /// Clamped to 1–1440 minutes before the change test: 0 becomes 1 and 2000 becomes 1440.
        /// </summary>
        public int ProcessTimeoutMinutes
        {
            get => Project.ProcessingSettings.ProcessTimeoutMinutes;
            set
            {
                int minutes = Math.Clamp(value, 1, 1440);
                if (Project.ProcessingSettings.ProcessTimeoutMinutes != minutes)
                {
                    Project.ProcessingSettings.ProcessTimeoutMinutes = minutes;
                    OnPropertyChanged(nameof(ProcessTimeoutMinutes));
                }
            }
        }

        public double DefaultObservationStdMeters
        {
            get => Project.ProcessingSettings.DefaultObservationStdMeters;
            set
            {
                // A floor of 0.001 m: 0 or −5 is stored as 0.001, and the comparison uses the
                // clamped value.
                double standardDeviation = Math.Max(0.001, value);
                if (Math.Abs(Project.ProcessingSettings.DefaultObservationStdMeters - standardDeviation) > double.Epsilon)
                {
                    Project.ProcessingSettings.DefaultObservationStdMeters = standardDeviation;
                    OnPropertyChanged(nameof(DefaultObservationStdMeters));
                }
            }
        }

        /// <summary>
        /// Values below 0.001 m are stored as 0.001; the change test runs on the value as entered.
        /// </summary>
        public double HighResidualWarningMeters
        {
            get => Project.ProcessingSettings.HighResidualWarningMeters;
            set
            {
                if (Math.Abs(Project.ProcessingSettings.HighResidualWarningMeters - value) > double.Epsilon)
                {
                    Project.ProcessingSettings.HighResidualWarningMeters = Math.Max(0.001, value);
                    OnPropertyChanged(nameof(HighResidualWarningMeters));
                }
            }
        }

        /// <summary>
        /// Exposes the isBusy field; the setter is private, so only the view model switches it.
        /// </summary>
        public bool IsProcessing
        {
            get => isBusy;
            private set
            {
                if (SetProperty(ref isBusy, value))
                {
                    // On a change it raises the three StringTable-named properties, asks the
                    // commands to re-check whether they can run, and then refreshes every binding.
                    OnPropertyChanged(StringTable.agq());
                    OnPropertyChanged(StringTable.acT());
                    OnPropertyChanged(StringTable.act());
                    NotifyCommandsCanExecuteChanged();
                    NotifyAllProperties();
                }
            }
        }

        /// <summary>
        /// Text outputs below have private setters that raise a notification only when the value
        /// changes.
        /// </summary>
        public string LogText
        {
            get => logText;
            private set => SetProperty(ref logText, value);
        }

        public string SummaryText
        {
            get => summaryText;
            private set
            {
                // Unlike the other status texts, a changed summary refreshes every bound property.
                if (SetProperty(ref summaryText, value))
                {
                    NotifyAllProperties();
                }
            }
        }

        public string RuntimeStatusText
        {
            get => runtimeStatusText;
            private set => SetProperty(ref runtimeStatusText, value);
        }

        public string RealtimeStatusText
        {
            get => realtimeStatusText;
            private set => SetProperty(ref realtimeStatusText, value);
        }

        public string ProcessingCommandPreview
        {
            get => processingCommandPreview;
            private set => SetProperty(ref processingCommandPreview, value);
        }

        public string QcSummaryText
        {
            get => qcSummaryText;
            private set => SetProperty(ref qcSummaryText, value);
        }

        /// <summary>
        /// Quality-check rows for the baselines; replacing the list instance is what triggers the
        /// notification.
        /// </summary>
        public IReadOnlyList<GnssBaselineQcRecord> BaselineQcRecords
        {
            get => baselineQcRecords;
            private set => SetProperty(ref baselineQcRecords, value);
        }

        public string EpochDiagnosticsText
        {
            get => epochDiagnosticsText;
            private set => SetProperty(ref epochDiagnosticsText, value);
        }

        public string CorsDownloadStatusText
        {
            get => corsDownloadStatusText;
            private set => SetProperty(ref corsDownloadStatusText, value);
        }

        public string ReportStatusText
        {
            get => reportStatusText;
            private set => SetProperty(ref reportStatusText, value);
        }

        public string StaticWorkflowStatusText
        {
            get => staticWorkflowStatusText;
            private set => SetProperty(ref staticWorkflowStatusText, value);
        }

        public string StaticWorkflowNextActionText
        {
            get => staticWorkflowNextActionText;
            private set => SetProperty(ref staticWorkflowNextActionText, value);
        }

        public string StaticWorkflowWarningsText
        {
            get => staticWorkflowWarningsText;
            private set => SetProperty(ref staticWorkflowWarningsText, value);
        }

        public string AdjustmentWorkflowStatusText
        {
            get => adjustmentWorkflowStatusText;
            private set => SetProperty(ref adjustmentWorkflowStatusText, value);
        }

        public string AdjustmentWorkflowNextActionText
        {
            get => adjustmentWorkflowNextActionText;
            private set => SetProperty(ref adjustmentWorkflowNextActionText, value);
        }

        public string AdjustmentWorkflowWarningsText
        {
            get => adjustmentWorkflowWarningsText;
            private set => SetProperty(ref adjustmentWorkflowWarningsText, value);
        }

        public string CadWorkflowStatusText
        {
            get => cadWorkflowStatusText;
            private set => SetProperty(ref cadWorkflowStatusText, value);
        }

        public string CadWorkflowNextActionText
        {
            get => cadWorkflowNextActionText;
            private set => SetProperty(ref cadWorkflowNextActionText, value);
        }

        public string CadWorkflowWarningsText
        {
            get => cadWorkflowWarningsText;
            private set => SetProperty(ref cadWorkflowWarningsText, value);
        }

        public string ReportWorkflowStatusText
        {
            get => reportWorkflowStatusText;
            private set => SetProperty(ref reportWorkflowStatusText, value);
        }

        public string ReportWorkflowNextActionText
        {
            get => reportWorkflowNextActionText;
            private set => SetProperty(ref reportWorkflowNextActionText, value);
        }

        public string ReportWorkflowWarningsText
        {
            get => reportWorkflowWarningsText;
            private set => SetProperty(ref reportWorkflowWarningsText, value);
        }

        /// <summary>
        /// Shows the StringTable prefix followed by the file name only: a LastReportPath ending in
        /// report.pdf shows the prefix plus "report.pdf". A blank path shows the alternative text.
        /// </summary>
        public string ReportOutputSummaryText =>
            !string.IsNullOrWhiteSpace(Project.LastReportPath)
                ? StringTable.dvb() + Path.GetFileName(Project.LastReportPath)
                : StringTable.dvC();

        /// <summary>
        /// Rebuilt by BuildReportDeliverables on every read, so each binding pass gets a fresh
        /// list.
        /// </summary>
        public IReadOnlyList<GnssReportDeliverable> ReportDeliverables => BuildReportDeliverables();

        /// <summary>
        /// With no adjustment result, each read returns a new empty list instead of null, so
        /// bindings always receive a list.
        /// </summary>
        public IReadOnlyList<GnssCoordinateComparison> CoordinateComparisons =>
            Project.AdjustmentResult?.CoordinateComparisons ?? new List<GnssCoordinateComparison>();

        public IReadOnlyList<GnssAdjustedStation> AdjustmentResultStations =>
            Project.AdjustmentResult?.Stations ?? new List<GnssAdjustedStation>();

        public IReadOnlyList<GnssBaselineResidual> AdjustmentResiduals =>
            Project.AdjustmentResult?.Residuals ?? new List<GnssBaselineResidual>();

        /// <summary>
        /// Built again by GnssCadExporter.BuildControlPoints on every read; the counts, the average
        /// and the name list below each trigger a new build.
        /// </summary>
        public IReadOnlyList<ControlPoint> CadIntegrationControls =>
            GnssCadExporter.BuildControlPoints(Project);

        public IReadOnlyList<string> CadControlPointNames
        {
            get
            {
                // Copies the point numbers into a new list and wraps it as read-only, so callers
                // cannot change the source.
                List<string> names = new();
                names.AddRange(CadIntegrationControls.Select(control => control.PointNumber));
                return new ListReadOnlyWrapper<string>(names);
            }
        }

        /// <summary>
        /// When a traverse end changes, the create-traverse command re-checks whether it can run;
        /// the call does nothing if the command is not an AsyncRelayCommand.
        /// </summary>
        public string SelectedTraverseControlA
        {
            get => selectedTraverseControlA;
            set
            {
                if (SetProperty(ref selectedTraverseControlA, value))
                {
                    (CreateTraverseFromGnssControlsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public string SelectedTraverseControlB
        {
            get => selectedTraverseControlB;
            set
            {
                if (SetProperty(ref selectedTraverseControlB, value))
                {
                    (CreateTraverseFromGnssControlsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Counts by the class the CAD exporter gives each control: fixed (known), adjusted, or
        /// unknown; every control falls in exactly one of the three.
        /// </summary>
        public int CadFixedControlCount =>
            CadIntegrationControls.Count(control => control.Kind == SubscriptionStatus.First);

        public int CadAdjustedControlCount =>
            CadIntegrationControls.Count(control => control.Kind == SubscriptionStatus.FirstAlt);

        public int CadUnknownControlCount =>
            CadIntegrationControls.Count(control => control.Kind == SubscriptionStatus.Second);

        /// <summary>
        /// Mean RMS over the controls that carry one; controls without RMS are left out, not
        /// counted as zero.
        /// </summary>
        public string CadAverageRmsText
        {
            get
            {
                var values = CadIntegrationControls
                    .Where(control => control.Rms.HasValue)
                    .Select(control => control.Rms!.Value)
                    .ToList();
                // Only controls that carry an RMS enter the mean. For example, 0.010 and
                // 0.020 give "0.015 m adjusted-control accuracy".
                return values.Count == 0
                    ? "No adjusted CAD control is available yet."
                    : $"{values.Average():0.000} m adjusted-control accuracy";
            }
        }

        public string CadOutputFolderText =>
            LayerNames.HasProjectFolder(Project)
                ? LayerNames.GetLayout(Project).CadFolder
                : StringTable.dvc();

        /// <summary>
        /// Repairs both traverse selections against the current control names, writing the backing
        /// fields directly, so no change notification and no command re-check happen here.
        /// </summary>
        private void EnsureTraverseControlSelection()
        {
            var availableControlNames = CadControlPointNames;
            // With no controls, both selections are cleared to null.
            if (availableControlNames.Count == 0)
            {
                selectedTraverseControlA = null;
                selectedTraverseControlB = null;
                return;
            }

            // A keeps its name while that name is still offered; otherwise it falls back to the
            // first name, so for ["P1","P2"] with A null, A becomes "P1".
            if (string.IsNullOrWhiteSpace(selectedTraverseControlA) || !availableControlNames.Contains(selectedTraverseControlA))
            {
                selectedTraverseControlA = availableControlNames[0];
            }

            // B is reset when it is blank, no longer offered, or equal to A ignoring case; the
            // last test is what stops "p1" from sitting beside "P1".
            if (string.IsNullOrWhiteSpace(selectedTraverseControlB)
                || !availableControlNames.Contains(selectedTraverseControlB)
                || selectedTraverseControlB.Equals(selectedTraverseControlA, StringComparison.OrdinalIgnoreCase))
            {
                // The new B is the first name that passes IsDifferentFromLastFolder; if none
                // passes, it is the first name in the list.
                selectedTraverseControlB = availableControlNames.FirstOrDefault(IsDifferentFromLastFolder)
                    ?? availableControlNames[0];
            }
        }

        /// <summary>
        /// Role counts come from the live station list, not from the adjustment result, so they
        /// track edits made before any run.
        /// </summary>
        public int AdjustmentKnownControlCount =>
            Stations.Count(station => station.Role == GnssStationRole.KnownControl);

        public int AdjustmentUnknownControlCount =>
            Stations.Count(station => station.Role == GnssStationRole.UnknownControl);

        /// <summary>
        /// Without a result, the estimate is three observations per successful baseline: 4
        /// baselines give 12.
        /// </summary>
        public int AdjustmentObservationCount =>
            Project.AdjustmentResult?.ObservationCount
            ?? SuccessfulAdjustmentBaselineCount * 3;

        /// <summary>
        /// Each unknown station adds three unknown components, so 2 unknowns give 6.
        /// </summary>
        public int AdjustmentUnknownComponentCount =>
            Project.AdjustmentResult?.UnknownComponentCount
            ?? AdjustmentUnknownControlCount * 3;

        /// <summary>
        /// The fallback is observations minus unknowns: 12 − 6 gives 6 degrees of freedom.
        /// </summary>
        public int AdjustmentDegreesOfFreedom =>
            Project.AdjustmentResult?.DegreesOfFreedom
            ?? AdjustmentObservationCount - AdjustmentUnknownComponentCount;

        /// <summary>
        /// Without a result, redundancy equals the estimated degrees of freedom, so the estimate
        /// can be negative when unknowns outnumber observations.
        /// </summary>
        public int AdjustmentRedundancy =>
            Project.AdjustmentResult?.Redundancy
            ?? AdjustmentDegreesOfFreedom;

        /// <summary>
        /// Reads the estimate too, so before any adjustment it shows what the current network would
        /// give.
        /// </summary>
        public string AdjustmentNetworkTypeText =>
            AdjustmentRedundancy > 0
                ? "Redundant adjustment"
                : "Deterministic/no-redundancy";

        /// <summary>
        /// False until an adjustment result exists, even if the estimate is zero or negative; the
        /// warning below depends on this.
        /// </summary>
        public bool HasNoAdjustmentRedundancy =>
            Project.AdjustmentResult is not null &&
            AdjustmentRedundancy <= 0;

        public string AdjustmentRedundancyWarningText =>
            HasNoAdjustmentRedundancy
                ? StringTable.cwv()
                : string.Empty;

        public bool HasAdjustmentResult => Project.AdjustmentResult is not null;

        /// <summary>
        /// Also requires a stored result, so before any adjustment neither this flag nor
        /// HasNoAdjustmentRedundancy is true.
        /// </summary>
        public bool HasAdjustmentRedundancy =>
            Project.AdjustmentResult is not null &&
            AdjustmentRedundancy > 0;

        public string AdjustmentRedundancyStatusText =>
            HasAdjustmentRedundancy
                ? "Redundant-network checks available."
                : string.Empty;

        /// <summary>
        /// Multi-line summary built from the properties above; it shows estimated values until an
        /// adjustment result exists.
        /// </summary>
        public string AdjustmentOverviewText =>
            $"Mode: {SelectedAdjustmentMode}{Environment.NewLine}" +
            $"Known controls: {AdjustmentKnownControlCount}{Environment.NewLine}" +
            $"Unknown controls: {AdjustmentUnknownControlCount}{Environment.NewLine}" +
            $"Successful baselines: {SuccessfulAdjustmentBaselineCount}{Environment.NewLine}" +
            $"Redundancy: {AdjustmentRedundancy}";
    }
}
