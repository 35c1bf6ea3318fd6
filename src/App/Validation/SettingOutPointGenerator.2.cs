/*
 * Places setting-out circles on the corners of lot polylines in a CadDrawing and turns each circle
 * into a SurveyPointRecord measured from the nearest circle on the StringTable.bbJ() layer. The
 * records are then stored in the drawing's sidecar and in a JSON file beside the drawing. Generate
 * reads the survey flag from the sidecar and hands off to automatic or manual placement, and both
 * end in the shared helpers here. Points are matched in two ways: PointKey snaps coordinates to a
 * 0.001 grid for dictionary lookups, while PointsCoincide compares raw coordinates within the same
 * tolerance. Lot and vertex numbers travel as LotVertex values and are written into each circle's
 * extended data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Globalization;
using CadImport;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Project;
using GalriNor.App.Services.Survey;

namespace App.Validation
{
    public sealed partial class SettingOutPointGenerator
    {
        public const string SetoutCornerKey = "SetoutCorner";
        public const string SetoutLineKey = "SetoutLine";
        public const string TraverseStaKey = "TraverseSta";
        public const string ResultantLotKey = "ResultantLot";
        public const string BlockLotKey = "BlockLot";
        public const string MotherLotKey = "MotherLot";
        public const string ConsolidationBoundaryKey = "ConsolidationBoundary";
        public const string SettingOutPointsLayer = "SettingOutPoints";
        /// <summary>
        /// Grid step for PointKey and the per-axis tolerance used by PointsCoincide, in drawing
        /// units.
        /// </summary>
        private const double CoordinateTolerance = 0.001;
        /// <summary>
        /// Radius given to every circle that CreateSettingCircle makes.
        /// </summary>
        private const float MarkerRadius = 0.3f;
        /// <summary>
        /// Indented output for the JSON export written by WriteSetoutJson.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        /// <summary>
        /// Pairs a lot number with a vertex number to identify one corner. Equality compares the
        /// lot number ordinally and case-sensitively, so "a" and "A" are different values here,
        /// while BuildRecords upper-cases lot numbers for its own duplicate check.
        /// </summary>
        private readonly struct LotVertex : IEquatable<LotVertex>
        {
            private readonly string lotNumber;
            private readonly int vertexIndex;

            public LotVertex(string LotNumber, int VertexIndex)
            {
                lotNumber = LotNumber; vertexIndex = VertexIndex;
            }
            public string LotNumber
            {
                get => lotNumber;
                init => lotNumber = value;
            }
            public int VertexIndex
            {
                get => vertexIndex;
                init => vertexIndex = value;
            }

            /// <summary>
            /// Builds a record-style text from fixed StringTable pieces, the lot number and the
            /// vertex number; the local function always reports that members were printed, so a
            /// space always comes before the closing brace.
            /// </summary>
            public override string ToString()
            {
                var self = this;
                var sb = new StringBuilder();
                sb.Append(StringTable.LookupString23860());
                sb.Append(StringTable.BYi());
                if (PrintMembers(sb))
                {
                    sb.Append(' ');
                }
                sb.Append('}');
                return sb.ToString();

                bool PrintMembers(StringBuilder builder)
                {
                    builder.Append(StringTable.cLa());
                    builder.Append((object)(self.LotNumber));
                    builder.Append(StringTable.bSm());
                    builder.Append((self.VertexIndex.ToString()));
                    return true;
                }
            }
            public static bool operator !=(LotVertex left, LotVertex right) => !(left == right);
            public static bool operator ==(LotVertex left, LotVertex right) => left.Equals(right);

            /// <summary>
            /// Mixes the two field hashes with a fixed multiplier; the default string comparer
            /// hashes a null lot number without throwing.
            /// </summary>
            public override int GetHashCode()
            {
                return EqualityComparer<string>.Default.GetHashCode(lotNumber) * -1521134295
                    + EqualityComparer<int>.Default.GetHashCode(vertexIndex);
            }
            public override bool Equals(object? obj)
            {
                return obj is LotVertex other && Equals(other);
            }
            public bool Equals(LotVertex other)
            {
                return EqualityComparer<string>.Default.Equals(lotNumber, other.lotNumber)
                    && EqualityComparer<int>.Default.Equals(vertexIndex, other.vertexIndex);
            }
            public void Deconstruct(out string LotNumber, out int VertexIndex)
            {
                LotNumber = this.LotNumber; VertexIndex = this.VertexIndex;
            }
        }

        /// <summary>
        /// Snaps a coordinate to integer multiples of CoordinateTolerance so that nearly equal
        /// points share one dictionary key across the generator.
        /// </summary>
        private readonly struct PointKey : IEquatable<PointKey>
        {
            private readonly long x;
            private readonly long y;

            public PointKey(long X, long Y)
            {
                x = X; y = Y;
            }
            public long X
            {
                get => x;
                init => x = value;
            }
            public long Y
            {
                get => y;
                init => y = value;
            }

            /// <summary>
            /// Divides by 0.001 and rounds halves away from zero; for example, X = 12.3456 gives
            /// 12345.6 and then the key 12346. Points closer than the tolerance can still get
            /// different keys when they straddle a rounding boundary: 0.0004 maps to 0, but 0.0006
            /// maps to 1.
            /// </summary>
            public static PointKey FromPoint(ScPoint point)
                => new(
                    (long)Math.Round(point.PreciseX / CoordinateTolerance, MidpointRounding.AwayFromZero),
                    (long)Math.Round(point.PreciseY / CoordinateTolerance, MidpointRounding.AwayFromZero));

            public override string ToString()
            {
                var self = this;
                var sb = new StringBuilder();
                sb.Append(StringTable.LookupString23861());
                sb.Append(StringTable.BYi());
                if (PrintMembers(sb))
                {
                    sb.Append(' ');
                }
                sb.Append('}');
                return sb.ToString();

                bool PrintMembers(StringBuilder builder)
                {
                    builder.Append(StringTable.bkK());
                    builder.Append(self.X.ToString());
                    builder.Append(StringTable.bkk());
                    builder.Append(self.Y.ToString());
                    return true;
                }
            }
            public static bool operator !=(PointKey left, PointKey right) => !(left == right);
            public static bool operator ==(PointKey left, PointKey right) => left.Equals(right);

            /// <summary>
            /// Uses the same hash mix as LotVertex, applied to the two snapped integers.
            /// </summary>
            public override int GetHashCode()
            {
                return EqualityComparer<long>.Default.GetHashCode(x) * -1521134295
                    + EqualityComparer<long>.Default.GetHashCode(y);
            }
            public override bool Equals(object? obj)
            {
                return obj is PointKey other && Equals(other);
            }
            public bool Equals(PointKey other)
            {
                return EqualityComparer<long>.Default.Equals(x, other.x)
                    && EqualityComparer<long>.Default.Equals(y, other.y);
            }
            public void Deconstruct(out long X, out long Y)
            {
                X = this.X; Y = this.Y;
            }
        }

        /// <summary>
        /// Dialog entry point. It throws ArgumentNullException for a null document, sidecar or
        /// options. A null or blank activeDocumentPath is allowed and only means that no JSON file
        /// is written.
        /// </summary>
        public GenerateSettingPointsResult Generate(
            CadDrawing document,
            CadNodSidecarData sidecar,
            GenerateSettingPointsDialogResult options,
            string? activeDocumentPath)
        {
            ArgumentNullException.ThrowIfNull(document);
            ArgumentNullException.ThrowIfNull(sidecar);
            ArgumentNullException.ThrowIfNull(options);

            // The pl() value set is read first and the axb() set overwrites matching keys. As a
            // result, the survey type that SaveSidecar wrote into axb() wins over anything stored
            // under pl().
            var sidecarSettings = SidecarStore.CollectStringValues(sidecar, StringTable.pl());
            foreach (var kvp in SidecarStore.CollectStringValues(sidecar, StringTable.axb()))
            {
                sidecarSettings[kvp.Key] = kvp.Value;
            }
            // A survey is resultant only when the stored value, trimmed, equals WI() ignoring
            // case; a missing key counts as non-resultant.
            var isResultantSurvey = sidecarSettings.TryGetValue(StringTable.apP(), out var surveyType)
                && surveyType.Trim().Equals(StringTable.WI(), StringComparison.OrdinalIgnoreCase);

            // The options decide only the method; the manual path works out the resultant flag
            // again on its own.
            return options.Method == GenerateSettingPointsMethod.ManualSelection
                ? GenerateFromManualSelection(document, sidecar, activeDocumentPath)
                : GenerateAutomatically(document, sidecar, isResultantSurvey, activeDocumentPath);
        }

        /// <summary>
        /// Circles on the bbJ() layer; CompleteGeneration passes them to BuildRecords as the
        /// stations that distances and azimuths are measured from.
        /// </summary>
        private static IReadOnlyList<ScCircle> GetCornerCircles(CadDrawing document)
            => [.. document.Entities.OfType<ScCircle>().Where(circle => circle.LayerName.Equals(StringTable.bbJ(), StringComparison.OrdinalIgnoreCase))];

        /// <summary>
        /// Circles on the bxj() layer, the same layer that CreateSettingCircle draws on and
        /// EnsureLayer prepares.
        /// </summary>
        private static IReadOnlyList<ScCircle> GetSettingCircles(CadDrawing document)
            => [.. document.Entities.OfType<ScCircle>().Where(circle => circle.LayerName.Equals(StringTable.bxj(), StringComparison.OrdinalIgnoreCase))];

        /// <summary>
        /// Leaves out polylines that have no vertices, which FindClosestVertex relies on when it
        /// reads Vertices[0] without a check.
        /// </summary>
        private static IEnumerable<ScPolyline> GetPolylinesOnLayer(CadDrawing document, string layerName)
            => document.Entities
                .OfType<ScPolyline>()
                .Where(polyline => polyline.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase) && polyline.Vertices.Count > 0);

        /// <summary>
        /// Maps each snapped centre to the first circle found there; later circles with the same
        /// key stay out of the index.
        /// </summary>
        private static Dictionary<PointKey, ScCircle> IndexSettingCircles(CadDrawing document)
        {
            var result = new Dictionary<PointKey, ScCircle>();
            foreach (var circle in GetSettingCircles(document))
            {
                result.TryAdd(PointKey.FromPoint(circle.Center), circle);
            }
            return result;
        }

        /// <summary>
        /// Returns each circle whose key is a corner key, plus each circle at a key already taken
        /// by an earlier circle. For example, if three circles share one key that is not a corner,
        /// the first is kept and the other two are returned. If that key is a corner, all three are
        /// returned.
        /// </summary>
        private static List<ScEntity> CollectCirclesToReplace(CadDrawing document, HashSet<PointKey> cornerPointKeys)
        {
            var seenExistingKeys = new HashSet<PointKey>();
            var result = new List<ScEntity>();
            foreach (var circle in GetSettingCircles(document))
            {
                var key = PointKey.FromPoint(circle.Center);
                if (cornerPointKeys.Contains(key) || !seenExistingKeys.Add(key))
                {
                    result.Add(circle);
                }
            }

            return result;
        }

        /// <summary>
        /// Collects vertex keys from every polyline on the jG() and jq() layers, with no
        /// vertex-count filter; empty polylines simply add nothing.
        /// </summary>
        private static HashSet<PointKey> CollectVertexKeys(CadDrawing document)
        {
            var result = new HashSet<PointKey>();
            foreach (var polyline in document.Entities.OfType<ScPolyline>().Where(static polyline => polyline.LayerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase) ||
                                   polyline.LayerName.Equals(StringTable.jq(), StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var vertex in polyline.Vertices)
                {
                    result.Add(PointKey.FromPoint(vertex));
                }
            }

            return result;
        }

        /// <summary>
        /// Despite its name, cornerCircles holds the setting circles. Each circle is resolved to a
        /// lot and vertex and matched to its nearest traverse circle, and unresolved circles are
        /// reported through skippedCorners.
        /// </summary>
        private static List<SurveyPointRecord> BuildRecords(
            IReadOnlyList<ScCircle> cornerCircles,
            IReadOnlyList<ScCircle> traverseCircles,
            CadNodSidecarData sidecar,
            IReadOnlyDictionary<PointKey, LotVertex> cornerMarkers,
            IReadOnlyDictionary<PointKey, LotVertex> lineMarkers,
            List<string> skippedCorners)
        {
            var rows = new Dictionary<PointKey, SurveyPointRecord>();
            var usedKeys = new HashSet<(string LotNumber, int VertexIndex)>();
            foreach (var corner in cornerCircles)
            {
                var cornerKey = PointKey.FromPoint(corner.Center);
                if (!TryResolveMarker(corner, cornerMarkers, lineMarkers, out var marker))
                {
                    // An unresolved circle is reported with its raw X and Y in invariant culture;
                    // CompleteGeneration counts these entries as skipped.
                    skippedCorners.Add(StringTable.bxS() + corner.Center.PreciseX.ToString(CultureInfo.InvariantCulture) + StringTable.bxs() + corner.Center.PreciseY.ToString(CultureInfo.InvariantCulture) + StringTable.bxT());
                    continue;
                }

                // The duplicate key is trimmed and upper-cased, so " 12a" and "12A" with the same
                // vertex count as one corner; a default marker with a null lot number gives an
                // empty key.
                var lotKey = (LotNumber: marker.LotNumber?.Trim().ToUpperInvariant() ?? string.Empty, marker.VertexIndex);
                // A blank lot or a vertex of zero or less turns off lot-based deduplication; such
                // circles are deduplicated only by position.
                var hasLotKey = lotKey.LotNumber.Length > 0 && lotKey.VertexIndex > 0;
                // The first circle in list order wins for each lot and vertex pair; later circles
                // with the same pair produce no row.
                if (hasLotKey && usedKeys.Contains(lotKey))
                {
                    continue;
                }

                // OrderBy is stable, so among equally distant traverse circles the first in list
                // order is chosen. The sort runs once per setting circle.
                var traverse = traverseCircles
                    .OrderBy(circle => ScPoint.PreciseDistance(circle.Center, corner.Center))
                    .FirstOrDefault();
                // With no traverse circle in the drawing the corner is dropped without a skipped
                // entry, so it appears in neither the exported nor the skipped count.
                if (traverse is null)
                {
                    continue;
                }

                var row = CreateRecord(corner, marker, traverse.Center, ReadTraverseNumber(traverse), sidecar);
                // Rows are keyed by snapped centre. When a row already exists at this key, the new
                // row is discarded and its lot key is not marked as used.
                if (rows.TryAdd(cornerKey, row) && hasLotKey)
                {
                    usedKeys.Add(lotKey);
                }
            }

            return rows.Values.ToList();
        }

        /// <summary>
        /// Builds one record from a setting circle, its resolved marker and the chosen traverse
        /// circle.
        /// </summary>
        private static SurveyPointRecord CreateRecord(
            ScCircle cornerCircle,
            LotVertex marker,
            ScPoint traversePoint,
            int traverseNumber,
            CadNodSidecarData sidecar)
        {
            // The distance runs from the traverse point to the corner and feeds FormatDistance
            // below.
            var distance = ScPoint.PreciseDistance(traversePoint, cornerCircle.Center);
            // Atan2 gets (dx, dy), so the angle is clockwise from the +Y axis. For a corner 10
            // units east of the station, dx = 10 and dy = 0 give 90. For a corner 10 units west,
            // the raw result is -90.
            var azimuth = System.Math.Atan2(
                cornerCircle.Center.PreciseX - traversePoint.PreciseX,
                cornerCircle.Center.PreciseY - traversePoint.PreciseY) * (180d / Math.PI);
            // Brings the angle into [0, 360): -90 + 360 = 270, and 270 % 360 stays 270; a positive
            // 90 becomes 450 % 360 = 90.
            azimuth = (azimuth + 360d) % 360d;
            // The survey type is read from the pl() set alone, without the axb() override that
            // Generate applies; a blank value falls back to bTQ().
            var settings = SidecarStore.CollectStringValues(sidecar, StringTable.pl());
            var surveyType = settings.TryGetValue(StringTable.bTP(), out var typeValue) && !string.IsNullOrWhiteSpace(typeValue)
                ? typeValue
                : StringTable.bTQ();

            // Northing fields take Y and easting fields take X; coordinates are rounded to 8
            // places, while the azimuth is written at full double precision.
            return new SurveyPointRecord(
                marker.LotNumber,
                marker.VertexIndex.ToString(CultureInfo.InvariantCulture),
                azimuth.ToString(CultureInfo.InvariantCulture),
                FormatDistance(distance, 8),
                FormatFixed(cornerCircle.Center.PreciseY, 8),
                FormatFixed(cornerCircle.Center.PreciseX, 8),
                surveyType,
                traverseNumber.ToString(CultureInfo.InvariantCulture),
                FormatFixed(traversePoint.PreciseY, 8),
                FormatFixed(traversePoint.PreciseX, 8),
                StringTable.bxt());
        }

        /// <summary>
        /// Math.Round on a double rounds halves to even by default; the result is then printed with
        /// the aZn() format followed by the decimal count.
        /// </summary>
        private static string FormatFixed(double value, int decimals)
        {
            var rounded = System.Math.Round(value, decimals);
            return rounded.ToString($"{StringTable.aZn()}{decimals}", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rounds the double at one extra digit, prints it, parses that text as decimal and rounds
        /// halves to even there. Because of this, the midpoint test sees the printed digits rather
        /// than the nearest binary double. With 0 decimals, 2.5 gives 2 and 3.5 gives 4. Decimal
        /// counts outside 0 to 10 are clamped.
        /// </summary>
        private static string FormatDistance(double value, int decimals)
        {
            decimals = System.Math.Clamp(decimals, 0, 10);
            var preRounded = System.Math.Round(value, decimals + 1);
            var format = StringTable.aZn();
            var interiorDecimals = decimals + 1;
            var parsed = decimal.Parse(preRounded.ToString(format + interiorDecimals.ToString(), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            var rounded = System.Math.Round(parsed, decimals, MidpointRounding.ToEven);
            return rounded.ToString($"{StringTable.aZn()}{decimals}", CultureInfo.InvariantCulture);
        }

        private static ScCircle CreateSettingCircle(ScPoint center, string lotNumber, int vertexIndex)
        {
            // The circle goes on the bxj() layer with MarkerRadius, and its extended data is set
            // at once, so it resolves through ReadMarkerXData even without a geometric marker.
            var marker = new ScCircle(center, MarkerRadius, StringTable.bxj(), StringTable.bHx(), StringTable.bHv(), -1f);
            WriteMarkerXData(marker, new LotVertex(lotNumber, vertexIndex));
            return marker;
        }

        /// <summary>
        /// When polylines share a vertex, the first polyline to reach that key keeps it, so the
        /// corner carries the earlier polyline's lot and vertex. The order of the input list
        /// therefore decides shared corners.
        /// </summary>
        private static Dictionary<PointKey, LotVertex> BuildVertexMarkers(IReadOnlyList<ScPolyline> polylines, bool resultantMarkerOnly)
        {
            var result = new Dictionary<PointKey, LotVertex>();
            foreach (var polyline in polylines)
            {
                for (var i = 0; i < polyline.Vertices.Count; i++)
                {
                    result.TryAdd(PointKey.FromPoint(polyline.Vertices[i]), CreateVertexMarker(polyline, i, resultantMarkerOnly));
                }
            }

            return result;
        }

        /// <summary>
        /// The lot number follows the resultant naming when the flag is set; the vertex number
        /// comes from CornerIndexing, given the 0-based position and the same flag.
        /// </summary>
        private static LotVertex CreateVertexMarker(ScPolyline polyline, int index, bool resultantMarkerOnly)
        {
            var lotNumber = resultantMarkerOnly ? GetResultantLotNumber(polyline) : GetLotNumber(polyline);
            var vertexIndex = CornerIndexing.GetDisplayIndex(polyline, index, resultantMarkerOnly);
            return new LotVertex(lotNumber, vertexIndex);
        }

        /// <summary>
        /// Overwrites the extended data of every circle whose marker resolves, so a geometric
        /// corner marker replaces whatever tag the circle held before.
        /// </summary>
        private static void TagExistingCorners(
            IReadOnlyList<ScCircle> existingCorners,
            IReadOnlyDictionary<PointKey, LotVertex> cornerMarkers,
            IReadOnlyDictionary<PointKey, LotVertex> lineMarkers)
        {
            foreach (var corner in existingCorners)
            {
                if (TryResolveMarker(corner, cornerMarkers, lineMarkers, out var marker))
                {
                    WriteMarkerXData(corner, marker);
                }
            }
        }

        /// <summary>
        /// Lookup order matters: a geometric corner at the centre wins, then the circle's own valid
        /// tag, and then lineMarkers. When all three fail, marker is left at its default with a
        /// null lot number.
        /// </summary>
        private static bool TryResolveMarker(
            ScCircle circle,
            IReadOnlyDictionary<PointKey, LotVertex> cornerMarkers,
            IReadOnlyDictionary<PointKey, LotVertex> lineMarkers,
            out LotVertex marker)
        {
            var key = PointKey.FromPoint(circle.Center);
            if (cornerMarkers.TryGetValue(key, out marker))
            {
                return true;
            }

            var (lotNumber, vertexIndex) = ReadMarkerXData(circle);
            if (IsValidMarker(lotNumber, vertexIndex))
            {
                marker = new LotVertex(lotNumber, vertexIndex);
                return true;
            }

            return lineMarkers.TryGetValue(key, out marker);
        }

        /// <summary>
        /// A marker counts as valid only when its vertex is positive and its lot number is not
        /// blank.
        /// </summary>
        private static bool IsValidMarker(string lotNumber, int vertexIndex) => vertexIndex > 0 && !string.IsNullOrWhiteSpace(lotNumber);

        /// <summary>
        /// Replaces the circle's whole extended data with one string item and one integer item
        /// under the bLc() application name.
        /// </summary>
        private static void WriteMarkerXData(ScCircle circle, LotVertex marker)
        {
            circle.SetXData(new CadXData
            {
                ApplicationName = StringTable.bLc(),
                Items =
                [
                    CadXDataItem.FromString(marker.LotNumber),
                    CadXDataItem.FromInteger(marker.VertexIndex)
                ]
            });
        }

        /// <summary>
        /// In DXF extended data, group code 1000 holds a string, and 1070 and 1071 hold 16-bit and
        /// 32-bit integers. The first item of each kind is used, and a missing integer gives 0,
        /// which IsValidMarker rejects.
        /// </summary>
        private static (string LotNumber, int VertexIndex) ReadMarkerXData(ScCircle circle) => (
            circle.XData.Items.FirstOrDefault(item => item.Code == 1000)?.StringValue ?? StringTable.bPE(),
            circle.XData.Items.FirstOrDefault(item => item.Code is 1070 or 1071)?.IntegerValue ?? 0);

        /// <summary>
        /// Reads the rows that SaveSidecar stored under bxU() and keys them by their stored easting
        /// (X) and northing (Y). Rows with a bad vertex, lot or coordinate are skipped, and the
        /// first row per key wins.
        /// </summary>
        private static Dictionary<PointKey, LotVertex> ReadStoredMarkers(CadNodSidecarData sidecar)
        {
            var result = new Dictionary<PointKey, LotVertex>();
            if (!sidecar.SeltaNoData.TryGetValue(StringTable.bxU(), out var raw) || raw is null)
            {
                return result;
            }

            foreach (var row in EnumerateRows(raw))
            {
                var lot = ReadRowValue(row, StringTable.bVM());
                var vertex = ReadRowValue(row, StringTable.bxu());
                var northing = ReadRowValue(row, StringTable.bxV());
                var easting = ReadRowValue(row, StringTable.bxv());
                if (TryParseInt(vertex, out var vertexIndex) && IsValidMarker(lot, vertexIndex) && TryParseDouble(easting, out var x) && TryParseDouble(northing, out var y))
                {
                    result.TryAdd(PointKey.FromPoint(new ScPoint(x, y, 0)), new LotVertex(lot, vertexIndex));
                }
            }

            return result;
        }

        /// <summary>
        /// Accepts the list of dictionaries that SaveSidecar writes, a JSON array read back from
        /// storage (object items only, with case-insensitive keys), or a general sequence filtered
        /// down to dictionaries. Any other value yields no rows.
        /// </summary>
        private static IEnumerable<Dictionary<string, object?>> EnumerateRows(object raw) => raw switch
        {
            IEnumerable<Dictionary<string, object?>> typed => typed,
            JsonElement { ValueKind: JsonValueKind.Array } array => array.EnumerateArray().Where(static item => item.ValueKind == JsonValueKind.Object).Select(static item => item.EnumerateObject().ToDictionary(static property => property.Name, static property => (object?)property.Value, StringComparer.OrdinalIgnoreCase)),
            IEnumerable<object> enumerable => enumerable.OfType<Dictionary<string, object?>>().ToList(),
            _ => Array.Empty<Dictionary<string, object?>>()
        };

        /// <summary>
        /// A missing key or null value gives an empty string. JSON strings and numbers give their
        /// text and other JSON kinds give empty; other objects go through Convert in invariant
        /// culture.
        /// </summary>
        private static string ReadRowValue(IReadOnlyDictionary<string, object?> row, string key)
        {
            if (!row.TryGetValue(key, out var value) || value is null)
            {
                return string.Empty;
            }

            return value is JsonElement element
                ? element.ValueKind switch
                {
                    JsonValueKind.String => element.GetString() ?? string.Empty,
                    JsonValueKind.Number => element.ToString(),
                    _ => string.Empty
                }
                : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Reads the first 16-bit or 32-bit integer item of the circle's extended data and gives 0
        /// when there is none.
        /// </summary>
        private static int ReadTraverseNumber(ScCircle circle)
            => circle.XData.Items.FirstOrDefault(item => item.Code is 1070 or 1071)?.IntegerValue ?? 0;

        /// <summary>
        /// Uses the first string item, trimmed; a missing or blank item gives bPE().
        /// </summary>
        private static string GetLotNumber(ScEntity entity)
        {
            var value = entity.XData.Items.FirstOrDefault(item => item.Code == 1000)?.StringValue;
            return string.IsNullOrWhiteSpace(value) ? StringTable.bPE() : value.Trim();
        }

        /// <summary>
        /// Lots on the jF() layer are prefixed with bxW() and all others with aur(). A jF() lot
        /// also gets bSq() and a referenced name appended, unless the prefixed result already
        /// contains a reference marker.
        /// </summary>
        private static string GetResultantLotNumber(ScPolyline polyline)
        {
            var value = GetLotNumber(polyline);
            var result = polyline.LayerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase)
                ? ApplyPrefix(value, StringTable.bxW())
                : ApplyPrefix(value, StringTable.aur());

            if (polyline.LayerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase))
            {
                var referencedName = GetReferencedName(polyline);
                if (!string.IsNullOrWhiteSpace(referencedName) && !ContainsReference(result))
                {
                    result = result + StringTable.bSq() + referencedName;
                }
            }

            return result;
        }

        /// <summary>
        /// A blank value becomes bPE() first. A value that already starts with a known prefix is
        /// kept unchanged, so running it twice never doubles the prefix.
        /// </summary>
        private static string ApplyPrefix(string value, string prefix)
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? StringTable.bPE() : value.Trim();
            return HasKnownPrefix(normalized) ? normalized : prefix + StringTable.bDQ() + normalized;
        }

        /// <summary>
        /// The comparison ignores case and looks only at the start of the value.
        /// </summary>
        private static bool HasKnownPrefix(string value)
            => value.StartsWith(StringTable.bSQ(), StringComparison.OrdinalIgnoreCase)
                || value.StartsWith(StringTable.bPH(), StringComparison.OrdinalIgnoreCase)
                || value.StartsWith(StringTable.bxw(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Used by GetResultantLotNumber to avoid appending a reference that the lot number already
        /// carries.
        /// </summary>
        private static bool ContainsReference(string value)
            => value.Contains(StringTable.bPH(), StringComparison.OrdinalIgnoreCase)
                || value.Contains(StringTable.bVk(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only the third non-blank string item is checked. If it starts with bVk(), that prefix is
        /// cut off and the rest goes to NameFormatter.A. Once the count passes 3 no item can match,
        /// so the result is empty.
        /// </summary>
        private static string GetReferencedName(ScEntity entity)
        {
            var plainStringCount = 0;
            foreach (var item in entity.XData.Items)
            {
                if (item.Code != 1000 || string.IsNullOrWhiteSpace(item.StringValue))
                {
                    continue;
                }

                plainStringCount++;
                if (plainStringCount == 3 && item.StringValue.StartsWith(StringTable.bVk(), StringComparison.OrdinalIgnoreCase))
                {
                    return NameFormatter.A(item.StringValue[StringTable.bVk().Length..]);
                }
            }

            return string.Empty;
        }

        private static int GetVertexNumberingBase(ScPolyline polyline)
        {
            var value = GetLotNumber(polyline);
            if (string.IsNullOrWhiteSpace(value))
            {
                return 1;
            }

            return value[^1] is '1' or 'A'
                ? 0
                : 1;
        }

        /// <summary>
        /// The layer object returned by Layers.A is compared with the wanted colour and line type;
        /// if either differs, both are updated and its line weight is kept.
        /// </summary>
        private static void EnsureLayer(CadDrawing document, string layerName, string colorName)
        {
            var existing = document.Layers.A(new CadLayer(layerName, colorName, StringTable.bHv(), 0f));
            if (!existing.ColorName.Equals(colorName, StringComparison.OrdinalIgnoreCase) ||
                !existing.LineTypeName.Equals(StringTable.bHv(), StringComparison.OrdinalIgnoreCase))
            {
                document.UpdateLayerProperties(existing, colorName, StringTable.bHv(), existing.LineWeight);
            }
        }

        /// <summary>
        /// Records bLc(), the application name that WriteMarkerXData uses, in the sidecar under
        /// bxX().
        /// </summary>
        private static void RegisterXDataApplication(CadNodSidecarData sidecar)
        {
            sidecar.ApplicationName = StringTable.ZU();
            sidecar.KeyValueData[StringTable.bxX()] = new[] { StringTable.bLc() };
        }

        /// <summary>
        /// Scans the polylines in order and returns the first vertex within tolerance. The lot
        /// number comes from GetLotNumber without any prefixing, and the vertex number is the
        /// 1-based position.
        /// </summary>
        private static bool TryFindTraverseVertex(ScPoint point, IReadOnlyList<ScPolyline> traverses, out string traverseNumber, out int vertexIndex)
        {
            foreach (var polyline in traverses)
            {
                for (var i = 0; i < polyline.Vertices.Count; i++)
                {
                    if (PointsCoincide(point, polyline.Vertices[i]))
                    {
                        traverseNumber = GetLotNumber(polyline);
                        vertexIndex = i + 1;
                        return true;
                    }
                }
            }

            traverseNumber = string.Empty;
            vertexIndex = 0;
            return false;
        }

        /// <summary>
        /// Returns the nearest vertex with its 0-based index. Because the comparison is strict, the
        /// earliest vertex wins a tie. The polyline needs at least one vertex.
        /// </summary>
        private static ScPoint FindClosestVertex(ScPolyline polyline, ScPoint target, out int vertexIndex)
        {
            vertexIndex = 0;
            var closest = polyline.Vertices[0];
            var closestDistance = ScPoint.PreciseDistance(closest, target);
            for (var i = 1; i < polyline.Vertices.Count; i++)
            {
                var distance = ScPoint.PreciseDistance(polyline.Vertices[i], target);
                if (distance < closestDistance)
                {
                    closest = polyline.Vertices[i];
                    closestDistance = distance;
                    vertexIndex = i;
                }
            }

            return closest;
        }

        /// <summary>
        /// Circles give their centre, lines give both ends and polylines give every vertex; other
        /// entities give whatever GetPoints returns.
        /// </summary>
        private static IEnumerable<ScPoint> GetEntityPoints(ScEntity entity) => entity switch
        {
            ScCircle circle => [circle.Center],
            ScLine line => [line.Start, line.End],
            ScPolyline polyline => polyline.Vertices,
            _ => entity.GetPoints()
        };

        /// <summary>
        /// Each axis is checked on its own, so the allowed region is a square; offsets of 0.0005 on
        /// both axes match, while 0.002 on either axis does not.
        /// </summary>
        private static bool PointsCoincide(ScPoint left, ScPoint right)
            => Math.Abs(left.PreciseX - right.PreciseX) <= CoordinateTolerance
               && Math.Abs(left.PreciseY - right.PreciseY) <= CoordinateTolerance;

        /// <summary>
        /// Invariant culture with integer style: a sign and surrounding spaces are accepted, but a
        /// decimal point is not.
        /// </summary>
        private static bool TryParseInt(string value, out int parsed)
            => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed);

        /// <summary>
        /// Invariant culture, so "12.5" parses, while a comma decimal separator such as "12,5" does
        /// not.
        /// </summary>
        private static bool TryParseDouble(string value, out double parsed)
            => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed);

        /// <summary>
        /// Gives null for a blank path or for one without a directory part, such as a bare file
        /// name. Otherwise the JSON path is the drawing's directory plus its base name plus bIF().
        /// </summary>
        private static string? GetSetoutJsonPath(string? dwgPath)
        {
            if (string.IsNullOrWhiteSpace(dwgPath))
            {
                return null;
            }

            var directory = Path.GetDirectoryName(dwgPath);
            var baseName = Path.GetFileNameWithoutExtension(dwgPath);
            return string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(baseName)
                ? null
                : Path.Combine(directory, baseName + StringTable.bIF());
        }

        /// <summary>
        /// Serialisation happens before the try block, so its exceptions are not caught here. On an
        /// I/O, access, unsupported-path or security error, a true result from
        /// AndroidSafProjectFileService.CanAccess still counts as written; otherwise a warning is
        /// added and null is returned.
        /// </summary>
        private static string? WriteSetoutJson(string? jsonPath, IReadOnlyList<SurveyPointRecord> rows, List<string> warnings)
        {
            if (string.IsNullOrWhiteSpace(jsonPath))
            {
                return null;
            }

            var json = JsonSerializer.Serialize(rows.Select(ToExportRow).ToList(), JsonOptions);
            try
            {
                var directory = Path.GetDirectoryName(jsonPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(jsonPath, json);
                return jsonPath;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException)
            {
                if (AndroidSafProjectFileService.CanAccess(jsonPath, json))
                {
                    return jsonPath;
                }

                warnings.Add(StringTable.bxx() + ex.Message + StringTable.bKp());
                return null;
            }
        }

        /// <summary>
        /// Maps the 11 record fields to the keys also used by SaveSidecar and ReadStoredMarkers.
        /// </summary>
        private static Dictionary<string, string> ToExportRow(SurveyPointRecord row) => new()
        {
            [StringTable.bVM()] = row.LotNo,
            [StringTable.bxu()] = row.Vertex,
            [StringTable.bxY()] = row.AzimuthAngle,
            [StringTable.S()] = row.Distance,
            [StringTable.bxV()] = row.PtNorthing,
            [StringTable.bxv()] = row.PtEasting,
            [StringTable.bxy()] = row.PtDesc,
            [StringTable.bxZ()] = row.TraverseNo,
            [StringTable.bxz()] = row.TNorthing,
            [StringTable.bYA()] = row.TEasting,
            [StringTable.bYa()] = row.Tdesc
        };

        /// <summary>
        /// Rewrites the stored rows and the summary value set; Generate's next run reads the survey
        /// flag from this summary.
        /// </summary>
        private static void SaveSidecar(
            CadNodSidecarData sidecar,
            IReadOnlyList<SurveyPointRecord> rows,
            string? jsonPath,
            string surveyType,
            bool isResultantSurvey)
        {
            sidecar.ApplicationName = StringTable.ZU();
            // The rows use case-insensitive keys and carry two extra keys that repeat the azimuth
            // and the distance; ReadStoredMarkers reads the lot, vertex, northing and easting from
            // them.
            sidecar.SeltaNoData[StringTable.bxU()] = rows
                .Select(static row => new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    [StringTable.bVM()] = row.LotNo,
                    [StringTable.bxu()] = row.Vertex,
                    [StringTable.bxY()] = row.AzimuthAngle,
                    [StringTable.Cbw()] = row.AzimuthAngle,
                    [StringTable.S()] = row.Distance,
                    [StringTable.IC()] = row.Distance,
                    [StringTable.bxV()] = row.PtNorthing,
                    [StringTable.bxv()] = row.PtEasting,
                    [StringTable.bxy()] = row.PtDesc,
                    [StringTable.bxZ()] = row.TraverseNo,
                    [StringTable.bxz()] = row.TNorthing,
                    [StringTable.bYA()] = row.TEasting,
                    [StringTable.bYa()] = row.Tdesc
                })
                .ToList();

            // Writing apP() here as WI() or Wg() is what makes the next Generate call see the same
            // resultant flag, since the axb() set overrides pl().
            SidecarStore.StoreValueSet(sidecar, StringTable.axb(), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.lE()] = StringTable.axb(),
                [StringTable.oS()] = surveyType,
                [StringTable.apP()] = isResultantSurvey ? StringTable.WI() : StringTable.Wg(),
                [StringTable.BiS()] = StringTable.bxj(),
                [StringTable.bYB()] = StringTable.bLc(),
                [StringTable.bYb()] = rows.Count.ToString(CultureInfo.InvariantCulture),
                [StringTable.bYC()] = jsonPath ?? string.Empty,
                [StringTable.boR()] = StringTable.axb(),
                [StringTable.bSH()] = StringTable.bYc(),
                [StringTable.bor()] = DateTimeOffset.UtcNow.ToString(StringTable.aRh())
            }, true);
        }
    }
}
