/*
 * Converts GNSS station coordinates among ECEF, geographic, UTM, local-grid and user-defined
 * coordinate systems, and stores the results back on a project. TransformProject is the entry
 * point. It resolves the project's selected CRS and writes its metadata. Each station is then
 * passed through UpdateGeographicCoordinate, which fills ECEF and geographic values and always
 * ends by calling UpdateProjectedCoordinate. That method picks a projection path: manual,
 * geographic, local grid, custom or UTM. Once every station is done, baseline deltas are
 * recomputed from the projected values. The public geometry helpers (UTM projection and local-grid
 * transforms) are pure functions that the update methods share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core;
using GalriNor.App.Infrastructure;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;

namespace BaselineProcessing
{
    /// <summary>
    /// Holds no instance state, so each call works only on the project and stations passed in and
    /// writes its results onto those objects.
    /// </summary>
    public sealed class CoordinateTransformer
    {
        /// <summary>
        /// CRS identifiers compared case-insensitively with option ids in the branches below;
        /// ResolveUtmZone maps the four UTM identifiers at the end of its switch to zones 51 and
        /// 52.
        /// </summary>
        public const string Wgs84Geographic = "WGS84_GEOGRAPHIC";
        public const string Wgs84Utm51N = "WGS84_UTM_51N";
        public const string Wgs84Utm52N = "WGS84_UTM_52N";
        public const string Prs92Geographic = "PRS92_GEOGRAPHIC";
        public const string Prs92Utm51N = "PRS92_UTM_51N";
        public const string Prs92Utm52N = "PRS92_UTM_52N";
        public const string Pgd2020Geographic = "PGD2020_GEOGRAPHIC";
        public const string Pgd2020Projected = "PGD2020_PROJECTED";
        public const string Ld1911Geographic = "LD1911_GEOGRAPHIC";
        public const string Ld1911PhilippinesZoneI = "LD1911_PHILIPPINES_ZONE_I";
        public const string Ld1911PhilippinesZoneII = "LD1911_PHILIPPINES_ZONE_II";
        public const string Ld1911PhilippinesZoneIII = "LD1911_PHILIPPINES_ZONE_III";
        public const string Ld1911PhilippinesZoneIV = "LD1911_PHILIPPINES_ZONE_IV";
        public const string Ld1911PhilippinesZoneV = "LD1911_PHILIPPINES_ZONE_V";
        public const string LocalGrid = "LOCAL_GRID";
        /// <summary>
        /// These messages become the status text on the project and on each projected coordinate
        /// when no real datum or custom conversion can be applied.
        /// </summary>
        public const string DatumParametersPendingMessage = "Datum transformation parameters are not configured yet. Coordinates are shown in WGS84 preview only.";
        public const string Ld1911DatumParametersPendingMessage = "LD1911 datum transformation parameters are not configured yet. Coordinates are shown as WGS84 preview only.";
        public const string CustomCrsIncompleteMessage = "Custom CRS is incomplete. Coordinates are shown in base CRS preview only.";

        /// <summary>
        /// WGS84 semi-major axis in metres and inverse flattening; ProjectToUtm always uses these,
        /// whatever datum the selected CRS names.
        /// </summary>
        private const double Wgs84Semi = 6378137.0;
        private const double Wgs84InverseFlattening = 298.257223563;
        /// <summary>
        /// Clarke 1866 ellipsoid values, used only to describe the LD1911 datum in
        /// GetDatumDefinitions.
        /// </summary>
        private const double ClarkeSemi = 6378206.4;
        private const double ClarkeInverseFlattening = 294.9786982;
        /// <summary>
        /// Standard UTM scale factor on the central meridian and false easting, so the central
        /// meridian maps to easting 500000.
        /// </summary>
        private const double UtmScaleFactor = 0.9996;
        private const double UtmFalseEasting = 500000.0;
        /// <summary>
        /// Northing offset chosen by the hemisphere of the input latitude: 0 north of the equator,
        /// 10000000 south of it, which keeps southern northings positive.
        /// </summary>
        private const double NorthernFalseNorthing = 0.0;
        private const double SouthernFalseNorthing = 10000000.0;

        /// <summary>
        /// Builds a fresh catalog on every call, so repeated lookups do not share a cached list.
        /// </summary>
        public IReadOnlyList<GnssCrsOption> GetCrsOptions()
            => new GnssCrsCatalog().GetAll();

        /// <summary>
        /// Returns four datum descriptions; only WGS84 is flagged as having transformation
        /// parameters configured, and the other three carry a pending-transformation warning
        /// instead.
        /// </summary>
        public IReadOnlyList<GnssDatumDefinition> GetDatumDefinitions()
        {
            return new[]
            {
                new GnssDatumDefinition
                {
                    Id = LocalizationKeys.Gnss_Datum_Wgs84,
                    Name = LocalizationKeys.Gnss_Datum_Wgs84_Name,
                    EllipsoidName = LocalizationKeys.Gnss_Ellipsoid_Wgs84,
                    SemiMajorAxis = Wgs84Semi,
                    InverseFlattening = Wgs84InverseFlattening,
                    TransformationParametersConfigured = true
                },
                new GnssDatumDefinition
                {
                    Id = LocalizationKeys.Gnss_Datum_Prs92,
                    Name = LocalizationKeys.Gnss_Datum_Prs92_Name,
                    EllipsoidName = LocalizationKeys.Gnss_Ellipsoid_Clarke1880Benoit,
                    SemiMajorAxis = Wgs84Semi,
                    InverseFlattening = Wgs84InverseFlattening,
                    PendingTransformationWarning = DatumParametersPendingMessage
                },
                new GnssDatumDefinition
                {
                    Id = LocalizationKeys.Gnss_Datum_Pgd2020,
                    Name = LocalizationKeys.Gnss_Datum_Pgd2020_Name,
                    EllipsoidName = LocalizationKeys.Gnss_Ellipsoid_Clarke1880Benoit,
                    SemiMajorAxis = Wgs84Semi,
                    InverseFlattening = Wgs84InverseFlattening,
                    PendingTransformationWarning = DatumParametersPendingMessage
                },
                new GnssDatumDefinition
                {
                    Id = LocalizationKeys.Gnss_Datum_Ld1911,
                    Name = LocalizationKeys.Gnss_Datum_Ld1911_Name,
                    EllipsoidName = LocalizationKeys.Gnss_Ellipsoid_Clarke1866,
                    SemiMajorAxis = ClarkeSemi,
                    InverseFlattening = ClarkeInverseFlattening,
                    PendingTransformationWarning = Ld1911DatumParametersPendingMessage
                }
            };
        }

        /// <summary>
        /// Delegates to CoordinateConverter; the latitude and longitude returned are passed
        /// straight into ProjectToUtm, which treats them as degrees.
        /// </summary>
        public (double Latitude, double Longitude, double Height) EcefToGeodetic(
            double x,
            double y,
            double z)
        {
            return CoordinateConverter.EcefToGeodetic(x, y, z);
        }

        /// <summary>
        /// Inverse of EcefToGeodetic, also delegated; UpdateGeographicCoordinate and
        /// ResolveEcefCoordinate use it to derive ECEF from geographic values.
        /// </summary>
        public (double X, double Y, double Z) GeodeticToEcef(
            double latitude,
            double longitude,
            double height)
        {
            return CoordinateConverter.GeodeticToEcef(latitude, longitude, height);
        }

        /// <summary>
        /// Forward transverse Mercator projection onto the WGS84 ellipsoid using truncated power
        /// series, with the zone fixing the central meridian; height is returned unchanged because
        /// the projection is only horizontal.
        /// </summary>
        public (double Easting, double Northing, double Height) ProjectToUtm(
            double latitude,
            double longitude,
            double height,
            int zoneNumber)
        {
            // Zones outside 1..60 have no central meridian, so they raise an exception rather than
            // produce a silently shifted result.
            if (zoneNumber < 1 || zoneNumber > 60)
            {
                throw new ArgumentOutOfRangeException(nameof(zoneNumber), LocalizationKeys.Gnss_Error_UtmZone1To60);
            }

            // e is 1/298.257223563 ≈ 0.0033528, e2 = e(2 − e) ≈ 0.0066944 is the squared first
            // eccentricity, and ep2 = e2/(1 − e2) ≈ 0.0067395 is the squared second eccentricity.
            double e = 1.0 / Wgs84InverseFlattening;
            double e2 = e * (2.0 - e);
            double ep2 = e2 / (1.0 - e2);

            double latRad = DegreesToRadians(latitude);
            double lonRad = DegreesToRadians(longitude);
            // Central meridian is zone × 6 − 183 degrees: zone 51 gives 123°, zone 52 gives 129°.
            double centralMeridian = DegreesToRadians((zoneNumber * 6.0) - 183.0);

            double sinLat = Math.Sin(latRad);
            double cosLat = Math.Cos(latRad);
            double tanLat = Math.Tan(latRad);

            // n is the prime-vertical radius of curvature at this latitude; t is tan²φ, c is
            // ep2·cos²φ, and aTerm is the longitude offset from the central meridian scaled by cos
            // φ.
            double n = Wgs84Semi / Math.Sqrt(1.0 - (e2 * sinLat * sinLat));
            double t = tanLat * tanLat;
            double c = ep2 * cosLat * cosLat;
            double aTerm = cosLat * (lonRad - centralMeridian);

            // m is the meridian arc length from the equator to the latitude, expanded in powers of
            // e2 up to the third; at latitude 0 every term vanishes, so m = 0.
            double m = Wgs84Semi * (
                (1.0 - (e2 / 4.0) - (3.0 * Math.Pow(e2, 2.0) / 64.0) - (5.0 * Math.Pow(e2, 3.0) / 256.0)) * latRad -
                ((3.0 * e2 / 8.0) + (3.0 * Math.Pow(e2, 2.0) / 32.0) + (45.0 * Math.Pow(e2, 3.0) / 1024.0)) * Math.Sin(2.0 * latRad) +
                ((15.0 * Math.Pow(e2, 2.0) / 256.0) + (45.0 * Math.Pow(e2, 3.0) / 1024.0)) * Math.Sin(4.0 * latRad) -
                ((35.0 * Math.Pow(e2, 3.0) / 3072.0)) * Math.Sin(6.0 * latRad));

            // Easting series in odd powers of aTerm; a point on the central meridian has aTerm = 0
            // and so lands exactly on easting 500000.
            double easting = UtmFalseEasting + UtmScaleFactor * n *
                (aTerm +
                 ((1.0 - t + c) * Math.Pow(aTerm, 3.0) / 6.0) +
                 ((5.0 - (18.0 * t) + (t * t) + (72.0 * c) - (58.0 * ep2)) * Math.Pow(aTerm, 5.0) / 120.0));

            // Northing series in even powers of aTerm added to the meridian arc; a negative
            // latitude adds the southern false northing, so the equator reads 10000000 from the
            // south side and 0 from the north side.
            double northing =
                (latitude < 0 ? SouthernFalseNorthing : NorthernFalseNorthing) +
                UtmScaleFactor * (m + n * tanLat *
                    ((aTerm * aTerm / 2.0) +
                     ((5.0 - t + (9.0 * c) + (4.0 * c * c)) * Math.Pow(aTerm, 4.0) / 24.0) +
                     ((61.0 - (58.0 * t) + (t * t) + (600.0 * c) - (330.0 * ep2)) * Math.Pow(aTerm, 6.0) / 720.0)));

            return (easting, northing, height);
        }

        /// <summary>
        /// Updates the project in place and returns a summary. Metadata is written first, then
        /// every station is updated, and baselines are processed last, because baseline deltas read
        /// the projected coordinates of both end stations.
        /// </summary>
        public GnssCoordinateTransformResult TransformProject(GnssProject project)
        {
            // Copies the resolved CRS fields into the project metadata, so an unknown CrsId is
            // replaced by the catalog fallback's id.
            GnssCrsOption selectedCrs = ResolveSelectedCrs(project);
            project.CoordinateMetadata.CrsId = selectedCrs.Id;
            project.CoordinateMetadata.EpsgCode = selectedCrs.EpsgCode;
            project.CoordinateMetadata.Datum = selectedCrs.Datum;
            project.CoordinateMetadata.Projection = selectedCrs.Projection;
            project.CoordinateMetadata.Zone = selectedCrs.Zone;
            // For a user-defined CRS, the status comes from the custom definition's validity
            // rather than from the CRS option.
            var customCrs = FindCustomCoordinateSystem(project, selectedCrs);
            string transformStatus = customCrs == null
                ? BuildTransformStatus(selectedCrs)
                : BuildTransformStatus(customCrs);

            foreach (var station in project.Stations)
            {
                // Coordinate edits for each station are wrapped in the scope returned by
                // BeginCoordinateEdit, which is disposed before the next station starts.
                using (station.BeginCoordinateEdit())
                {
                    UpdateGeographicCoordinate(project, station, selectedCrs);
                }
            }

            UpdateBaselineDeltas(project);
            project.CoordinateMetadata.TransformStatus = transformStatus;
            // A survey transform is flagged only when the CRS is implemented and is not plain
            // WGS84 geographic.
            project.CoordinateMetadata.HasSurveyTransform =
                selectedCrs.IsImplemented &&
                !selectedCrs.Id.Equals(Wgs84Geographic, StringComparison.OrdinalIgnoreCase);

            return new GnssCoordinateTransformResult(selectedCrs.Id, transformStatus, selectedCrs.IsImplemented);
        }

        /// <summary>
        /// Similarity transform from mapped (UTM) coordinates to a local grid: offset from the
        /// mapped origin, rotate counter-clockwise by the configured angle, scale, then shift to
        /// the local origin plus translation. For example, mapped (500100, 1600000) with mapped
        /// origin (500000, 1600000), 90° rotation, scale 1 and local origin (1000, 2000) gives the
        /// raw offset (100, 0), which rotates to (0, 100) and yields (1000, 2100).
        /// </summary>
        public (double localEasting, double localNorthing) ToLocalGridCoordinates(
            double mappedEasting,
            double mappedNorthing,
            double originMappedEasting,
            double originMappedNorthing,
            GnssLocalGridSettings settings)
        {
            // A zero scale factor is treated as 1 so that an unset setting neither collapses every
            // point onto the origin nor divides by zero in the inverse.
            double scaleFactor = settings.ScaleFactor == 0 ? 1.0 : settings.ScaleFactor;
            double rotationRadians = DegreesToRadians(settings.RotationAngleDegrees);

            double rawEast = mappedEasting - originMappedEasting;
            double rawNorth = mappedNorthing - originMappedNorthing;
            double rotatedEast = (rawEast * Math.Cos(rotationRadians)) - (rawNorth * Math.Sin(rotationRadians));
            double rotatedNorth = (rawEast * Math.Sin(rotationRadians)) + (rawNorth * Math.Cos(rotationRadians));

            return (
                settings.OriginEasting + settings.TranslationEasting + (scaleFactor * rotatedEast),
                settings.OriginNorthing + settings.TranslationNorthing + (scaleFactor * rotatedNorth));
        }

        /// <summary>
        /// Exact inverse of ToLocalGridCoordinates with the same settings: remove origin and
        /// translation, divide by scale, then rotate clockwise. Local (1000, 2100) from the example
        /// above unscales to (0, 100), counter-rotates to (100, 0), and returns mapped (500100,
        /// 1600000).
        /// </summary>
        public (double mappedEasting, double mappedNorthing) FromLocalGridCoordinates(
            double localEasting,
            double localNorthing,
            double originMappedEasting,
            double originMappedNorthing,
            GnssLocalGridSettings settings)
        {
            double scaleFactor = settings.ScaleFactor == 0 ? 1.0 : settings.ScaleFactor;
            double rotationRadians = DegreesToRadians(settings.RotationAngleDegrees);

            double adjusted =
                (localEasting - settings.OriginEasting - settings.TranslationEasting) / scaleFactor;
            double adjustedNorth =
                (localNorthing - settings.OriginNorthing - settings.TranslationNorthing) / scaleFactor;

            double counterRotatedEast =
                (adjusted * Math.Cos(rotationRadians)) + (adjustedNorth * Math.Sin(rotationRadians));
            double counterRotatedNorth =
                (-adjusted * Math.Sin(rotationRadians)) + (adjustedNorth * Math.Cos(rotationRadians));

            return (
                originMappedEasting + counterRotatedEast,
                originMappedNorthing + counterRotatedNorth);
        }

        /// <summary>
        /// Same rotate-and-scale as ToLocalGridCoordinates, but the custom parameters' origin is
        /// both the pivot in mapped coordinates and the base of the output. A point at the origin
        /// therefore maps to origin plus translation.
        /// </summary>
        public (double localEasting, double localNorthing) ToCustomLocalGrid(
            double mappedEasting,
            double mappedNorthing,
            CustomLocalGridParameters settings)
        {
            double scaleFactor = settings.ScaleFactor == 0 ? 1.0 : settings.ScaleFactor;
            double rotationRadians = DegreesToRadians(settings.RotationAngleDegrees);
            double rawEast = mappedEasting - settings.OriginEasting;
            double rawNorth = mappedNorthing - settings.OriginNorthing;
            double rotatedEast = (rawEast * Math.Cos(rotationRadians)) - (rawNorth * Math.Sin(rotationRadians));
            double rotatedNorth = (rawEast * Math.Sin(rotationRadians)) + (rawNorth * Math.Cos(rotationRadians));

            return (
                settings.OriginEasting + settings.TranslationEasting + (scaleFactor * rotatedEast),
                settings.OriginNorthing + settings.TranslationNorthing + (scaleFactor * rotatedNorth));
        }

        /// <summary>
        /// Picks an ECEF position by priority. Known-control ECEF is used only for control
        /// stations. Next come approximate ECEF and then the stored EcefCoordinate; all three
        /// components must be present for a source to count. Otherwise the position is derived from
        /// adjusted, then known, then stored geographic values. It returns null when no latitude
        /// and longitude pair can be found.
        /// </summary>
        public (double X, double Y, double Z)? ResolveEcefCoordinate(GnssStation station)
        {
            if (station.IsKnownControl &&
                station.KnownEcefX.HasValue &&
                station.KnownEcefY.HasValue &&
                station.KnownEcefZ.HasValue)
            {
                return (station.KnownEcefX.Value, station.KnownEcefY.Value, station.KnownEcefZ.Value);
            }

            if (station.ApproxEcefX.HasValue && station.ApproxEcefY.HasValue && station.ApproxEcefZ.HasValue)
            {
                return (station.ApproxEcefX.Value, station.ApproxEcefY.Value, station.ApproxEcefZ.Value);
            }

            if (station.EcefCoordinate.X.HasValue &&
                station.EcefCoordinate.Y.HasValue &&
                station.EcefCoordinate.Z.HasValue)
            {
                return (station.EcefCoordinate.X.Value, station.EcefCoordinate.Y.Value, station.EcefCoordinate.Z.Value);
            }

            double? latitude = station.AdjustedLatitude ?? station.KnownLatitude ?? station.GeographicCoordinate.Latitude;
            double? longitude = station.AdjustedLongitude ?? station.KnownLongitude ?? station.GeographicCoordinate.Longitude;
            if (latitude.HasValue && longitude.HasValue)
            {
                // Height falls back through the ellipsoidal sources to orthometric height and
                // finally to 0, so a missing height never blocks the conversion; the result is
                // then less accurate.
                double height = station.AdjustedEllipsoidalHeight
                                ?? station.KnownEllipsoidalHeight
                                ?? station.GeographicCoordinate.EllipsoidHeight
                                ?? station.OrthometricHeight
                                ?? 0.0;

                return GeodeticToEcef(latitude.Value, longitude.Value, height);
            }

            return null;
        }

        /// <summary>
        /// Collects the best available projected position, using NaN as the marker for a missing
        /// value. Success depends only on easting and northing, because the height falls back to 0.
        /// </summary>
        public bool TryGetProjectedCoordinate(GnssStation station, out double x, out double y, out double z)
        {
            x = station.ProjectedCoordinate.Easting
                ?? station.AdjustedEasting
                ?? station.Easting
                ?? double.NaN;
            y = station.ProjectedCoordinate.Northing
                ?? station.AdjustedNorthing
                ?? station.Northing
                ?? double.NaN;
            z = station.ProjectedCoordinate.Elevation
                ?? station.AdjustedElevation
                ?? station.OrthometricHeight
                ?? station.KnownEllipsoidalHeight
                ?? 0.0;

            return !double.IsNaN(x) && !double.IsNaN(y);
        }

        /// <summary>
        /// Fills ECEF and geographic values by one of three paths: manual ECEF entry, manual
        /// geographic entry, or a derived path for all other stations. Every path ends in
        /// UpdateProjectedCoordinate.
        /// </summary>
        private void UpdateGeographicCoordinate(GnssProject project, GnssStation station, GnssCrsOption selectedCrs)
        {
            if (IsEcefManual(station))
            {
                // Manual ECEF takes the first component present, in this order: direct fields,
                // stored ECEF coordinate, known, then approximate. If any component is missing,
                // the method drops to the derived path below, because the geographic-manual check
                // cannot match the same station.
                double? ecefX = station.EcefX ?? station.EcefCoordinate.X ?? station.KnownEcefX ?? station.ApproxEcefX;
                double? ecefY = station.EcefY ?? station.EcefCoordinate.Y ?? station.KnownEcefY ?? station.ApproxEcefY;
                double? ecefZ = station.EcefZ ?? station.EcefCoordinate.Z ?? station.KnownEcefZ ?? station.ApproxEcefZ;

                if (ecefX.HasValue && ecefY.HasValue && ecefZ.HasValue)
                {
                    station.EcefX = ecefX.Value;
                    station.EcefY = ecefY.Value;
                    station.EcefZ = ecefZ.Value;
                    station.EcefCoordinate.X = ecefX.Value;
                    station.EcefCoordinate.Y = ecefY.Value;
                    station.EcefCoordinate.Z = ecefZ.Value;
                    // Control stations keep their ECEF in the Known fields and other stations in
                    // the Approx fields, which is the split ResolveEcefCoordinate reads back.
                    if (station.IsKnownControl)
                    {
                        station.KnownEcefX = ecefX.Value;
                        station.KnownEcefY = ecefY.Value;
                        station.KnownEcefZ = ecefZ.Value;
                    }
                    else
                    {
                        station.ApproxEcefX = ecefX.Value;
                        station.ApproxEcefY = ecefY.Value;
                        station.ApproxEcefZ = ecefZ.Value;
                    }

                    double lat;
                    double lon;
                    double eh;
                    (lat, lon, eh) = EcefToGeodetic(ecefX.Value, ecefY.Value, ecefZ.Value);

                    station.Latitude = lat;
                    station.Longitude = lon;
                    station.EllipsoidHeight = eh;
                    station.GeographicCoordinate.Latitude = lat;
                    station.GeographicCoordinate.Longitude = lon;
                    station.GeographicCoordinate.EllipsoidHeight = eh;

                    UpdateProjectedCoordinate(project, station, selectedCrs);
                    return;
                }
            }

            if (IsGeographicManual(station))
            {
                // Manual geographic entry needs latitude and longitude; a missing ellipsoid height
                // becomes 0 and is written back as 0.
                double? lat = station.Latitude ?? station.GeographicCoordinate.Latitude;
                double? lon = station.Longitude ?? station.GeographicCoordinate.Longitude;
                double eh = station.EllipsoidHeight ?? station.GeographicCoordinate.EllipsoidHeight ?? 0.0;

                if (lat.HasValue && lon.HasValue)
                {
                    station.Latitude = lat.Value;
                    station.Longitude = lon.Value;
                    station.EllipsoidHeight = eh;
                    station.GeographicCoordinate.Latitude = lat.Value;
                    station.GeographicCoordinate.Longitude = lon.Value;
                    station.GeographicCoordinate.EllipsoidHeight = eh;

                    (double x, double y, double z) = GeodeticToEcef(lat.Value, lon.Value, eh);
                    station.EcefX = x;
                    station.EcefY = y;
                    station.EcefZ = z;
                    station.EcefCoordinate.X = x;
                    station.EcefCoordinate.Y = y;
                    station.EcefCoordinate.Z = z;
                    if (station.IsKnownControl)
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

                    UpdateProjectedCoordinate(project, station, selectedCrs);
                    return;
                }
            }

            // Refreshes known ECEF from known geodetic values before ResolveEcefCoordinate runs,
            // so a control station's known ECEF follows its known latitude and longitude.
            if (station.KnownLatitude.HasValue && station.KnownLongitude.HasValue)
            {
                (double x, double y, double z) = GeodeticToEcef(
                    station.KnownLatitude.Value,
                    station.KnownLongitude.Value,
                    station.KnownEllipsoidalHeight ?? 0.0);

                station.KnownEcefX = x;
                station.KnownEcefY = y;
                station.KnownEcefZ = z;
            }

            var adjustedEcef = ResolveEcefCoordinate(station);
            if (adjustedEcef.HasValue)
            {
                station.EcefCoordinate.X = adjustedEcef.Value.X;
                station.EcefCoordinate.Y = adjustedEcef.Value.Y;
                station.EcefCoordinate.Z = adjustedEcef.Value.Z;

                (double latitude, double longitude, double ellipsoidHeight) = EcefToGeodetic(
                    adjustedEcef.Value.X,
                    adjustedEcef.Value.Y,
                    adjustedEcef.Value.Z);

                station.GeographicCoordinate.Latitude = latitude;
                station.GeographicCoordinate.Longitude = longitude;
                station.GeographicCoordinate.EllipsoidHeight = ellipsoidHeight;

                // Adjusted values are only filled where still empty (??=), and never for a control
                // station that has a known latitude, so existing adjustment results are not
                // overwritten.
                if (!station.IsKnownControl || !station.KnownLatitude.HasValue)
                {
                    station.AdjustedLatitude ??= latitude;
                    station.AdjustedLongitude ??= longitude;
                    station.AdjustedEllipsoidalHeight ??= ellipsoidHeight;
                }
            }
            else
            {
                // With no ECEF source, this branch only runs when no latitude and longitude pair
                // exists, so it normally leaves the geographic coordinate unchanged.
                double? latitude = station.AdjustedLatitude ?? station.KnownLatitude ?? station.GeographicCoordinate.Latitude;
                double? longitude = station.AdjustedLongitude ?? station.KnownLongitude ?? station.GeographicCoordinate.Longitude;
                if (latitude.HasValue && longitude.HasValue)
                {
                    station.GeographicCoordinate.Latitude = latitude.Value;
                    station.GeographicCoordinate.Longitude = longitude.Value;
                    station.GeographicCoordinate.EllipsoidHeight = station.AdjustedEllipsoidalHeight
                        ?? station.KnownEllipsoidalHeight
                        ?? station.GeographicCoordinate.EllipsoidHeight
                        ?? station.OrthometricHeight
                        ?? 0.0;
                }
            }

            UpdateProjectedCoordinate(project, station, selectedCrs);
        }

        /// <summary>
        /// Branch order matters. Manual projected input wins first. Geographic CRSs clear easting
        /// and northing. Local grid and custom CRSs use their own methods. UTM CRSs are projected,
        /// and stored easting and northing are the last fallback. The default status set here
        /// remains unless a branch overwrites it.
        /// </summary>
        private void UpdateProjectedCoordinate(GnssProject project, GnssStation station, GnssCrsOption selectedCrs)
        {
            station.ProjectedCoordinate.CrsId = selectedCrs.Id;
            station.ProjectedCoordinate.Status = BuildTransformStatus(selectedCrs);

            if (IsProjectedManual(station))
            {
                double? easting = station.Easting ?? station.ProjectedCoordinate.Easting;
                double? northing = station.Northing ?? station.ProjectedCoordinate.Northing;
                if (easting.HasValue && northing.HasValue)
                {
                    // Manual projected height prefers the entered elevation and is copied to both
                    // Elevation and OrthometricHeight, so later height fallbacks agree.
                    double projectedHeight = station.Elevation
                        ?? station.OrthometricHeight
                        ?? station.ProjectedCoordinate.Elevation
                        ?? 0.0;
                    station.Easting = easting.Value;
                    station.Northing = northing.Value;
                    station.Elevation = projectedHeight;
                    station.OrthometricHeight = projectedHeight;
                    station.ProjectedCoordinate.Easting = easting.Value;
                    station.ProjectedCoordinate.Northing = northing.Value;
                    station.ProjectedCoordinate.Elevation = projectedHeight;
                    station.ProjectedCoordinate.Status = $"{selectedCrs.Name} coordinates are used directly.";
                    return;
                }
            }

            // A CRS counts as geographic if its id, EPSG 4326, or its projection name says so;
            // easting and northing are nulled, so TryGetProjectedCoordinate then uses the
            // station's own fields.
            if (selectedCrs.Id.Equals(Wgs84Geographic, StringComparison.OrdinalIgnoreCase) ||
                selectedCrs.EpsgCode.Equals("4326", StringComparison.OrdinalIgnoreCase) ||
                selectedCrs.Projection.Equals("Geographic", StringComparison.OrdinalIgnoreCase))
            {
                station.ProjectedCoordinate.Easting = null;
                station.ProjectedCoordinate.Northing = null;
                station.ProjectedCoordinate.Elevation = station.GeographicCoordinate.EllipsoidHeight;
                station.ProjectedCoordinate.Status = "Geographic coordinates are used as current coordinates.";
                return;
            }

            if (selectedCrs.Id.Equals(LocalGrid, StringComparison.OrdinalIgnoreCase))
            {
                UpdateLocalGridCoordinate(project, station);
                return;
            }

            var customCrs = FindCustomCoordinateSystem(project, selectedCrs);
            if (customCrs != null)
            {
                UpdateCustomCoordinate(project, station, selectedCrs, customCrs);
                return;
            }

            // Only reached for a UTM zone that can be resolved; a station with no latitude or
            // longitude falls through to the stored easting and northing.
            int? zone = ResolveUtmZone(selectedCrs);
            if (zone.HasValue)
            {
                if (station.GeographicCoordinate.Latitude.HasValue && station.GeographicCoordinate.Longitude.HasValue)
                {
                    (double easting, double northing, double height) = ProjectToUtm(
                        station.GeographicCoordinate.Latitude.Value,
                        station.GeographicCoordinate.Longitude.Value,
                        station.GeographicCoordinate.EllipsoidHeight ?? 0.0,
                        zone.Value);
                    station.ProjectedCoordinate.Easting = easting;
                    station.ProjectedCoordinate.Northing = northing;
                    station.ProjectedCoordinate.Elevation = height;
                    // The UTM height written to OrthometricHeight is the ellipsoidal height passed
                    // through by ProjectToUtm.
                    station.Easting = easting;
                    station.Northing = northing;
                    station.OrthometricHeight = height;
                    return;
                }
            }

            // Last resort: use explicitly entered Easting/Northing
            if (station.Easting.HasValue && station.Northing.HasValue)
            {
                station.ProjectedCoordinate.Easting = station.Easting.Value;
                station.ProjectedCoordinate.Northing = station.Northing.Value;
                station.ProjectedCoordinate.Elevation = station.OrthometricHeight ?? station.KnownEllipsoidalHeight ?? station.GeographicCoordinate.EllipsoidHeight;
            }
        }

        /// <summary>
        /// Local-grid coordinates are computed relative to the origin station named in the project
        /// settings, which is matched case-insensitively. If the origin is missing, or either
        /// station lacks latitude or longitude, stored easting and northing are used when present;
        /// otherwise only the status is set.
        /// </summary>
        private void UpdateLocalGridCoordinate(GnssProject project, GnssStation station)
        {
            if (IsProjectedManual(station))
            {
                double? manualEasting = station.Easting ?? station.ProjectedCoordinate.Easting;
                double? manualNorthing = station.Northing ?? station.ProjectedCoordinate.Northing;
                if (manualEasting.HasValue && manualNorthing.HasValue)
                {
                    double elevation = station.Elevation
                        ?? station.OrthometricHeight
                        ?? station.ProjectedCoordinate.Elevation
                        ?? 0.0;
                    station.Easting = manualEasting.Value;
                    station.Northing = manualNorthing.Value;
                    station.Elevation = elevation;
                    station.OrthometricHeight = elevation;
                    station.ProjectedCoordinate.Easting = manualEasting.Value;
                    station.ProjectedCoordinate.Northing = manualNorthing.Value;
                    station.ProjectedCoordinate.Elevation = elevation;
                    station.ProjectedCoordinate.Status = "Manual Local Grid coordinates are used directly.";
                    return;
                }
            }

            var settings = project.CoordinateMetadata.LocalGrid;
            var origin = project.Stations.FirstOrDefault(x =>
                x.StationName.Equals(settings.OriginStationName, StringComparison.OrdinalIgnoreCase));

            if (origin == null ||
                !origin.GeographicCoordinate.Latitude.HasValue ||
                !origin.GeographicCoordinate.Longitude.HasValue ||
                !station.GeographicCoordinate.Latitude.HasValue ||
                !station.GeographicCoordinate.Longitude.HasValue)
            {
                if (station.Easting.HasValue && station.Northing.HasValue)
                {
                    station.ProjectedCoordinate.Easting = station.Easting.Value;
                    station.ProjectedCoordinate.Northing = station.Northing.Value;
                    station.ProjectedCoordinate.Elevation = station.OrthometricHeight ?? station.KnownEllipsoidalHeight ?? station.GeographicCoordinate.EllipsoidHeight;
                    station.ProjectedCoordinate.Status = "Local Grid origin was unavailable. Manual Easting/Northing were used.";
                    return;
                }

                station.ProjectedCoordinate.Status = "Local Grid origin was unavailable.";
                return;
            }

            // The zone comes from the origin's longitude (for example 121.0° gives 51, 127.0°
            // gives 52), and both points use it, so their mapped difference is measured in one
            // projection.
            int utmZone = origin.GeographicCoordinate.Longitude.Value < 126.0 ? 51 : 52;
            (double originMappedEasting, double originMappedNorthing, _) = ProjectToUtm(
                origin.GeographicCoordinate.Latitude.Value,
                origin.GeographicCoordinate.Longitude.Value,
                origin.GeographicCoordinate.EllipsoidHeight ?? 0.0,
                utmZone);
            (double mappedEasting, double mappedNorthing, double height) = ProjectToUtm(
                station.GeographicCoordinate.Latitude.Value,
                station.GeographicCoordinate.Longitude.Value,
                station.GeographicCoordinate.EllipsoidHeight ?? 0.0,
                utmZone);

            (double localEasting, double localNorthing) = ToLocalGridCoordinates(
                mappedEasting,
                mappedNorthing,
                originMappedEasting,
                originMappedNorthing,
                settings);

            station.ProjectedCoordinate.Easting = localEasting;
            station.ProjectedCoordinate.Northing = localNorthing;
            station.ProjectedCoordinate.Elevation = height;
            station.Easting = localEasting;
            station.Northing = localNorthing;
            station.OrthometricHeight = height;
            station.ProjectedCoordinate.Status = "Local Grid conversion applied.";
        }

        /// <summary>
        /// Projects into the custom CRS's base system, adds the vertical offset, then applies the
        /// custom local grid. An invalid definition still stores the base projection, under its
        /// warning status.
        /// </summary>
        private void UpdateCustomCoordinate(
            GnssProject project,
            GnssStation station,
            GnssCrsOption selectedCrs,
            CustomCoordinateSystemDefinition customCrs)
        {
            // If neither the base CRS id nor the base EPSG code is found in the catalog, the
            // selected option itself is used as the base.
            GnssCrsOption baseCrs = ResolveKnownCrs(customCrs) ?? selectedCrs;
            if (station.GeographicCoordinate.Latitude == null || station.GeographicCoordinate.Longitude == null)
            {
                station.ProjectedCoordinate.Status = CustomCrsIncompleteMessage;
                return;
            }

            (double easting, double northing, double height)? baseCoordinate = ConvertGeographicToBaseForCrs(
                baseCrs,
                station.GeographicCoordinate.Latitude.Value,
                station.GeographicCoordinate.Longitude.Value,
                station.GeographicCoordinate.EllipsoidHeight ?? 0.0);

            if (!baseCoordinate.HasValue)
            {
                station.ProjectedCoordinate.Status = CustomCrsIncompleteMessage;
                return;
            }

            double easting0 = baseCoordinate.Value.easting;
            double northing0 = baseCoordinate.Value.northing;
            // The elevation offset is added in both the invalid and valid branches, so the height
            // handling does not depend on validity.
            double elevation = baseCoordinate.Value.height + customCrs.Vertical.ElevationOffset;
            if (!customCrs.IsValid)
            {
                station.ProjectedCoordinate.Easting = easting0;
                station.ProjectedCoordinate.Northing = northing0;
                station.ProjectedCoordinate.Elevation = elevation;
                station.Easting = easting0;
                station.Northing = northing0;
                station.OrthometricHeight = elevation;
                station.ProjectedCoordinate.Status = string.IsNullOrWhiteSpace(customCrs.WarningMessage)
                    ? CustomCrsIncompleteMessage
                    : customCrs.WarningMessage;
                return;
            }

            (double localEasting, double localNorthing) = ToCustomLocalGrid(
                easting0,
                northing0,
                customCrs.LocalGrid);
            easting0 = localEasting;
            northing0 = localNorthing;
            station.ProjectedCoordinate.Easting = easting0;
            station.ProjectedCoordinate.Northing = northing0;
            station.ProjectedCoordinate.Elevation = elevation;
            station.Easting = easting0;
            station.Northing = northing0;
            station.OrthometricHeight = elevation;
            station.ProjectedCoordinate.Status = $"{customCrs.Name} conversion applied.";
        }

        /// <summary>
        /// Only UTM bases are supported; any other base returns null, which the caller reports as
        /// an incomplete custom CRS.
        /// </summary>
        private (double easting, double northing, double height)? ConvertGeographicToBaseForCrs(
            GnssCrsOption option,
            double latitude,
            double longitude,
            double height)
        {
            int? zone = ResolveUtmZone(option);
            if (zone.HasValue)
            {
                return ProjectToUtm(latitude, longitude, height, zone.Value);
            }

            return null;
        }

        /// <summary>
        /// Deltas are to minus from in projected coordinates. Baselines whose stations are missing,
        /// or lack a projected position, keep their previous deltas.
        /// </summary>
        private void UpdateBaselineDeltas(GnssProject project)
        {
            foreach (var baseline in project.Baselines)
            {
                var from = project.Stations.FirstOrDefault(x => x.StationName.Equals(baseline.FromStationName, StringComparison.OrdinalIgnoreCase));
                var to = project.Stations.FirstOrDefault(x => x.StationName.Equals(baseline.ToStationName, StringComparison.OrdinalIgnoreCase));

                if (from != null && to != null &&
                    TryGetProjectedCoordinate(from, out double fromX, out double fromY, out double fromZ) &&
                    TryGetProjectedCoordinate(to, out double toX, out double toY, out double toZ))
                {
                    baseline.DeltaEasting = toX - fromX;
                    baseline.DeltaNorthing = toY - fromY;
                    baseline.DeltaHeight = toZ - fromZ;
                }
            }
        }

        /// <summary>
        /// An unknown id falls back to the first catalog option, so this overload never returns
        /// null as long as the catalog is not empty.
        /// </summary>
        private GnssCrsOption ResolveKnownCrs(string crsId)
        {
            var known = new GnssCrsCatalog();
            var option = known.FindById(crsId);
            return option ?? GetCrsOptions()[0];
        }

        /// <summary>
        /// Probes with a temporary user-defined option so FindCustomCoordinateSystem does not
        /// return early; only when no custom definition matches is the id looked up in the built-in
        /// catalog.
        /// </summary>
        private GnssCrsOption ResolveSelectedCrs(GnssProject project)
        {
            var customCrs = FindCustomCoordinateSystem(project, new GnssCrsOption
            {
                Id = project.CoordinateMetadata.CrsId,
                IsUserDefined = true
            });
            if (customCrs != null)
            {
                return CustomCrsStore.ToCrsOption(customCrs);
            }

            return ResolveKnownCrs(project.CoordinateMetadata.CrsId);
        }

        /// <summary>
        /// Search order: the project's currently selected custom system, then the project's own
        /// list, then the catalog's custom definitions. Options not marked user-defined return null
        /// at once.
        /// </summary>
        private static CustomCoordinateSystemDefinition? FindCustomCoordinateSystem(
            GnssProject project,
            GnssCrsOption selectedCrs)
        {
            if (!selectedCrs.IsUserDefined)
            {
                return null;
            }

            var selected = project.CoordinateMetadata.SelectedCustomCoordinateSystem;
            if (selected != null && selected.Id.Equals(selectedCrs.Id, StringComparison.OrdinalIgnoreCase))
            {
                return selected;
            }

            return project.CustomCoordinateSystems.FirstOrDefault(x => x.Id.Equals(selectedCrs.Id, StringComparison.OrdinalIgnoreCase))
                   ?? new GnssCrsCatalog().FindCustomDefinition(selectedCrs.Id);
        }

        private static GnssCrsOption? ResolveKnownCrs(CustomCoordinateSystemDefinition customCrs)
        {
            var loader = new GnssCrsCatalog();
            return loader.FindById(customCrs.BaseCrsId)
                   ?? loader.FindById(customCrs.BaseEpsgCode);
        }

        /// <summary>
        /// Resolves a zone in three steps and returns null for non-UTM projections. The first step
        /// parses the Zone text after trimming N or S (for example "51N" gives 51). The second
        /// reads EPSG 326xx or 327xx and keeps the last two digits (32651 gives 51, 32752 gives
        /// 52). The last is a fixed id lookup.
        /// </summary>
        private static int? ResolveUtmZone(GnssCrsOption option)
        {
            if (!option.Projection.Equals("UTM", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (int.TryParse(option.Zone.TrimEnd('N', 'S', 'n', 's'), out int parsedZone) &&
                parsedZone >= 1 &&
                parsedZone <= 60)
            {
                return parsedZone;
            }

            string epsgCode = option.EpsgCode;
            // A runtime option with no EPSG code carries it in its id, so for example
            // "RUNTIME_EPSG_32651" yields "32651".
            if (string.IsNullOrWhiteSpace(epsgCode) &&
                option.Id.StartsWith("RUNTIME_EPSG_", StringComparison.OrdinalIgnoreCase))
            {
                epsgCode = option.Id.Substring("RUNTIME_EPSG_".Length);
            }

            if (int.TryParse(epsgCode, out int epsgValue))
            {
                if ((epsgValue >= 32601 && epsgValue <= 32660) ||
                    (epsgValue >= 32701 && epsgValue <= 32760))
                {
                    return epsgValue % 100;
                }
            }

            return option.Id switch
            {
                Wgs84Utm51N or Prs92Utm51N => 51,
                Wgs84Utm52N or Prs92Utm52N => 52,
                _ => null
            };
        }

        /// <summary>
        /// Status precedence: user-defined options report implemented or incomplete. Options with
        /// no datum transform report success, or the fixed local-grid note. Any other option gets
        /// the LD1911-specific or generic pending-parameters message, chosen by datum name.
        /// </summary>
        private static string BuildTransformStatus(GnssCrsOption option)
        {
            if (option.IsUserDefined)
            {
                return option.IsImplemented
                    ? $"{option.Name} conversion applied."
                    : CustomCrsIncompleteMessage;
            }

            if (!option.RequiresDatumTransform)
            {
                return option.Id.Equals(LocalGrid, StringComparison.OrdinalIgnoreCase)
                    ? "Local Grid uses PGD2020 Projected as the mapped input."
                    : $"{option.Name} conversion applied.";
            }

            return option.Datum.Equals("LD1911", StringComparison.OrdinalIgnoreCase)
                ? Ld1911DatumParametersPendingMessage
                : DatumParametersPendingMessage;
        }

        /// <summary>
        /// A valid definition reports success; an invalid one shows its own warning when it has one
        /// and the generic incomplete message otherwise.
        /// </summary>
        private static string BuildTransformStatus(CustomCoordinateSystemDefinition customCrs)
        {
            return customCrs.IsValid
                ? $"{customCrs.Name} conversion applied."
                : !string.IsNullOrWhiteSpace(customCrs.WarningMessage)
                    ? customCrs.WarningMessage
                    : CustomCrsIncompleteMessage;
        }

        /// <summary>
        /// The three manual checks require ManualEntry as the source; because ManualCoordinateType
        /// holds a single value, at most one of them is true for a station.
        /// </summary>
        private static bool IsProjectedManual(GnssStation station)
        {
            return station.CoordinateSource == GnssCoordinateSource.ManualEntry &&
                   station.ManualCoordinateType == GnssManualCoordinateType.Projected;
        }

        private static bool IsGeographicManual(GnssStation station)
        {
            return station.CoordinateSource == GnssCoordinateSource.ManualEntry &&
                   station.ManualCoordinateType == GnssManualCoordinateType.Geographic;
        }

        private static bool IsEcefManual(GnssStation station)
        {
            return station.CoordinateSource == GnssCoordinateSource.ManualEntry &&
                   station.ManualCoordinateType == GnssManualCoordinateType.Ecef;
        }

        private static double DegreesToRadians(double degrees) => degrees * Math.PI / 180.0;
    }
}
