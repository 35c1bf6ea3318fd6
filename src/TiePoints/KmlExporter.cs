/*
 * Converts the entities of a CAD drawing into a KML or KMZ file. Export checks the options, takes
 * features from the extractor and turns each one into a Placemark through CreatePlacemark and
 * ConvertCoordinates. Every converted point also widens a shared bounding box. If a basemap is
 * set, that box decides which map tiles are added as ground overlays. Warnings from extraction and
 * from failed conversions are gathered in one list that ends up in the result.
 */
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Survey.Kml;
using ScPoint = GalriNor.App.CAD.Entities.ScPoint;

namespace TiePoints;

public sealed class KmlExporter
{
    /// <summary>
    /// Every element is created in the KML 2.2 namespace. An element without it would not be read
    /// as KML.
    /// </summary>
    private static readonly XNamespace NS = "http://www.opengis.net/kml/2.2";
    /// <summary>
    /// Upper limit on the number of basemap tiles that CreateBasemapOverlay aims for when it lowers
    /// the zoom level.
    /// </summary>
    internal const int MaxMapTiles = 32;
    private readonly PhilippineGridConverter _reprojector = new();
    private readonly FeatureExtractor _entityCollector = new();
    private readonly LayerColorFormatter _styleBuilder = new();

    public KmlExportResult Export(CadDrawing cad, KmlExportOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.OutputFilePath))
        {
            throw new ArgumentException("An output file path is required.");
        }

        if (!_reprojector.IsKnownDatum(options.Datum))
        {
            throw new InvalidOperationException("The survey datum is not supported for KML export: " + options.Datum);
        }

        // The return value is thrown away, so the call matters only for its side effects. Any
        // exception it throws stops the export before a folder is created or a file is written.
        _ = _reprojector.GetCentralMeridian(options.Zone);
        var outputPath = Path.GetFullPath(options.OutputFilePath);
        var directory = Path.GetDirectoryName(outputPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("The KML output path must include a folder.");
        }

        Directory.CreateDirectory(directory);
        var entities = _entityCollector.Extract(cad, options, out var warnings);
        // A mutable copy, so CreatePlacemark can add its own skip warnings. SkippedCount later
        // counts every line in it, from extraction and from conversion.
        var warningList = warnings.ToList();

        var document = new XElement(
            NS + "Document",
            new XElement(NS + "name", Path.GetFileNameWithoutExtension(outputPath)),
            new XElement(NS + "description", BuildDocumentDescription(options)),
            CreateStyles(options));

        var folder = new XElement(NS + "Folder", new XElement(NS + "name", "Survey CAD export"));
        var exportedCount = 0;
        // One box is shared across all placemarks, so it ends up covering every converted
        // coordinate of the export.
        var latitudeBounds = new BoundingBox();
        foreach (var entity in entities)
        {
            var placemark = CreatePlacemark(entity, options, warningList, latitudeBounds);
            if (placemark is not null)
            {
                folder.Add(placemark);
                exportedCount++;
            }
        }

        var basemap = options.Basemap;
        // HasValue is false when no coordinate was converted, so no tiles are requested for an
        // empty export.
        if (basemap is not null && latitudeBounds.HasValue)
        {
            document.Add(CreateBasemapOverlay(basemap, latitudeBounds));
        }

        document.Add(folder);
        var root = new XElement(NS + "kml", document);
        // The extension is compared without regard to case, so ".KMZ" also produces a zipped file.
        // Any other extension gets plain KML text.
        if (Path.GetExtension(outputPath).Equals(".kmz", StringComparison.OrdinalIgnoreCase))
        {
            WriteKmz(root, outputPath);
        }
        else
        {
            File.WriteAllText(outputPath, root.ToString(SaveOptions.DisableFormatting));
        }

        return new KmlExportResult
        {
            OutputPath = outputPath,
            ExportedCount = exportedCount,
            SkippedCount = warningList.Count,
            Warnings = warningList
        };
    }

    /// <summary>
    /// Returns null when the entity yields no coordinates, either because it had no points or
    /// because one conversion failed. Export leaves such entities out of the count.
    /// </summary>
    private XElement? CreatePlacemark(SurveyLotRecord entity, KmlExportOptions options, List<string> warnings, BoundingBox latitudeBounds)
    {
        var coordinates = ConvertCoordinates(entity.Points, options, warnings, entity);
        if (coordinates.Count == 0)
        {
            return null;
        }

        foreach (var coordinate in coordinates)
        {
            latitudeBounds.Extend(coordinate);
        }

        var placemark = new XElement(NS + "Placemark",
            new XElement(NS + "name", CreatePlacemarkName(entity, options)),
            new XElement(NS + "styleUrl", "#surveyLot"),
            new XElement(NS + "ExtendedData",
                new XElement(NS + "Data", new XAttribute("name", "source_layer"), new XElement(NS + "value", entity.LayerName)),
                new XElement(NS + "Data", new XAttribute("name", "source_entity"), new XElement(NS + "value", entity.EntityType)),
                new XElement(NS + "Data", new XAttribute("name", "lot_number"), new XElement(NS + "value", entity.LotNumber)),
                new XElement(NS + "Data", new XAttribute("name", "claimant"), new XElement(NS + "value", entity.ClaimantName)),
                new XElement(NS + "Data", new XAttribute("name", "lot_type"), new XElement(NS + "value", entity.LotType)),
                new XElement(NS + "Data", new XAttribute("name", "area_m2"), new XElement(NS + "value", entity.Area?.ToString("0.00", CultureInfo.InvariantCulture) ?? string.Empty))));

        // A closed entity always becomes a Polygon, even with a single point. Otherwise one point
        // gives a Point and two or more give a LineString.
        if (entity.IsClosedPolygon)
        {
            placemark.Add(new XElement(NS + "Polygon", new XElement(NS + "outerBoundaryIs", new XElement(NS + "LinearRing", new XElement(NS + "coordinates", FormatCoordinates(coordinates))))));
        }
        else if (coordinates.Count == 1)
        {
            placemark.Add(new XElement(NS + "Point", new XElement(NS + "coordinates", FormatCoordinates(coordinates))));
        }
        else
        {
            placemark.Add(new XElement(NS + "LineString", new XElement(NS + "coordinates", FormatCoordinates(coordinates))));
        }

        return placemark;
    }
    
    private IReadOnlyList<GeodeticCoordinate> ConvertCoordinates(IReadOnlyList<ScPoint> points, KmlExportOptions options, List<string> warnings, SurveyLotRecord entity)
    {
        var coordinates = new List<GeodeticCoordinate>(points.Count);
        
        GeodeticCoordinate? referenceOffset = null;

        // Calculate the automatic datum-to-datum reference adjustment if the manual reference point mode is active
        if (!options.DoNotUseReferencePoint)
        {
            // This runs outside the try below, so a failure here is not turned into a warning and
            // ends the whole export. The offset is recomputed for every entity.
            var origWgs = _reprojector.GridToGeographic(options.ReferenceEasting, options.ReferenceNorthing, options.Datum, options.Zone);
            // Example: a stored reference latitude of 14.60 and a converted latitude of 14.59 give
            // an offset of +0.01, which is added to every point.
            referenceOffset = new GeodeticCoordinate(
                options.ReferenceLatitude - origWgs.Latitude,
                options.ReferenceLongitude - origWgs.Longitude);
        }

        foreach (var point in points)
        {
            try
            {
                var coord = _reprojector.GridToGeographic(point.PreciseX, point.PreciseY, options.Datum, options.Zone);
                if (referenceOffset.HasValue)
                {
                    var offset = referenceOffset.Value;
                    coord = new GeodeticCoordinate(
                        coord.Latitude + offset.Latitude,
                        coord.Longitude + offset.Longitude);
                }

                coordinates.Add(coord);
            }
            catch (Exception exception)
            {
                warnings.Add($"Skipped {entity.EntityType} on '{entity.LayerName}': {exception.Message}");
                // One bad point drops the whole entity. Points already converted are discarded,
                // and one warning is logged for the entity.
                return Array.Empty<GeodeticCoordinate>();
            }
        }

        return coordinates;
    }

    private XElement CreateStyles(KmlExportOptions options)
    {
        // Only one style exists, with id "surveyLot". Each placemark points to it through
        // "#surveyLot", so the two strings must stay the same.
        return new XElement(NS + "Style",
            new XAttribute("id", "surveyLot"),
            new XElement(NS + "LineStyle",
                new XElement(NS + "color", _styleBuilder.Format(options.LineColor)),
                new XElement(NS + "width", options.LineWidth.ToString("0.##", CultureInfo.InvariantCulture))),
            new XElement(NS + "PolyStyle",
                new XElement(NS + "color", _styleBuilder.Format(options.FillColor, options.FillOpacity)),
                new XElement(NS + "fill", "1"),
                new XElement(NS + "outline", "1")));
    }

    private static string FormatCoordinates(IReadOnlyList<GeodeticCoordinate> coordinates)
    {
        // KML needs longitude first, then latitude, then altitude. For example, latitude 14.5 and
        // longitude 121 give "121,14.5,0". InvariantCulture keeps the decimal point no matter the
        // system locale.
        return string.Join(" ", coordinates.Select(c => c.Longitude.ToString("0.##########", CultureInfo.InvariantCulture) + "," + c.Latitude.ToString("0.##########", CultureInfo.InvariantCulture) + ",0"));
    }

    private static string CreatePlacemarkName(SurveyLotRecord entity, KmlExportOptions options)
    {
        if (!options.IncludeLabels)
        {
            return entity.EntityType + " " + entity.LayerName;
        }

        var parts = new List<string>();
        if (options.IncludeLotNames && !string.IsNullOrWhiteSpace(entity.LotNumber))
        {
            parts.Add(entity.LotNumber);
        }

        if (options.IncludeClaimantNames && !string.IsNullOrWhiteSpace(entity.ClaimantName))
        {
            parts.Add(entity.ClaimantName);
        }

        // LotType is added whenever labels are on, whatever the other two flags say. For example,
        // lot "12", an empty claimant and type "A" give "12 | A".
        if (!string.IsNullOrWhiteSpace(entity.LotType))
        {
            parts.Add(entity.LotType);
        }

        return parts.Count > 0 ? string.Join(" | ", parts) : entity.EntityType + " " + entity.LayerName;
    }

    private static string BuildDocumentDescription(KmlExportOptions options)
    {
        var referenceMode = options.DoNotUseReferencePoint ? "Automatic exact position" : "Manual reference evaluated origin";
        var description = $"Survey CAD geodetic export. Datum: {options.Datum}; zone: {options.Zone}; reference mode: {referenceMode}";
        var basemap = options.Basemap;
        // Imagery details go into the description only when the attribution is not blank.
        if (basemap is not null && !string.IsNullOrWhiteSpace(basemap.Attribution))
        {
            description += $"; imagery: {basemap.DisplayName}; attribution: {basemap.Attribution}";
        }

        return description;
    }

    private static XElement CreateBasemapOverlay(KmlBasemap basemap, BoundingBox bounds)
    {
        var north = bounds.MaxLatitude;
        var south = bounds.MinLatitude;
        var east = bounds.MaxLongitude;
        var west = bounds.MinLongitude;
        // The padding is a quarter of the span but never less than 0.0005 degrees. For a span of
        // 0.001 degrees, a quarter would be 0.00025, so 0.0005 is used.
        var latitudePadding = Math.Max((north - south) * 0.25d, 0.0005d);
        var longitudePadding = Math.Max((east - west) * 0.25d, 0.0005d);
        // 85.05112878 is the latitude limit of the square Web Mercator tile grid. Clamping keeps
        // the tile formulas finite.
        south = Math.Max(bounds.MinLatitude - latitudePadding, -85.05112878d);
        north = Math.Min(bounds.MaxLatitude + latitudePadding, 85.05112878d);
        west = Math.Max(bounds.MinLongitude - longitudePadding, -180d);
        east = Math.Min(bounds.MaxLongitude + longitudePadding, 180d);

        var zoom = basemap.MaxZoom;
        int minX;
        int maxX;
        int minY;
        int maxY;
        while (true)
        {
            (minX, minY) = TileIndex(north, west, zoom);
            (maxX, maxY) = TileIndex(south, east, zoom);
            // The cast to long keeps the product from overflowing. Example: 3 columns by 12 rows
            // is 36 tiles, more than 32, so the zoom drops by one. At zoom 1 or lower the loop
            // stops whatever the count, and a MaxZoom of 1 or less stops it at once.
            if ((long)(maxX - minX + 1) * (maxY - minY + 1) <= MaxMapTiles || zoom <= 1)
            {
                break;
            }

            zoom--;
        }

        var folder = new XElement(NS + "Folder",
            new XElement(NS + "name", "Online map imagery: " + basemap.DisplayName),
            new XElement(NS + "description", ("Bundled tile overlay from " + basemap.DisplayName + ". " + basemap.Attribution).Trim()));
        for (var tileY = minY; tileY <= maxY; tileY++)
        {
            for (var tileX = minX; tileX <= maxX; tileX++)
            {
                folder.Add(
                    new XElement(
                        NS + "GroundOverlay",
                        new XElement(NS + "name", string.Create(CultureInfo.InvariantCulture, $"{zoom}/{tileX}/{tileY}")),
                        new XElement(NS + "Icon", new XElement(NS + "href", basemap.BuildTileUrl(zoom, tileX, tileY))),
                        new XElement(
                            NS + "LatLonBox",
                            new XElement(NS + "north", FormatDegrees(LatitudeFromTileY(tileY, zoom))),
                            new XElement(NS + "south", FormatDegrees(LatitudeFromTileY(tileY + 1, zoom))),
                            new XElement(NS + "east", FormatDegrees(LongitudeFromTileX(tileX + 1, zoom))),
                            new XElement(NS + "west", FormatDegrees(LongitudeFromTileX(tileX, zoom))))));
            }
        }

        return folder;
    }

    private static (int x, int y) TileIndex(double latitude, double longitude, int zoom)
    {
        // This is the standard Web Mercator tile indexing. Example: at zoom 1, longitude 0 gives x
        // = floor(0.5 × 2) = 1.
        var tileCount = 1 << zoom;
        var latitudeRadians = latitude * Math.PI / 180d;
        var x = (int)Math.Floor((longitude + 180d) / 360d * tileCount);
        var y = (int)Math.Floor((1d - Math.Log(Math.Tan(latitudeRadians) + 1d / Math.Cos(latitudeRadians)) / Math.PI) / 2d * tileCount);
        // Longitude 180 or the latitude limit would give an index equal to tileCount. Clamping
        // folds it back to the last tile.
        return (Math.Clamp(x, 0, tileCount - 1), Math.Clamp(y, 0, tileCount - 1));
    }

    private static double LongitudeFromTileX(int x, int zoom)
    {
        // The inverse of the x index, for the west edge of a tile. Example: at zoom 2, x = 1 gives
        // 1/4 × 360 − 180 = −90. An x of tileCount gives 180.
        return (double)x / (1 << zoom) * 360d - 180d;
    }

    private static double LatitudeFromTileY(int y, int zoom)
    {
        var n = Math.PI - 2d * Math.PI * y / (1 << zoom);
        // Turns a row index back into the latitude of the row's north edge. Row 0 gives about
        // 85.0511.
        return 180d / Math.PI * Math.Atan(Math.Sinh(n));
    }

    private static string FormatDegrees(double value) => value.ToString("0.##########", CultureInfo.InvariantCulture);

    private static void WriteKmz(XElement root, string outputPath)
    {
        // FileMode.CreateNew throws if the file already exists, so any earlier output is deleted
        // first.
        if (File.Exists(outputPath))
        {
            File.Delete(outputPath);
        }

        using var stream = new FileStream(outputPath, FileMode.CreateNew);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create);
        // The using declarations are disposed in reverse order. The writer flushes into the entry
        // before the archive and the stream close. The zip holds the single entry doc.kml.
        using var writer = new StreamWriter(archive.CreateEntry("doc.kml").Open());
        writer.Write(root.ToString(SaveOptions.DisableFormatting));
    }

    private sealed class BoundingBox
    {
        /// <summary>
        /// The box starts inverted, minimum above maximum, so HasValue stays false until the first
        /// call to Extend.
        /// </summary>
        public double MinLatitude { get; private set; } = double.MaxValue;
        public double MaxLatitude { get; private set; } = double.MinValue;
        public double MinLongitude { get; private set; } = double.MaxValue;
        public double MaxLongitude { get; private set; } = double.MinValue;
        public bool HasValue => MinLatitude <= MaxLatitude && MinLongitude <= MaxLongitude;

        public void Extend(GeodeticCoordinate coordinate)
        {
            MinLatitude = Math.Min(MinLatitude, coordinate.Latitude);
            MaxLatitude = Math.Max(MaxLatitude, coordinate.Latitude);
            MinLongitude = Math.Min(MinLongitude, coordinate.Longitude);
            MaxLongitude = Math.Max(MaxLongitude, coordinate.Longitude);
        }
    }
}
