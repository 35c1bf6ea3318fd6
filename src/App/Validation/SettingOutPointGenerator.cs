/*
 * Generates setting-out circles for lot corners in a CadDrawing and exports one survey record per
 * circle. Generate either takes the dialog's choice or, in its second overload, a resultant flag
 * from the caller. GenerateAutomatically clears and redraws circles at lot vertices, while
 * GenerateFromManualSelection adds circles only at corners nearest to the selected entities. Both
 * paths then call CompleteGeneration, which tags the circles, measures each one from its nearest
 * circle on the bbJ() layer, and writes the records to a JSON file and back into the sidecar.
 * PointKey snaps coordinates for lookups throughout, and LotVertex carries the lot and vertex
 * written into each circle's extended data.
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
        /// Grid step for PointKey and the per-axis match distance in PointsCoincide, in drawing
        /// units.
        /// </summary>
        private const double CoordinateTolerance = 0.001;
        /// <summary>
        /// Radius of each setting circle that CreateSettingCircle draws.
        /// </summary>
        private const float MarkerRadius = 0.3f;
        /// <summary>
        /// Makes the exported JSON indented.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        /// <summary>
        /// Lot number and vertex number of one corner. Equality is ordinal and case-sensitive on
        /// the lot, unlike the upper-cased duplicate check in BuildRecords.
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
            /// Produces a record-style text from StringTable pieces and both members; the printer
            /// always returns true, so a space always precedes the closing brace.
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
            /// Combines both field hashes with a fixed multiplier; a null lot number hashes to the
            /// default comparer's value rather than throwing.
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
        /// Coordinate expressed in whole multiples of CoordinateTolerance, used as the dictionary
        /// and set key for points everywhere in the generator.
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
            /// Divides by 0.001 and rounds halves away from zero, so 12.3456 becomes 12345.6 and
            /// then 12346. Two points less than 0.001 apart can still get different keys across a
            /// boundary, such as 0.0004 giving 0 and 0.0006 giving 1.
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
            /// Mixes the two snapped integers in the same way as LotVertex's hash.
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
        /// Dialog entry point. A null document, sidecar or options throws ArgumentNullException; a
        /// null activeDocumentPath only means that no JSON file is written.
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

            // The pl() set is loaded first and axb() values overwrite shared keys, so the flag
            // that SaveSidecar last stored takes priority.
            var sidecarSettings = SidecarStore.CollectStringValues(sidecar, StringTable.pl());
            foreach (var kvp in SidecarStore.CollectStringValues(sidecar, StringTable.axb()))
            {
                sidecarSettings[kvp.Key] = kvp.Value;
            }
            // A missing value or one that does not equal WI() after trimming, ignoring case, means
            // a non-resultant survey.
            var isResultantSurvey = sidecarSettings.TryGetValue(StringTable.apP(), out var surveyType)
                && surveyType.Trim().Equals(StringTable.WI(), StringComparison.OrdinalIgnoreCase);

            // Only the automatic path uses this flag; manual selection derives it again at its
            // end.
            return options.Method == GenerateSettingPointsMethod.ManualSelection
                ? GenerateFromManualSelection(document, sidecar, activeDocumentPath)
                : GenerateAutomatically(document, sidecar, isResultantSurvey, activeDocumentPath);
        }

        /// <summary>
        /// The survey-returns run has no dialog: it generates automatically with the resultant-survey
        /// flag its caller has already worked out.
        /// </summary>
        public GenerateSettingPointsResult Generate(
            CadDrawing document,
            CadNodSidecarData sidecar,
            bool isResultantSurvey,
            string? activeDocumentPath)
        {
            // Options are not needed in this overload, so only the drawing and sidecar are checked
            // for null.
            ArgumentNullException.ThrowIfNull(document);
            ArgumentNullException.ThrowIfNull(sidecar);
            return GenerateAutomatically(document, sidecar, isResultantSurvey, activeDocumentPath);
        }

        /// <summary>
        /// Places a setting circle on every lot corner: the resultant lots for a resultant survey,
        /// otherwise the mother lot and consolidation boundary. Setting circles already on a corner
        /// (and repeats) are replaced; the others are kept and tagged.
        /// </summary>
        private static GenerateSettingPointsResult GenerateAutomatically(
            CadDrawing document,
            CadNodSidecarData sidecar,
            bool isResultantSurvey,
            string? activeDocumentPath)
        {
            // The polyline order sets which lot keeps a shared corner in BuildVertexMarkers: in
            // the non-resultant case, jG() polylines come before jq() ones.
            var lotPolylines = isResultantSurvey
                ? GetPolylinesOnLayer(document, StringTable.jF()).ToList()
                : GetPolylinesOnLayer(document, StringTable.jG()).Concat(GetPolylinesOnLayer(document, StringTable.jq())).ToList();
            // Nothing is changed in the drawing or the sidecar when no lot polyline exists.
            if (lotPolylines.Count == 0)
            {
                return GenerateSettingPointsResult.Failure("No lot polyline was found to generate setting points from.");
            }

            // The marker map holds every vertex of every lot polyline, so the TryGetValue in the
            // placement loop below finds a marker for every vertex it visits.
            var cornerMarkers = BuildVertexMarkers(lotPolylines, isResultantSurvey);
            // Vertices on jG() and jq() count as corners even in a resultant survey, and the
            // resultant marker keys are added, so any setting circle on any of them is cleared.
            var cornerPointKeys = CollectVertexKeys(document);
            cornerPointKeys.UnionWith(cornerMarkers.Keys);
            // Removal has to come before IndexSettingCircles below; otherwise the removed circles
            // would still mark their corners as placed and no new circle would be drawn there.
            var replaced = CollectCirclesToReplace(document, cornerPointKeys);
            foreach (var circle in replaced)
            {
                document.RemoveEntity(circle);
            }

            // The layer is prepared before any circle is added to it.
            EnsureLayer(document, StringTable.bxj(), StringTable.bhe());
            var created = 0;
            // Starts from the keys of the circles that were not removed; since every corner key
            // was cleared above, these keys do not stop a corner from getting its circle.
            var placed = new HashSet<PointKey>(IndexSettingCircles(document).Keys);
            foreach (var polyline in lotPolylines)
            {
                foreach (var vertex in polyline.Vertices)
                {
                    var key = PointKey.FromPoint(vertex);
                    // placed.Add runs first, so a vertex shared by two polylines, or a closing
                    // vertex repeated at the end, gets one circle. The circle carries the marker
                    // of whichever polyline claimed the key first in BuildVertexMarkers, which may
                    // not be the polyline being walked.
                    if (placed.Add(key) && cornerMarkers.TryGetValue(key, out var marker))
                    {
                        document.AddEntityInternal(CreateSettingCircle(vertex, marker.LotNumber, marker.VertexIndex));
                        created++;
                    }
                }
            }

            // Stored markers are read here, before CompleteGeneration overwrites the sidecar, so
            // they reflect the previous run.
            return CompleteGeneration(document, sidecar, cornerMarkers, ReadStoredMarkers(sidecar), isResultantSurvey, activeDocumentPath, created, replaced.Count);
        }

        /// <summary>
        /// Places a setting circle on the lot corner nearest to each point of the selected entities.
        /// Corners that already carry a setting circle get no second one.
        /// </summary>
        private static GenerateSettingPointsResult GenerateFromManualSelection(
            CadDrawing document,
            CadNodSidecarData sidecar,
            string? activeDocumentPath)
        {
            // The selection is copied once, so the circles added below do not change the points
            // being walked.
            var selected = document.Selection.SelectedEntities.ToList();
            if (selected.Count == 0)
            {
                return GenerateSettingPointsResult.Failure("No entity is selected for the setting points.");
            }

            // All three lot layers are searched, whatever the stored survey type.
            var lotPolylines = GetPolylinesOnLayer(document, StringTable.jF())
                .Concat(GetPolylinesOnLayer(document, StringTable.jG()))
                .Concat(GetPolylinesOnLayer(document, StringTable.jq()))
                .ToList();
            if (lotPolylines.Count == 0)
            {
                return GenerateSettingPointsResult.Failure("No lot polyline was found to generate setting points from.");
            }

            // Holds the centres of circles already on the layer; new circles are added to it, so a
            // corner hit twice in one run still gets a single circle.
            var existing = IndexSettingCircles(document);
            var selectedMarkers = new Dictionary<PointKey, LotVertex>();
            // Prepares the layer only after both failure checks, so a failed run leaves the layers
            // untouched.
            EnsureLayer(document, StringTable.bxj(), StringTable.bhe());
            var created = 0;
            foreach (var point in selected.SelectMany(GetEntityPoints))
            {
                // The nearest vertex over every lot polyline is the corner meant by this point.
                ScPoint? nearest = null;
                foreach (var polyline in lotPolylines)
                {
                    // The vertex index is discarded; the number stored comes from
                    // TryFindTraverseVertex below.
                    var candidate = FindClosestVertex(polyline, point, out _);
                    // The comparison is strict, so when two polylines offer equally close
                    // vertices, the earlier polyline wins.
                    if (nearest is null || ScPoint.PreciseDistance(candidate, point) < ScPoint.PreciseDistance(nearest.Value, point))
                    {
                        nearest = candidate;
                    }
                }

                // The nearest point is an actual vertex, so the lookup finds the first polyline
                // with a vertex within tolerance. The lot comes from GetLotNumber without the
                // resultant prefixes, and the vertex is the 1-based position rather than the
                // CornerIndexing number that the automatic path uses.
                if (nearest is null || !TryFindTraverseVertex(nearest.Value, lotPolylines, out var lotNumber, out var vertexIndex))
                {
                    continue;
                }

                var key = PointKey.FromPoint(nearest.Value);
                // Several selected points near one corner keep the first lot and vertex found.
                selectedMarkers.TryAdd(key, new LotVertex(lotNumber, vertexIndex));
                // A circle already at the corner is left as it is; the corner is still added to
                // selectedMarkers, so CompleteGeneration retags that circle.
                if (!existing.ContainsKey(key))
                {
                    var circle = CreateSettingCircle(nearest.Value, lotNumber, vertexIndex);
                    existing.Add(key, circle);
                    document.AddEntityInternal(circle);
                    created++;
                }
            }

            // The survey type stored with the drawing is kept as it is: the later settings set wins,
            // as in Generate.
            var settings = SidecarStore.CollectStringValues(sidecar, StringTable.pl());
            // Matches Generate's merge: values in the axb() set replace those in pl().
            foreach (var kvp in SidecarStore.CollectStringValues(sidecar, StringTable.axb()))
            {
                settings[kvp.Key] = kvp.Value;
            }
            var isResultantSurvey = settings.TryGetValue(StringTable.apP(), out var storedType)
                && storedType.Trim().Equals(StringTable.WI(), StringComparison.OrdinalIgnoreCase);
            // Nothing is removed on this path, so 0 is passed; circles away from the selected
            // corners resolve from their own tags or the stored markers.
            return CompleteGeneration(document, sidecar, selectedMarkers, ReadStoredMarkers(sidecar), isResultantSurvey, activeDocumentPath, created, 0);
        }

        /// <summary>
        /// Tags the setting circles, builds one record per circle against its nearest traverse
        /// station, and writes the records to the JSON file beside the drawing and to the sidecar.
        /// </summary>
        private static GenerateSettingPointsResult CompleteGeneration(
            CadDrawing document,
            CadNodSidecarData sidecar,
            IReadOnlyDictionary<PointKey, LotVertex> cornerMarkers,
            IReadOnlyDictionary<PointKey, LotVertex> lineMarkers,
            bool isResultantSurvey,
            string? activeDocumentPath,
            int createdCount,
            int removedCount)
        {
            // The sidecar is given the application name before any circle is tagged with it.
            RegisterXDataApplication(sidecar);
            // The circles are read after all additions and removals, so the records cover every
            // setting circle now in the drawing.
            var settingCircles = GetSettingCircles(document);
            // Tagging runs before BuildRecords, so a circle resolved only through stored markers
            // now carries that marker in its own extended data as well.
            TagExistingCorners(settingCircles, cornerMarkers, lineMarkers);
            var skippedCorners = new List<string>();
            // Setting circles are the points being recorded, and circles on the bbJ() layer are
            // the stations they are measured from.
            var rows = BuildRecords(settingCircles, GetCornerCircles(document), sidecar, cornerMarkers, lineMarkers, skippedCorners);
            var warnings = new List<string>();
            // The JSON is written before the sidecar, so the stored summary holds the path
            // actually written, or an empty value after a failure.
            var jsonPath = WriteSetoutJson(GetSetoutJsonPath(activeDocumentPath), rows, warnings);
            // The survey type for the summary comes from the pl() set alone and falls back to
            // bTQ() when blank.
            var settings = SidecarStore.CollectStringValues(sidecar, StringTable.pl());
            var surveyType = settings.TryGetValue(StringTable.bTP(), out var typeValue) && !string.IsNullOrWhiteSpace(typeValue)
                ? typeValue
                : StringTable.bTQ();
            SaveSidecar(sidecar, rows, jsonPath, surveyType, isResultantSurvey);

            // Removed circles and unresolved circles are added together. For example, 5 created, 4
            // exported, 2 removed and 1 unresolved read "5 setting point(s) created, 4 exported, 3
            // skipped or removed." Circles dropped for lack of any station appear in neither
            // count.
            var message = new StringBuilder()
                .Append(createdCount.ToString(CultureInfo.InvariantCulture)).Append(" setting point(s) created, ")
                .Append(rows.Count.ToString(CultureInfo.InvariantCulture)).Append(" exported, ")
                .Append((removedCount + skippedCorners.Count).ToString(CultureInfo.InvariantCulture)).Append(" skipped or removed.");
            // The coordinate notes for unresolved circles come before any JSON warnings, each
            // after a single space.
            foreach (var line in skippedCorners.Concat(warnings))
            {
                message.Append(' ').Append(line);
            }

            // Reaching this point always reports success, even when the JSON write failed and
            // jsonPath is null.
            return new GenerateSettingPointsResult(true, message.ToString(), createdCount, rows.Count, removedCount + skippedCorners.Count, jsonPath);
        }

        /// <summary>
        /// Circles on the bbJ() layer, passed to BuildRecords as the measuring stations.
        /// </summary>
        private static IReadOnlyList<ScCircle> GetCornerCircles(CadDrawing document)
            => [.. document.Entities.OfType<ScCircle>().Where(circle => circle.LayerName.Equals(StringTable.bbJ(), StringComparison.OrdinalIgnoreCase))];

        /// <summary>
        /// Circles on the bxj() layer, where CreateSettingCircle draws and which EnsureLayer
        /// prepares.
        /// </summary>
        private static IReadOnlyList<ScCircle> GetSettingCircles(CadDrawing document)
            => [.. document.Entities.OfType<ScCircle>().Where(circle => circle.LayerName.Equals(StringTable.bxj(), StringComparison.OrdinalIgnoreCase))];

        /// <summary>
        /// Polylines without vertices are excluded, which FindClosestVertex relies on when it reads
        /// Vertices[0].
        /// </summary>
        private static IEnumerable<ScPolyline> GetPolylinesOnLayer(CadDrawing document, string layerName)
            => document.Entities
                .OfType<ScPolyline>()
                .Where(polyline => polyline.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase) && polyline.Vertices.Count > 0);

        /// <summary>
        /// The first circle found at each snapped centre is indexed; later circles there are left
        /// out.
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
        /// Returns circles on a corner key and every later circle repeating an earlier circle's
        /// key. With three circles at one non-corner key, the last two are returned; at a corner
        /// key, all three are returned.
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
        /// Gathers vertex keys of all jG() and jq() polylines, including those of any polyline not
        /// in the list used for placement.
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
        /// cornerCircles holds the setting circles being recorded. Each one is resolved,
        /// deduplicated by lot and vertex and by position, and measured from its nearest circle in
        /// traverseCircles.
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
                    // The note holds the circle's raw X and Y in invariant culture between
                    // StringTable pieces; CompleteGeneration counts it as skipped.
                    skippedCorners.Add(StringTable.bxS() + corner.Center.PreciseX.ToString(CultureInfo.InvariantCulture) + StringTable.bxs() + corner.Center.PreciseY.ToString(CultureInfo.InvariantCulture) + StringTable.bxT());
                    continue;
                }

                // Trimmed and upper-cased, so " 7b" and "7B" with the same vertex collide; a
                // marker left at its default gives an empty lot here.
                var lotKey = (LotNumber: marker.LotNumber?.Trim().ToUpperInvariant() ?? string.Empty, marker.VertexIndex);
                // Without a lot and a positive vertex, a circle is checked for repeats only by its
                // position key.
                var hasLotKey = lotKey.LotNumber.Length > 0 && lotKey.VertexIndex > 0;
                // The first circle in order keeps each lot and vertex pair.
                if (hasLotKey && usedKeys.Contains(lotKey))
                {
                    continue;
                }

                // The sort is stable, so ties go to the earliest station; it is repeated for every
                // setting circle.
                var traverse = traverseCircles
                    .OrderBy(circle => ScPoint.PreciseDistance(circle.Center, corner.Center))
                    .FirstOrDefault();
                // With no station in the drawing, the circle produces no row and no skipped entry.
                if (traverse is null)
                {
                    continue;
                }

                var row = CreateRecord(corner, marker, traverse.Center, ReadTraverseNumber(traverse), sidecar);
                // A second circle with the same snapped centre loses its row, and its lot key
                // stays unused, so a later circle may still claim that pair.
                if (rows.TryAdd(cornerKey, row) && hasLotKey)
                {
                    usedKeys.Add(lotKey);
                }
            }

            return rows.Values.ToList();
        }

        /// <summary>
        /// Turns one setting circle, its marker and its station into a record.
        /// </summary>
        private static SurveyPointRecord CreateRecord(
            ScCircle cornerCircle,
            LotVertex marker,
            ScPoint traversePoint,
            int traverseNumber,
            CadNodSidecarData sidecar)
        {
            // Measured from the station to the corner.
            var distance = ScPoint.PreciseDistance(traversePoint, cornerCircle.Center);
            // Atan2 takes (dx, dy) here, so the angle is measured clockwise from north
            // (the +Y axis). For dx=0, dy=10 it gives 0.
            var azimuth = System.Math.Atan2(
                cornerCircle.Center.PreciseX - traversePoint.PreciseX,
                cornerCircle.Center.PreciseY - traversePoint.PreciseY) * (180d / Math.PI);
            // Moves negative angles into range: a corner due west gives -90, and (-90 + 360) % 360
            // = 270; positive angles pass through unchanged.
            azimuth = (azimuth + 360d) % 360d;
            // The pl() set is read alone here, without the axb() override, and a blank value falls
            // back to bTQ().
            var settings = SidecarStore.CollectStringValues(sidecar, StringTable.pl());
            var surveyType = settings.TryGetValue(StringTable.bTP(), out var typeValue) && !string.IsNullOrWhiteSpace(typeValue)
                ? typeValue
                : StringTable.bTQ();

            // Y fills the northing fields and X the easting fields; coordinates are rounded to 8
            // places, and the azimuth text has full double precision.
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
        /// The double is rounded to even at the given place and printed in invariant culture with
        /// the shortest form, so 12.5 gives "12.5" and 3.0 gives "3", with no padding zeros.
        /// </summary>
        private static string FormatFixed(double value, int decimals)
        {
            var rounded = System.Math.Round(value, decimals);
            return rounded.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The double is rounded one digit past the target, printed and parsed into a decimal, and
        /// then rounded half to even. This way the midpoint is judged on the printed digits, not on
        /// the binary value; with 0 decimals, 2.5 gives "2" and 3.5 gives "4". The decimal count is
        /// clamped to 0 to 10.
        /// </summary>
        private static string FormatDistance(double value, int decimals)
        {
            decimals = System.Math.Clamp(decimals, 0, 10);
            var preRounded = System.Math.Round(value, decimals + 1);
            var format = StringTable.aZn();
            var interiorDecimals = decimals + 1;
            var parsed = decimal.Parse(preRounded.ToString(format + interiorDecimals.ToString(), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            var rounded = System.Math.Round(parsed, decimals, MidpointRounding.ToEven);
            return rounded.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Draws the circle on the bxj() layer at MarkerRadius and tags it at once, so it resolves
        /// from its own extended data later.
        /// </summary>
        private static ScCircle CreateSettingCircle(ScPoint center, string lotNumber, int vertexIndex)
        {
            var marker = new ScCircle(center, MarkerRadius, StringTable.bxj(), StringTable.bHx(), StringTable.bHv(), -1f);
            WriteMarkerXData(marker, new LotVertex(lotNumber, vertexIndex));
            return marker;
        }

        /// <summary>
        /// At a vertex shared by several polylines, the first one in list order sets the lot and
        /// vertex, so callers control shared corners through the list order.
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
        /// The lot follows the resultant naming when the flag is set; CornerIndexing turns the
        /// 0-based position into the stored vertex number.
        /// </summary>
        private static LotVertex CreateVertexMarker(ScPolyline polyline, int index, bool resultantMarkerOnly)
        {
            var lotNumber = resultantMarkerOnly ? GetResultantLotNumber(polyline) : GetLotNumber(polyline);
            var vertexIndex = CornerIndexing.GetDisplayIndex(polyline, index, resultantMarkerOnly);
            return new LotVertex(lotNumber, vertexIndex);
        }

        /// <summary>
        /// Every circle that resolves has its tag rewritten, so a geometric marker replaces an
        /// older tag on the same circle.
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
        /// Geometry first, then the circle's own valid tag, then lineMarkers; on a total miss,
        /// marker is left at its default.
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
        /// Rejects a vertex of zero or less, or a blank lot number.
        /// </summary>
        private static bool IsValidMarker(string lotNumber, int vertexIndex) => vertexIndex > 0 && !string.IsNullOrWhiteSpace(lotNumber);

        /// <summary>
        /// The whole extended data is replaced by a string item and an integer item under the bLc()
        /// application name.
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
        /// Follows DXF group codes: 1000 is a string, and 1070 and 1071 are 16-bit and 32-bit
        /// integers. The first item of each kind is used, and a missing integer yields 0, which
        /// fails IsValidMarker.
        /// </summary>
        private static (string LotNumber, int VertexIndex) ReadMarkerXData(ScCircle circle) => (
            circle.XData.Items.FirstOrDefault(item => item.Code == 1000)?.StringValue ?? StringTable.bPE(),
            circle.XData.Items.FirstOrDefault(item => item.Code is 1070 or 1071)?.IntegerValue ?? 0);

        /// <summary>
        /// Rebuilds markers from the rows that SaveSidecar stored under bxU(), using the easting as
        /// X and the northing as Y. Rows that fail any parse or validity check are dropped, and the
        /// first row per key is kept.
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
        /// Handles the typed list that SaveSidecar stores, a JSON array as read back from storage
        /// (object items only, keys matched ignoring case), or a general sequence filtered to
        /// dictionaries; anything else yields no rows.
        /// </summary>
        private static IEnumerable<Dictionary<string, object?>> EnumerateRows(object raw) => raw switch
        {
            IEnumerable<Dictionary<string, object?>> typed => typed,
            JsonElement { ValueKind: JsonValueKind.Array } array => array.EnumerateArray().Where(static item => item.ValueKind == JsonValueKind.Object).Select(static item => item.EnumerateObject().ToDictionary(static property => property.Name, static property => (object?)property.Value, StringComparer.OrdinalIgnoreCase)),
            IEnumerable<object> enumerable => enumerable.OfType<Dictionary<string, object?>>().ToList(),
            _ => Array.Empty<Dictionary<string, object?>>()
        };

        /// <summary>
        /// A missing or null value gives an empty string. JSON strings and numbers give their text,
        /// while other JSON kinds give empty; any other object is converted in invariant culture.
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
        /// The first integer item in the station circle's extended data, or 0 when there is none.
        /// </summary>
        private static int ReadTraverseNumber(ScCircle circle)
            => circle.XData.Items.FirstOrDefault(item => item.Code is 1070 or 1071)?.IntegerValue ?? 0;

        /// <summary>
        /// The first string item, trimmed, or bPE() when it is missing or blank.
        /// </summary>
        private static string GetLotNumber(ScEntity entity)
        {
            var value = entity.XData.Items.FirstOrDefault(item => item.Code == 1000)?.StringValue;
            return string.IsNullOrWhiteSpace(value) ? StringTable.bPE() : value.Trim();
        }

        /// <summary>
        /// jF() lots get the bxW() prefix and other lots get aur(). For jF() lots, bSq() and the
        /// referenced name are appended when a name exists and the prefixed text holds no reference
        /// marker yet.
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
        /// Blank input becomes bPE(). Text that already starts with a known prefix is returned
        /// unchanged, which keeps repeated calls from stacking prefixes.
        /// </summary>
        private static string ApplyPrefix(string value, string prefix)
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? StringTable.bPE() : value.Trim();
            return HasKnownPrefix(normalized) ? normalized : prefix + StringTable.bDQ() + normalized;
        }

        /// <summary>
        /// Checks the start of the value against three prefixes, ignoring case.
        /// </summary>
        private static bool HasKnownPrefix(string value)
            => value.StartsWith(StringTable.bSQ(), StringComparison.OrdinalIgnoreCase)
                || value.StartsWith(StringTable.bPH(), StringComparison.OrdinalIgnoreCase)
                || value.StartsWith(StringTable.bxw(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Lets GetResultantLotNumber skip appending a reference that is already in the lot number.
        /// </summary>
        private static bool ContainsReference(string value)
            => value.Contains(StringTable.bPH(), StringComparison.OrdinalIgnoreCase)
                || value.Contains(StringTable.bVk(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only the third non-blank string item counts, and only when it begins with bVk(). The
        /// rest after that prefix is passed to NameFormatter.A; in every other case the result is
        /// empty.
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
        /// The layer object returned by Layers.A is updated to the wanted colour and the bHv() line
        /// type when either differs, and its line weight is kept.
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
        /// Lists bLc(), the name the circle tags use, under bxX() in the sidecar.
        /// </summary>
        private static void RegisterXDataApplication(CadNodSidecarData sidecar)
        {
            sidecar.ApplicationName = StringTable.ZU();
            sidecar.KeyValueData[StringTable.bxX()] = new[] { StringTable.bLc() };
        }

        /// <summary>
        /// Returns the first vertex within tolerance while walking the polylines in order, with the
        /// lot from GetLotNumber and a 1-based vertex number.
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
        /// Requires a non-empty polyline. A strict comparison keeps the earliest vertex on ties,
        /// and the index given out is 0-based.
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
        /// Centre for circles, both ends for lines, all vertices for polylines, and GetPoints for
        /// any other entity.
        /// </summary>
        private static IEnumerable<ScPoint> GetEntityPoints(ScEntity entity) => entity switch
        {
            ScCircle circle => [circle.Center],
            ScLine line => [line.Start, line.End],
            ScPolyline polyline => polyline.Vertices,
            _ => entity.GetPoints()
        };

        /// <summary>
        /// The axes are checked separately, so 0.0005 off on both axes matches, while 0.002 off on
        /// one axis does not.
        /// </summary>
        private static bool PointsCoincide(ScPoint left, ScPoint right)
            => Math.Abs(left.PreciseX - right.PreciseX) <= CoordinateTolerance
               && Math.Abs(left.PreciseY - right.PreciseY) <= CoordinateTolerance;

        /// <summary>
        /// Parsed with invariant culture and integer style; text such as "3.0" fails.
        /// </summary>
        private static bool TryParseInt(string value, out int parsed)
            => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed);

        /// <summary>
        /// Invariant culture, so a point is the decimal separator, and "4,2" does not parse as 4.2.
        /// </summary>
        private static bool TryParseDouble(string value, out double parsed)
            => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed);

        /// <summary>
        /// Null for a blank path or one without a directory part, such as a bare file name.
        /// Otherwise the path is the drawing's directory joined with its base name and bIF().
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
        /// The JSON is serialised outside the try block. For I/O, access, unsupported-path or
        /// security errors, a true result from AndroidSafProjectFileService.CanAccess counts as
        /// success; otherwise a warning holding the exception message is added and null is
        /// returned.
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
        /// Maps the record's 11 fields to the same keys that the sidecar rows and ReadStoredMarkers
        /// use.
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
        /// Replaces the stored rows and summary; this is what ReadStoredMarkers and Generate read
        /// on the next run.
        /// </summary>
        private static void SaveSidecar(
            CadNodSidecarData sidecar,
            IReadOnlyList<SurveyPointRecord> rows,
            string? jsonPath,
            string surveyType,
            bool isResultantSurvey)
        {
            sidecar.ApplicationName = StringTable.ZU();
            // Each row gets case-insensitive keys and two extra keys repeating the azimuth and the
            // distance, giving 13 entries per row.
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

            // The apP() entry, written as WI() or Wg(), is what the next Generate call reads back
            // as the resultant flag, because the axb() set overrides pl() there.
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
                [StringTable.bor()] = DateTimeOffset.UtcNow.ToString()
            }, true);
        }
    }
}
