/*
 * Handles editing of a single station inside the network view model: it applies the chosen
 * coordinate frame to a station, brings its role flags and status texts into line, and reselects
 * it after the project is updated. Edits flow from SaveSelectedStation, ChangeStationRole or
 * PromoteSelectedStationToKnownControl, through ApplyPendingCoordinateFrame and
 * NormalizeStationRole, into ReselectStation. ReselectStation pushes view state to Project and
 * lets stationManager update the station. When the effective role changed after results existed,
 * it also clears every stored adjustment output. SelectStation then swaps in the matching instance
 * from Stations and raises the property and command notifications, while removal, map display and
 * sample loading are smaller entry points sharing the same Project and Stations state.
 */
using System;
using System.Linq;
using GnssProject = GalriNor.App.Models.Gnss.GnssProject;
using GnssStation = GalriNor.App.Models.Gnss.GnssStation;
using GnssStationCsvFormat = GalriNor.App.Models.Gnss.GnssStationCsvFormat;
using GnssStationRole = GalriNor.App.Models.Gnss.GnssStationRole;
using GnssCoordinateSource = GalriNor.App.Models.Gnss.GnssCoordinateSource;
using GnssVisualPrototypeScenario = GalriNor.App.Models.Gnss.GnssVisualPrototypeScenario;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Writes only the values belonging to the chosen frame from draft onto station, then nulls the
    /// other frames and every adjusted value. ApplyPendingCoordinateFrame passes the same object as
    /// both station and draft, so each case first re-assigns the station's own values and only then
    /// clears the rest. Reversing that order would null the values before they are copied.
    /// </summary>
    private static void ApplyStationCoordinates(GnssStation station, GnssStation draft, StationEditCoordinateFrame frame)
    {
        // All writes happen inside the scope returned by BeginCoordinateEdit, which the using
        // block disposes once the switch finishes, including when an assignment throws.
        using (station.BeginCoordinateEdit())
        {
        switch (frame)
        {
            // Copies latitude, longitude and heights into both the flat properties and
            // GeographicCoordinate, then clears the projected, ECEF and adjusted values.
            case StationEditCoordinateFrame.Geocentric:
                station.Latitude = draft.Latitude;
                station.Longitude = draft.Longitude;
                station.EllipsoidHeight = draft.EllipsoidHeight;
                station.Elevation = draft.Elevation;
                station.GeographicCoordinate.Latitude = draft.Latitude;
                station.GeographicCoordinate.Longitude = draft.Longitude;
                station.GeographicCoordinate.EllipsoidHeight = draft.EllipsoidHeight;
                ClearProjectedCoordinates(station);
                ClearEcefCoordinates(station);
                ClearAdjustedCoordinates(station);
                // Only a KnownControl station gets its known geodetic values refreshed;
                // ClearEcefCoordinates above has already nulled the known ECEF values for every
                // role.
                if (station.Role == GnssStationRole.KnownControl)
                {
                    station.KnownLatitude = draft.Latitude;
                    station.KnownLongitude = draft.Longitude;
                    station.KnownEllipsoidalHeight = draft.EllipsoidHeight;
                }
                break;
            case StationEditCoordinateFrame.Projected:
                station.Easting = draft.Easting;
                station.Northing = draft.Northing;
                station.Elevation = draft.Elevation;
                // Elevation takes priority over OrthometricHeight: with draft Elevation null and
                // OrthometricHeight 95.2, both the flat orthometric height and
                // ProjectedCoordinate.Elevation become 95.2.
                station.OrthometricHeight = draft.Elevation ?? draft.OrthometricHeight;
                station.ProjectedCoordinate.Easting = draft.Easting;
                station.ProjectedCoordinate.Northing = draft.Northing;
                station.ProjectedCoordinate.Elevation = draft.Elevation ?? draft.OrthometricHeight;
                // Clearing the geodetic frame also nulls the known latitude, longitude and height,
                // whatever the role.
                ClearGeodeticCoordinates(station);
                ClearEcefCoordinates(station);
                ClearAdjustedCoordinates(station);
                break;
            case StationEditCoordinateFrame.Local:
                station.EcefX = draft.EcefX;
                station.EcefY = draft.EcefY;
                station.EcefZ = draft.EcefZ;
                station.EcefCoordinate.X = draft.EcefX;
                station.EcefCoordinate.Y = draft.EcefY;
                station.EcefCoordinate.Z = draft.EcefZ;
                // The ECEF values go to the known set for KnownControl and to the approximate set
                // for every other role. The other set keeps its previous values, because this case
                // does not call ClearEcefCoordinates.
                if (station.Role == GnssStationRole.KnownControl)
                {
                    station.KnownEcefX = draft.EcefX;
                    station.KnownEcefY = draft.EcefY;
                    station.KnownEcefZ = draft.EcefZ;
                }
                else
                {
                    station.ApproxEcefX = draft.EcefX;
                    station.ApproxEcefY = draft.EcefY;
                    station.ApproxEcefZ = draft.EcefZ;
                }
                ClearGeodeticCoordinates(station);
                ClearProjectedCoordinates(station);
                ClearAdjustedCoordinates(station);
                break;
            // Any other frame value copies every flat, nested and known value from draft without
            // clearing anything; the approximate ECEF values and the adjusted values are not
            // touched here.
            default:
                // احتياطياً: ينسخ كل الحقول.
                station.Latitude = draft.Latitude;
                station.Longitude = draft.Longitude;
                station.EllipsoidHeight = draft.EllipsoidHeight;
                station.Elevation = draft.Elevation;
                station.GeographicCoordinate.Latitude = draft.GeographicCoordinate.Latitude;
                station.GeographicCoordinate.Longitude = draft.GeographicCoordinate.Longitude;
                station.GeographicCoordinate.EllipsoidHeight = draft.GeographicCoordinate.EllipsoidHeight;
                station.Easting = draft.Easting;
                station.Northing = draft.Northing;
                station.OrthometricHeight = draft.OrthometricHeight;
                station.ProjectedCoordinate.Easting = draft.ProjectedCoordinate.Easting;
                station.ProjectedCoordinate.Northing = draft.ProjectedCoordinate.Northing;
                station.ProjectedCoordinate.Elevation = draft.ProjectedCoordinate.Elevation;
                station.EcefX = draft.EcefX;
                station.EcefY = draft.EcefY;
                station.EcefZ = draft.EcefZ;
                station.EcefCoordinate.X = draft.EcefCoordinate.X;
                station.EcefCoordinate.Y = draft.EcefCoordinate.Y;
                station.EcefCoordinate.Z = draft.EcefCoordinate.Z;
                station.KnownLatitude = draft.KnownLatitude;
                station.KnownLongitude = draft.KnownLongitude;
                station.KnownEllipsoidalHeight = draft.KnownEllipsoidalHeight;
                station.KnownEcefX = draft.KnownEcefX;
                station.KnownEcefY = draft.KnownEcefY;
                station.KnownEcefZ = draft.KnownEcefZ;
                break;
        }
        }
    }

    /// <summary>
    /// Nulls the flat and nested geographic values plus the known geodetic values; the known and
    /// approximate ECEF values are left to ClearEcefCoordinates.
    /// </summary>
    private static void ClearGeodeticCoordinates(GnssStation station)
    {
        station.Latitude = null;
        station.Longitude = null;
        station.EllipsoidHeight = null;
        station.GeographicCoordinate.Latitude = null;
        station.GeographicCoordinate.Longitude = null;
        station.GeographicCoordinate.EllipsoidHeight = null;
        station.KnownLatitude = null;
        station.KnownLongitude = null;
        station.KnownEllipsoidalHeight = null;
    }

    /// <summary>
    /// Nulls the projected plane coordinates and both height fields, Elevation and
    /// OrthometricHeight, in flat and nested form.
    /// </summary>
    private static void ClearProjectedCoordinates(GnssStation station)
    {
        station.Easting = null;
        station.Northing = null;
        station.Elevation = null;
        station.OrthometricHeight = null;
        station.ProjectedCoordinate.Easting = null;
        station.ProjectedCoordinate.Northing = null;
        station.ProjectedCoordinate.Elevation = null;
    }

    /// <summary>
    /// Nulls every ECEF value: flat, nested, known and approximate.
    /// </summary>
    private static void ClearEcefCoordinates(GnssStation station)
    {
        station.EcefX = null;
        station.EcefY = null;
        station.EcefZ = null;
        station.EcefCoordinate.X = null;
        station.EcefCoordinate.Y = null;
        station.EcefCoordinate.Z = null;
        station.KnownEcefX = null;
        station.KnownEcefY = null;
        station.KnownEcefZ = null;
        station.ApproxEcefX = null;
        station.ApproxEcefY = null;
        station.ApproxEcefZ = null;
    }

    /// <summary>
    /// Nulls the adjusted geodetic and projected results, so no adjusted value is left beside a
    /// position that was just entered by hand.
    /// </summary>
    private static void ClearAdjustedCoordinates(GnssStation station)
    {
        station.AdjustedLatitude = null;
        station.AdjustedLongitude = null;
        station.AdjustedEllipsoidalHeight = null;
        station.AdjustedEasting = null;
        station.AdjustedNorthing = null;
        station.AdjustedElevation = null;
    }

    /// <summary>
    /// Two nulls compare equal, a null and a value never do, and two values match when they differ
    /// by less than 1e-9. For example, 10.0 and 10.0000000005 differ by 5e-10 and count as equal.
    /// </summary>
    private static bool AreCoordinatesEqual(double? left, double? right)
    {
        return left == right || (left is not null && right is not null && Math.Abs(left.Value - right.Value) < 0.000000001d);
    }

    // ── تغيير الدور (منطق اختصاصي) ─────────────────────────────────────────

    private void SaveSelectedStation()
    {
        // Applies the pending coordinate frame and the role rules to the selected station, then
        // reselects it; with no selection it does nothing.
        var station = SelectedStation;
        if (station is null)
        {
            return;
        }

        // The role is captured before normalization so ReselectStation can compare old and new
        // effective roles. The frame is applied before NormalizeStationRole, so the KnownControl
        // checks in ApplyStationCoordinates see the role before ComputedControl is folded into
        // UnknownControl.
        var previousRole = station.Role;
        ApplyPendingCoordinateFrame(station);
        NormalizeStationRole(station);

        // Passes false so ReselectStation writes no role-change line of its own; the log below is
        // written on every save, whether or not the role changed.
        ReselectStation(station.Id, station.StationName, previousRole, false);
        AppendLog($"تم تغيير دور/قيد المحطة {station.StationName}. يلزم تفريغ الشبكة قبل التسوية.");
    }

    private static void ApplyPendingCoordinateFrame(GnssStation station)
    {
        // A pending Geodetic type leaves the station untouched. Any other type marks the source as
        // manual entry, records the manual coordinate type, and re-applies the station's own
        // values for that frame so the other frames are cleared.
        var frame = ToEditFrame(station.PendingManualCoordinateType);
        if (frame == StationEditCoordinateFrame.Geodetic) return;

        station.CoordinateSource = GnssCoordinateSource.ManualEntry;
        station.ManualCoordinateType = ToManualCoordinateType(frame);
        ApplyStationCoordinates(station, station, frame);
    }

    /// <summary>
    /// Unlike SaveSelectedStation, sets the role directly without applying a pending frame, and
    /// asks ReselectStation to log the change.
    /// </summary>
    private void ChangeStationRole(GnssStation station, GnssStationRole role)
    {
        var previousRole = station.Role;
        station.Role = role;
        NormalizeStationRole(station);
        ReselectStation(station.Id, station.StationName, previousRole, true);
    }

    /// <summary>
    /// ComputedControl is stored as UnknownControl, with its status text and source upgraded.
    /// KnownControl sets the known and solved flags and fixed texts, then returns. Any other role
    /// clears the known flags and derives StationType and WorkflowRole from the role and the
    /// current status text.
    /// </summary>
    private static void NormalizeStationRole(GnssStation station)
    {
        if (station.Role == GnssStationRole.ComputedControl)
        {
            station.Role = GnssStationRole.UnknownControl;
            if (!station.CoordinateStatus.Contains("مقيدة", StringComparison.OrdinalIgnoreCase) &&
                !station.CoordinateStatus.Contains("تسوية", StringComparison.OrdinalIgnoreCase))
            {
                station.CoordinateStatus = "حُسبت بالتحريك";
            }

            // Relies on enum ordering: any source at or below RtkTransformed is replaced by an
            // adjustment source, chosen by whether the status text contains the first word tested
            // above. Example: ComputedControl with an empty status and source RtkTransformed ends
            // as UnknownControl with the computed status text and source StaticAdjustment, and
            // WorkflowRole below copies that computed text.
            if (station.CoordinateSource <= GnssCoordinateSource.RtkTransformed)
            {
                station.CoordinateSource = station.CoordinateStatus.Contains("مقيدة", StringComparison.OrdinalIgnoreCase)
                    ? GnssCoordinateSource.ConstrainedAdjustment
                    : GnssCoordinateSource.StaticAdjustment;
            }
        }

        if (station.Role == GnssStationRole.KnownControl)
        {
            station.IsKnown = true;
            station.IsKnownControl = true;
            station.IsSolved = true;
            station.StationType = "معرّفة";
            station.CoordinateStatus = "مفروضة";
            station.Status = "متحقق";
            return;
        }

        // IsSolved is not reset on this path, so a station leaving KnownControl keeps whatever
        // IsSolved value it had.
        station.IsKnown = false;
        station.IsKnownControl = false;
        station.StationType = station.Role == GnssStationRole.CheckPoint ? "نقطة تحقق" : "غير معرّفة";
        station.WorkflowRole = station.Role == GnssStationRole.CheckPoint
            ? "نقطة تحقق"
            : station.CoordinateStatus.Contains("مقيدة", StringComparison.OrdinalIgnoreCase)
                ? "مقيدة"
                : station.CoordinateStatus.Contains("حُسبت بالتحريك", StringComparison.OrdinalIgnoreCase)
                    ? "حُسبت بالتحريك"
                    : "غير محددة";
        // An UnknownControl station still carrying the status text that the KnownControl branch
        // assigns gets a different status text here.
        if (station.Role == GnssStationRole.UnknownControl &&
            station.CoordinateStatus.Equals("مفروضة", StringComparison.OrdinalIgnoreCase))
        {
            station.CoordinateStatus = "بانتظار التسوية";
        }
    }

    /// <summary>
    /// Pushes view state into Project, lets stationManager update the matching project station,
    /// syncs its known values, and selects the refreshed instance. When the effective role changed
    /// and results already existed, every baseline and project result is cleared first, since they
    /// were computed under the old roles.
    /// </summary>
    private void ReselectStation(string stationId, string stationName, GnssStationRole previousRole, bool announceRoleChange)
    {
        // Runs before the results check and the lookup, so both work on the project state as
        // pushed here.
        PushStateToProject(true);
        // Captured before UpdateStation, so the decision to clear results reflects what existed
        // before this edit.
        var hadAdjustmentResults = HasAdjustmentResults(Project);
        // Id is matched first; the station name is only a fallback when no station has that Id.
        var projectStation = Project.Stations.FirstOrDefault(station => station.Id == stationId)
            ?? Project.Stations.FirstOrDefault(station => station.StationName == stationName);
        if (projectStation is not null)
        {
            stationManager.UpdateStation(Project, projectStation);
            SyncKnownCoordinates(projectStation);
        }

        // Looked up again after the update, falling back to the instance found above if neither Id
        // nor name matches now.
        var refreshedStation = Project.Stations.FirstOrDefault(station => station.Id == stationId)
            ?? Project.Stations.FirstOrDefault(station => station.StationName == stationName)
            ?? projectStation;
        // Roles are compared after ResolveEffectiveRole, so a switch between ComputedControl and
        // UnknownControl does not count as a change and does not clear results.
        var roleChanged = refreshedStation is not null &&
                          ResolveEffectiveRole(previousRole) != ResolveEffectiveRole(refreshedStation.Role);
        if (roleChanged && hadAdjustmentResults && refreshedStation is not null)
        {
            ResetAdjustmentResults(refreshedStation);
            RefreshBaselines();
        }

        if (refreshedStation is not null)
        {
            SelectStation(refreshedStation);
        }
        else
        {
            // With no matching station nothing is selected, so the lists, derived views and
            // notifications that SelectStation would have refreshed are refreshed directly.
            RefreshStations();
            RebuildDerivedViews();
            NotifyAllProperties();
            NotifyBaselineCommands();
            UpdateWorkspaceStatuses();
            RefreshQcSummary();
            RefreshLocalizedHeaders();
        }

        // Reads SelectedStation after SelectStation has run, so the log shows the role as
        // normalized.
        if (announceRoleChange && SelectedStation is not null && roleChanged)
        {
            AppendLog($"تم تغيير نوع/قيد المحطة {SelectedStation.StationName} من {previousRole} إلى {SelectedStation.Role}");
        }

        if (roleChanged && hadAdjustmentResults)
        {
            AppendLog("تم تغيير دور/قيد محطة بعد نتائج سابقة؛ أفرغت نتائج التسوية لتجنب أي تقرير أو نتائج قديمة. أعد حل الخطوط وتشغيل التسوية.");
        }
    }

    /// <summary>
    /// Treats ComputedControl as UnknownControl and leaves every other role unchanged.
    /// </summary>
    private static GnssStationRole ResolveEffectiveRole(GnssStationRole role) => role switch
    {
        GnssStationRole.ComputedControl => GnssStationRole.UnknownControl,
        _ => role
    };

    /// <summary>
    /// Returns true if any baseline has a result, an adjustment or QC summary exists, the report or
    /// control JSON path is set, or any generated artifact is listed. The other report paths
    /// cleared by ResetAdjustmentResults are not checked.
    /// </summary>
    private static bool HasAdjustmentResults(GnssProject project)
    {
        return project.Baselines.Any(b => b is not null && b.Result is not null) ||
               project.AdjustmentResult is not null ||
               project.LastQcSummary is not null ||
               !string.IsNullOrWhiteSpace(project.LastReportPath) ||
               !string.IsNullOrWhiteSpace(project.LastControlJsonPath) ||
               project.GeneratedRtklibArtifacts.Count > 0;
    }

    private void ResetAdjustmentResults(GnssStation station)
    {
        // Every baseline in the project is reset, including those not connected to this station,
        // and IsBlocked is set back to false.
        foreach (var baseline in Project.Baselines)
        {
            baseline.Result = null;
            baseline.Status = "لم تحل";
            baseline.QcStatus = "غير محسوب";
            baseline.SolutionType = "غير محدد";
            baseline.IsBlocked = false;
            baseline.BaselineLength = null;
            baseline.DeltaX = null;
            baseline.DeltaY = null;
            baseline.DeltaZ = null;
            baseline.DeltaEasting = null;
            baseline.DeltaNorthing = null;
            baseline.DeltaHeight = null;
            baseline.FixedPercentage = null;
            baseline.Rms = null;
            baseline.Ratio = null;
            baseline.SatellitesUsed = null;
            baseline.Pdop = null;
            baseline.ResidualRms = null;
            baseline.ProcessingLog = string.Empty;
            baseline.ConfigPath = string.Empty;
            baseline.LogPath = string.Empty;
            baseline.OutputPosPath = string.Empty;
            baseline.StatPath = string.Empty;
        }

        Project.AdjustmentResult = null;
        Project.LastQcSummary = null;
        Project.LastReportPath = string.Empty;
        Project.LastTextReportPath = string.Empty;
        Project.LastPdfReportPath = string.Empty;
        Project.LastBaselineCsvPath = string.Empty;
        Project.LastAdjustmentJsonPath = string.Empty;
        Project.LastNetworkPlotPngPath = string.Empty;
        Project.LastNetworkPlotPdfPath = string.Empty;
        Project.LastBaselineMapPngPath = string.Empty;
        Project.LastBaselineMapPdfPath = string.Empty;
        Project.LastErrorEllipsePngPath = string.Empty;
        Project.LastErrorEllipsePdfPath = string.Empty;
        Project.LastControlJsonPath = string.Empty;
        Project.GeneratedRtklibArtifacts.Clear();

        // A KnownControl station keeps its status. For any other role, the status is set to the
        // same text given to each baseline above. The coordinate status is set to it as well when
        // it equals the text the KnownControl branch assigns.
        if (station.Role != GnssStationRole.KnownControl)
        {
            station.Status = "لم تحل";
            if (station.CoordinateStatus.Equals("مفروضة", StringComparison.OrdinalIgnoreCase))
            {
                station.CoordinateStatus = "لم تحل";
            }
        }

        // Earlier role-change warnings are removed by substring before one is added, so repeated
        // role changes leave a single such warning.
        Project.ReportWarnings.RemoveAll(warning => warning.Contains("تغيير دور", StringComparison.OrdinalIgnoreCase) ||
                                                      warning.Contains("تفريغ الشبكة", StringComparison.OrdinalIgnoreCase));
        Project.ReportWarnings.Add("تم تغيير دور/قيد محطة بعد نتائج سابقة؛ أفرغت نتائج التسوية لتجنب أي تقرير أو نتائج قديمة. أعد حل الخطوط وتشغيل التسوية.");
        Project.ModifiedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Refreshes Stations, then selects the instance found there by Id, then by name, falling back
    /// to the given object, so the selection is the object the bound collection holds.
    /// </summary>
    public void SelectStation(GnssStation station)
    {
        station.NotifyCoordinatePropertiesChanged();
        RefreshStations();
        OnPropertyChanged(nameof(Stations));
        var canonical = Stations.FirstOrDefault(s => s.Id == station.Id)
            ?? Stations.FirstOrDefault(s => s.StationName == station.StationName)
            ?? station;
        // Assigns the backing field rather than going through the SelectedStation setter; the
        // change notification is raised explicitly below.
        selectedStation = canonical;
        canonical.NotifyCoordinatePropertiesChanged();
        OnPropertyChanged(nameof(SelectedStation));
        RefreshLocalizedHeaders();
        NotifyAllProperties();
        NotifyBaselineCommands();
        RefreshStaticResults();
        UpdateWorkspaceStatuses();
        RefreshQcSummary();
        canonical.NotifyCoordinatePropertiesChanged();
        NotifyCommandsCanExecuteChanged();
        AppendLog($"محطة مختارة: {canonical.StationName}.");
    }

    /// <summary>
    /// Runs only for a station marked known by Role or by IsKnownControl. Each known value takes
    /// the flat property, then the nested coordinate, then keeps its current value. The height also
    /// tries Elevation and OrthometricHeight: with both ellipsoid heights null and Elevation 12.5,
    /// the known height becomes 12.5.
    /// </summary>
    private static void SyncKnownCoordinates(GnssStation station)
    {
        if (station.Role != GnssStationRole.KnownControl && !station.IsKnownControl)
        {
            return;
        }

        station.KnownLatitude = station.Latitude ?? station.GeographicCoordinate.Latitude ?? station.KnownLatitude;
        station.KnownLongitude = station.Longitude ?? station.GeographicCoordinate.Longitude ?? station.KnownLongitude;
        station.KnownEllipsoidalHeight = station.EllipsoidHeight ??
                                         station.GeographicCoordinate.EllipsoidHeight ??
                                         station.Elevation ??
                                         station.OrthometricHeight ??
                                         station.KnownEllipsoidalHeight;
        station.KnownEcefX = station.EcefX ?? station.EcefCoordinate.X ?? station.KnownEcefX;
        station.KnownEcefY = station.EcefY ?? station.EcefCoordinate.Y ?? station.KnownEcefY;
        station.KnownEcefZ = station.EcefZ ?? station.EcefCoordinate.Z ?? station.KnownEcefZ;
    }

    /// <summary>
    /// Raises change notifications by name for the selected-station texts and the edit and remove
    /// flags, rebuilding the setup texts in between.
    /// </summary>
    private void RefreshLocalizedHeaders()
    {
        OnPropertyChanged("HasSelectedStation");
        OnPropertyChanged("SelectedStationTitle");
        OnPropertyChanged("SelectedStationRoleText");
        OnPropertyChanged("SelectedStationCoordinateText");
        OnPropertyChanged("SelectedStationStatusText");
        UpdateStationSetupText();
        OnPropertyChanged("CanEditSelectedStation");
        OnPropertyChanged("CanRemoveSelectedStation");
    }

    /// <summary>
    /// Checks run in order, and the first that fails sets both texts and returns. Only known
    /// control stations are checked, so any other selected station goes straight to the complete
    /// text.
    /// </summary>
    private void UpdateStationSetupText()
    {
        var station = SelectedStation;
        if (station is null)
        {
            StationSetupStatusText = "لا توجد محطة مختارة";
            StationSetupDetailText = "اختر محطة من الجدول لعرض حالة إعدادها.";
            return;
        }

        if (station.IsKnownControl && !station.HasValidCoordinate)
        {
            StationSetupStatusText = "إحداثيات المحطة المعرّفة غير صالحة";
            StationSetupDetailText = station.StationName + ": أدخل إحداثيات معروفة صالحة قبل التسوية.";
            return;
        }

        if (station.IsKnownControl && station.CoordinateSource == GnssCoordinateSource.RinexApproximate)
        {
            StationSetupStatusText = "إحداثيات تقريبية من RINEX";
            StationSetupDetailText = station.StationName + ": المحطة المعرّفة تستخدم موقعاً تقريبياً من ملف RINEX؛ أدخل الإحداثيات المعروفة.";
            return;
        }

        if (station.IsKnownControl && !station.HasValidAntennaHeight)
        {
            StationSetupStatusText = "ارتفاع الهوائي غير صالح";
            StationSetupDetailText = station.StationName + ": تحقق من ارتفاع الهوائي قبل المعالجة.";
            return;
        }

        StationSetupStatusText = "إعداد المحطة مكتمل";
        // AntennaHeight is shown with three decimals, so 1.5 appears as 1.500.
        StationSetupDetailText = $"{station.StationName} — الدور: {station.Role}، المصدر: {station.CoordinateSource}، ارتفاع الهوائي: {station.AntennaHeight:F3} م ({station.AntennaHeightType}).";
    }

    private void RemoveSelectedStationWithBaselines()
    {
        if (SelectedStation is null)
        {
            return;
        }

        // The name is captured first because SelectedStation is cleared below.
        var removedName = SelectedStation.StationName;
        // State is pushed before the removal, so the manager works on the current project, and
        // again after the selection is cleared.
        PushStateToProject(true);
        stationManager.RemoveStation(Project, SelectedStation.Id);
        RefreshStations();
        // Baselines is rebuilt from Project.Baselines, so the view holds exactly what remains
        // after the manager's removal.
        Baselines.Clear();
        foreach (var baseline in Project.Baselines)
        {
            Baselines.Add(baseline);
        }

        SelectedStation = null;
        PushStateToProject(true);
        RebuildDerivedViews();
        AppendLog($"تم حذف المحطة {removedName} وأي خطوط مرتبطة بها بعد الحفظ فقط عند الضغط على حفظ.");
    }

    private void PromoteSelectedStationToKnownControl()
    {
        if (SelectedStation is null)
        {
            return;
        }

        // Id, name and role are captured before the pending frame is applied and before promotion,
        // so ReselectStation can find the station and compare against its earlier role.
        var stationId = SelectedStation.Id;
        var stationName = SelectedStation.StationName;
        var previousRole = SelectedStation.Role;
        ApplyPendingCoordinateFrame(SelectedStation);
        PushStateToProject(true);
        // Nothing is reselected or logged when the manager reports that promotion did not happen.
        if (stationManager.PromoteToKnownControl(Project, SelectedStation))
        {
            ReselectStation(stationId, stationName, previousRole, true);
            AppendLog($"تم تحديث المحطة {stationName} من الصيغة بدون حفظ تلقائي.");
        }
    }

    private void ShowStationMap()
    {
        if (SelectedStation is null)
        {
            return;
        }

        // Switches to the first visual tab and resets the zoom; the selected station itself is not
        // changed.
        SelectedMapVisualTabIndex = 0;
        ResetMapZoom();
        AppendLog($"عرض المحطة {SelectedStation.StationName} على الخريطة.");
    }

    private void ApplySampleScenario()
    {
        // The comparison is reset before the new project is applied. A null scenario selection
        // passes a null id to the factory and shows the default-name text in both the status and
        // the log.
        ResetComparison();
        ApplyProject(optionFactory.CreateProjectForScenario(SelectedSampleScenario?.Id));
        SampleProjectStatusText = "تم تحميل المثال: " + (SelectedSampleScenario?.Name ?? "الافتراضي") + " (بيانات تجريبية للعرض فقط).";
        AppendLog("تم تحميل المثال " + (SelectedSampleScenario?.Name ?? "الافتراضي") + ".");
        RefreshQcSummary();
    }
}
