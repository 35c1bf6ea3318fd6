/*
 * Runs a weighted least-squares adjustment of GNSS baseline vectors in ECEF space. Adjust picks
 * the used stations and a reference control. It seeds approximate coordinates by chaining baseline
 * deltas, then builds normal equations with three unknowns (X, Y, Z) for each non-fixed station.
 * Solve does Gauss-Jordan elimination, and the solution is written back into the stations'
 * approximate ECEF fields, from which residuals and a unit-weight standard deviation follow. On
 * success paths the result gets geodetic and local coordinates, is copied onto the project, is
 * reprojected through CoordinateTransformer, gets error ellipses, and is compared with projected
 * coordinates captured before the adjustment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;
using GalriNor.App.Models.Gnss;

namespace BaselineProcessing;

public sealed partial class GnssNetworkAdjuster
{
    public const string NoRedundancyMessage = "Network has no redundancy. Adjustment cannot improve coordinates. Additional baseline observations are required.";
    public const string RedundantNetworkMessage = "Network has redundancy. Adjustment residuals and statistics are valid.";
    /// <summary>
    /// Added only when redundancy is positive and every usable baseline has a Float solution
    /// status; it does not stop the adjustment.
    /// </summary>
    public const string RtklibBaselineCaveat = "Network adjustment is valid, but RTKLIB baselines are Float; use with caution.";

    /// <summary>
    /// Each early return below adds a warning and a StringTable summary without setting Success.
    /// Only the zero-unknown path and the full solve set Success and write the result onto the
    /// project.
    /// </summary>
    public GnssNetworkAdjustmentResult Adjust(GnssProject project)
    {
        var result = new GnssNetworkAdjustmentResult
        {
            Mode = project.ProcessingSettings.AdjustmentMode
        };

        // Stations with Use false are left out of control selection, the equations, the residuals
        // and the result; baselines that name them are skipped later because the name lookups
        // fail.
        var stations = project.Stations.Where(a => a.Use).ToList();
        foreach (var station in stations)
        {
            // Runs before the control lookup, so IsKnownControlStation sees each station as this
            // call leaves it.
            CoordinateConverter.ApplyKnownEcefCoordinates(station);
        }
        // The first match in project order becomes the reference. It is always fixed, and its
        // position is the origin of the local east/north/up values built in AddFixedStations.
        var knownControl = stations.FirstOrDefault(IsKnownControlStation);
        if (knownControl is null)
        {
            if (project.ProcessingSettings.AdjustmentMode == GnssAdjustmentMode.ConstrainedNetwork)
            {
                result.Warnings.Add(StringTable.cwS());
                result.Summary = StringTable.cws();
                return result;
            }

            // Coordinates are seeded first so that a station can qualify through
            // IsFixedPositionStation. The added warning also means the final summary always uses
            // the with-warnings text in this case.
            if (project.ProcessingSettings.AdjustmentMode == GnssAdjustmentMode.FreeNetwork)
            {
                InitializeUnknownStationsFromBaselines(stations, project.Baselines);
                knownControl = stations.FirstOrDefault(IsFixedPositionStation);
                if (knownControl is not null)
                {
                    result.Warnings.Add($"Free Network mode: using {knownControl.StationName} as reference point (coordinates will be adjusted relative to it).");
                }
            }

            // Also reached when FreeNetwork finds no fixed-position station after seeding.
            if (knownControl is null)
            {
                result.Warnings.Add(StringTable.cwU());
                result.Summary = StringTable.cws();
                return result;
            }
        }

        // Seeding runs for every mode. In FreeNetwork without control this is a second pass with a
        // fresh initialized set, so stations are re-seeded along the same chains.
        InitializeUnknownStationsFromBaselines(stations, project.Baselines);

        // The transform runs before the snapshot so that CaptureRtklibCoordinateSnapshot records
        // projected coordinates from the pre-adjustment positions, which
        // PopulateCoordinateComparisons later compares against.
        new CoordinateTransformer().TransformProject(project);
        var rtklibCoordinateSnapshot = CaptureRtklibCoordinateSnapshot(project);
        // In ConstrainedNetwork every known-control station is fixed. In other modes only the
        // reference is fixed, and any further control stations become unknowns.
        var fixedStationNames = SelectFixedStationNames(stations, knownControl, project.ProcessingSettings.AdjustmentMode);
        var unknownStations = stations.Where(a => !fixedStationNames.Contains(a.StationName)).ToList();
        // Maps each unknown station name, ignoring case, to its block in the equations: index i
        // owns columns 3i, 3i+1 and 3i+2 for X, Y and Z. Two unknown stations whose names differ
        // only by case make ToDictionary throw.
        var unknownIndexes = unknownStations
            .Select((station, index) => new { station, index })
            .ToDictionary(a => a.station.StationName, a => a.index, StringComparer.OrdinalIgnoreCase);
        result.FixedControlCount = fixedStationNames.Count;
        result.UnknownControlCount = unknownStations.Count;
        // Counts every successful baseline, including ones whose stations are unused or absent and
        // are skipped below.
        result.BaselineCount = GetUsableBaselines(project).Count();
        // With every station fixed there is nothing to solve. No residuals or error ellipses are
        // produced, and UnitWeightStdDev stays unset.
        if (unknownStations.Count == 0)
        {
            result.Success = true;
            result.Summary = StringTable.cwu();
            AddFixedStations(result, stations, knownControl, fixedStationNames);
            ApplyAdjustedCoordinatesToProject(project, result);
            PopulateCoordinateComparisons(project, result, rtklibCoordinateSnapshot);
            return result;
        }

        // One unknown per ECEF axis per station; for example, 2 unknown stations give a 6 x 6
        // normal matrix.
        var unknownCount = unknownStations.Count * 3;
        var normal = new double[unknownCount, unknownCount];
        var rhs = new double[unknownCount];
        var observationCount = 0;

        // Each baseline gives three observation equations, one per axis: to minus from equals the
        // measured delta. An unknown "to" gets +1, an unknown "from" gets -1, and a fixed endpoint
        // moves into the constant. Example: fixed A with X = 1000, unknown B at index 0, delta X =
        // 100 gives coefficient (0, +1) and constant 1100. Then normal[0,0] += w and rhs[0] +=
        // 1100w, so X of B solves to 1100.
        foreach (var baseline in GetUsableBaselines(project))
        {
            var fromStation = stations.FirstOrDefault(a => a.StationName.Equals(baseline.FromStationName, StringComparison.OrdinalIgnoreCase));
            var toStation = stations.FirstOrDefault(a => a.StationName.Equals(baseline.ToStationName, StringComparison.OrdinalIgnoreCase));
            if (fromStation is null || toStation is null || baseline.Result is null)
            {
                continue;
            }

            double[] measuredVector = { baseline.Result.DeltaEcefX.Value, baseline.Result.DeltaEcefY.Value, baseline.Result.DeltaEcefZ.Value };
            for (var component = 0; component < 3; component++)
            {
                var coefficients = new List<(int Index, double Value)>();
                var constant = measuredVector[component];
                if (unknownIndexes.TryGetValue(toStation.StationName, out var toIndex))
                {
                    coefficients.Add((toIndex * 3 + component, 1));
                }
                else
                {
                    constant -= GetKnownComponent(toStation, component);
                }

                if (unknownIndexes.TryGetValue(fromStation.StationName, out var fromIndex))
                {
                    coefficients.Add((fromIndex * 3 + component, -1));
                }
                else
                {
                    constant += GetKnownComponent(fromStation, component);
                }

                // The same weight applies to all three axes of a baseline.
                var weight = GetBaselineWeight(baseline, project.ProcessingSettings.DefaultObservationStdMeters);
                // Adds a·aᵀ·w to the normal matrix and a·c·w to the right-hand side, the usual
                // accumulation of AᵀPA and AᵀPl for one observation row.
                foreach (var first in coefficients)
                {
                    rhs[first.Index] += first.Value * constant * weight;
                    foreach (var second in coefficients)
                    {
                        normal[first.Index, second.Index] += first.Value * second.Value * weight;
                    }
                }

                // Counted even when both ends are fixed and the row has no coefficients. Such
                // baselines raise observationCount and the degrees of freedom without changing the
                // equations.
                observationCount++;
            }
        }

        if (observationCount == 0)
        {
            result.Warnings.Add(StringTable.cwV());
            result.Summary = StringTable.cws();
            return result;
        }

        result.ObservationCount = observationCount;
        result.UnknownComponentCount = unknownCount;
        // Example: 2 unknown stations (6 unknowns) and 3 usable baselines (9 observations) give 3
        // degrees of freedom.
        result.DegreesOfFreedom = observationCount - unknownCount;
        result.Redundancy = result.DegreesOfFreedom;

        // A non-positive redundancy only adds a warning. The solve still runs, and the unit-weight
        // estimate below divides by at least 1.
        if (result.Redundancy <= 0)
        {
            result.Warnings.Add(StringTable.cwv());
        }
        else if (HasOnlyFlaggedBaselines(project))
        {
            result.Warnings.Add(RtklibBaselineCaveat);
        }

        // Returns null for a singular system, for instance when an unknown station has no usable
        // baseline and its rows and columns stay zero.
        var solution = Solve(normal, rhs);
        if (solution is null)
        {
            result.Warnings.Add(StringTable.cww());
            result.Summary = StringTable.cws();
            return result;
        }

        // Solved values overwrite the approximate ECEF fields, which GetStationCoordinates prefers
        // for stations that are not known control, so residuals and output below use them.
        // AdjustedEasting is cleared on each solved station.
        for (var index = 0; index < unknownStations.Count; index++)
        {
            var unknownStation = unknownStations[index];
            unknownStation.AdjustedEasting = null;
            unknownStation.ApproxEcefX = solution[index * 3];
            unknownStation.ApproxEcefY = solution[index * 3 + 1];
            unknownStation.ApproxEcefZ = solution[index * 3 + 2];
        }

        // Residuals are computed minus measured for every usable baseline, including ones between
        // two fixed stations; the sum of squares is unweighted.
        var edgeVtpv = 0.0;
        foreach (var baseline in GetUsableBaselines(project))
        {
            var fromStation = stations.FirstOrDefault(a => a.StationName.Equals(baseline.FromStationName, StringComparison.OrdinalIgnoreCase));
            var toStation = stations.FirstOrDefault(a => a.StationName.Equals(baseline.ToStationName, StringComparison.OrdinalIgnoreCase));
            if (fromStation is null || toStation is null || baseline.Result is null)
            {
                continue;
            }

            var fromCoordinates = GetStationCoordinates(fromStation);
            var toCoordinates = GetStationCoordinates(toStation);
            var residualX = toCoordinates.X - fromCoordinates.X - baseline.Result.DeltaEcefX.Value;
            var residualY = toCoordinates.Y - fromCoordinates.Y - baseline.Result.DeltaEcefY.Value;
            var residualZ = toCoordinates.Z - fromCoordinates.Z - baseline.Result.DeltaEcefZ.Value;
            // The 3D length of the misclosure vector; it is compared with
            // HighResidualWarningMeters to flag the baseline.
            var residualLength = Math.Sqrt(residualX * residualX + residualY * residualY + residualZ * residualZ);
            edgeVtpv += residualX * residualX + residualY * residualY + residualZ * residualZ;
            result.Residuals.Add(new GnssBaselineResidual
            {
                BaselineId = baseline.Id,
                FromStationName = baseline.FromStationName,
                ToStationName = baseline.ToStationName,
                ResidualX = residualX,
                ResidualY = residualY,
                ResidualZ = residualZ,
                ResidualLength = residualLength,
                IsWarning = residualLength > project.ProcessingSettings.HighResidualWarningMeters
            });
        }

        // Example: a squared-residual sum of 0.0009 m² with redundancy 3 gives sqrt(0.0003) ≈
        // 0.0173 m. With redundancy 0 or below, the divisor becomes 1.
        result.UnitWeightStdDev = Math.Sqrt(edgeVtpv / Math.Max(result.Redundancy, 1));
        // Adds one warning per flagged residual, built from StringTable fragments around the
        // station names and the length.
        foreach (var residual in result.Residuals.Where(a => a.IsWarning))
        {
            result.Warnings.Add(string.Concat(
                StringTable.cwX(),
                residual.FromStationName,
                StringTable.BBk(),
                residual.ToStationName,
                StringTable.bIz(),
                residual.ResidualLength.ToString(),
                StringTable.bQO()));
        }

        result.Success = true;
        // Any warning, including the FreeNetwork reference notice or the Float caveat, selects the
        // second summary text.
        result.Summary = result.Warnings.Count == 0 ? StringTable.cwY() : StringTable.cwx();

        // Order matters here. result.Stations must exist before they are copied to the project,
        // and ApplyAdjustedCoordinatesToProject replaces their Easting/Northing/Elevation. The
        // ellipse and comparison steps then read those final entries.
        AddFixedStations(result, stations, knownControl, fixedStationNames);
        ApplyAdjustedCoordinatesToProject(project, result);
        AddErrorEllipses(result);
        PopulateCoordinateComparisons(project, result, rtklibCoordinateSnapshot);
        return result;
    }

    /// <summary>
    /// Each pass sets "to" = "from" + delta for every successful baseline whose "from" station has
    /// coordinates, once per station. Known-control stations are never overwritten. The loop
    /// repeats so that later passes can reach stations that are several baselines away from control.
    /// </summary>
    private static void InitializeUnknownStationsFromBaselines(IReadOnlyList<GnssStation> stations, IReadOnlyList<GnssBaseline> baselines)
    {
        // The set is shared across passes, so each non-control station is written at most once per
        // call. Every change adds to it, so the loop ends after at most one pass more than the
        // number of stations.
        var initialized = new HashSet<GnssStation>();
        bool changed;
        do
        {
            changed = false;
            // Baselines are only followed from "from" to "to"; a station that appears only as a
            // "from" end is never seeded here.
            foreach (var baseline in baselines.Where(a => a.Result?.Success == true))
            {
                var fromStation = stations.FirstOrDefault(a => a.StationName.Equals(baseline.FromStationName, StringComparison.OrdinalIgnoreCase));
                var toStation = stations.FirstOrDefault(a => a.StationName.Equals(baseline.ToStationName, StringComparison.OrdinalIgnoreCase));
                if (fromStation is null || toStation is null || baseline.Result is null)
                {
                    continue;
                }

                // Known ECEF wins per axis; otherwise any stored approximate value counts,
                // including one written by a previous Adjust call.
                var fromCoordinates = GetApproxCoordinates(fromStation);
                if (fromCoordinates.X is null || fromCoordinates.Y is null || fromCoordinates.Z is null ||
                    baseline.Result.DeltaEcefX is null || baseline.Result.DeltaEcefY is null || baseline.Result.DeltaEcefZ is null)
                {
                    continue;
                }

                // Known control is never added to the set. A station seeded earlier in a pass can
                // act as the "from" end for later baselines in the same pass, because its values
                // are set at once.
                if (!IsKnownControl(toStation) && initialized.Add(toStation))
                {
                    toStation.ApproxEcefX = fromCoordinates.X.Value + baseline.Result.DeltaEcefX.Value;
                    toStation.ApproxEcefY = fromCoordinates.Y.Value + baseline.Result.DeltaEcefY.Value;
                    toStation.ApproxEcefZ = fromCoordinates.Z.Value + baseline.Result.DeltaEcefZ.Value;
                    changed = true;
                }
            }
        }
        while (changed);
    }

    private static IEnumerable<GnssBaseline> GetUsableBaselines(GnssProject project)
    {
        // Usable means Result is non-null and Success is true. The query is lazy and runs again on
        // each enumeration, so Adjust walks project.Baselines several times.
        return project.Baselines.Where(a => a.Result?.Success == true);
    }

    private static bool HasOnlyFlaggedBaselines(GnssProject project)
    {
        var baselines = GetUsableBaselines(project).ToList();
        // True only when at least one usable baseline exists and every one has SolutionStatus
        // "Float", ignoring case.
        return baselines.Count > 0 && baselines.All(a => a.Result?.SolutionStatus.Equals("Float", StringComparison.OrdinalIgnoreCase) ?? false);
    }

    private static double GetBaselineWeight(GnssBaseline baseline, double defaultStdMeters)
    {
        // Example: Rms 0.01 gives weight 1 / 0.0001 = 10000. With no positive Rms and a default of
        // 0, std is floored at 0.001, giving 1,000,000.
        var std = baseline.Result?.Rms is > 0 ? baseline.Result.Rms.Value : Math.Max(defaultStdMeters, 0.001);
        return 1 / (std * std);
    }

    /// <summary>
    /// Adds an entry for every station in the list, fixed or not; the status comes from membership
    /// in fixedStationNames.
    /// </summary>
    private static void AddFixedStations(
        GnssNetworkAdjustmentResult result,
        IReadOnlyList<GnssStation> stations,
        GnssStation referenceControl,
        ISet<string> fixedStationNames)
    {
        // East/north/up come from CoordinateConverter.EcefDeltaToEnu between each station and the
        // reference position. They stay local offsets around the reference until
        // ApplyAdjustedCoordinatesToProject replaces them with projected values where available.
        var referenceCoordinates = GetStationCoordinates(referenceControl);
        foreach (var station in stations)
        {
            var coordinates = GetStationCoordinates(station);
            var (latitude, longitude, ellipsoidalHeight) = CoordinateConverter.EcefToGeodetic(coordinates.X, coordinates.Y, coordinates.Z);
            var (east, north, up) = CoordinateConverter.EcefDeltaToEnu(
                coordinates.X,
                coordinates.Y,
                coordinates.Z,
                referenceCoordinates.X,
                referenceCoordinates.Y,
                referenceCoordinates.Z);

            // Every station, fixed or not, gets the network-wide UnitWeightStdDev as its standard
            // error; on the path with no unknowns that value is still unset.
            result.Stations.Add(new GnssAdjustedStation
            {
                StationName = station.StationName,
                EcefX = coordinates.X,
                EcefY = coordinates.Y,
                EcefZ = coordinates.Z,
                Latitude = latitude,
                Longitude = longitude,
                EllipsoidalHeight = ellipsoidalHeight,
                Easting = east,
                Northing = north,
                Elevation = up,
                StandardError = result.UnitWeightStdDev,
                Status = fixedStationNames.Contains(station.StationName)
                    ? StringTable.cuC()
                    : StringTable.cuD()
            });
        }
    }

    /// <summary>
    /// Works in two loops around a second CoordinateTransformer run. The first copies adjusted
    /// geodetic and local values onto the project stations. The second copies the transformer's
    /// projected coordinates back into the result entries.
    /// </summary>
    private static void ApplyAdjustedCoordinatesToProject(GnssProject project, GnssNetworkAdjustmentResult result)
    {
        foreach (var adjustedStation in result.Stations)
        {
            var station = project.Stations.FirstOrDefault(a => a.StationName.Equals(adjustedStation.StationName, StringComparison.OrdinalIgnoreCase));
            if (station is not null)
            {
                station.AdjustedLatitude = adjustedStation.Latitude;
                station.AdjustedLongitude = adjustedStation.Longitude;
                station.AdjustedEllipsoidalHeight = adjustedStation.EllipsoidalHeight;
                station.AdjustedEasting = adjustedStation.Easting;
                station.AdjustedNorthing = adjustedStation.Northing;
                station.AdjustedElevation = adjustedStation.Elevation;
                // Status texts are compared ignoring case. A fixed entry maps to one coordinate
                // status; any other entry gets the same text used for unknown stations in the
                // result.
                station.CoordinateStatus = adjustedStation.Status.Equals(StringTable.cuC(), StringComparison.OrdinalIgnoreCase)
                    ? StringTable.Wm()
                    : StringTable.cuD();
                // Fixed stations keep their existing CoordinateSource.
                if (!adjustedStation.Status.Equals(StringTable.cuC(), StringComparison.OrdinalIgnoreCase))
                {
                    station.CoordinateSource = GnssCoordinateSource.Adjusted;
                }
                // StationType depends on Role, not on whether the station was fixed in this run.
                station.StationType = station.Role switch
                {
                    GnssStationRole.KnownControl => StringTable.cwy(),
                    GnssStationRole.CheckPoint => StringTable.cwZ(),
                    _ => StringTable.cUW()
                };
                station.Status = adjustedStation.Status;
            }
        }

        // Reprojects the whole project from the values just written; the loop below reads the
        // output.
        new CoordinateTransformer().TransformProject(project);

        foreach (var adjustedStation in result.Stations)
        {
            var station = project.Stations.FirstOrDefault(a => a.StationName.Equals(adjustedStation.StationName, StringComparison.OrdinalIgnoreCase));
            if (station is null)
            {
                continue;
            }

            // Known control entered manually as projected coordinates keeps its entered easting
            // and northing instead of values derived from ECEF. Its elevation falls back through
            // Elevation, OrthometricHeight, projected elevation, KnownEllipsoidalHeight and
            // finally the adjusted ellipsoidal height.
            if (station.Role == GnssStationRole.KnownControl &&
                station.CoordinateSource == GnssCoordinateSource.ManualEntry &&
                station.ManualCoordinateType == GnssManualCoordinateType.Projected)
            {
                var easting = station.Easting ?? station.ProjectedCoordinate.Easting;
                var northing = station.Northing ?? station.ProjectedCoordinate.Northing;
                if (easting is not null && northing is not null)
                {
                    adjustedStation.Easting = easting.Value;
                    adjustedStation.Northing = northing.Value;
                    adjustedStation.Elevation = station.Elevation ?? station.OrthometricHeight ?? station.ProjectedCoordinate.Elevation ?? station.KnownEllipsoidalHeight ?? adjustedStation.EllipsoidalHeight;
                    continue;
                }
            }

            var projectedEasting = station?.ProjectedCoordinate.Easting;
            var projectedNorthing = station?.ProjectedCoordinate.Northing;
            // Without both projected values, the entry keeps the local east/north/up offsets from
            // AddFixedStations.
            if (projectedEasting is null || projectedNorthing is null)
            {
                continue;
            }

            adjustedStation.Easting = projectedEasting.Value;
            adjustedStation.Northing = projectedNorthing.Value;
            adjustedStation.Elevation = station.ProjectedCoordinate.Elevation ?? adjustedStation.EllipsoidalHeight;
        }

        // Stamps ModifiedAt in UTC each time a result is applied.
        project.AdjustmentResult = result;
        project.ModifiedAt = DateTimeOffset.UtcNow;
    }

    private static HashSet<string> SelectFixedStationNames(
        IReadOnlyList<GnssStation> knownStations,
        GnssStation primaryReferenceControl,
        GnssAdjustmentMode mode)
    {
        // Case-insensitive, so Contains matches the name lookups elsewhere, which also ignore
        // case.
        var fixedStationNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (mode == GnssAdjustmentMode.ConstrainedNetwork)
        {
            foreach (var station in knownStations.Where(IsKnownControlStation))
            {
                fixedStationNames.Add(station.StationName);
            }
        }

        // Added in every mode; outside ConstrainedNetwork it is the only fixed station.
        fixedStationNames.Add(primaryReferenceControl.StationName);

        return fixedStationNames;
    }

    private static void AddErrorEllipses(GnssNetworkAdjustmentResult result)
    {
        // A null unit-weight value counts as 0.
        var sigma = Math.Max(result.UnitWeightStdDev ?? 0, 0);
        // Sizes come from the single network sigma, not from per-station covariance, so every
        // unknown station gets the same ellipse. Example: σ = 0.0173 m gives 0.0346 m by 0.0173 m
        // with no rotation. Fixed stations get none.
        foreach (var adjustedStation in result.Stations.Where(a => !a.Status.Equals(StringTable.cuC(), StringComparison.OrdinalIgnoreCase)))
        {
            result.ErrorEllipses.Add(new GnssErrorEllipse
            {
                StationName = adjustedStation.StationName,
                SemiMajorMeters = sigma * 2,
                SemiMinorMeters = sigma,
                RotationDegrees = 0
            });
        }
    }

    private static void PopulateCoordinateComparisons(GnssProject project, GnssNetworkAdjustmentResult result, IReadOnlyDictionary<string, (double? Easting, double? Northing, double? Elevation)> rtklibCoordinateSnapshot)
    {
        // Cleared first so repeated calls do not pile up entries.
        result.CoordinateComparisons.Clear();
        foreach (var adjustedStation in result.Stations)
        {
            var station = project.Stations.FirstOrDefault(a => a.StationName.Equals(adjustedStation.StationName, StringComparison.OrdinalIgnoreCase));
            // A name missing from the snapshot leaves the tuple at its default, all null. The
            // fallbacks then read the station's current values, which by now are post-adjustment.
            rtklibCoordinateSnapshot.TryGetValue(adjustedStation.StationName, out var rtkLibCoordinates);
            var rtkLibEasting = rtkLibCoordinates.Easting ?? station?.ProjectedCoordinate.Easting ?? station?.Easting;
            var rtkLibNorthing = rtkLibCoordinates.Northing ?? station?.ProjectedCoordinate.Northing ?? station?.Northing;
            var rtkLibElevation = rtkLibCoordinates.Elevation ?? station?.ProjectedCoordinate.Elevation ?? station?.OrthometricHeight ?? station?.Elevation;
            // Deltas are adjusted minus snapshot; any missing reference value leaves that delta
            // null.
            var deltaEasting = rtkLibEasting is null ? (double?)null : adjustedStation.Easting - rtkLibEasting.Value;
            var deltaNorthing = rtkLibNorthing is null ? (double?)null : adjustedStation.Northing - rtkLibNorthing.Value;
            var deltaElevation = rtkLibElevation is null ? (double?)null : adjustedStation.Elevation - rtkLibElevation.Value;
            var horizontalError = deltaEasting is null || deltaNorthing is null
                ? (double?)null
                : Math.Sqrt(deltaEasting.Value * deltaEasting.Value + deltaNorthing.Value * deltaNorthing.Value);
            result.CoordinateComparisons.Add(new GnssCoordinateComparison
            {
                StationName = adjustedStation.StationName,
                RtklibEasting = rtkLibEasting,
                RtklibNorthing = rtkLibNorthing,
                RtklibElevation = rtkLibElevation,
                AdjustedEasting = adjustedStation.Easting,
                AdjustedNorthing = adjustedStation.Northing,
                AdjustedElevation = adjustedStation.Elevation,
                DeltaEasting = deltaEasting,
                DeltaNorthing = deltaNorthing,
                DeltaElevation = deltaElevation,
                HorizontalError = horizontalError,
                VerticalError = deltaElevation is null ? (double?)null : Math.Abs(deltaElevation.Value),
                CoordinateQuality = GetCoordinateQuality(horizontalError, deltaElevation)
            });
        }
    }

    /// <summary>
    /// Missing errors count as 0, so a station without comparison values gets the best class.
    /// Example: dE 0.01 and dN 0.02 give a horizontal error of about 0.0224 m, over the 0.02 limit;
    /// with a vertical difference up to 0.10 the station gets the middle class.
    /// </summary>
    private static string GetCoordinateQuality(double? horizontalError, double? verticalError)
    {
        var horizontal = horizontalError ?? 0;
        var vertical = Math.Abs(verticalError ?? 0);
        if (horizontal <= 0.02 && vertical <= 0.05)
        {
            return StringTable.cwz();
        }

        if (horizontal <= 0.05 && vertical <= 0.10)
        {
            return StringTable.cXA();
        }

        return StringTable.CachedString6493();
    }

    /// <summary>
    /// Each axis prefers known ECEF on its own, so one station can mix known and approximate
    /// values.
    /// </summary>
    private static (double? X, double? Y, double? Z) GetApproxCoordinates(GnssStation station)
    {
        return (
            station.KnownEcefX ?? station.ApproxEcefX,
            station.KnownEcefY ?? station.ApproxEcefY,
            station.KnownEcefZ ?? station.ApproxEcefZ);
    }

    /// <summary>
    /// Known control prefers known ECEF, and other stations prefer the approximate (solved) value.
    /// If both are missing on an axis, that axis becomes 0.
    /// </summary>
    private static (double X, double Y, double Z) GetStationCoordinates(GnssStation station)
    {
        var x = (station.IsKnownControl ? station.KnownEcefX ?? station.ApproxEcefX : station.ApproxEcefX ?? station.KnownEcefX) ?? 0;
        var y = (station.IsKnownControl ? station.KnownEcefY ?? station.ApproxEcefY : station.ApproxEcefY ?? station.KnownEcefY) ?? 0;
        var z = (station.IsKnownControl ? station.KnownEcefZ ?? station.ApproxEcefZ : station.ApproxEcefZ ?? station.KnownEcefZ) ?? 0;
        return (x, y, z);
    }

    /// <summary>
    /// Component 0 is X, 1 is Y and any other value is Z, matching the index * 3 + component layout
    /// in Adjust.
    /// </summary>
    private static double GetKnownComponent(GnssStation station, int component)
    {
        var (x, y, z) = GetStationCoordinates(station);
        return component switch
        {
            0 => x,
            1 => y,
            _ => z
        };
    }

    /// <summary>
    /// Gauss-Jordan elimination with partial pivoting, done on copies so the caller's matrix and
    /// vector stay unchanged. Each pivot row is scaled to 1 and its column is cleared in every
    /// other row, so after the last pivot b holds the solution directly.
    /// </summary>
    private static double[]? Solve(double[,] matrix, double[] vector)
    {
        var n = vector.Length;
        var a = (double[,])matrix.Clone();
        var b = vector.ToArray();
        for (var pivot = 0; pivot < n; pivot++)
        {
            var maxRow = pivot;
            for (var row = pivot + 1; row < n; row++)
            {
                if (Math.Abs(a[row, pivot]) > Math.Abs(a[maxRow, pivot]))
                {
                    maxRow = row;
                }
            }

            // The limit is absolute, not scaled to the size of the matrix entries.
            if (Math.Abs(a[maxRow, pivot]) < 1e-12)
            {
                return null;
            }

            if (maxRow != pivot)
            {
                // Columns before the pivot are already zero in both rows, so the swap starts at
                // the pivot column.
                for (var column = pivot; column < n; column++)
                {
                    (a[pivot, column], a[maxRow, column]) = (a[maxRow, column], a[pivot, column]);
                }

                (b[pivot], b[maxRow]) = (b[maxRow], b[pivot]);
            }

            var divisor = a[pivot, pivot];
            for (var column = pivot; column < n; column++)
            {
                a[pivot, column] /= divisor;
            }

            b[pivot] /= divisor;
            for (var row = 0; row < n; row++)
            {
                if (row == pivot)
                {
                    continue;
                }

                var factor = a[row, pivot];
                // Starts at the pivot column for the same reason: earlier columns are already
                // cleared.
                for (var column = pivot; column < n; column++)
                {
                    a[row, column] -= factor * a[pivot, column];
                }

                b[row] -= factor * b[pivot];
            }
        }

        return b;
    }

    /// <summary>
    /// Covers every project station, used or not, keyed ignoring case; two names that differ only
    /// by case make ToDictionary throw. Each value prefers the projected coordinate, then the
    /// station's Easting/Northing, and for height OrthometricHeight and then Elevation.
    /// </summary>
    private static Dictionary<string, (double? Easting, double? Northing, double? Elevation)> CaptureRtklibCoordinateSnapshot(GnssProject project)
    {
        return project.Stations.ToDictionary(
            a => a.StationName,
            station => (
                Easting: station.ProjectedCoordinate.Easting ?? station.Easting,
                Northing: station.ProjectedCoordinate.Northing ?? station.Northing,
                Elevation: station.ProjectedCoordinate.Elevation ?? station.OrthometricHeight ?? station.Elevation),
            StringComparer.OrdinalIgnoreCase);
    }
}
