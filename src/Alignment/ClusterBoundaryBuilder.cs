/*
 * Builds per-cluster outline polylines and hatches from the closed polylines of a drawing. Build
 * picks numbered guide polygons and lot polygons, clears earlier labels, then hands both to
 * CreateClusterBoundaries, which walks the guides in sorted order. A set of lot ids shared across
 * that walk gives each lot to the first processed guide that contains all of its vertices, so the
 * sort order decides ownership when guides overlap. Inside one guide a cascade of grouping
 * strategies splits the lots, groups over the size limit are cut on a grid, and each group's
 * outline is traced from the edges that no two lots share. Created entities carry XData holding
 * the cluster number, plus the group number for outlines and hatches, and progress is reported
 * through the log callback.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using CadImport;
using CloudSync2;
using Localization;
using Platform;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace Alignment
{
    /// <summary>
    /// 도면에서 클러스터 경계선(Cluster Boundary Lines)을 생성하는 서비스입니다.
    /// 번호가 부여된 SectionGuide 폐곡선 내부의 ResultantLot을 묶어
    /// 클러스터별로 경계선, Hatch, 번호 텍스트를 생성합니다.
    ///
    /// 처리 흐름:
    /// 1. 닫힌 폐곡선에서 SectionGuide 번호 맵과 ResultantLot 목록 추출
    /// 2. 이전 SectionLabel 제거 후 SectionGuide마다 번호 텍스트와 클러스터 레이어 준비
    /// 3. SectionGuide 내부 ResultantLot을 라벨 영역, 구분선, 면적 유사도, 연결성 순으로 그룹화
    ///    (그룹당 최대 40개, 초과 시 격자 분할)
    /// 4. 그룹마다 외곽 경계선과 Hatch 생성
    /// </summary>
    public sealed class ClusterBoundaryBuilder
    {
        /// <summary>
        /// Tolerance used for matching edge endpoints, for closing a traced chain, for the zero
        /// cell-size test in SplitByGrid and for the near-parallel test in SegmentsIntersect; other
        /// helpers use their own literals (0.0001, 0.001).
        /// </summary>
        private const double GeometryEpsilon = 0.00001;
        /// <summary>
        /// XData application name that is read to find guide numbers and written on every created
        /// label, outline and hatch; reads compare it case-insensitively.
        /// </summary>
        private const string SanCustomDataApp = "SeltaNoCustomData";
        /// <summary>
        /// These three layer names are matched by LayerNameEquals with an ordinal, case-sensitive
        /// comparison, so a layer differing only in case is not picked up.
        /// </summary>
        private const string SectionGuideLayer = "SectionGuide";
        private const string ResultantLotLayer = "ResultantLot";
        /// <summary>
        /// Receives the cluster number texts and is emptied at the start of each run, so old labels
        /// do not pile up.
        /// </summary>
        private const string SectionLabelLayer = "SectionLabel";
        /// <summary>
        /// Largest group size kept as is; larger groups from any strategy are cut by SplitByGrid.
        /// </summary>
        private const int VirtualGroupSize = 40;

        /// <summary>
        /// One measurer instance is shared by all calls for bounds and polygon area.
        /// </summary>
        private static readonly EntityMeasurer Measurer = new EntityMeasurer();

        /// <summary>
        /// 클러스터 경계선을 생성합니다.
        /// </summary>
        /// <param name="document">대상 도면</param>
        /// <param name="sidecar">NOD 속성 (2급면 기준거리 조회용)</param>
        /// <param name="log">로그 출력 콜백</param>
        /// <returns>생성 결과</returns>
        public ClusterBoundaryResult Build(
            CadDrawing document,
            CadNodSidecarData sidecar,
            Action<string>? log = null)
        {
            ArgumentNullException.ThrowIfNull(document);
            // Replacing a null callback with a no-op lets every later helper call log without null
            // checks.
            log ??= _ => { };

            var result = new ClusterBoundaryResult();

            log("[클러스터 1단계] 클러스터(Cluster) 경계선 생성 시작");
            log("[클러스터 2단계] 대상 이름은 우선 SectionGuide, ResultantLot, SectionLabel 단독 이름을 사용하고, 예전 표시 이름이 있으면 계속 사용합니다.");
            // Collects every closed polyline regardless of layer; both the guide map and the lot
            // list are filtered out of this one list by exact layer name.
            var sectionGuides = document.Entities
                .OfType<ScPolyline>()
                .Where(polyline => polyline.IsClosed)
                .ToList();

            var sectionGuideMap = CreateSectionGuideMap(document, sectionGuides, log);
            var resultantLots = sectionGuides
                .Where(polyline => LayerNameEquals(polyline, ResultantLotLayer))
                .ToList();

            // Counts are stored before the early returns so the caller still sees them when
            // nothing is built.
            result.SectionGuideCount = sectionGuideMap.Count;
            result.ResultantLotCount = resultantLots.Count;
            log($"[클러스터 3단계] 폐곡선 정리 결과: SectionGuide {sectionGuideMap.Count}개, ResultantLot {resultantLots.Count}개");

            // Both early exits happen before RecordUndoCheckpoint and before any deletion, so a
            // drawing without guides or lots is left untouched.
            if (sectionGuideMap.Count == 0)
            {
                result.Messages.Add("SectionGuide 폐곡선을 찾지 못했습니다.");
                log(result.Messages[^1]);
                return result;
            }

            if (resultantLots.Count == 0)
            {
                result.Messages.Add("ResultantLot 폐곡선을 찾지 못했습니다.");
                log(result.Messages[^1]);
                return result;
            }

            // The checkpoint is taken before labels, layers or cluster entities are changed, so
            // the whole run sits after it.
            document.RecordUndoCheckpoint();

            // 2급면 기준거리 (m 단위), 기본값 10.0m
            float secondClassGuideDistanceM = (float)(GetNodDecimal(sidecar, "2급면기준거리", 1000.0) / 100.0);

            // The label layer must exist and be emptied before CreateClusterBoundaries adds new
            // number texts to it; deleting after that would wipe the new labels too.
            PrepareDocumentLayers(document, log);
            result.DeletedSectionLabels = DeleteEntitiesOnLayer(document, SectionLabelLayer, log);
            int boundaryCount = CreateClusterBoundaries(document, sectionGuideMap, resultantLots, secondClassGuideDistanceM, log);

            // Entities on these two layers are removed and re-added after all boundaries exist;
            // the layer match here is case-insensitive, unlike the deletions.
            BringLayerToFront(document, StringTable.bqN(), log);
            BringLayerToFront(document, StringTable.bqn(), log);

            // Only outlines are counted; hatches do not add to this number.
            result.CreatedClusterBoundaries = boundaryCount;
            log(StringTable.Bqh());
            log($"[클러스터 완료] 환산계산 경계선 {boundaryCount}개 생성");

            return result;
        }

        private static int CreateClusterBoundaries(
            CadDrawing document,
            Dictionary<int, ScPolyline> sectionGuideMap,
            List<ScPolyline> resultantLots,
            float secondClassGuideDistanceM,
            Action<string> log)
        {
            int boundaryCount = 0;
            // Processing order matters because lots claimed by an earlier guide are skipped by
            // later ones.
            var sectionGuides = BuildSortedClusterSectionGuides(sectionGuideMap, log);
            // Shared across all guides; a lot id enters it once the lot is collected for a guide.
            var consumedResultantLotIds = new HashSet<Guid>();

            foreach (var (number, sectionGuide) in sectionGuides)
            {
                log(StringTable.Bqh());
                log($"[클러스터 진행] 클러스터 {number}번을 처리하고 있습니다.");

                // Outlines go on this layer and hatches on the same name plus the
                // StringTable.auf() suffix.
                string clusterLayer = $"{StringTable.bqQ()}{number}";

                // The number text is added before the empty check, so a guide without lots still
                // gets its label.
                AddClusterNumberText(document, sectionGuide, number, secondClassGuideDistanceM, log);
                EnsureClusterLayers(document, clusterLayer, number, log);
                // Clearing after ensuring removes outlines and hatches from an earlier run on both
                // layers before new ones are added.
                ClearClusterLayers(document, clusterLayer, log);

                var clusterResultantLots = CollectResultantLotsInsideSectionGuide(
                    resultantLots,
                    sectionGuide,
                    consumedResultantLotIds,
                    log);
                if (clusterResultantLots.Count == 0)
                {
                    log($"{StringTable.bqq()}{number}{StringTable.aRH()}");
                    continue;
                }

                // Lots are claimed as soon as they are collected, even if no outline is later
                // created for their group.
                foreach (var lot in clusterResultantLots)
                {
                    consumedResultantLotIds.Add(lot.Id);
                }

                // Example: a guide box 120 wide and 80 high gives averageSize 100, used below as
                // the grid cell size and as the side of the area budget square.
                var (width, height, averageSize) = GetGuideExtents(sectionGuide);
                log($"{StringTable.bqR()}{width.ToString()}{StringTable.bqr()}{height.ToString()}{StringTable.bqS()}{averageSize.ToString()}{StringTable.bqs()}");

                // Each guide contributes the number of outlines actually created for its groups.
                boundaryCount += CreateClusterBoundariesForLots(document, clusterResultantLots, clusterLayer, number, averageSize, log);
            }

            return boundaryCount;
        }

        private static List<(int Number, ScPolyline SectionGuide)> BuildSortedClusterSectionGuides(
            Dictionary<int, ScPolyline> sectionGuideMap,
            Action<string> log)
        {
            // SortKey is kept apart from the map key because duplicates and unnumbered guides are
            // renumbered in CreateSectionGuideMap while their XData keeps the old value.
            var entries = new List<(int Number, ScPolyline SectionGuide, int SortKey)>();
            foreach (var (number, sectionGuide) in sectionGuideMap)
            {
                int? storedNumber = GetGuideNumber(sectionGuide);
                // Guide 1 gets int.MinValue and sorts first; others use their first stored
                // integer, or the map number when none exists. Example: two guides stored as 3 are
                // mapped to 3 and 4, both get key 3 and ThenBy orders them 3 then 4; a guide
                // stored as 0 mapped to 1000 gets key 0 and sorts before positive keys.
                int sortKey = number == 1 ? int.MinValue : storedNumber.GetValueOrDefault(number);
                entries.Add((number, sectionGuide, sortKey));
                if (storedNumber.HasValue)
                {
                    log($"{StringTable.bqT()}{number}{StringTable.bqt()}{sortKey}");
                }
            }

            var sorted = entries
                .OrderBy(entry => entry.SortKey)
                .ThenBy(entry => entry.Number)
                .Select(entry => (entry.Number, entry.SectionGuide))
                .ToList();

            // Logs the final processing order by map number.
            log(StringTable.bqU() + string.Join(StringTable.bOi(), sorted.Select(entry => $"{StringTable.bqT()}{entry.Number}")));
            return sorted;
        }

        private static int CreateClusterBoundariesForLots(
            CadDrawing document,
            List<ScPolyline> lots,
            string clusterLayer,
            int clusterNumber,
            double averageSize,
            Action<string> log)
        {
            log(StringTable.Bqh());
            log(StringTable.bqu());
            log($"{StringTable.bqT()}{clusterNumber}{StringTable.bIz()}{lots.Count}{StringTable.bqV()}");
            log($"{StringTable.bqv()}{averageSize.ToString()}{StringTable.bqW()}");
            log(StringTable.Bqh());
            log(StringTable.bqw());

            // The first strategy in the cascade that finds something decides the groups; later
            // ones are not tried.
            List<List<ScPolyline>> groups;
            string method;
            // Labeled guides are closed polylines on the StringTable.jH() layer that overlap the
            // lots' box and carry a positive second integer in XData.
            var labeledGuides = FindLabeledSectionGuides(document, lots, log);
            if (labeledGuides.Count > 0)
            {
                log($"{StringTable.bqX()}{labeledGuides.Count}{StringTable.bqx()}");
                // Lots are bucketed by which labeled guide holds their vertex-mean centroid, then
                // buckets over the size limit are grid-split.
                groups = SplitGroupsByGuide(AssignLotsToGuides(lots, labeledGuides, log), averageSize, log);
                method = StringTable.bqY();
            }
            else
            {
                log(StringTable.bqy());
                log(StringTable.Bqh());
                log(StringTable.bqZ());
                // Divider polylines only take effect when no labeled guide was found.
                var primaryDividers = FindPrimaryDividers(document, lots, log);
                if (primaryDividers.Count > 0)
                {
                    log($"{StringTable.bqz()}{primaryDividers.Count}{StringTable.bRA()}");
                    // Connected lots form one group unless the line between their centroids
                    // crosses a divider edge.
                    groups = GroupByConnectivityWithDividers(lots, primaryDividers, averageSize, log);
                    method = StringTable.bRa();
                }
                else
                {
                    log(StringTable.bRB());
                    log(StringTable.Bqh());
                    log(StringTable.bRb());
                    // Secondary dividers are tried only when no primary divider overlaps the lots.
                    var secondaryDividers = FindSecondaryDividers(document, lots, log);
                    if (secondaryDividers.Count > 0)
                    {
                        log($"{StringTable.bRC()}{secondaryDividers.Count}{StringTable.bRc()}");
                        groups = GroupByConnectivityWithDividers(lots, secondaryDividers, averageSize, log);
                        method = StringTable.bRD();
                    }
                    else
                    {
                        log(StringTable.bRd());
                        log(StringTable.Bqh());
                        log(StringTable.bRE());
                        // Area grouping returns an empty list only for empty input.
                        groups = GroupBySimilarArea(lots, averageSize, log);
                        if (groups.Count > 0)
                        {
                            log($"{StringTable.bRe()}{groups.Count}{StringTable.bRF()}");
                            method = StringTable.bRf();
                        }
                        else
                        {
                            log(StringTable.bRG());
                            log(StringTable.Bqh());
                            log(StringTable.bRg());
                            // Plain vertex-sharing connectivity, followed by the same size split
                            // as the other strategies.
                            groups = SplitOversizedGroups(GroupByConnectivity(lots, log), averageSize, log);
                            method = StringTable.bRH();
                            log($"{StringTable.bRh()}{groups.Count}{StringTable.bRI()}");
                        }
                    }
                }
            }

            log(StringTable.Bqh());
            log(StringTable.bRi());
            log(StringTable.bRJ() + method);
            log($"{StringTable.bRj()}{groups.Count}");
            log(StringTable.bRK());
            for (int i = 0; i < groups.Count; i++)
            {
                log($"{StringTable.bRk()}{i + 1}{StringTable.bIz()}{groups[i].Count}{StringTable.bRL()}");
            }

            // Group numbers passed on are 1-based positions in this list, so changing the grouping
            // order changes the numbers written to XData.
            return CreateGroupBoundaries(document, groups, clusterLayer, clusterNumber, log);
        }

        private static int CreateGroupBoundaries(
            CadDrawing document,
            List<List<ScPolyline>> groups,
            string clusterLayer,
            int clusterNumber,
            Action<string> log)
        {
            int createdCount = 0;
            for (int i = 0; i < groups.Count; i++)
            {
                var group = groups[i];
                // Group numbers restart at 1 for every cluster; together with the cluster number
                // they identify an outline.
                int groupNumber = i + 1;
                string groupName = $"{StringTable.bqQ()}{groupNumber}";
                log($"{StringTable.bRl()}{groupName}{StringTable.bRM()}{group.Count}{StringTable.bRm()}");

                var boundary = CreateGroupBoundary(document, group, clusterLayer, clusterNumber, groupNumber, log);
                if (boundary != null)
                {
                    // A hatch is added only when an outline was created; a hatch failure is logged
                    // inside and does not change the count.
                    AddBoundaryHatch(document, boundary, clusterLayer, clusterNumber, groupNumber, log);
                    createdCount++;
                    log($"{groupName}{StringTable.bRN()}{clusterNumber}{StringTable.bRn()}");
                }
                else
                {
                    log($"{groupName}{StringTable.bRN()}{clusterNumber}{StringTable.bRO()}");
                }
            }

            return createdCount;
        }

        private static ScPolyline? CreateGroupBoundary(
            CadDrawing document,
            List<ScPolyline> group,
            string clusterLayer,
            int clusterNumber,
            int groupNumber,
            Action<string> log)
        {
            try
            {
                // An empty group yields null, which the caller logs as a failed group.
                if (group.Count == 0)
                {
                    return null;
                }

                log($"{StringTable.bRo()}{groupNumber}{StringTable.bRM()}{group.Count}{StringTable.bRL()}");

                List<ScPoint> outline;
                if (group.Count == 1)
                {
                    // A single lot needs no tracing; its vertices are reused in their own order.
                    outline = CopyVertices(group[0]);
                }
                else
                {
                    outline = TraceOuterBoundary(group, log);
                    // Fewer than three points cannot enclose an area, so the group gets no
                    // outline.
                    if (outline.Count < 3)
                    {
                        log(StringTable.bRP());
                        return null;
                    }
                }

                var boundary = new ScPolyline(
                    outline,
                    clusterLayer,
                    StringTable.bHx(),
                    StringTable.bHv(),
                    -1f,
                    true,
                    0f,
                    null,
                    null);
                // The outline is tagged with both cluster and group number before it is added.
                boundary.SetXData(CreateClusterXData(clusterNumber, groupNumber));
                document.AddEntityInternal(boundary);

                log($"{StringTable.bRp()}{outline.Count}{StringTable.bRQ()}{clusterLayer}");
                return boundary;
            }
            catch (Exception ex)
            {
                log(StringTable.bRq() + ex.Message);
                return null;
            }
        }

        private static List<ScPoint> TraceOuterBoundary(List<ScPolyline> group, Action<string> log)
        {
            try
            {
                // Example: two unit squares side by side give 8 edges; the middle edge appears in
                // both, once per direction.
                var edges = CollectEdges(group);
                log($"{StringTable.bRR()}{edges.Count}{StringTable.bRr()}");

                // In the two-square example 6 edges remain, and ChainEdges links them into
                // (0,0),(1,0),(2,0),(2,1),(1,1),(0,1), keeping the collinear middle points.
                var outerEdges = KeepUnsharedEdges(edges);
                log($"{StringTable.bRS()}{outerEdges.Count}{StringTable.bRs()}");

                if (outerEdges.Count == 0)
                {
                    log(StringTable.bRT());
                    return new List<ScPoint>();
                }

                // An empty list or a failure is returned as no points, which CreateGroupBoundary
                // rejects with its three-point check.
                return ChainEdges(outerEdges);
            }
            catch (Exception ex)
            {
                log(StringTable.bRt() + ex.Message);
                return new List<ScPoint>();
            }
        }

        /// <summary>
        /// Builds one segment per consecutive vertex pair of every polyline, with the last vertex
        /// joined back to the first.
        /// </summary>
        private static List<Segment> CollectEdges(List<ScPolyline> polylines)
        {
            var edges = new List<Segment>();
            foreach (var polyline in polylines)
            {
                for (int i = 0; i < polyline.Vertices.Count; i++)
                {
                    var start = polyline.Vertices[i];
                    // The modulo closes the ring: with 4 vertices the edges are 0-1, 1-2, 2-3 and
                    // 3-0.
                    var end = polyline.Vertices[(i + 1) % polyline.Vertices.Count];
                    // Zero-length edges, such as the one made when the last vertex repeats the
                    // first, are dropped so they cannot disturb edge counting or chaining.
                    if (!ArePointsClose(start, end, 0.0001))
                    {
                        edges.Add(new Segment(start, end));
                    }
                }
            }

            return edges;
        }

        /// <summary>
        /// Each edge is matched against the distinct edges already seen by a linear search, so the
        /// cost grows with the square of the edge count.
        /// </summary>
        private static List<Segment> KeepUnsharedEdges(List<Segment> edges)
        {
            // 두 폐곡선이 공유하는 변은 내부 변이므로 한 번만 나타나는 변만 외곽으로 남깁니다.
            var edgeCounts = new List<(Segment Edge, int Count)>();
            foreach (var edge in edges)
            {
                // Matching ignores direction, because two adjacent lots normally walk their shared
                // edge in opposite directions.
                int index = edgeCounts.FindIndex(entry => SegmentsMatch(edge, entry.Edge, GeometryEpsilon));
                if (index >= 0)
                {
                    var (existingEdge, count) = edgeCounts[index];
                    edgeCounts[index] = (existingEdge, count + 1);
                }
                else
                {
                    edgeCounts.Add((edge, 1));
                }
            }

            // Only edges seen once survive; matching is endpoint to endpoint, so a long edge lying
            // against two shorter edges of neighbours counts as three unshared edges.
            return edgeCounts
                .Where(entry => entry.Count == 1)
                .Select(entry => entry.Edge)
                .ToList();
        }

        /// <summary>
        /// Walks from the first edge's end to the nearest unused edge endpoint, appending the far
        /// end each time; the result follows one chain only, so edges that cannot be reached from
        /// the first edge are left out.
        /// </summary>
        private static List<ScPoint> ChainEdges(List<Segment> edges)
        {
            if (edges.Count == 0)
            {
                return new List<ScPoint>();
            }

            var points = new List<ScPoint>();
            var remaining = edges.ToList();
            var first = remaining[0];
            remaining.RemoveAt(0);
            points.Add(first.Start);
            points.Add(first.End);

            var current = first.End;
            // The iteration cap bounds the loop even if edges are matched in unexpected ways; with
            // N edges at most 2N steps run.
            int maxIterations = edges.Count * 2;
            int iterations = 0;
            while (remaining.Count > 0 && iterations++ < maxIterations)
            {
                var (index, matchedStart) = FindNextEdge(current, remaining);
                if (index == -1)
                {
                    break;
                }

                var edge = remaining[index];
                remaining.RemoveAt(index);
                var next = matchedStart ? edge.End : edge.Start;
                // Reaching the first point again closes the ring, so the start point is not
                // appended a second time.
                if (ArePointsClose(next, points[0], GeometryEpsilon))
                {
                    break;
                }

                points.Add(next);
                current = next;
            }

            // Consecutive near-equal points and a final point equal to the first are collapsed
            // before the outline is used.
            return RemoveNearDuplicates(points, GeometryEpsilon);
        }

        /// <summary>
        /// Scans every remaining edge's start and end for the point nearest to the current point;
        /// with strict comparisons an earlier edge wins ties, and a start beats an end at the same
        /// distance.
        /// </summary>
        private static (int Index, bool MatchedStart) FindNextEdge(ScPoint current, List<Segment> edges)
        {
            double bestDistance = double.MaxValue;
            int bestIndex = -1;
            bool matchedStart = false;
            for (int i = 0; i < edges.Count; i++)
            {
                var edge = edges[i];
                double startDistance = Distance(current, edge.Start);
                if (startDistance < bestDistance)
                {
                    bestDistance = startDistance;
                    bestIndex = i;
                    matchedStart = true;
                }

                double endDistance = Distance(current, edge.End);
                if (endDistance < bestDistance)
                {
                    bestDistance = endDistance;
                    bestIndex = i;
                    matchedStart = false;
                }
            }

            // A match must lie within 0.0001; an empty list leaves bestDistance at MaxValue and
            // also yields -1, ending the chain.
            if (!(bestDistance < 0.0001))
            {
                return (-1, false);
            }

            return (bestIndex, matchedStart);
        }

        private static void AddBoundaryHatch(
            CadDrawing document,
            ScPolyline boundary,
            string clusterLayer,
            int clusterNumber,
            int groupNumber,
            Action<string> log)
        {
            try
            {
                // The hatch reuses the outline vertices and goes on the cluster layer name plus
                // the hatch suffix.
                var hatch = new ScHatch(
                    boundary.Vertices,
                    clusterLayer + StringTable.auf(),
                    StringTable.bHx(),
                    StringTable.bHv(),
                    -1f,
                    StringTable.bRU());
                hatch.SetXData(CreateClusterXData(clusterNumber, groupNumber));
                document.AddEntityInternal(hatch);
                log($"{StringTable.bRu()}{clusterNumber}{StringTable.bQH()}{clusterLayer}{StringTable.auf()}");
            }
            catch (Exception ex)
            {
                // Hatch failures are only logged; the outline stays in the drawing.
                log(StringTable.bRV() + ex.Message);
            }
        }

        private static Dictionary<int, ScPolyline> CreateSectionGuideMap(
            CadDrawing document,
            List<ScPolyline> sectionGuides,
            Action<string> log)
        {
            var result = new Dictionary<int, ScPolyline>();
            // Only closed polylines on the exact SectionGuide layer become map entries.
            foreach (var sectionGuide in sectionGuides.Where(polyline => LayerNameEquals(polyline, SectionGuideLayer)))
            {
                int number = ResolveSectionGuideNumber(document, sectionGuide, log);
                // A guide without a stored or labeled number gets the first free number from 1000
                // upward, e.g. 1000, then 1001 for the next such guide.
                if (number <= 0)
                {
                    number = GetNextFreeNumber(result, 1000);
                    log($"{StringTable.bRv()}{number}{StringTable.aRH()}");
                }

                // A duplicate moves to the next free number above it: with 3 and 4 taken, a second
                // 3 becomes 5.
                if (result.ContainsKey(number))
                {
                    int duplicateNumber = number;
                    number = GetNextFreeNumber(result, duplicateNumber + 1);
                    log($"{StringTable.bRW()}{duplicateNumber}{StringTable.bRw()}{number}{StringTable.aRH()}");
                }

                if (number > 0)
                {
                    result[number] = sectionGuide;
                    log($"{StringTable.bRX()}{number}");
                }
            }

            return result;
        }

        private static List<ScPolyline> CollectResultantLotsInsideSectionGuide(
            List<ScPolyline> resultantLots,
            ScPolyline sectionGuide,
            HashSet<Guid> consumedLotIds,
            Action<string> log)
        {
            var insideLots = new List<ScPolyline>();
            int skippedCount = 0;

            // Lots claimed by an earlier guide are counted as skipped instead of tested again.
            foreach (var lot in resultantLots)
            {
                if (consumedLotIds.Contains(lot.Id))
                {
                    skippedCount++;
                }
                else if (IsPolylineInside(lot, sectionGuide))
                {
                    insideLots.Add(lot);
                }
            }

            // The skipped note is appended only when at least one lot was skipped.
            string skippedNote = skippedCount <= 0
                ? string.Empty
                : $"{StringTable.bKD()}{skippedCount}{StringTable.bRx()}";
            log($"{StringTable.bpN()}{insideLots.Count}{StringTable.bRY()}{skippedNote}");
            return insideLots;
        }

        private static Dictionary<int, ScPolyline> FindLabeledSectionGuides(
            CadDrawing document,
            List<ScPolyline> lots,
            Action<string> log)
        {
            var result = new Dictionary<int, ScPolyline>();
            if (lots.Count == 0)
            {
                return result;
            }

            // The combined box of the lots is a coarse filter; guides whose boxes do not even
            // touch it are ignored.
            var lotBounds = GetCombinedBounds(lots);
            foreach (var guide in document.Entities
                .OfType<ScPolyline>()
                .Where(polyline => polyline.IsClosed && LayerNameEquals(polyline, StringTable.jH())))
            {
                if (!BoundsOverlap(GetBounds(guide), lotBounds))
                {
                    continue;
                }

                // The number is the second integer XData item; a guide without one, or with a
                // non-positive one, is skipped.
                int guideNumber = GetSecondGuideNumber(guide);
                if (guideNumber > 0)
                {
                    // A later guide with the same number replaces the earlier one in the map.
                    result[guideNumber] = guide;
                    log($"{StringTable.bRy()}{guideNumber}{StringTable.bRZ()}");
                }
            }

            return result;
        }

        private static Dictionary<int, List<ScPolyline>> AssignLotsToGuides(
            List<ScPolyline> lots,
            Dictionary<int, ScPolyline> guides,
            Action<string> log)
        {
            // Every guide starts with an empty list, so guides that receive no lots stay as keys
            // and are skipped later by SplitGroupsByGuide.
            var groups = guides.Keys.ToDictionary(number => number, _ => new List<ScPolyline>());
            var unassignedLots = new List<ScPolyline>();

            foreach (var lot in lots)
            {
                // The centroid is the vertex mean; the lot goes to the first guide in dictionary
                // order whose polygon holds it, boundary included.
                var center = GetCentroid(lot);
                bool assigned = false;
                foreach (var (number, guide) in guides)
                {
                    if (IsPointInside(center, guide))
                    {
                        groups[number].Add(lot);
                        assigned = true;
                        break;
                    }
                }

                if (!assigned)
                {
                    unassignedLots.Add(lot);
                }
            }

            foreach (var (number, members) in groups)
            {
                log($"{StringTable.bRz()}{number}{StringTable.bIz()}{members.Count}{StringTable.bRL()}");
            }

            if (unassignedLots.Count > 0)
            {
                log($"{StringTable.brA()}{unassignedLots.Count}{StringTable.bra()}");
                // Key 0 cannot clash with a guide because guides enter the map only with positive
                // numbers.
                groups[0] = unassignedLots;
            }

            return groups;
        }

        private static List<List<ScPolyline>> SplitGroupsByGuide(
            Dictionary<int, List<ScPolyline>> groups,
            double averageSize,
            Action<string> log)
        {
            var result = new List<List<ScPolyline>>();
            // Ascending keys put the unassigned bucket 0 first, then guides by number, which fixes
            // the later group numbering.
            foreach (var (number, members) in groups.OrderBy(pair => pair.Key))
            {
                if (members.Count == 0)
                {
                    continue;
                }

                // Buckets of up to 40 lots stay whole; larger ones are cut with cells the size of
                // the guide's average extent.
                if (members.Count <= VirtualGroupSize)
                {
                    result.Add(members);
                    log($"{StringTable.bRz()}{number}{StringTable.bIz()}{members.Count}{StringTable.brB()}");
                }
                else
                {
                    log($"{StringTable.bRz()}{number}{StringTable.bIz()}{members.Count}{StringTable.brb()}");
                    var parts = SplitByGrid(members, VirtualGroupSize, averageSize, log);
                    result.AddRange(parts);
                    log($"{StringTable.bRz()}{number}{StringTable.brC()}{parts.Count}{StringTable.brc()}");
                }
            }

            return result;
        }

        private static List<ScPolyline> FindPrimaryDividers(CadDrawing document, List<ScPolyline> lots, Action<string> log)
        {
            // Any closed polyline on one of these six layers counts as a primary divider; names
            // are compared case-insensitively.
            string[] layerNames =
            {
                StringTable.BhH(),
                StringTable.brD(),
                StringTable.brd(),
                StringTable.brE(),
                StringTable.bre(),
                StringTable.brF(),
            };
            return FindDividerPolylines(document, lots, layerNames, StringTable.brf(), log);
        }

        private static List<ScPolyline> FindSecondaryDividers(CadDrawing document, List<ScPolyline> lots, Action<string> log)
        {
            // Same search as the primary dividers with a second set of six layer names.
            string[] layerNames =
            {
                StringTable.brG(),
                StringTable.brg(),
                StringTable.brH(),
                StringTable.brh(),
                StringTable.brI(),
                StringTable.bri(),
            };
            return FindDividerPolylines(document, lots, layerNames, StringTable.brJ(), log);
        }

        /// <summary>
        /// Returns closed polylines whose layer is in layerNames and whose box overlaps the lots'
        /// combined box; dividerKind is used only in the log.
        /// </summary>
        private static List<ScPolyline> FindDividerPolylines(
            CadDrawing document,
            List<ScPolyline> lots,
            IReadOnlyCollection<string> layerNames,
            string dividerKind,
            Action<string> log)
        {
            var result = new List<ScPolyline>();
            if (lots.Count == 0)
            {
                return result;
            }

            var lotBounds = GetCombinedBounds(lots);
            foreach (var polyline in document.Entities.OfType<ScPolyline>().Where(polyline => polyline.IsClosed))
            {
                if (layerNames.Any(layerName => polyline.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase)) &&
                    BoundsOverlap(GetBounds(polyline), lotBounds))
                {
                    result.Add(polyline);
                    log($"{StringTable.bRS()}{dividerKind}{StringTable.brj()}{polyline.LayerName}{StringTable.Y()}");
                }
            }

            return result;
        }

        private static List<List<ScPolyline>> GroupByConnectivityWithDividers(
            List<ScPolyline> lots,
            List<ScPolyline> dividers,
            double averageSize,
            Action<string> log)
        {
            // Breadth-first search from each unvisited lot; the shared visited set puts each lot
            // in exactly one component.
            var groups = new List<List<ScPolyline>>();
            var visited = new HashSet<Guid>();
            foreach (var lot in lots)
            {
                if (visited.Contains(lot.Id))
                {
                    continue;
                }

                var group = CollectConnectedLots(lot, lots, dividers, visited);
                if (group.Count > 0)
                {
                    groups.Add(group);
                }
            }

            log($"{StringTable.brK()}{groups.Count}{StringTable.brk()}");

            // Components above the size limit are cut on the grid; others are kept as they are.
            var result = new List<List<ScPolyline>>();
            foreach (var group in groups)
            {
                if (group.Count <= VirtualGroupSize)
                {
                    result.Add(group);
                }
                else
                {
                    result.AddRange(SplitByGrid(group, VirtualGroupSize, averageSize, log));
                }
            }

            return result;
        }

        /// <summary>
        /// Breadth-first search that adds a lot's neighbours when they share a vertex and no
        /// divider separates their centroids.
        /// </summary>
        private static List<ScPolyline> CollectConnectedLots(
            ScPolyline seed,
            List<ScPolyline> lots,
            List<ScPolyline> dividers,
            HashSet<Guid> visited)
        {
            var group = new List<ScPolyline>();
            var queue = new Queue<ScPolyline>();
            queue.Enqueue(seed);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                // A lot can be queued more than once by different neighbours; the visited check on
                // dequeue drops the repeats.
                if (visited.Contains(current.Id))
                {
                    continue;
                }

                group.Add(current);
                visited.Add(current.Id);
                foreach (var other in lots)
                {
                    if (!visited.Contains(other.Id) && SharesVertex(current, other) && !IsSeparatedByDivider(current, other, dividers))
                    {
                        queue.Enqueue(other);
                    }
                }
            }

            return group;
        }

        private static List<List<ScPolyline>> GroupBySimilarArea(
            List<ScPolyline> lots,
            double averageSize,
            Action<string> log)
        {
            // Empty input returns no groups and also avoids dividing by zero below.
            if (lots.Count == 0)
            {
                return new List<List<ScPolyline>>();
            }

            double averageArea = lots.Sum(GetPolylineArea) / lots.Count;
            log($"{StringTable.brL()}{averageArea.ToString()}");

            // Example: averageSize 100 gives a guide area of 10000 and a per-group area budget of
            // 12000.
            double guideArea = averageSize * averageSize;
            double areaLimit = guideArea * 1.2;
            log($"{StringTable.brl()}{guideArea.ToString()}{StringTable.brM()}");

            var groups = new List<List<ScPolyline>>();
            var visited = new HashSet<Guid>();
            foreach (var lot in lots)
            {
                if (visited.Contains(lot.Id))
                {
                    continue;
                }

                // The seed is accepted even when its own area is over the budget, so each call
                // returns at least one lot.
                var group = CollectSimilarAreaLots(lot, lots, averageArea, visited, areaLimit);
                if (group.Count > 0)
                {
                    groups.Add(group);
                    log($"{StringTable.brm()}{group.Count}{StringTable.bRL()}");
                }
            }

            var result = new List<List<ScPolyline>>();
            foreach (var group in groups)
            {
                if (group.Count <= VirtualGroupSize)
                {
                    result.Add(group);
                }
                else
                {
                    result.AddRange(SplitByGrid(group, VirtualGroupSize, averageSize, log));
                }
            }

            return result;
        }

        /// <summary>
        /// Breadth-first search that grows a group through vertex-sharing neighbours of similar
        /// area until the area budget would be exceeded.
        /// </summary>
        private static List<ScPolyline> CollectSimilarAreaLots(
            ScPolyline seed,
            List<ScPolyline> lots,
            double averageArea,
            HashSet<Guid> visited,
            double areaLimit)
        {
            var group = new List<ScPolyline>();
            var queue = new Queue<ScPolyline>();
            queue.Enqueue(seed);
            double totalArea = 0.0;
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (visited.Contains(current.Id))
                {
                    continue;
                }

                double currentArea = GetPolylineArea(current);
                // A lot that would push the total over the limit is skipped without being marked
                // visited, so a later outer iteration can seed a new group with it; the first lot
                // of a group is exempt.
                if (totalArea + currentArea > areaLimit && group.Count > 0)
                {
                    continue;
                }

                group.Add(current);
                visited.Add(current.Id);
                totalArea += currentArea;
                foreach (var other in lots)
                {
                    if (visited.Contains(other.Id) || !SharesVertex(current, other))
                    {
                        continue;
                    }

                    double otherArea = GetPolylineArea(other);
                    double difference = Math.Abs(otherArea - currentArea);
                    double mean = (otherArea + currentArea) / 2.0;
                    // Neighbours join when their areas differ by less than half their mean: 100
                    // and 140 give 40/120 ≈ 0.33 and join, 100 and 200 give 100/150 ≈ 0.67 and do
                    // not; two zero areas give NaN, which fails the test.
                    if (difference / mean < 0.5)
                    {
                        queue.Enqueue(other);
                    }
                }
            }

            return group;
        }

        /// <summary>
        /// Splits lots into components linked by shared vertices only, with no divider or area
        /// rule.
        /// </summary>
        private static List<List<ScPolyline>> GroupByConnectivity(List<ScPolyline> lots, Action<string> log)
        {
            var groups = new List<List<ScPolyline>>();
            var visited = new HashSet<Guid>();
            foreach (var lot in lots)
            {
                if (visited.Contains(lot.Id))
                {
                    continue;
                }

                var group = CollectConnectedLots(lot, lots, visited);
                if (group.Count > 0)
                {
                    groups.Add(group);
                    log($"{StringTable.brN()}{groups.Count}{StringTable.bIz()}{group.Count}{StringTable.bRL()}");
                }
            }

            return groups;
        }

        /// <summary>
        /// Same breadth-first search as the divider version without the divider test.
        /// </summary>
        private static List<ScPolyline> CollectConnectedLots(ScPolyline seed, List<ScPolyline> lots, HashSet<Guid> visited)
        {
            var group = new List<ScPolyline>();
            var queue = new Queue<ScPolyline>();
            queue.Enqueue(seed);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (visited.Contains(current.Id))
                {
                    continue;
                }

                group.Add(current);
                visited.Add(current.Id);
                foreach (var other in lots)
                {
                    if (!visited.Contains(other.Id) && SharesVertex(current, other))
                    {
                        queue.Enqueue(other);
                    }
                }
            }

            return group;
        }

        /// <summary>
        /// Keeps groups of up to VirtualGroupSize lots and replaces each larger one with its grid
        /// cells.
        /// </summary>
        private static List<List<ScPolyline>> SplitOversizedGroups(
            List<List<ScPolyline>> groups,
            double averageSize,
            Action<string> log)
        {
            var result = new List<List<ScPolyline>>();
            log($"{StringTable.brn()}{VirtualGroupSize}{StringTable.brO()}");
            foreach (var group in groups)
            {
                if (group.Count <= VirtualGroupSize)
                {
                    result.Add(group);
                    log($"{StringTable.bro()}{group.Count}{StringTable.brP()}");
                }
                else
                {
                    log($"{StringTable.bro()}{group.Count}{StringTable.brp()}");
                    var parts = SplitByGrid(group, VirtualGroupSize, averageSize, log);
                    result.AddRange(parts);
                    log($"{StringTable.brQ()}{parts.Count}{StringTable.brq()}");
                }
            }

            return result;
        }

        /// <summary>
        /// Buckets lots by the grid cell holding their vertex-mean centroid. Example: a box 95 wide
        /// and 40 high with cell size 30 gives 4 columns and 2 rows, so cells are 23.75 by 20 and a
        /// centroid 60 right of MinX lands in column 2.
        /// </summary>
        private static List<List<ScPolyline>> SplitByGrid(
            List<ScPolyline> lots,
            int maxGroupSize,
            double requestedCellSize,
            Action<string> log)
        {
            try
            {
                var bounds = GetCombinedBounds(lots);
                double width = bounds.MaxX - bounds.MinX;
                double height = bounds.MaxY - bounds.MinY;
                // Without a usable requested size the cell covers the whole box, e.g. a 95 by 40
                // box gives one 95-sized cell and a single group.
                double cellSize = requestedCellSize > GeometryEpsilon
                    ? requestedCellSize
                    : Math.Max(Math.Max(width, height), 1.0);
                int columns = Math.Max(1, (int)Math.Ceiling(width / cellSize));
                int rows = Math.Max(1, (int)Math.Ceiling(height / cellSize));

                log($"{StringTable.brR()}{columns}{StringTable.brr()}{rows}{StringTable.brS()}{cellSize.ToString()}{StringTable.brs()}{lots.Count}{StringTable.bRL()}");

                double cellWidth = columns == 0 ? width : width / columns;
                double cellHeight = rows == 0 ? height : height / rows;
                // A zero width or height, as when all lots lie on one line, would make the
                // division below divide by zero, so a cell size of 1 is used instead.
                if (cellWidth <= GeometryEpsilon)
                {
                    cellWidth = 1.0;
                }

                if (cellHeight <= GeometryEpsilon)
                {
                    cellHeight = 1.0;
                }

                var cells = new Dictionary<string, List<ScPolyline>>();
                foreach (var lot in lots)
                {
                    var center = GetCentroid(lot);
                    int column = (int)((center.PreciseX - bounds.MinX) / cellWidth);
                    int row = (int)((center.PreciseY - bounds.MinY) / cellHeight);
                    // Clamping puts centroids on the max edge into the last cell: x equal to MaxX
                    // would compute column == columns.
                    column = Math.Max(0, Math.Min(columns - 1, column));
                    row = Math.Max(0, Math.Min(rows - 1, row));

                    // The key joins column and row with the StringTable.BBj() separator, so each
                    // cell has its own entry.
                    string key = $"{column}{StringTable.BBj()}{row}";
                    if (!cells.TryGetValue(key, out var cell))
                    {
                        cell = new List<ScPolyline>();
                        cells[key] = cell;
                    }

                    cell.Add(lot);
                }

                var result = cells.Values.Where(cell => cell.Count > 0).ToList();
                foreach (var cell in result)
                {
                    log($"{StringTable.brT()}{cell.Count}{StringTable.bRL()}");
                }

                return result;
            }
            catch (Exception ex)
            {
                log(StringTable.brt() + ex.Message);
                // On failure the lots are returned as one group, so no lot is lost.
                return [lots];
            }
        }

        private static void PrepareDocumentLayers(CadDrawing document, Action<string> log)
        {
            // Ensures the label layer with the StringTable.bHV() color before labels are deleted
            // and re-added.
            EnsureLayer(document, SectionLabelLayer, StringTable.bHV(), log);
        }

        private static void AddClusterNumberText(
            CadDrawing document,
            ScPolyline sectionGuide,
            int clusterNumber,
            float textSize,
            Action<string> log)
        {
            // The label sits at the vertex mean of the guide, centred, with height twice the guide
            // distance: 10.0 gives 20.0.
            var center = GetGuideCenter(sectionGuide);
            var numberText = new ScDText(
                center,
                $"{StringTable.brU()}{clusterNumber}",
                textSize * 2f,
                SectionLabelLayer,
                StringTable.bHV(),
                StringTable.bHv(),
                -1f,
                null);
            numberText.SetAttachmentPoint(TextAttachmentPoint.MiddleCenter);
            // Labels carry only the cluster number in XData, unlike outlines and hatches, which
            // also carry a group number.
            numberText.SetXData(CreateClusterXData(clusterNumber));
            document.AddEntityInternal(numberText);
            log($"{StringTable.bru()}{clusterNumber}{StringTable.brV()}");
        }

        private static void EnsureClusterLayers(CadDrawing document, string clusterLayer, int clusterNumber, Action<string> log)
        {
            // Outline and hatch layers get the same color derived from the cluster number.
            EnsureLayer(document, clusterLayer, LayerStandards.ColorAciToName(NormalizeColorIndex(clusterNumber)), log);
            EnsureLayer(document, clusterLayer + StringTable.auf(), LayerStandards.ColorAciToName(NormalizeColorIndex(clusterNumber)), log);
        }

        private static void ClearClusterLayers(CadDrawing document, string clusterLayer, Action<string> log)
        {
            DeleteEntitiesOnLayer(document, clusterLayer, log);
            DeleteEntitiesOnLayer(document, clusterLayer + StringTable.auf(), log);
        }

        /// <summary>
        /// Matching is ordinal; the list is materialised first so removing entities does not modify
        /// the sequence being enumerated.
        /// </summary>
        private static int DeleteEntitiesOnLayer(CadDrawing document, string layerName, Action<string> log)
        {
            var entities = document.Entities
                .Where(entity => entity.LayerName.Equals(layerName, StringComparison.Ordinal))
                .ToList();
            foreach (var entity in entities)
            {
                document.RemoveEntity(entity);
            }

            if (entities.Count > 0)
            {
                log($"{StringTable.bma()}{entities.Count}{StringTable.brv()}{layerName}{StringTable.brW()}");
            }

            return entities.Count;
        }

        private static void BringLayerToFront(CadDrawing document, string layerName, Action<string> log)
        {
            // Matching here is case-insensitive, unlike the ordinal match in
            // DeleteEntitiesOnLayer.
            var entities = document.Entities
                .Where(entity => entity.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (entities.Count == 0)
            {
                return;
            }

            foreach (var entity in entities)
            {
                document.RemoveEntity(entity);
            }

            // All matching entities are removed before any is re-added, and they are re-added in
            // their original relative order.
            foreach (var entity in entities)
            {
                document.AddEntityInternal(entity);
            }

            log($"{StringTable.brw()}{entities.Count}{StringTable.brX()}{layerName}{StringTable.brx()}");
        }

        private static void EnsureLayer(CadDrawing document, string layerName, string colorName, Action<string> log)
        {
            var layer = document.Layers.A(layerName);
            // A null result means no such layer, so one is created already on, thawed, unlocked
            // and plottable.
            if (layer == null)
            {
                document.Layers.A(new CadLayer(layerName, colorName, StringTable.bHv(), -1f)
                {
                    IsOn = true,
                    IsFrozen = false,
                    IsLocked = false,
                    IsPlotEnabled = true,
                });
                document.MarkDirty();
                log($"{StringTable.brY()}{layerName}{StringTable.bry()}{LayerStandards.ColorNameToAci(colorName)}");
                return;
            }

            // Both flags are taken before the overwrite so the log can tell whether anything was
            // actually changed.
            bool colorChanged = !layer.ColorName.Equals(colorName, StringComparison.OrdinalIgnoreCase);
            bool stateChanged = !layer.IsOn || layer.IsFrozen || layer.IsLocked || !layer.IsPlotEnabled;
            layer.ColorName = colorName;
            layer.IsOn = true;
            layer.IsFrozen = false;
            layer.IsLocked = false;
            layer.IsPlotEnabled = true;
            // Existing layers are forced to the given color and visible state, and the drawing is
            // marked dirty even when nothing changed.
            document.MarkDirty();

            if (colorChanged || stateChanged)
            {
                log($"{StringTable.brZ()}{layerName}{StringTable.brz()}{LayerStandards.ColorNameToAci(colorName)}{StringTable.bSA()}");
                return;
            }

            log($"{StringTable.bSa()}{layerName}{StringTable.bSB()}{LayerStandards.ColorNameToAci(colorName)}");
        }

        /// <summary>
        /// Inside or on the boundary for every vertex; only vertices are tested, not the edges
        /// between them.
        /// </summary>
        private static bool IsPolylineInside(ScPolyline inner, ScPolyline outer)
        {
            return inner.Vertices.All(vertex => IsPointInside(vertex, outer));
        }

        /// <summary>
        /// Boundary points within 0.0001 count as inside; other points are tested by casting a ray
        /// toward +X and counting edge crossings. Example: square (0,0)-(10,0)-(10,10)-(0,10) and
        /// point (5,5): only the edge at x = 10 crosses to the right, one crossing, so inside.
        /// </summary>
        private static bool IsPointInside(ScPoint point, ScPolyline polygon)
        {
            if (IsPointOnBoundary(point, polygon, 0.0001))
            {
                return true;
            }

            int crossings = 0;
            for (int i = 0; i < polygon.Vertices.Count; i++)
            {
                var start = polygon.Vertices[i];
                var end = polygon.Vertices[(i + 1) % polygon.Vertices.Count];
                // The half-open rule on Y counts a vertex exactly at the ray's height for only one
                // of its two edges, and skips horizontal edges, which also avoids a zero
                // denominator below.
                if ((start.PreciseY <= point.PreciseY && end.PreciseY > point.PreciseY) ||
                    (start.PreciseY > point.PreciseY && end.PreciseY <= point.PreciseY))
                {
                    double ratio = (point.PreciseY - start.PreciseY) / (end.PreciseY - start.PreciseY);
                    if (start.PreciseX + ratio * (end.PreciseX - start.PreciseX) > point.PreciseX)
                    {
                        crossings++;
                    }
                }
            }

            return crossings % 2 == 1;
        }

        /// <summary>
        /// True when any edge, including the closing one, is within tolerance of the point.
        /// </summary>
        private static bool IsPointOnBoundary(ScPoint point, ScPolyline polygon, double tolerance)
        {
            for (int i = 0; i < polygon.Vertices.Count; i++)
            {
                var start = polygon.Vertices[i];
                var end = polygon.Vertices[(i + 1) % polygon.Vertices.Count];
                if (DistanceToSegment(point, start, end) <= tolerance)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares every vertex pair, so cost is the product of the vertex counts; lots touching
        /// only at a corner are linked, while lots touching along an edge without a common vertex
        /// are not.
        /// </summary>
        private static bool SharesVertex(ScPolyline first, ScPolyline second)
        {
            foreach (var firstVertex in first.Vertices)
            {
                foreach (var secondVertex in second.Vertices)
                {
                    if (Distance(firstVertex, secondVertex) < 0.001)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Two lots count as separated when the straight line between their vertex-mean centroids
        /// crosses any edge of any divider.
        /// </summary>
        private static bool IsSeparatedByDivider(ScPolyline first, ScPolyline second, List<ScPolyline> dividers)
        {
            if (dividers.Count == 0)
            {
                return false;
            }

            var firstCenter = GetCentroid(first);
            var secondCenter = GetCentroid(second);
            return dividers.Any(divider => SegmentCrossesPolyline(firstCenter, secondCenter, divider));
        }

        private static bool SegmentCrossesPolyline(ScPoint start, ScPoint end, ScPolyline polyline)
        {
            for (int i = 0; i < polyline.Vertices.Count; i++)
            {
                var edgeStart = polyline.Vertices[i];
                var edgeEnd = polyline.Vertices[(i + 1) % polyline.Vertices.Count];
                if (SegmentsIntersect(start, end, edgeStart, edgeEnd))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Solves a1 + t·(a2 − a1) = b1 + u·(b2 − b1) with 2D cross products; both parameters must
        /// lie in [0, 1], so touching endpoints count as an intersection.
        /// </summary>
        private static bool SegmentsIntersect(ScPoint a1, ScPoint a2, ScPoint b1, ScPoint b2)
        {
            double dxA = a2.PreciseX - a1.PreciseX;
            double dyA = a2.PreciseY - a1.PreciseY;
            double dxB = b2.PreciseX - b1.PreciseX;
            double dyB = b2.PreciseY - b1.PreciseY;
            double denominator = dxA * dyB - dyA * dxB;
            // Parallel or nearly parallel pairs, including overlapping collinear ones, are
            // reported as not intersecting.
            if (Math.Abs(denominator) < GeometryEpsilon)
            {
                return false;
            }

            double t = ((b1.PreciseX - a1.PreciseX) * dyB - (b1.PreciseY - a1.PreciseY) * dxB) / denominator;
            double u = ((b1.PreciseX - a1.PreciseX) * dyA - (b1.PreciseY - a1.PreciseY) * dxA) / denominator;
            return t >= 0.0 && t <= 1.0 && u >= 0.0 && u <= 1.0;
        }

        /// <summary>
        /// Projects the point onto the segment, clamps the projection to the segment ends, and
        /// returns the remaining distance.
        /// </summary>
        private static double DistanceToSegment(ScPoint point, ScPoint start, ScPoint end)
        {
            double dx = end.PreciseX - start.PreciseX;
            double dy = end.PreciseY - start.PreciseY;
            double lengthSquared = dx * dx + dy * dy;
            // A segment shorter than 1e-6 is treated as a point to avoid dividing by a near-zero
            // length.
            if (lengthSquared < 1e-12)
            {
                return Distance(point, start);
            }

            double t = ((point.PreciseX - start.PreciseX) * dx + (point.PreciseY - start.PreciseY) * dy) / lengthSquared;
            t = Math.Max(0.0, Math.Min(1.0, t));
            double projectedX = start.PreciseX + t * dx;
            double projectedY = start.PreciseY + t * dy;
            double offsetX = point.PreciseX - projectedX;
            double offsetY = point.PreciseY - projectedY;
            return Math.Sqrt(offsetX * offsetX + offsetY * offsetY);
        }

        private static List<ScPoint> CopyVertices(ScPolyline polyline)
        {
            return polyline.Vertices.ToList();
        }

        /// <summary>
        /// Averages the vertices rather than weighting by area, so a repeated closing vertex counts
        /// twice; an empty polyline yields the origin.
        /// </summary>
        private static ScPoint GetCentroid(ScPolyline polyline)
        {
            if (polyline.Vertices.Count == 0)
            {
                return new ScPoint(0.0, 0.0, 0.0);
            }

            return new ScPoint(
                polyline.Vertices.Average(vertex => vertex.PreciseX),
                polyline.Vertices.Average(vertex => vertex.PreciseY),
                0.0);
        }

        private static ScPoint GetGuideCenter(ScPolyline sectionGuide)
        {
            return GetCentroid(sectionGuide);
        }

        /// <summary>
        /// AverageSize is the mean of the box's width and height, e.g. 120 by 80 gives 100; an
        /// empty guide gives all zeros.
        /// </summary>
        private static (double Width, double Height, double AverageSize) GetGuideExtents(ScPolyline sectionGuide)
        {
            if (sectionGuide.Vertices.Count == 0)
            {
                return (0.0, 0.0, 0.0);
            }

            var bounds = GetBounds(sectionGuide);
            double width = bounds.MaxX - bounds.MinX;
            double height = bounds.MaxY - bounds.MinY;
            return (width, height, (width + height) / 2.0);
        }

        /// <summary>
        /// Starts from Bounds.Empty so the first real box is taken as is.
        /// </summary>
        private static Bounds GetCombinedBounds(List<ScPolyline> polylines)
        {
            var bounds = Bounds.Empty;
            foreach (var polyline in polylines)
            {
                bounds = bounds.Union(GetBounds(polyline));
            }

            return bounds;
        }

        private static Bounds GetBounds(ScPolyline polyline)
        {
            if (polyline.Vertices.Count == 0)
            {
                return Bounds.Empty;
            }

            // Measured bounds are preferred; the vertex minimum and maximum are used when
            // measuring fails.
            if (Measurer.TryGetBounds(polyline, out var box))
            {
                return new Bounds(box.MinX, box.MinY, box.MaxX, box.MaxY);
            }

            return new Bounds(
                polyline.Vertices.Min(vertex => vertex.PreciseX),
                polyline.Vertices.Min(vertex => vertex.PreciseY),
                polyline.Vertices.Max(vertex => vertex.PreciseX),
                polyline.Vertices.Max(vertex => vertex.PreciseY));
        }

        /// <summary>
        /// Boxes that only touch count as overlapping; an empty box overlaps nothing because its
        /// infinite limits fail the tests.
        /// </summary>
        private static bool BoundsOverlap(Bounds first, Bounds second)
        {
            return !(first.MaxX < second.MinX) &&
                   !(first.MinX > second.MaxX) &&
                   !(first.MaxY < second.MinY) &&
                   !(first.MinY > second.MaxY);
        }

        private static double GetPolylineArea(ScPolyline polyline)
        {
            return Measurer.PolygonArea(polyline);
        }

        /// <summary>
        /// A positive stored XData number wins, then a numbered text inside the guide; 0 tells
        /// CreateSectionGuideMap to assign a number from 1000 upward.
        /// </summary>
        private static int ResolveSectionGuideNumber(CadDrawing document, ScPolyline sectionGuide, Action<string> log)
        {
            int? storedNumber = GetPositiveGuideNumber(sectionGuide);
            if (storedNumber.HasValue && storedNumber.GetValueOrDefault() > 0)
            {
                return storedNumber.Value;
            }

            int labelNumber = FindLabelNumberInside(document, sectionGuide);
            if (labelNumber > 0)
            {
                log($"{StringTable.bSb()}{labelNumber}");
                return labelNumber;
            }

            return 0;
        }

        /// <summary>
        /// Texts are checked in document order and the first whose pattern matches, whose group 1
        /// parses to a positive integer and whose insertion point lies in the guide decides the
        /// number.
        /// </summary>
        private static int FindLabelNumberInside(CadDrawing document, ScPolyline sectionGuide)
        {
            foreach (var text in document.Entities.OfType<ScText>())
            {
                var match = Regex.Match(text.TextString, StringTable.bSC(), RegexOptions.IgnoreCase);
                if (match.Success &&
                    int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) &&
                    number > 0 &&
                    IsPointInside(text.InsertionPoint, sectionGuide))
                {
                    return number;
                }
            }

            return 0;
        }

        /// <summary>
        /// Counts up from start, never below 1, to the first unused key: with 1000 and 1001 taken,
        /// start 1000 returns 1002.
        /// </summary>
        private static int GetNextFreeNumber(Dictionary<int, ScPolyline> map, int start = 1)
        {
            int number = Math.Max(1, start);
            while (map.ContainsKey(number))
            {
                number++;
            }

            return number;
        }

        /// <summary>
        /// 1071 is the DXF extended-data group code for a 32-bit integer; the first such item is
        /// returned even when zero or negative, and null when the application name differs or no
        /// item has a value.
        /// </summary>
        private static int? GetGuideNumber(ScEntity entity)
        {
            if (!entity.XData.ApplicationName.Equals(SanCustomDataApp, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return entity.XData.Items
                .FirstOrDefault(item => item.Code == 1071 && item.IntegerValue.HasValue)?
                .IntegerValue;
        }

        /// <summary>
        /// Unlike GetGuideNumber this skips non-positive items and returns the first positive one,
        /// or null.
        /// </summary>
        private static int? GetPositiveGuideNumber(ScEntity entity)
        {
            if (!entity.XData.ApplicationName.Equals(SanCustomDataApp, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return entity.XData.Items
                .Where(item => item.Code == 1071 && item.IntegerValue > 0)
                .Select(item => item.IntegerValue)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns the second integer item: items 5 and 12 give 12, a lone 5 gives 0, as does a
        /// different application name.
        /// </summary>
        private static int GetSecondGuideNumber(ScEntity entity)
        {
            if (!entity.XData.ApplicationName.Equals(SanCustomDataApp, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            return entity.XData.Items
                .Where(item => item.Code == 1071 && item.IntegerValue.HasValue)
                .Skip(1)
                .Select(item => item.IntegerValue!.Value)
                .FirstOrDefault();
        }

        private static CadXData CreateClusterXData(int clusterNumber)
        {
            return new CadXData
            {
                ApplicationName = SanCustomDataApp,
                Items = [CadXDataItem.FromLongInteger(clusterNumber)],
            };
        }

        /// <summary>
        /// Cluster number comes first and group number second, the same positions the guide readers
        /// use.
        /// </summary>
        private static CadXData CreateClusterXData(int clusterNumber, int groupNumber)
        {
            return new CadXData
            {
                ApplicationName = SanCustomDataApp,
                Items =
                [
                    CadXDataItem.FromLongInteger(clusterNumber),
                    CadXDataItem.FromLongInteger(groupNumber),
                ],
            };
        }

        /// <summary>
        /// Keeps numbers in 1..255: 0 or less gives 1, 256 gives 2, 510 gives 1, and 1..255 stay
        /// unchanged.
        /// </summary>
        private static int NormalizeColorIndex(int number)
        {
            if (number <= 0)
            {
                return 1;
            }

            if (number > 255)
            {
                return number % 255 + 1;
            }

            return number;
        }

        /// <summary>
        /// Drops each point within tolerance of the last kept one, then drops a final point equal
        /// to the first so the ring is not closed twice.
        /// </summary>
        private static List<ScPoint> RemoveNearDuplicates(List<ScPoint> points, double tolerance)
        {
            if (points.Count <= 1)
            {
                return points.ToList();
            }

            List<ScPoint> result = [points[0]];
            for (int i = 1; i < points.Count; i++)
            {
                if (!ArePointsClose(points[i], result[result.Count - 1], tolerance))
                {
                    result.Add(points[i]);
                }
            }

            if (result.Count > 1 && ArePointsClose(result[0], result[result.Count - 1], tolerance))
            {
                result.RemoveAt(result.Count - 1);
            }

            return result;
        }

        /// <summary>
        /// Compares squared distances, so no square root is needed; a distance equal to the
        /// tolerance still counts as close.
        /// </summary>
        private static bool ArePointsClose(ScPoint first, ScPoint second, double tolerance)
        {
            double dx = second.PreciseX - first.PreciseX;
            double dy = second.PreciseY - first.PreciseY;
            return dx * dx + dy * dy <= tolerance * tolerance;
        }

        /// <summary>
        /// Matches in either direction, so A→B equals B→A within the tolerance at both ends.
        /// </summary>
        private static bool SegmentsMatch(Segment first, Segment second, double tolerance)
        {
            bool sameDirection = ArePointsClose(first.Start, second.Start, tolerance) && ArePointsClose(first.End, second.End, tolerance);
            bool oppositeDirection = ArePointsClose(first.Start, second.End, tolerance) && ArePointsClose(first.End, second.Start, tolerance);
            return sameDirection | oppositeDirection;
        }

        private static double Distance(ScPoint first, ScPoint second)
        {
            double dx = second.PreciseX - first.PreciseX;
            double dy = second.PreciseY - first.PreciseY;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Tries invariant parsing without thousands separators, then the current culture with
        /// them, then invariant with them; an empty or unparsable value gives fallbackValue.
        /// Example: "1,500" fails the first try and may succeed on a later one, depending on the
        /// culture.
        /// </summary>
        private static double GetNodDecimal(CadNodSidecarData sidecar, string key, double fallbackValue)
        {
            string text = GetNodValue(sidecar, key);
            const NumberStyles styles = NumberStyles.Float | NumberStyles.AllowThousands;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) &&
                !double.TryParse(text, styles, CultureInfo.CurrentCulture, out value) &&
                !double.TryParse(text, styles, CultureInfo.InvariantCulture, out value))
            {
                return fallbackValue;
            }

            return value;
        }

        /// <summary>
        /// The string-value lookup comes first; the dictionary under StringTable.boq() is the
        /// second source; blank values are ignored and results are trimmed.
        /// </summary>
        private static string GetNodValue(CadNodSidecarData sidecar, string key)
        {
            if (SidecarStore.CollectStringValues(sidecar, StringTable.pl()).TryGetValue(key, out var value) &&
                !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }

            if (sidecar.Dictionaries.TryGetValue(StringTable.boq(), out var dictionary) &&
                dictionary.TryGetValue(key, out var dictionaryValue))
            {
                var dictionaryText = Convert.ToString(dictionaryValue, CultureInfo.InvariantCulture) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(dictionaryText))
                {
                    return dictionaryText.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Ordinal and case-sensitive, unlike the case-insensitive layer checks in
        /// FindDividerPolylines and BringLayerToFront.
        /// </summary>
        private static bool LayerNameEquals(ScEntity entity, string layerName)
        {
            return entity.LayerName.Equals(layerName, StringComparison.Ordinal);
        }

        /// <summary>
        /// A directed edge; value equality is not used for matching, which goes through
        /// SegmentsMatch with a tolerance instead.
        /// </summary>
        private readonly record struct Segment(ScPoint Start, ScPoint End);

        private readonly record struct Bounds(double MinX, double MinY, double MaxX, double MaxY)
        {
            /// <summary>
            /// Infinite limits mark the box as empty: Union recognises them and BoundsOverlap
            /// rejects them.
            /// </summary>
            public static Bounds Empty => new Bounds(
                double.PositiveInfinity,
                double.PositiveInfinity,
                double.NegativeInfinity,
                double.NegativeInfinity);

            /// <summary>
            /// An empty side returns the other box unchanged; otherwise the limits are combined by
            /// min and max.
            /// </summary>
            public Bounds Union(Bounds other)
            {
                if (double.IsPositiveInfinity(MinX))
                {
                    return other;
                }

                if (double.IsPositiveInfinity(other.MinX))
                {
                    return this;
                }

                return new Bounds(
                    Math.Min(MinX, other.MinX),
                    Math.Min(MinY, other.MinY),
                    Math.Max(MaxX, other.MaxX),
                    Math.Max(MaxY, other.MaxY));
            }
        }
    }
}
