/*
 * Turns a table of boundary rows into parcel vertices, an area, a closure offset and preview
 * segments, and draws the result into a CAD drawing. Each row holds northing and easting text plus
 * a quadrant bearing (N/S, degrees, minutes, E/W) and a distance. Row 0 is the start, or tie, row,
 * and the rows from index 1 supply the parcel vertices. Calculate writes the start point into row
 * 0 and walks the rows forward, turning each bearing and distance into the next row's coordinates;
 * it keeps the unrounded results in a dictionary keyed by row index, which TryGetPoint prefers
 * over row text, and then rewrites bearings and distances from the coordinates. Draw runs
 * Calculate on a copy, or reads coordinates directly when clearing, adds a polyline and an
 * optional tie line in one undo step, and stores a summary in sidecar data.
 */
using CadImport;
using Localization;
using ParcelImport;
using Platform;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Alignment;

public sealed class BoundaryEncoderService
{
    /// <summary>
    /// Tolerance for angles and coordinates: CalculateBearingString uses it to treat an azimuth
    /// that passes 90, 180 or 270 by less than this as a cardinal direction, and PointFromEntity
    /// uses it to reject a first point lying on the origin.
    /// </summary>
    private const double PrecisionTolerance = 0.000001;
    /// <summary>
    /// Used only by Draw, to create the parcel layers and to attach the JSON metadata record to the
    /// drawn polyline.
    /// </summary>
    private readonly ParcelEntityConverter _parcelEntityConverter = new();

    /// <summary>
    /// The caller's list is edited in place, because workingRows is the same reference as rows, so
    /// the start coordinates, recomputed coordinates and refreshed bearings all land in the
    /// caller's rows; Draw passes a copy, so its own rows stay unchanged.
    /// </summary>
    public BdryEncoderCalculationResult Calculate(IList<BdryEncoderRowSnapshot> rows, string startNorthing, string startEasting, bool clearLastCommand, bool closePolygon)
    {
        var workingRows = rows;
        var precisePoints = new Dictionary<int, BdryEncoderPoint>();

        // The start point is applied only when both texts parse; it is then kept exactly as
        // precisePoints[0] and also written as text into row 0, which is created first on an empty
        // list so that index 0 exists.
        if (TryParseFlexibleDouble(startNorthing, out var startY) &&
            TryParseFlexibleDouble(startEasting, out var startX))
        {
            if (workingRows.Count == 0)
            {
                workingRows.Add(CreateRow(StringTable.IdColumnHeader(), StringTable.BdryStartLabel()));
            }

            precisePoints[0] = new BdryEncoderPoint(startY, startX, StringTable.BdryPointLabel());
            var firstRow = workingRows[0] with
            {
                Northing = FormatCoordinate(startY),
                Easting = FormatCoordinate(startX)
            };
            workingRows[0] = firstRow;
        }

        // With clearLastCommand, row coordinates are taken as typed and only the bearing and
        // distance columns are regenerated, without the precise start point; otherwise each row's
        // bearing and distance first set the next row's coordinates, and the columns are then
        // refreshed from those results.
        if (clearLastCommand)
        {
            RefreshBearingAndDistanceFields(workingRows, precisePoints: null);
        }
        else
        {
            RecomputeBackwardCoordinates(workingRows, precisePoints);
            RefreshBearingAndDistanceFields(workingRows, precisePoints);
        }

        // Vertices are built unsanitized here so CalculateStartDelta can still see a final vertex
        // that returns onto the first; the sanitized copy feeds the area, the preview and the
        // status.
        var snapshotRows = workingRows as IReadOnlyList<BdryEncoderRowSnapshot> ?? workingRows.ToList();
        var rawVertices = BuildParcelVertices(snapshotRows, false, precisePoints);
        var parcelVertices = SanitizeParcelVertices(rawVertices);
        var startDeltaNorthing = 0.0;
        var startDeltaEasting = 0.0;
        var startDistance = 0.0;
        // The start delta is the offset from the first vertex to the last: a first vertex of (N
        // 1000, E 2000) and a last of (N 1000.03, E 1999.96) give 0.03, -0.04 and a distance of
        // 0.05, the misclosure of a traverse that returns to its start.
        if (!clearLastCommand)
        {
            (startDeltaNorthing, startDeltaEasting, startDistance) = CalculateStartDelta(rawVertices);
        }

        BdryEncoderPoint? startPrecisePoint;
        // The preview's tie point prefers the exact start held in precisePoints and otherwise
        // parses row 0's text; null means no tie segment is added.
        if (!precisePoints.TryGetValue(0, out var tiePoint))
        {
            startPrecisePoint = TryParseFlexibleDouble(snapshotRows.FirstOrDefault()?.Northing, out var northing) &&
                                TryParseFlexibleDouble(snapshotRows.FirstOrDefault()?.Easting, out var easting)
                ? new BdryEncoderPoint(northing, easting, StringTable.BdryPointLabel())
                : null;
        }
        else
        {
            startPrecisePoint = tiePoint;
        }

        var clippedPreviewSegments = BuildPreviewSegments(snapshotRows, parcelVertices, closePolygon, startPrecisePoint);

        // At least three sanitized vertices are needed for the ready status; with fewer,
        // CalculateArea also returns 0.
        return new BdryEncoderCalculationResult(
            CalculateArea(parcelVertices),
            startDeltaNorthing,
            startDeltaEasting,
            startDistance,
            parcelVertices,
            clippedPreviewSegments,
            parcelVertices.Count >= 3 ? StringTable.BdryStatusPreviewReady() : StringTable.BdryStatusNotEnoughData());
    }

