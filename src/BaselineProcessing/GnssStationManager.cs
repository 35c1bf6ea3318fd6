/*
 * Manages a GNSS project's stations: creating, adding, updating, removing, promoting and CSV
 * import and export, while keeping each station's geographic, ECEF and projected coordinate copies
 * consistent. Most entry points pass a station through PrepareStation. It fills identity fields,
 * infers the role, picks one coordinate source to trust and derives the other representations from
 * it. UpdateProjectedCoordinates then runs the shared transformer over the whole project and
 * back-fills empty primary fields. Projected input is turned back into latitude and longitude
 * through a UTM inverse for zones 51 and 52, and local-grid values are first mapped to UTM through
 * an origin station. Many values exist in several redundant copies, and the ?? fallback chains
 * decide which copy wins when one is empty.
 */
using System.Globalization;
using System.Text;
using GalriNor.App;
using GalriNor.App.Resources;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;

namespace BaselineProcessing;

public sealed class GnssStationManager
{
    /// <summary>
    /// WGS84 semi-major axis in metres and inverse flattening, used only by UtmToWgs84.
    /// </summary>
    private const double Wgs84A = 6378137.0;
    private const double Wgs84InverseF = 298.257223563;
    /// <summary>
    /// UTM central scale factor and false easting, applied to zone 51 and zone 52 alike.
    /// </summary>
    private const double Utm51Scale = 0.9996;
    private const double Utm51E0 = 500000.0;

    /// <summary>
    /// One transformer instance is shared by every call. It does the project-wide projection pass
    /// as well as the UTM and local-grid helpers used when reversing projected input.
    /// </summary>
    private readonly CoordinateTransformer coordinateTransformer = new();

    /// <summary>
    /// Builds a station but does not add it to the project. The default name numbers from the
    /// current count, so with 4 stations it is "GNSS-005"; the "000" format only pads, so a 1000th
    /// station gives "GNSS-1000".
    /// </summary>
    public GnssStation CreateStation(GnssProject project)
    {
        GnssStation station = new()
        {
            StationName = $"GNSS-{project.Stations.Count + 1:000}",
            Role = GnssStationRole.UnknownControl,
            ControlType = GnssControlType.UserDefined,
            CoordinateSource = GnssCoordinateSource.Geographic,
            Source = AppText.ManualEntry,
            Status = AppText.NotSolved
        };

        PrepareStation(project, station);
        return station;
    }

    /// <summary>
    /// PrepareStation runs before the station is in the list, so the per-station loop in
    /// UpdateProjectedCoordinates only reaches it through the final call after Add.
    /// </summary>
    public GnssStation AddStation(GnssProject project, GnssStation station)
    {
        PrepareStation(project, station);
        project.Stations.Add(station);
        UpdateProjectedCoordinates(project);
        return station;
    }

    /// <summary>
    /// Looks up the stored entry matching the argument's Id or name and re-derives that stored
    /// entry, not the argument. Returns false when nothing matches.
    /// </summary>
    public bool UpdateStation(GnssProject project, GnssStation station)
    {
        GnssStation? existing = FindStation(project, station.Id, station.StationName);
        if (existing == null)
        {
            return false;
        }

        PrepareStation(project, existing);
        UpdateProjectedCoordinates(project);
        return true;
    }

    /// <summary>
    /// The name is passed as both id and name, so either a station Id or a station name
    /// (case-insensitive) selects the station. Baselines touching it at either end are removed by
    /// the found station's own name.
    /// </summary>
    public bool RemoveStation(GnssProject project, string stationName)
    {
        GnssStation? station = FindStation(project, stationName, stationName);
        if (station == null)
        {
            return false;
        }

        project.Stations.Remove(station);
        project.Baselines.RemoveAll(baseline =>
            baseline.FromStationName.Equals(station.StationName, StringComparison.OrdinalIgnoreCase) ||
            baseline.ToStationName.Equals(station.StationName, StringComparison.OrdinalIgnoreCase));
        project.ModifiedAt = DateTimeOffset.UtcNow;
        return true;
    }

    /// <summary>
    /// Returns false if no stored station matches by Id or name.
    /// </summary>
    public bool PromoteToKnownControl(GnssProject project, GnssStation station)
    {
        GnssStation? existing = FindStation(project, station.Id, station.StationName);
        if (existing == null)
        {
            return false;
        }

        existing.Role = GnssStationRole.KnownControl;
        existing.IsKnown = true;
        existing.IsKnownControl = true;
        existing.IsSolved = true;
        existing.StationType = AppText.StationTypeKnown;
        existing.CoordinateStatus = AppText.KnownControl;
        existing.Status = AppText.KnownControl;
        // Primary fields are filled only when empty, preferring adjusted, then geographic, then
        // known copies. This lets NormalizeRole copy them into the Known* fields during
        // PrepareStation. The role is already KnownControl at that point, so SetEcef also writes
        // the Known ECEF copies.
        existing.Latitude ??= existing.AdjustedLatitude ?? existing.GeographicCoordinate.Latitude ?? existing.KnownLatitude;
        existing.Longitude ??= existing.AdjustedLongitude ?? existing.GeographicCoordinate.Longitude ?? existing.KnownLongitude;
        existing.EllipsoidHeight ??= existing.AdjustedEllipsoidalHeight ?? existing.GeographicCoordinate.EllipsoidHeight ?? existing.KnownEllipsoidalHeight ?? existing.Elevation ?? existing.OrthometricHeight;
        existing.EcefX ??= existing.EcefCoordinate.X ?? existing.ApproxEcefX ?? existing.KnownEcefX;
        existing.EcefY ??= existing.EcefCoordinate.Y ?? existing.ApproxEcefY ?? existing.KnownEcefY;
        existing.EcefZ ??= existing.EcefCoordinate.Z ?? existing.ApproxEcefZ ?? existing.KnownEcefZ;
        existing.ModifiedDate = DateTimeOffset.UtcNow;
        // Because the role is no longer UnknownControl, NormalizeImportedManualSource returns
        // early here and does not reinterpret the station.
        PrepareStation(project, existing);
        UpdateProjectedCoordinates(project);
        return true;
    }