    /// <summary>Converts polyline vertices into rows for the table.</summary>
    public IReadOnlyList<BdryEncoderRowSnapshot> ReadPolylineRows(ScPolyline polyline, int rowCount = 2)
    {
        // Row 0 is a start row with no coordinates, so RefreshBearingAndDistanceFields skips it,
        // and the polyline's vertices follow from row 1.
        var rows = new List<BdryEncoderRowSnapshot>(1);
        rows.Add(CreateRow(StringTable.IdColumnHeader(), StringTable.BdryStartLabel()));
        for (var index = 0; index < polyline.Vertices.Count; index++)
        {
            var pt = polyline.Vertices[index];
            // Vertex i becomes row i+1, whose command names the next id, so vertex 0 gets id "1"
            // and command "2"; the last vertex points back to the start label only when the
            // polyline is closed, and otherwise its command is empty.
            var cmd = index == polyline.Vertices.Count - 1
                ? polyline.IsClosed ? StringTable.BdryStartLabel() : string.Empty
                : (index + 2).ToString(CultureInfo.InvariantCulture);
            var row = CreateRow((index + 1).ToString(CultureInfo.InvariantCulture), cmd) with
            {
                Northing = FormatCoordinate(pt.PreciseY),
                Easting = FormatCoordinate(pt.PreciseX)
            };
            rows.Add(row);
        }

        // PadRows adds rows only when the polyline gave fewer than rowCount rows; bearings and
        // distances are then derived from the read coordinates with no precise points.
        PadRows(rows, rowCount);
        RefreshBearingAndDistanceFields(rows, precisePoints: null);
        return rows;
    }

    /// <summary>
    /// Builds a start point from a point, a block insertion, a text insertion or the first vertex of another entity.
    /// </summary>
    public BdryEncoderPoint? PointFromEntity(ScEntity entity)
    {
        // Point, block and text entities use their position or insertion point, labelled with the
        // layer, the block name or the text. Any other entity falls back to its first point, but a
        // first point with both coordinates within PrecisionTolerance of zero yields null, and so
        // does an entity with no points.
        return entity switch
        {
            ScPointEntity point => new BdryEncoderPoint(point.Position.PreciseY, point.Position.PreciseX, entity.LayerName),
            ScBlockReference block => new BdryEncoderPoint(block.InsertionPoint.PreciseY, block.InsertionPoint.PreciseX, block.BlockName),
            ScText text => new BdryEncoderPoint(text.InsertionPoint.PreciseY, text.InsertionPoint.PreciseX, text.TextString),
            _ => entity.GetPoints().FirstOrDefault() is { } firstPoint && (Math.Abs(firstPoint.PreciseX) > PrecisionTolerance || Math.Abs(firstPoint.PreciseY) > PrecisionTolerance)
                ? new BdryEncoderPoint(firstPoint.PreciseY, firstPoint.PreciseX, entity.LayerName)
                : null
        };
    }

    public BdryEncoderDrawResult Draw(
        CadDrawing drawing,
        CadNodSidecarData sidecarData,
        IReadOnlyList<BdryEncoderRowSnapshot> rows,
        string startNorthing,
        string startEasting,
        string jobName,
        bool clearLastCommand,
        bool closePolygon)
    {
        // With clearLastCommand, the table's coordinates are used as they stand after sanitizing
        // and the start fields are ignored; otherwise Calculate runs on a copy, so the recomputed
        // coordinates reach the vertices without changing rows.
        var vertices = clearLastCommand
            ? BuildParcelVertices(rows, true).ToList()
            : Calculate(rows.ToList(), startNorthing, startEasting, false, closePolygon).ParcelVertices.ToList();

        // This check comes before any layer or entity is created, so a failed draw leaves the
        // drawing untouched.
        if (vertices.Count < 3)
        {
            return BdryEncoderDrawResult.Failure(StringTable.BdryStatusDrawNotEnoughData());
        }

        _parcelEntityConverter.CreateLayers(drawing);
        LayerStandards.GetOrCreateLayer(drawing, StringTable.BdryLayerName());
        LayerStandards.GetOrCreateLayer(drawing, StringTable.BdrySupportLayerName());
        LayerStandards.GetOrCreateLayer(drawing, StringTable.BdryAnnotationLayerName());
        LayerStandards.GetOrCreateLayer(drawing, StringTable.BdryTieLineLayerName());

        var drawnEntities = new List<ScEntity>();
        // Vertices store northing and easting, while ScPoint takes X first, so easting goes to X
        // and northing to Y, as in the tie line below.
        var polylineEntity = new ScPolyline(
            vertices.Select(v => new ScPoint(v.Easting, v.Northing, 0)),
            StringTable.BdryLayerName(),
            StringTable.BlgfLineColor(),
            StringTable.BlgfLineType(),
            -1f,
            true,
            0f,
            null,
            null);
        // The metadata records the start texts and the job name as typed, not the parsed values.
        var metadata = new JsonObject
        {
            [StringTable.XDataKey()] = StringTable.XDataValue(),
            [StringTable.BdryXdataNameKey()] = StringTable.CommandLabel(),
            [StringTable.BdryXdataStartNorthKey()] = startNorthing,
            [StringTable.BdryXdataStartEastKey()] = startEasting,
            [StringTable.BdryXdataJobKey()] = jobName
        };
        _parcelEntityConverter.CreateRecord(polylineEntity, string.Empty, string.Empty, string.Empty, string.Empty, metadata);
        drawnEntities.Add(polylineEntity);

        // The tie line runs from the typed start point to the first vertex and is drawn only when
        // closePolygon is set and both start texts parse; its XData carries the close-line flag.
        if (closePolygon &&
            TryParseFlexibleDouble(startEasting, out var firstX) &&
            TryParseFlexibleDouble(startNorthing, out var firstY) &&
            vertices.Count > 0)
        {
            var tieLine = new ScLine(
                new ScPoint(firstX, firstY, 0),
                new ScPoint(vertices[0].Easting, vertices[0].Northing, 0),
                StringTable.BdryTieLineLayerName(),
                StringTable.BlgfLineColor(),
                StringTable.BlgfLineType(),
                -1f);
            tieLine.SetXData(new CadXData
            {
                ApplicationName = StringTable.EntmakeLspApplicationName(),
                Items =
                [
                    CadXDataItem.FromString(StringTable.BdryCloseLineXdataFlag()),
                    CadXDataItem.FromString(StringTable.XDataValue())
                ]
            });
            drawnEntities.Add(tieLine);
        }

        // All drawn entities are added in one undo step, and the sidecar summary is stored only
        // after they are added.
        drawing.AddEntitiesWithUndo(drawnEntities, StringTable.BdryDrawObjectSuffix());
        StorePerimeterXData(sidecarData, rows, startNorthing, startEasting, jobName, closePolygon, vertices.Count, drawnEntities.Count);

        // The status ends with the vertex count, so four vertices append "4"; the suffix is added
        // only when closePolygon is set.
        var message = $"{StringTable.BdryStatusDrawMessage()}{vertices.Count}";
        if (closePolygon)
        {
            message += StringTable.BdryStatusDrawMessageOpenSuffix();
        }

        return new BdryEncoderDrawResult(true, message, drawnEntities);
    }