    /// <summary>
    /// Reads a header row and then one station per line. Rows naming an existing station (by Id or
    /// name) update it in place; other rows add a new station. Every accepted row becomes known
    /// control. Unparseable numbers become null rather than errors, and the row still counts as
    /// imported.
    /// </summary>
    public GnssStationCsvImportResult ImportStationsCsv(GnssProject project, string csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
        {
            // On early failures the format slot holds Projected only because the result needs a
            // value; the count is 0 and the error list explains why.
            return new GnssStationCsvImportResult(0, GnssStationCsvFormat.Projected, new[] { AppText.CsvEmpty });
        }

        List<string> errors = new();
        // Splitting on CR and LF with empty entries removed also drops blank lines between rows.
        string[] lines = csv.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToArray();

        if (lines.Length == 0)
        {
            return new GnssStationCsvImportResult(0, GnssStationCsvFormat.Projected, new[] { AppText.CsvEmpty });
        }

        string[] headers = SplitCsv(lines[0]);
        // FindHeader returns the leftmost column matching any of the names, not the first name in
        // the list. So which height column wins depends on the column order in the file.
        int nameIndex = FindHeader(headers, AppText.WorkbookPointName, AppText.StationName, "Name");
        int lonIndex = FindHeader(headers, AppText.KnownLongitude, AppText.LongitudeLabel, AppText.CsvLongitudeShort);
        int latIndex = FindHeader(headers, AppText.KnownLatitude, AppText.LatitudeLabel);
        int eastingIndex = FindHeader(headers, AppText.Easting, AppText.CsvEasting, "E");
        int northingIndex = FindHeader(headers, AppText.Northing, AppText.CsvNorthing, "N");
        int heightIndex = FindHeader(headers, AppText.KnownEllipsoidalHeight, AppText.Elevation, AppText.OrthometricHeight, AppText.ColumnEllipsoidalHeight, AppText.ColumnH);
        // When both latitude/longitude and easting/northing columns exist, the geographic format
        // is used for every row.
        bool geographicFormat = latIndex >= 0 && lonIndex >= 0;
        bool projectedFormat = eastingIndex >= 0 && northingIndex >= 0;

        if (nameIndex < 0 || (!geographicFormat && !projectedFormat))
        {
            return new GnssStationCsvImportResult(0, GnssStationCsvFormat.Projected, new[] { AppText.CsvHeaderRequired });
        }

        int imported = 0;
        for (int row = 1; row < lines.Length; row++)
        {
            string[] fields = SplitCsv(lines[row]);
            // A row whose name field is blank or missing is reported and skipped. The reported
            // number is row + 1, so the first data row is reported as 2.
            string name = GetField(fields, nameIndex);
            if (string.IsNullOrWhiteSpace(name))
            {
                errors.Add(string.Format(CultureInfo.CurrentCulture, AppText.CsvInvalidRowTemplate, row + 1));
                continue;
            }

            GnssStation station = FindStation(project, name, name) ?? new GnssStation();
            bool isNew = !project.Stations.Contains(station);
            station.StationName = name.Trim();
            station.Role = GnssStationRole.KnownControl;
            station.ControlType = GnssControlType.UserDefined;
            station.CoordinateSource = GnssCoordinateSource.ImportedCsv;
            station.Source = AppText.ImportedControl;
            station.Status = AppText.KnownControl;

            // Clearing the projected values matters. ResolveCoordinateSource sends an ImportedCsv
            // station to the projected path whenever an easting is present, so an earlier easting
            // would otherwise override the new latitude and longitude.
            if (geographicFormat)
            {
                station.Latitude = ParseDouble(GetField(fields, latIndex));
                station.Longitude = ParseDouble(GetField(fields, lonIndex));
                // heightIndex is -1 when no height column exists, and GetField then returns empty,
                // so the height becomes null. ComputeFromGeographic later falls back through the
                // other heights to 0.
                station.EllipsoidHeight = ParseDouble(GetField(fields, heightIndex));
                station.Easting = null;
                station.Northing = null;
                station.ProjectedCoordinate.Easting = null;
                station.ProjectedCoordinate.Northing = null;
            }
            else
            {
                // Latitude and longitude are left as they were. A parsed easting still makes
                // ResolveCoordinateSource choose the projected path, but if easting fails to parse
                // it falls back to geographic and uses those older values.
                station.Easting = ParseDouble(GetField(fields, eastingIndex));
                station.Northing = ParseDouble(GetField(fields, northingIndex));
                station.Elevation = ParseDouble(GetField(fields, heightIndex));
                station.OrthometricHeight = station.Elevation;
            }

            // The station is added before PrepareStation, so the project-wide passes inside
            // PrepareStation already include it.
            if (isNew)
            {
                project.Stations.Add(station);
            }

            PrepareStation(project, station);
            imported++;
        }

        UpdateProjectedCoordinates(project);
        return new GnssStationCsvImportResult(imported, geographicFormat ? GnssStationCsvFormat.Geographic : GnssStationCsvFormat.Projected, errors);
    }

    /// <summary>
    /// Projected coordinates are refreshed first so the projected export reflects current
    /// geographic values. Rows are sorted by name without case. Role and ControlType are written as
    /// their enum names, unescaped, and missing numbers become empty fields.
    /// </summary>
    public string ExportStationsCsv(GnssProject project, GnssStationCsvFormat format)
    {
        UpdateProjectedCoordinates(project);
        StringBuilder builder = new();
        if (format == GnssStationCsvFormat.Geographic)
        {
            builder.AppendLine(AppText.CsvStationGeographicHeader);
            foreach (GnssStation station in project.Stations.OrderBy(item => item.StationName, StringComparer.OrdinalIgnoreCase))
            {
                // Latitude prefers the primary field and falls back to the geographic, known and
                // then adjusted copies. Height can fall back to Elevation or OrthometricHeight
                // when no ellipsoidal value exists.
                builder.AppendLine(string.Join(',',
                    EscapeCsv(station.StationName),
                    FormatDouble(station.Latitude ?? station.GeographicCoordinate.Latitude ?? station.KnownLatitude ?? station.AdjustedLatitude),
                    FormatDouble(station.Longitude ?? station.GeographicCoordinate.Longitude ?? station.KnownLongitude ?? station.AdjustedLongitude),
                    FormatDouble(station.EllipsoidHeight ?? station.GeographicCoordinate.EllipsoidHeight ?? station.Elevation ?? station.OrthometricHeight),
                    station.Role,
                    station.ControlType,
                    EscapeCsv(station.Status)));
            }
        }
        else
        {
            builder.AppendLine(AppText.CsvStationProjectedHeader);
            foreach (GnssStation station in project.Stations.OrderBy(item => item.StationName, StringComparer.OrdinalIgnoreCase))
            {
                builder.AppendLine(string.Join(',',
                    EscapeCsv(station.StationName),
                    FormatDouble(station.Easting ?? station.ProjectedCoordinate.Easting),
                    FormatDouble(station.Northing ?? station.ProjectedCoordinate.Northing),
                    FormatDouble(station.Elevation ?? station.ProjectedCoordinate.Elevation ?? station.OrthometricHeight),
                    station.Role,
                    station.ControlType,
                    EscapeCsv(station.Status)));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Runs the transformer over the whole project first, then per station copies projected results
    /// into primary fields, fills remaining empty primaries and re-derives the role flags. Here the
    /// pending manual type is cleared inside the edit scope; PrepareStation clears it after the
    /// scope.
    /// </summary>
    private void UpdateProjectedCoordinates(GnssProject project)
    {
        coordinateTransformer.TransformProject(project);
        foreach (GnssStation station in project.Stations)
        {
            using (station.BeginCoordinateEdit())
            {
                SyncManualProjectedCoordinates(station);
                SynchronizePrimaryCoordinates(station);
                NormalizeRole(station);
                station.ClearPendingManualCoordinateType();
            }
        }

        project.ModifiedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Every station is prepared before the single project-wide pass at the end.
    /// </summary>
    public void PrepareAllStations(GnssProject project)
    {
        foreach (GnssStation station in project.Stations)
        {
            PrepareStation(project, station);
        }

        UpdateProjectedCoordinates(project);
    }

    /// <summary>
    /// Ensures an Id (a 32-hex GUID with no dashes), a creation date and a name, then derives
    /// coordinates inside a coordinate-edit scope. The order inside the scope matters:
    /// NormalizeImportedManualSource may set the role to KnownControl, and SetEcef reads the role
    /// to decide whether to write the Known or the Approx ECEF copy.
    /// </summary>
    public void PrepareStation(GnssProject project, GnssStation station)
    {
        if (string.IsNullOrWhiteSpace(station.Id))
        {
            station.Id = Guid.NewGuid().ToString("n");
        }

        if (station.CreatedDate == default)
        {
            station.CreatedDate = DateTimeOffset.UtcNow;
        }

        if (string.IsNullOrWhiteSpace(station.StationName))
        {
            station.StationName = $"GNSS-{project.Stations.Count + 1:000}";
        }

        using (station.BeginCoordinateEdit())
        {
            NormalizeImportedManualSource(station);
            ComputeCoordinates(project, station);
            NormalizeRole(station);
        }

        station.ModifiedDate = DateTimeOffset.UtcNow;
        station.ClearPendingManualCoordinateType();
    }

    /// <summary>
    /// Exactly one representation is treated as authoritative. The others are recomputed from it,
    /// so whatever ResolveCoordinateSource returns decides which user edits survive.
    /// </summary>
    private void ComputeCoordinates(GnssProject project, GnssStation station)
    {
        GnssCoordinateSource requestedSource = ResolveCoordinateSource(station);
        switch (requestedSource)
        {
            case GnssCoordinateSource.Ecef:
                ComputeFromEcef(project, station);
                break;
            case GnssCoordinateSource.Projected:
            case GnssCoordinateSource.LocalGrid:
                ComputeFromProjected(project, station);
                break;
            default:
                ComputeFromGeographic(project, station);
                break;
        }
    }

    /// <summary>
    /// Returns without touching anything if latitude or longitude is missing from every copy.
    /// Height falls back through ellipsoidal, known, adjusted, elevation and orthometric values,
    /// and to 0 when all of them are null.
    /// </summary>
    private void ComputeFromGeographic(GnssProject project, GnssStation station)
    {
        double? latitude = station.Latitude ?? station.GeographicCoordinate.Latitude ?? station.KnownLatitude ?? station.AdjustedLatitude;
        double? longitude = station.Longitude ?? station.GeographicCoordinate.Longitude ?? station.KnownLongitude ?? station.AdjustedLongitude;
        double height = station.EllipsoidHeight ?? station.GeographicCoordinate.EllipsoidHeight ?? station.KnownEllipsoidalHeight ?? station.AdjustedEllipsoidalHeight ?? station.Elevation ?? station.OrthometricHeight ?? 0.0;
        if (latitude == null || longitude == null)
        {
            return;
        }

        double lat = latitude.Value;
        double lon = longitude.Value;
        station.Latitude = lat;
        station.Longitude = lon;
        station.EllipsoidHeight = height;
        station.GeographicCoordinate.Latitude = lat;
        station.GeographicCoordinate.Longitude = lon;
        station.GeographicCoordinate.EllipsoidHeight = height;
        (double x, double y, double z) = CoordinateConverter.GeodeticToEcef(lat, lon, height);
        SetEcef(station, x, y, z);
        // This is a whole-project transformer pass, not only this station. The sync afterwards
        // copies its projected result into the station's primary easting, northing and elevation.
        UpdateProjectedCoordinates(project);
        SyncManualProjectedCoordinates(station);
    }

    /// <summary>
    /// The inverse of the geographic path. It needs all three ECEF components from some copy,
    /// preferring primary, then EcefCoordinate, known and approximate values, and does nothing
    /// otherwise.
    /// </summary>
    private void ComputeFromEcef(GnssProject project, GnssStation station)
    {
        double? x = station.EcefX ?? station.EcefCoordinate.X ?? station.KnownEcefX ?? station.ApproxEcefX;
        double? y = station.EcefY ?? station.EcefCoordinate.Y ?? station.KnownEcefY ?? station.ApproxEcefY;
        double? z = station.EcefZ ?? station.EcefCoordinate.Z ?? station.KnownEcefZ ?? station.ApproxEcefZ;
        if (x == null || y == null || z == null)
        {
            return;
        }

        SetEcef(station, x.Value, y.Value, z.Value);
        (double latitude, double longitude, double height) = CoordinateConverter.EcefToGeodetic(x.Value, y.Value, z.Value);
        station.Latitude = latitude;
        station.Longitude = longitude;
        station.EllipsoidHeight = height;
        station.GeographicCoordinate.Latitude = latitude;
        station.GeographicCoordinate.Longitude = longitude;
        station.GeographicCoordinate.EllipsoidHeight = height;
        UpdateProjectedCoordinates(project);
        SyncManualProjectedCoordinates(station);
    }

    /// <summary>
    /// The height is written to Elevation, OrthometricHeight and the projected copy. If the grid
    /// cannot be reversed, because of an unsupported CRS or a missing local-grid origin, the
    /// geographic and ECEF values are left as they were.
    /// </summary>
    private void ComputeFromProjected(GnssProject project, GnssStation station)
    {
        double? easting = station.Easting ?? station.ProjectedCoordinate.Easting;
        double? northing = station.Northing ?? station.ProjectedCoordinate.Northing;
        double height = station.Elevation ?? station.OrthometricHeight ?? station.ProjectedCoordinate.Elevation ?? 0.0;
        if (easting == null || northing == null)
        {
            return;
        }

        station.Easting = easting.Value;
        station.Northing = northing.Value;
        station.Elevation = height;
        station.OrthometricHeight = height;
        station.ProjectedCoordinate.Easting = easting.Value;
        station.ProjectedCoordinate.Northing = northing.Value;
        station.ProjectedCoordinate.Elevation = height;

        // The projected height is passed through TryProjectedToGeographic unchanged and comes back
        // as ellipsoidHeight.
        if (TryProjectedToGeographic(project, station, easting.Value, northing.Value, height, out double latitude, out double longitude, out double ellipsoidHeight))
        {
            station.Latitude = latitude;
            station.Longitude = longitude;
            station.EllipsoidHeight = ellipsoidHeight;
            station.GeographicCoordinate.Latitude = latitude;
            station.GeographicCoordinate.Longitude = longitude;
            station.GeographicCoordinate.EllipsoidHeight = ellipsoidHeight;
            (double x, double y, double z) = CoordinateConverter.GeodeticToEcef(latitude, longitude, ellipsoidHeight);
            SetEcef(station, x, y, z);
            UpdateProjectedCoordinates(project);
        }
    }

    /// <summary>
    /// Chooses the local-grid path when the project CRS is local ENU or the station itself is
    /// LocalGrid. Otherwise it needs the project CRS to be one of the four zone 51/52 north/south
    /// UTM systems, and returns false for any other CRS.
    /// </summary>
    private bool TryProjectedToGeographic(GnssProject project, GnssStation station, double easting, double northing, double height, out double latitude, out double longitude, out double ellipsoidHeight)
    {
        ellipsoidHeight = height;
        latitude = 0.0;
        longitude = 0.0;
        string crsId = project.CoordinateMetadata.CrsId;
        if (crsId.Equals(AppText.CoordinateSystemLocalEnu, StringComparison.OrdinalIgnoreCase) ||
            station.CoordinateSource == GnssCoordinateSource.LocalGrid)
        {
            // On success easting and northing are overwritten with the UTM values produced from
            // the local grid.
            if (!TryConvertLocalGridToEcef(project, easting, northing, out easting, out northing))
            {
                return false;
            }

            // A local grid value has by now been turned into UTM easting and northing, and the
            // code then reads them as north in the same zone the origin was projected into.
            crsId = LocalGridOriginZone(project) == 52 ? AppText.CoordinateSystemUtmWgs84Zone52N : AppText.CoordinateSystemUtmWgs84Zone51N;
        }

        int? zone = crsId switch
        {
            AppText.CoordinateSystemUtmWgs84Zone51N => 51,
            AppText.CoordinateSystemUtmWgs84Zone51S => 51,
            AppText.CoordinateSystemUtmWgs84Zone52N => 52,
            AppText.CoordinateSystemUtmWgs84Zone52S => 52,
            _ => null
        };

        if (zone == null)
        {
            return false;
        }

        // Southern-zone northings carry a 10,000,000 m false northing, which is removed here. For
        // example, 8,500,000 in zone 51S becomes −1,500,000 before the inverse.
        if (crsId == AppText.CoordinateSystemUtmWgs84Zone51S || crsId == AppText.CoordinateSystemUtmWgs84Zone52S)
        {
            northing -= 10000000.0;
        }

        (latitude, longitude) = UtmToWgs84(easting, northing, zone.Value);
        return true;
    }

    /// <summary>
    /// Needs an origin station with the configured name and a geographic latitude and longitude. It
    /// projects that origin to UTM, with a missing height taken as 0, and maps the local easting
    /// and northing through the transformer's local-grid conversion relative to it.
    /// </summary>
    private bool TryConvertLocalGridToEcef(GnssProject project, double easting, double northing, out double referenceEasting, out double referenceNorthing)
    {
        referenceEasting = easting;
        referenceNorthing = northing;
        GnssLocalGridSettings settings = project.CoordinateMetadata.LocalGrid;
        GnssStation? origin = project.Stations.FirstOrDefault(station =>
            station.StationName.Equals(settings.OriginStationName, StringComparison.OrdinalIgnoreCase) &&
            station.GeographicCoordinate.Latitude.HasValue &&
            station.GeographicCoordinate.Longitude.HasValue);
        if (origin == null)
        {
            return false;
        }

        // The zone is chosen by the origin longitude: 125.9 gives 51 and 126.0 gives 52.
        // LocalGridOriginZone repeats this boundary, and the two must stay in step.
        int zone = origin.GeographicCoordinate.Longitude.Value < 126 ? 51 : 52;
        (double originEasting, double originNorthing, _) = coordinateTransformer.ProjectToUtm(origin.GeographicCoordinate.Latitude.Value, origin.GeographicCoordinate.Longitude.Value, origin.GeographicCoordinate.EllipsoidHeight.GetValueOrDefault(), zone);
        (referenceEasting, referenceNorthing) = coordinateTransformer.FromLocalGridCoordinates(easting, northing, originEasting, originNorthing, settings);
        return true;
    }

    /// <summary>
    /// Looks the origin up again with the same filter. It returns 51 when no origin is found,
    /// although the local path only gets here after TryConvertLocalGridToEcef found one.
    /// </summary>
    private static int LocalGridOriginZone(GnssProject project)
    {
        GnssLocalGridSettings settings = project.CoordinateMetadata.LocalGrid;
        GnssStation? origin = project.Stations.FirstOrDefault(station =>
            station.StationName.Equals(settings.OriginStationName, StringComparison.OrdinalIgnoreCase) &&
            station.GeographicCoordinate.Latitude.HasValue &&
            station.GeographicCoordinate.Longitude.HasValue);
        return origin != null && origin.GeographicCoordinate.Longitude!.Value >= 126 ? 52 : 51;
    }

    /// <summary>
    /// Inverse transverse Mercator on WGS84, returning degrees. The central meridian is zone * 6 −
    /// 183, so 123° for zone 51 and 129° for zone 52.
    /// </summary>
    private static (double Latitude, double Longitude) UtmToWgs84(double easting, double northing, int zone)
    {
        double flattening = 1.0 / Wgs84InverseF;
        double eccSquared = flattening * (2 - flattening);
        double eccPrimeSquared = eccSquared / (1 - eccSquared);
        double e1 = (1 - Math.Sqrt(1 - eccSquared)) / (1 + Math.Sqrt(1 - eccSquared));
        // With easting 500,000 the offset x is 0, so k is 0. The latitude is then the footprint
        // latitude and the longitude is exactly the central meridian.
        double x = easting - Utm51E0;
        double mu = northing / Utm51Scale / (Wgs84A * (1 - eccSquared / 4 - 3 * Math.Pow(eccSquared, 2) / 64 - 5 * Math.Pow(eccSquared, 3) / 256));

        // The footprint latitude is found by the standard series in e1 up to sin(8·mu); mu is the
        // northing scaled by 0.9996 and divided by the meridian-arc factor. Northing is used as
        // given; any southern-hemisphere false northing has already been removed by the caller.
        double footprintLatitude = mu + (3 * e1 / 2 - 27 * Math.Pow(e1, 3) / 32) * Math.Sin(2 * mu) +
                                   (21 * e1 * e1 / 16 - 55 * Math.Pow(e1, 4) / 32) * Math.Sin(4 * mu) +
                                   151 * Math.Pow(e1, 3) / 96 * Math.Sin(6 * mu) +
                                   1097 * Math.Pow(e1, 4) / 512 * Math.Sin(8 * mu);
        double s = Math.Sin(footprintLatitude);
        double c = Math.Cos(footprintLatitude);
        double t = Math.Tan(footprintLatitude);
        // N is the prime-vertical and M the meridian radius of curvature at the footprint
        // latitude. They scale the series corrections below.
        double N = Wgs84A / Math.Sqrt(1 - eccSquared * s * s);
        double M = Wgs84A * (1 - eccSquared) / Math.Pow(1 - eccSquared * s * s, 1.5);
        double t2 = t * t;
        double eta = eccPrimeSquared * c * c;
        // k is the distance from the central meridian in units of the scaled prime-vertical
        // radius; the latitude and longitude corrections are power series in it.
        double k = x / (N * Utm51Scale);

        double latitude = footprintLatitude - N * t / M *
                          (k * k / 2
                           - (5 + 3 * t2 + 10 * eta - 4 * eta * eta - 9 * eccPrimeSquared) * Math.Pow(k, 4) / 24
                           + (61 + 90 * t2 + 298 * eta + 45 * t2 * t2 - 252 * eccPrimeSquared - 3 * eta * eta) * Math.Pow(k, 6) / 720);
        double longitude = deg2rad(zone * 6 - 183) +
                           (k - (1 + 2 * t2 + eta) * Math.Pow(k, 3) / 6 + (5 - 2 * eta + 28 * t2 - 3 * eta * eta + 8 * eccPrimeSquared + 24 * t2 * t2) * Math.Pow(k, 5) / 120) / c;
        return (rad2deg(latitude), rad2deg(longitude));
    }

    /// <summary>
    /// Only copies values that exist, so a missing projected value never clears a primary field.
    /// Elevation feeds both height fields.
    /// </summary>
    private static void SyncManualProjectedCoordinates(GnssStation station)
    {
        if (station.ProjectedCoordinate.Easting.HasValue)
        {
            station.Easting = station.ProjectedCoordinate.Easting;
        }

        if (station.ProjectedCoordinate.Northing.HasValue)
        {
            station.Northing = station.ProjectedCoordinate.Northing;
        }

        if (station.ProjectedCoordinate.Elevation.HasValue)
        {
            station.Elevation = station.ProjectedCoordinate.Elevation;
            station.OrthometricHeight = station.ProjectedCoordinate.Elevation;
        }
    }

    /// <summary>
    /// Fills only empty primary fields and never overwrites. Approximate ECEF is used only for
    /// sources that come from computation or ECEF input, so imported or manual stations never gain
    /// ECEF from Approx* values here.
    /// </summary>
    private static void SynchronizePrimaryCoordinates(GnssStation station)
    {
        station.Latitude ??= station.GeographicCoordinate.Latitude ?? station.KnownLatitude ?? station.AdjustedLatitude;
        station.Longitude ??= station.GeographicCoordinate.Longitude ?? station.KnownLongitude ?? station.AdjustedLongitude;
        station.EllipsoidHeight ??= station.GeographicCoordinate.EllipsoidHeight ?? station.KnownEllipsoidalHeight ?? station.AdjustedEllipsoidalHeight ?? station.Elevation ?? station.OrthometricHeight;

        station.EcefX ??= station.EcefCoordinate.X ?? station.KnownEcefX;
        station.EcefY ??= station.EcefCoordinate.Y ?? station.KnownEcefY;
        station.EcefZ ??= station.EcefCoordinate.Z ?? station.KnownEcefZ;

        if (UsesApproximateEcef(station))
        {
            station.EcefX ??= station.ApproxEcefX;
            station.EcefY ??= station.ApproxEcefY;
            station.EcefZ ??= station.ApproxEcefZ;
        }
    }

    private static bool UsesApproximateEcef(GnssStation station)
    {
        return station.CoordinateSource == GnssCoordinateSource.Ecef ||
               station.CoordinateSource == GnssCoordinateSource.RinexApproximate ||
               station.CoordinateSource == GnssCoordinateSource.ComputedByRTKLIB ||
               station.CoordinateSource == GnssCoordinateSource.Adjusted;
    }

    /// <summary>
    /// A manual entry follows its manual coordinate type, and a missing type is guessed from which
    /// fields hold values. For other sources the order of cases matters: published CORS prefers a
    /// non-approximate ECEF over an easting. Computed, RINEX and adjusted sources without any ECEF
    /// copy fall through to geographic.
    /// </summary>
    private static GnssCoordinateSource ResolveCoordinateSource(GnssStation station)
    {
        if (station.CoordinateSource == GnssCoordinateSource.ManualEntry)
        {
            return station.ManualCoordinateType switch
            {
                GnssManualCoordinateType.Ecef => GnssCoordinateSource.Ecef,
                GnssManualCoordinateType.Projected => GnssCoordinateSource.Projected,
                GnssManualCoordinateType.Geographic => GnssCoordinateSource.Geographic,
                _ => ResolveManualCoordinateDefault(station)
            };
        }

        return station.CoordinateSource switch
        {
            GnssCoordinateSource.Ecef => GnssCoordinateSource.Ecef,
            GnssCoordinateSource.RinexApproximate or GnssCoordinateSource.ComputedByRTKLIB or GnssCoordinateSource.Adjusted
                when station.EcefX != null || station.EcefCoordinate.X != null || station.KnownEcefX != null || station.ApproxEcefX != null => GnssCoordinateSource.Ecef,
            GnssCoordinateSource.Projected or GnssCoordinateSource.LocalGrid => GnssCoordinateSource.Projected,
            GnssCoordinateSource.ImportedCsv or GnssCoordinateSource.SeltaNoPoint
                when station.Easting != null || station.ProjectedCoordinate.Easting != null => GnssCoordinateSource.Projected,
            GnssCoordinateSource.PublishedCors
                when station.EcefX != null || station.EcefCoordinate.X != null || station.KnownEcefX != null => GnssCoordinateSource.Ecef,
            GnssCoordinateSource.PublishedCors when station.Easting != null || station.ProjectedCoordinate.Easting != null => GnssCoordinateSource.Projected,
            _ => GnssCoordinateSource.Geographic
        };
    }

    /// <summary>
    /// An easting is checked before ECEF, so a manual station holding both is treated as projected.
    /// </summary>
    private static GnssCoordinateSource ResolveManualCoordinateDefault(GnssStation station)
    {
        if (station.Easting != null || station.ProjectedCoordinate.Easting != null)
        {
            return GnssCoordinateSource.Projected;
        }

        if (station.EcefX != null || station.EcefCoordinate.X != null || station.KnownEcefX != null)
        {
            return GnssCoordinateSource.Ecef;
        }

        return GnssCoordinateSource.Geographic;
    }

    /// <summary>
    /// Writes all three ECEF copies. Whether the Known or the Approx set also receives them depends
    /// on the current role or the IsKnownControl flag.
    /// </summary>
    private static void SetEcef(GnssStation station, double x, double y, double z)
    {
        station.EcefX = x;
        station.EcefY = y;
        station.EcefZ = z;
        station.EcefCoordinate.X = x;
        station.EcefCoordinate.Y = y;
        station.EcefCoordinate.Z = z;
        if (station.Role == GnssStationRole.KnownControl || station.IsKnownControl)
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
    }

    /// <summary>
    /// ComputedControl is folded into UnknownControl. Its status becomes Solved unless it is
    /// already adjusted or preliminary, and a user-entered source is rewritten to Adjusted or
    /// ComputedByRTKLIB. The boolean flags, StationType, WorkflowRole and CoordinateStatus are then
    /// all derived from the role.
    /// </summary>
    private static void NormalizeRole(GnssStation station)
    {
        if (station.Role == GnssStationRole.ComputedControl)
        {
            station.Role = GnssStationRole.UnknownControl;
            if (!IsAdjusted(station) && !IsPreliminary(station))
            {
                station.CoordinateStatus = AppText.Solved;
            }

            if (station.CoordinateSource is GnssCoordinateSource.ManualEntry or GnssCoordinateSource.Ecef or GnssCoordinateSource.Projected or GnssCoordinateSource.LocalGrid or GnssCoordinateSource.Geographic)
            {
                station.CoordinateSource = IsAdjusted(station) ? GnssCoordinateSource.Adjusted : GnssCoordinateSource.ComputedByRTKLIB;
            }
        }

        station.IsKnown = station.Role == GnssStationRole.KnownControl;
        station.IsKnownControl = station.IsKnown;
        // IsSolved is never cleared here; once true it stays true.
        station.IsSolved = station.IsSolved || IsComputed(station) || IsAdjusted(station);
        station.StationType = station.Role switch
        {
            GnssStationRole.KnownControl => AppText.StationTypeKnown,
            GnssStationRole.CheckPoint => AppText.StationTypeCheckpoint,
            _ => AppText.UnknownControlSource
        };
        station.WorkflowRole = station.Role switch
        {
            GnssStationRole.KnownControl => AppText.WorkflowKnown,
            GnssStationRole.CheckPoint => AppText.WorkflowCheckPoint,
            _ => IsAdjusted(station) ? AppText.Adjusted : IsComputed(station) ? AppText.Solved : AppText.Measured
        };
        // For non-control roles a blank status, or one still reading known control (as after a
        // demotion), becomes preliminary; any other status such as Solved is kept.
        station.CoordinateStatus = station.Role switch
        {
            GnssStationRole.KnownControl => AppText.KnownControl,
            GnssStationRole.CheckPoint => AppText.WorkflowCheckPoint,
            _ => string.IsNullOrWhiteSpace(station.CoordinateStatus) || station.CoordinateStatus.Equals(AppText.KnownControl, StringComparison.OrdinalIgnoreCase) ? AppText.PreliminaryCoordinate : station.CoordinateStatus
        };

        if (station.Latitude.HasValue && station.Longitude.HasValue)
        {
            double latitude = station.Latitude.Value;
            double longitude = station.Longitude.Value;
            // Known control overwrites its Known* values every time, while other roles only fill
            // empty Adjusted* values, so an earlier adjusted result is kept.
            if (station.Role == GnssStationRole.KnownControl)
            {
                station.KnownLatitude = latitude;
                station.KnownLongitude = longitude;
                station.KnownEllipsoidalHeight = station.EllipsoidHeight ?? station.Elevation ?? station.OrthometricHeight;
            }
            else
            {
                station.AdjustedLatitude ??= latitude;
                station.AdjustedLongitude ??= longitude;
                station.AdjustedEllipsoidalHeight ??= station.EllipsoidHeight ?? station.Elevation ?? station.OrthometricHeight;
            }
        }
    }

    /// <summary>
    /// Only applies to UnknownControl stations. It infers the role from flags and StationType text;
    /// known is checked before checkpoint, and adjusted before solved. A ManualEntry source is kept
    /// so its manual coordinate type still governs ResolveCoordinateSource.
    /// </summary>
    private static void NormalizeImportedManualSource(GnssStation station)
    {
        if (station.Role != GnssStationRole.UnknownControl)
        {
            return;
        }

        if (station.IsKnownControl || station.IsKnown || station.StationType.Equals(AppText.StationTypeKnown, StringComparison.OrdinalIgnoreCase) || station.StationType.StartsWith(AppText.StationTypeImported, StringComparison.OrdinalIgnoreCase))
        {
            station.Role = GnssStationRole.KnownControl;
            return;
        }

        if (station.StationType.Contains(AppText.WorkflowCheckPoint, StringComparison.OrdinalIgnoreCase))
        {
            station.Role = GnssStationRole.CheckPoint;
            return;
        }

        if (station.CoordinateStatus.Contains(AppText.Adjusted, StringComparison.OrdinalIgnoreCase))
        {
            station.CoordinateSource = station.CoordinateSource == GnssCoordinateSource.ManualEntry ? station.CoordinateSource : GnssCoordinateSource.Adjusted;
            return;
        }

        if (station.CoordinateStatus.Contains(AppText.Solved, StringComparison.OrdinalIgnoreCase) || station.IsSolved)
        {
            station.CoordinateSource = station.CoordinateSource == GnssCoordinateSource.ManualEntry ? station.CoordinateSource : GnssCoordinateSource.ComputedByRTKLIB;
        }
    }

    /// <summary>
    /// Case-insensitive substring tests over both status fields, plus the source enum.
    /// </summary>
    private static bool IsComputed(GnssStation station)
    {
        return station.CoordinateStatus.Contains(AppText.Solved, StringComparison.OrdinalIgnoreCase) ||
               station.Status.Contains(AppText.Solved, StringComparison.OrdinalIgnoreCase) ||
               station.CoordinateSource == GnssCoordinateSource.ComputedByRTKLIB;
    }

    private static bool IsAdjusted(GnssStation station)
    {
        return station.CoordinateStatus.Contains(AppText.Adjusted, StringComparison.OrdinalIgnoreCase) ||
               station.Status.Contains(AppText.Adjusted, StringComparison.OrdinalIgnoreCase) ||
               station.CoordinateSource == GnssCoordinateSource.Adjusted;
    }

    /// <summary>
    /// Unlike IsComputed, this checks different texts in the two status fields.
    /// </summary>
    private static bool IsPreliminary(GnssStation station)
    {
        return station.CoordinateStatus.Contains(AppText.PreliminaryCoordinate, StringComparison.OrdinalIgnoreCase) ||
               station.Status.Contains(AppText.SimulatedSampleCoordinate, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches by Id or by name, both case-insensitive, and returns the first match in list order.
    /// A blank id or name is ignored, and if both are blank nothing matches.
    /// </summary>
    private static GnssStation? FindStation(GnssProject project, string id, string name)
    {
        return project.Stations.FirstOrDefault(station =>
            (!string.IsNullOrWhiteSpace(id) && station.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(name) && station.StationName.Equals(name, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Returns -1 when no header matches, which GetField treats as a missing field.
    /// </summary>
    private static int FindHeader(string[] headers, params string[] names)
    {
        for (int index = 0; index < headers.Length; index++)
        {
            string normalized = NormalizeHeader(headers[index]);
            if (names.Any(name => normalized.Equals(NormalizeHeader(name), StringComparison.OrdinalIgnoreCase)))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Drops every character that is not a letter or digit and lowercases, so "Station Name" and
    /// "station_name" compare equal.
    /// </summary>
    private static string NormalizeHeader(string value)
    {
        return new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }

    /// <summary>
    /// Out-of-range or negative indexes give an empty string, so a short row reads as blank fields
    /// rather than throwing.
    /// </summary>
    private static string GetField(string[] fields, int index)
    {
        if (index < 0 || index >= fields.Length)
        {
            return string.Empty;
        }

        return fields[index].Trim();
    }

    /// <summary>
    /// Invariant culture with Float style: "1.5e3" parses, but "1,5" and blank text give null.
    /// </summary>
    private static double? ParseDouble(string value)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : null;
    }

    /// <summary>
    /// Null becomes an empty field, so missing coordinates leave empty CSV cells.
    /// </summary>
    private static string FormatDouble(double? value)
    {
        return value?.ToString(AppText.ReportDecimals6, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Wraps the value in quotes only when it contains a comma, quote or line break, doubling any
    /// embedded quote.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        return value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r')
            ? AppText.CsvIdentifierQuote + value.Replace(AppText.CsvIdentifierQuote, AppText.CsvIdentifierQuote + AppText.CsvIdentifierQuote, StringComparison.Ordinal) + AppText.CsvIdentifierQuote
            : value;
    }

    /// <summary>
    /// Quotes toggle quoted mode and are not kept in the field; a doubled quote inside quotes
    /// yields one literal quote. The last field is always added, so "a," gives two fields and an
    /// empty line gives one empty field. An unclosed quote makes the rest of the line one field.
    /// </summary>
    private static string[] SplitCsv(string line)
    {
        List<string> fields = new();
        StringBuilder builder = new();
        bool quoted = false;
        for (int index = 0; index < line.Length; index++)
        {
            char c = line[index];
            if (c == '"')
            {
                if (quoted && index + 1 < line.Length && line[index + 1] == '"')
                {
                    builder.Append('"');
                    index++;
                }
                else
                {
                    quoted = !quoted;
                }
            }
            else if (c == ',' && !quoted)
            {
                fields.Add(builder.ToString());
                builder.Clear();
            }
            else
            {
                builder.Append(c);
            }
        }

        fields.Add(builder.ToString());
        return fields.ToArray();
    }

    /// <summary>
    /// Used by UtmToWgs84 for the central meridian, while rad2deg converts its radian results into
    /// the degrees stored on stations.
    /// </summary>
    private static double deg2rad(double degrees) => degrees * Math.PI / 180.0;

    private static double rad2deg(double radians) => radians * 180.0 / Math.PI;
}