    public static BdryEncoderRowSnapshot CreateRow(string id, string command)
    {
        return new BdryEncoderRowSnapshot(id, command, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
    }

    /// <summary>
    /// Each new row's id is the current count, at least 1, and its command is the next number, so
    /// with 3 rows the added row gets id "3" and command "4". Nothing is removed when the list
    /// already reaches minimumCount.
    /// </summary>
    public static void PadRows(List<BdryEncoderRowSnapshot> rows, int minimumCount)
    {
        while (rows.Count < minimumCount)
        {
            var nextId = Math.Max(rows.Count, 1);
            rows.Add(CreateRow(nextId.ToString(CultureInfo.InvariantCulture), (nextId + 1).ToString(CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator in any locale, so the first attempt in
    /// TryParseFlexibleDouble reads these texts back; the two methods below format the same way.
    /// </summary>
    public static string FormatCoordinate(double value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    public static string FormatDistance(double value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    public static string FormatPreciseValue(double value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Each row with a point gets the bearing and distance to its successor in its Ns, Degrees,
    /// Minutes, Ew and Distance fields; a row without a point, or without a usable successor, keeps
    /// what those fields held. Row 0 thus gets the tie line to row 1 when both have points.
    /// </summary>
    private static void RefreshBearingAndDistanceFields(IList<BdryEncoderRowSnapshot> rows, IReadOnlyDictionary<int, BdryEncoderPoint>? precisePoints = null)
    {
        for (var index = 0; index < rows.Count; index++)
        {
            if (!TryGetPoint(rows[index], out var point, precisePoints, index))
            {
                continue;
            }

            BdryEncoderPoint? next = null;
            // A row whose To value is the start label closes back to row 1, the first parcel
            // vertex, instead of going to the next row.
            if (IsThirdColumnValid(rows[index]) && rows.Count > 1 && TryGetPoint(rows[1], out var alternateSelectedNext, precisePoints, 1))
            {
                next = alternateSelectedNext;
            }
            else if (index + 1 < rows.Count && TryGetPoint(rows[index + 1], out var nextPoint, precisePoints, index + 1))
            {
                next = nextPoint;
            }

            if (next is not null)
            {
                var bearing = CalculateBearingString(point, next);
                rows[index] = rows[index] with
                {
                    Ns = bearing.NorthSouth,
                    Degrees = bearing.Degrees.ToString(CultureInfo.InvariantCulture),
                    Minutes = bearing.Minutes.ToString(CultureInfo.InvariantCulture),
                    Ew = bearing.EastWest,
                    Distance = FormatDistance(bearing.Distance)
                };
            }
        }
    }

    /// <summary>
    /// Runs forward: the bearing and distance on row i place row i+1, with easting moving by
    /// distance times the sine and northing by distance times the cosine of the azimuth. For
    /// example, N 30°00' E for 100 from (N 0, E 0) gives E 50 and N 86.6025. Each new point goes
    /// into precisePoints, so the next pass starts from the exact double instead of reparsed text.
    /// </summary>
    private static void RecomputeBackwardCoordinates(IList<BdryEncoderRowSnapshot> rows, Dictionary<int, BdryEncoderPoint> precisePoints)
    {
        for (var index = 0; index < rows.Count - 1; index++)
        {
            if (!TryGetPoint(rows[index], out var current, precisePoints, index))
            {
                continue;
            }

            // A row with no valid movement leaves the next row's coordinates as typed, and the
            // chain resumes from that row's own point.
            if (!TryGetMovement(rows[index], out var bearingDegrees, out var distance))
            {
                continue;
            }

            var radians = bearingDegrees * Math.PI / 180.0;
            var newEasting = current.Easting + distance * Math.Sin(radians);
            var newNorthing = current.Northing + distance * Math.Cos(radians);
            precisePoints[index + 1] = new BdryEncoderPoint(newNorthing, newEasting, StringTable.BdryPointLabel());
            rows[index + 1] = rows[index + 1] with
            {
                Northing = FormatCoordinate(newNorthing),
                Easting = FormatCoordinate(newEasting)
            };
        }
    }

    /// <summary>
    /// Degrees must be a whole number from 0 to 90, minutes from 0 to 59, and the distance must be
    /// positive; the quadrant letters are trimmed and upper-cased before they are compared.
    /// </summary>
    private static bool TryGetMovement(BdryEncoderRowSnapshot row, out double bearingDegrees, out double distance)
    {
        bearingDegrees = 0.0;
        distance = 0.0;
        if (!TryParseFlexibleDouble(row.Distance, out distance) || distance <= 0)
        {
            return false;
        }

        var ns = (row.Ns ?? string.Empty).Trim().ToUpperInvariant();
        var ew = (row.Ew ?? string.Empty).Trim().ToUpperInvariant();
        if (!int.TryParse(row.Degrees, NumberStyles.Integer, CultureInfo.InvariantCulture, out var degrees) ||
            !int.TryParse(row.Minutes, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes) ||
            degrees is < 0 or > 90 ||
            minutes is < 0 or >= 60)
        {
            return false;
        }

        var decimalBearing = degrees + minutes / 60.0;
        // The quadrant bearing becomes a clockwise azimuth from north, so S 45°30' W gives 180 +
        // 45.5 = 225.5 and N 10°00' W gives 350; an unknown pair yields NaN and so false.
        bearingDegrees = (ns, ew) switch
        {
            var (n, e) when n == StringTable.NsNorth() && e == StringTable.EwEast() => decimalBearing,
            var (s, e) when s == StringTable.NsSouth() && e == StringTable.EwEast() => 180.0 - decimalBearing,
            var (s, w) when s == StringTable.NsSouth() && w == StringTable.EwWest() => 180.0 + decimalBearing,
            var (n, w) when n == StringTable.NsNorth() && w == StringTable.EwWest() => 360.0 - decimalBearing,
            _ => double.NaN
        };

        return !double.IsNaN(bearingDegrees);
    }

    /// <summary>
    /// The azimuth comes from Atan2(dE, dN), measured clockwise from north and shifted into [0,
    /// 360). Identical points give azimuth 0 and distance 0, which is N 0°00' E.
    /// </summary>
    private static Bearing CalculateBearingString(BdryEncoderPoint start, BdryEncoderPoint end)
    {
        var deltaEasting = end.Easting - start.Easting;
        var deltaNorthing = end.Northing - start.Northing;
        var distance = Math.Sqrt((deltaEasting * deltaEasting) + (deltaNorthing * deltaNorthing));
        var azimuth = (Math.Atan2(deltaEasting, deltaNorthing) * 180.0 / Math.PI + 360.0) % 360.0;
        string ns, ew;
        double decimalDegrees;

        if (azimuth < 90)
        {
            ns = StringTable.NsNorth();
            ew = StringTable.EwEast();
            decimalDegrees = azimuth;
        }
        else if (Math.Abs(azimuth - 90) <= PrecisionTolerance)
        {
            ns = StringTable.NsSouth();
            ew = StringTable.EwEast();
            decimalDegrees = 90.0;
        }
        else if (azimuth < 180)
        {
            ns = StringTable.NsSouth();
            ew = StringTable.EwEast();
            decimalDegrees = 180.0 - azimuth;
        }
        else if (Math.Abs(azimuth - 180) <= PrecisionTolerance)
        {
            ns = StringTable.NsSouth();
            ew = StringTable.EwWest();
            decimalDegrees = 0.0;
        }
        else if (azimuth < 270)
        {
            ns = StringTable.NsSouth();
            ew = StringTable.EwWest();
            decimalDegrees = azimuth - 180.0;
        }
        else if (Math.Abs(azimuth - 270) <= PrecisionTolerance)
        {
            ns = StringTable.NsNorth();
            ew = StringTable.EwWest();
            decimalDegrees = 90.0;
        }
        else
        {
            ns = StringTable.NsNorth();
            ew = StringTable.EwWest();
            decimalDegrees = 360.0 - azimuth;
        }

        // Minutes are rounded half away from zero, and a result of 60 carries into degrees:
        // 29.9999° gives 29 and round(59.994) = 60, so the bearing becomes 30°00'. Math.Min caps
        // degrees at 90.
        var wholeDegrees = (int)decimalDegrees;
        var minutes = (int)Math.Round((decimalDegrees - wholeDegrees) * 60.0, MidpointRounding.AwayFromZero);
        if (minutes == 60)
        {
            wholeDegrees++;
            minutes = 0;
        }

        return new Bearing(ns, Math.Min(wholeDegrees, 90), minutes, ew, distance);
    }

    /// <summary>
    /// The tie segment, flagged true, comes first, then one segment per consecutive pair of
    /// vertices, then a closing segment from last to first when there are more than two vertices
    /// and ShouldClosePolygon agrees.
    /// </summary>
    private static IReadOnlyList<BdryEncoderPreviewSegment> BuildPreviewSegments(IReadOnlyList<BdryEncoderRowSnapshot> rows, IReadOnlyList<BdryEncoderPoint> vertices, bool closePolygon, BdryEncoderPoint? tiePoint = null)
    {
        var segments = new List<BdryEncoderPreviewSegment>();
        if (closePolygon && tiePoint is not null && vertices.Count > 0)
        {
            segments.Add(new BdryEncoderPreviewSegment(tiePoint, vertices[0], true));
        }

        for (var index = 0; index < vertices.Count - 1; index++)
        {
            segments.Add(new BdryEncoderPreviewSegment(vertices[index], vertices[index + 1], false));
        }

        if (vertices.Count > 2 && ShouldClosePolygon(rows, vertices.Count))
        {
            segments.Add(new BdryEncoderPreviewSegment(vertices[^1], vertices[0], false));
        }

        return segments;
    }

    /// <summary>
    /// Looks at the row at index vertexCount, which is the last vertex row when every row from 1
    /// produced a vertex, and closes when its To value is the start label; when no row exists at
    /// that index it closes.
    /// </summary>
    private static bool ShouldClosePolygon(IReadOnlyList<BdryEncoderRowSnapshot> rows, int vertexCount)
    {
        var index = vertexCount;
        if (index >= rows.Count)
        {
            return true;
        }

        return IsThirdColumnValid(rows[index]);
    }

    private static bool IsThirdColumnValid(BdryEncoderRowSnapshot row)
    {
        return string.Equals(row.To?.Trim(), StringTable.BdryStartLabel(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Row 0 is skipped because it holds the start point; a later row with neither a stored precise
    /// point nor parseable coordinates is dropped, and the vertices after it move up.
    /// </summary>
    private static List<BdryEncoderPoint> BuildParcelVertices(IReadOnlyList<BdryEncoderRowSnapshot> rows, bool sanitize = true, IReadOnlyDictionary<int, BdryEncoderPoint>? precisePoints = null)
    {
        var vertices = new List<BdryEncoderPoint>();
        for (var index = 1; index < rows.Count; index++)
        {
            if (TryGetPoint(rows[index], out var point, precisePoints, index))
            {
                vertices.Add(point);
            }
        }

        return sanitize ? SanitizeParcelVertices(vertices) : vertices;
    }

    /// <summary>
    /// Repeatedly drops the last vertex while it lies within 0.001 of the first on both axes,
    /// keeping at least one, so A, B, C, A' with A' 0.0004 off A becomes A, B, C.
    /// </summary>
    private static List<BdryEncoderPoint> SanitizeParcelVertices(IReadOnlyList<BdryEncoderPoint> vertices)
    {
        var sanitized = vertices.ToList();
        while (sanitized.Count > 1 &&
               Math.Abs(sanitized[0].Northing - sanitized[^1].Northing) <= 0.001 &&
               Math.Abs(sanitized[0].Easting - sanitized[^1].Easting) <= 0.001)
        {
            sanitized.RemoveAt(sanitized.Count - 1);
        }

        return sanitized;
    }

    /// <summary>
    /// A precise point stored for the row index wins over the row text; a rowIndex of -1 or a null
    /// dictionary means only the text counts. On failure the point stays at (0, 0), and callers
    /// skip it by checking the return value.
    /// </summary>
    private static bool TryGetPoint(BdryEncoderRowSnapshot row, out BdryEncoderPoint point, IReadOnlyDictionary<int, BdryEncoderPoint>? precisePoints = null, int rowIndex = -1)
    {
        point = new BdryEncoderPoint(0, 0, StringTable.BdryPointLabel());
        if (rowIndex >= 0 && precisePoints is not null && precisePoints.TryGetValue(rowIndex, out var storedPoint) && storedPoint is not null)
        {
            point = storedPoint;
            return true;
        }

        if (!TryParseFlexibleDouble(row.Northing, out var northing) ||
            !TryParseFlexibleDouble(row.Easting, out var easting))
        {
            return false;
        }

        point = new BdryEncoderPoint(northing, easting, StringTable.BdryPointLabel());
        return true;
    }

    /// <summary>
    /// Applies the shoelace formula over the closed ring, wrapping from the last vertex to the
    /// first, and the absolute value makes the result independent of winding direction. For
    /// example, (N 0, E 0), (0, 10), (10, 10), (10, 0) sum to -200, giving an area of 100 in
    /// squared coordinate units.
    /// </summary>
    private static double CalculateArea(IReadOnlyList<BdryEncoderPoint> vertices)
    {
        if (vertices.Count < 3)
        {
            return 0.0;
        }

        var sum = 0.0;
        for (var index = 0; index < vertices.Count; index++)
        {
            var current = vertices[index];
            var next = vertices[(index + 1) % vertices.Count];
            sum += (current.Northing * next.Easting) - (next.Northing * current.Easting);
        }

        return Math.Abs(sum) / 2.0;
    }

    private static (double DeltaNorthing, double DeltaEasting, double Distance) CalculateStartDelta(IReadOnlyList<BdryEncoderPoint> vertices)
    {
        if (vertices.Count == 0)
        {
            return (0, 0, 0);
        }

        var start = vertices[0];
        var end = vertices[^1];
        var deltaNorthing = end.Northing - start.Northing;
        var deltaEasting = end.Easting - start.Easting;
        var distance = Math.Sqrt((deltaNorthing * deltaNorthing) + (deltaEasting * deltaEasting));
        return (deltaNorthing, deltaEasting, distance);
    }

    private static bool TryParseFlexibleDouble(string? raw, out double value)
    {
        // Invariant culture without grouping is tried first. The current culture comes next for
        // locale-style input, and invariant culture with grouping last, so "1,234.5" reads as 1234.5.
        return double.TryParse(
                   raw,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out value) ||
               double.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value) ||
               double.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Keys compare case-insensitively, flags and counts are written with invariant culture, and
    /// the seed row count is the number of rows passed to Draw, not the vertex count.
    /// </summary>
    private static void StorePerimeterXData(CadNodSidecarData sidecarData, IReadOnlyList<BdryEncoderRowSnapshot> rows, string startNorthing, string startEasting, string jobName, bool isClosed, int vertexCount, int drawObjectCount)
    {
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.BdryXdataEntityType()] = StringTable.XDataValue(),
            [StringTable.FieldNameS()] = startNorthing,
            [StringTable.FieldNameT()] = startEasting,
            [StringTable.OtJobJ()] = jobName,
            [StringTable.BdryXdataIsClosed()] = isClosed.ToString(CultureInfo.InvariantCulture),
            [StringTable.BdryXdataVertexCount()] = vertexCount.ToString(CultureInfo.InvariantCulture),
            [StringTable.BdryXdataDrawObjectCount()] = drawObjectCount.ToString(CultureInfo.InvariantCulture),
            [StringTable.BdryXdataSeedRowCount()] = rows.Count.ToString(CultureInfo.InvariantCulture)
        };

        SidecarStore.StoreValueSet(sidecarData, StringTable.XDataValue(), metadata, true);
    }

    /// <summary>
    /// Quadrant bearing result: degrees from 0 to 90 and minutes from 0 to 59, together with the
    /// straight-line distance between the two points.
    /// </summary>
    private readonly record struct Bearing(string NorthSouth, int Degrees, int Minutes, string EastWest, double Distance);
}
