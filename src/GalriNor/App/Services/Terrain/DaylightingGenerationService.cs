/*
 * Grades a daylight line from a reference polyline to a TIN ground surface and adds the result to
 * a drawing. Generate validates the inputs, reads each vertex elevation from the polyline's XData,
 * and builds one configuration object that every later step reads. Corner (bisector) or normal
 * projection then walks the reference line. For each origin, ComputeDaylightPoint chooses cut or
 * fill slopes and applies each slope or berm segment until one meets the ground. The resulting
 * points stay in walk order. They are split into cut and fill runs, turned into tagged polylines
 * and optional projection lines, and added to the drawing in one undoable step, while a shared
 * message list records progress and skipped origins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CadImport;
using Platform;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Services.Terrain
{
    /// <summary>
    /// Holds no per-call state apart from the elevation service; each Generate call builds its own
    /// configuration, point list and message list.
    /// </summary>
    public sealed class DaylightingGenerationService
    {
        /// <summary>
        /// Returns a failure result without changing the drawing for a bad layer name, a missing
        /// TIN surface or reference polyline, or fewer than two vertices. The drawing is only
        /// modified once at least one daylight point was found.
        /// </summary>
        public DaylightingGenerationResult Generate(CadDrawing drawing, DaylightingGenerationRequest request)
        {
            ArgumentNullException.ThrowIfNull(drawing);
            ArgumentNullException.ThrowIfNull(request);

            if (!TinSurfaceService.IsValidTinName(request.LayerName))
                return DaylightingGenerationResult.Failure("图层名称无效: " + request.LayerName);

            // The surface is looked up by the requested name, but TinName below takes the name
            // stored on the surface that was found, and that name goes into messages and XData.
            var tin = new TinSurfaceService().FindTinSurface(drawing, request.TinSurfaceName);
            if (tin is null)
                return DaylightingGenerationResult.Failure("未找到TIN曲面: " + request.TinSurfaceName);

            // The reference line is matched by entity Id among polylines only; an entity of
            // another type with that Id is not considered.
            var referencePolyline = drawing.Entities.OfType<ScPolyline>()
                .FirstOrDefault(e => e.Id == request.ReferencePolylineId);
            if (referencePolyline is null)
                return DaylightingGenerationResult.Failure("未找到基准基坑边线");

            if (referencePolyline.Vertices.Count < 2)
                return DaylightingGenerationResult.Failure("基准基坑边线顶点不足");

            // Vertex Z values come from the polyline's XData rather than from the drawn geometry;
            // see ToTinPoints.
            var referenceVertices = ToTinPoints(referencePolyline);
            if (referenceVertices.Count < 2)
                return DaylightingGenerationResult.Failure("基准基坑边线顶点不足");

            // Cut and fill lists are built from the same request slopes, and the fill list holds
            // its own clones, so the two lists never share segment objects. SampleInterval is
            // clamped to at least 0.1, which keeps the per-edge sample counts finite for a zero or
            // negative request.
            var config = new DaylightingConfiguration
            {
                ReferenceVertices = referenceVertices,
                IsClosedPolyline = referencePolyline.IsClosed,
                Surface = tin.Surface,
                TinName = tin.Surface.Name,
                CutSlopes = request.Slopes.Select(ToRuntimeSlopeSegment).ToList(),
                FillSlopes = request.Slopes.Select(s => ToRuntimeSlopeSegment(s).Clone()).ToList(),
                AutoDetectCutFill = request.AutoDetectCutFill,
                ColorCode = request.ColorCode,
                ShowProjectionLines = request.ShowProjectionLines,
                ProjectOutward = request.ProjectOutward,
                UseCornerProjection = request.UseCornerProjection,
                SampleInterval = Math.Max(MinimumSampleInterval, request.SampleInterval),
                OutputLayer = request.LayerName.Trim()
            };

            // Every later step appends to this list, including per-origin reasons for skipped
            // points, and it is returned in the result whether or not any point was found.
            var messages = new List<string>();
            messages.Add("开始放坡计算");
            messages.Add($"TIN曲面: {config.TinName}, 三角形数: {config.Surface.Triangles.Count}");
            messages.Add($"基准顶点数: {config.ReferenceVertices.Count}");
            messages.Add($"方向: {(config.ProjectOutward ? "外向" : "内向")}");
            messages.Add(config.UseCornerProjection ? "投影方式: 角度平分线(角点投影)" : "投影方式: 法向(边沿线垂直)");
            messages.Add($"采样间隔: {config.SampleInterval:0.###}m");

            var daylightPoints = new List<DaylightPoint>();

            // Both builders append points in walk order along the reference line, and the cut/fill
            // run splitting in BuildOutputPolylines relies on that order.
            if (config.UseCornerProjection)
                BuildCornerProjectionPoints(config, daylightPoints, messages);
            else
                BuildNormalProjectionPoints(config, daylightPoints, messages);

            messages.Add($"放坡线算法执行完成，有效点数: {daylightPoints.Count}");

            // With no points, nothing is added to the drawing and the output layer is not created.
            if (daylightPoints.Count == 0)
            {
                return new DaylightingGenerationResult(
                    Success: false, SlopeLinePointCount: 0, CutPointCount: 0, FillPointCount: 0,
                    Messages: messages, CreatedEntities: Array.Empty<ScEntity>());
            }

            // Make sure the output layer exists.
            LayerStandards.GetOrCreateLayer(drawing, config.OutputLayer);

            // BuildOutputPolylines reads daylightPoints[0], so it is only reached with a non-empty
            // list.
            var outputEntities = BuildOutputPolylines(daylightPoints, config, messages);

            // Projection lines go on their own layer, named after the output layer plus a suffix
            // and drawn grey.
            if (config.ShowProjectionLines)
            {
                drawing.Layers.Add(new CadLayer(config.OutputLayer + "_投影线", "#808080", "SOLID", -1f));
                outputEntities.AddRange(BuildProjectionLines(daylightPoints, config.OutputLayer));
            }

            // All output polylines and projection lines are added in a single undo step.
            drawing.AddEntitiesWithUndo(outputEntities, "放坡计算结果");

            // Every point is either cut or fill, so the fill count is the remainder.
            var cutCount = daylightPoints.Count(p => p.IsCut);
            var fillCount = daylightPoints.Count - cutCount;

            messages.Add("放坡计算完成");
            messages.Add("输出结果");
            messages.Add($"放坡点数: {daylightPoints.Count}");
            messages.Add($"开挖点数: {cutCount}");
            messages.Add($"堆填点数: {fillCount}");

            return new DaylightingGenerationResult(
                Success: true,
                SlopeLinePointCount: daylightPoints.Count,
                CutPointCount: cutCount,
                FillPointCount: fillCount,
                Messages: messages,
                CreatedEntities: outputEntities);
        }

        #region Projection methods

        /// <summary>
        /// Corner mode. Each vertex yields one point along the bisector of its two edges, or along
        /// its edge normal at an open end. That point is followed by interior samples of the edge
        /// leaving the vertex, so points stay in order around the line. Example: a 10 m edge with a
        /// 3 m interval gives sampleCount 3 and samples at t = 1/3 and 2/3, while the edge ends
        /// come from the vertex points. An edge shorter than two intervals gets no interior
        /// samples.
        /// </summary>
        private void BuildCornerProjectionPoints(
            DaylightingConfiguration config, List<DaylightPoint> daylightPoints, List<string> messages)
        {
            for (var i = 0; i < config.ReferenceVertices.Count; i++)
            {
                // Corner vertex: compute bisector projection (grading from corner).
                var previous = config.ReferenceVertices[i == 0 ? config.ReferenceVertices.Count - 1 : i - 1];
                // Neighbours wrap around the list; at the ends of an open line the wrapped
                // neighbour is never used, because those vertices take the open-end branch.
                var next = config.ReferenceVertices[(i + 1) % config.ReferenceVertices.Count];
                // The first and last vertices of an open line have only one edge, so they use that
                // edge's normal instead of a bisector.
                if (!config.IsClosedPolyline && (i == 0 || i == config.ReferenceVertices.Count - 1))
                    AddOpenEndDaylightPoint(i, config, daylightPoints, messages);
                else
                    AddCornerDaylightPoint(config.ReferenceVertices[i], previous, next, config, daylightPoints, messages);

                // Sample along segment i→i+1 at regular intervals with normal projection.
                if (config.IsClosedPolyline || i != config.ReferenceVertices.Count - 1)
                {
                    var start = config.ReferenceVertices[i];
                    var end = config.ReferenceVertices[(i + 1) % config.ReferenceVertices.Count];
                    // Uses plan length only; the cast floors the ratio, and Math.Max keeps the
                    // count at least 1 so t never divides by zero.
                    var sampleCount = Math.Max(1, (int)(Distance2D(start, end) / config.SampleInterval));

                    if (sampleCount > 1)
                    {
                        var direction = Vector3.Between(start, end);
                        for (var sampleIndex = 1; sampleIndex < sampleCount; sampleIndex++)
                        {
                            // t stays strictly between 0 and 1, and the sample Z is interpolated
                            // along the edge too, because direction carries the Z difference of
                            // its ends.
                            var t = (double)sampleIndex / sampleCount;
                            var samplePoint = start + direction * t;

                            // Project perpendicular (normal) direction from segment i→i+1.
                            var normalCandidate = new Vector3(-direction.Y, direction.X, 0.0);
                            // The perpendicular (-dy, dx) lies to the left of the direction of
                            // travel and fails to normalize only when the edge has no plan extent.
                            // Which side counts as outward depends on the winding of the vertices.
                            if (!normalCandidate.TryNormalize(out var normal))
                                continue;

                            var projectedDirection = config.ProjectOutward ? normal : -normal;
                            var daylightPoint = ComputeDaylightPoint(samplePoint, projectedDirection, config, messages);
                            if (daylightPoint is not null)
                            {
                                // SequenceIndex records the point's position in the output list at
                                // the moment it is added.
                                daylightPoint.SequenceIndex = daylightPoints.Count;
                                daylightPoints.Add(daylightPoint);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Normal mode. Each edge is sampled from start to end inclusive, and every sample uses
        /// that edge's own normal, so a vertex shared by two edges yields one point from each.
        /// Example: a 10 m edge with a 3 m interval gives sampleCount floor(10/3)+1 = 4, at t = 0,
        /// 1/3, 2/3 and 1. Every edge gets at least its two ends.
        /// </summary>
        private void BuildNormalProjectionPoints(
            DaylightingConfiguration config, List<DaylightPoint> daylightPoints, List<string> messages)
        {
            for (var i = 0; i < config.ReferenceVertices.Count; i++)
            {
                // An open line has no closing edge from the last vertex back to the first.
                if (i == config.ReferenceVertices.Count - 1 && !config.IsClosedPolyline)
                    break;

                var start = config.ReferenceVertices[i];
                var end = config.ReferenceVertices[(i + 1) % config.ReferenceVertices.Count];

                var direction = Vector3.Between(start, end);
                // Edges shorter than 1 mm in plan are skipped entirely and contribute no points.
                var length = direction.Length2D;
                if (length < 0.001)
                    continue;

                // Normal of segment i→i+1.
                var normalCandidate = new Vector3(-direction.Y, direction.X, 0.0);
                if (!normalCandidate.TryNormalize(out var normal))
                    continue;

                if (!config.ProjectOutward)
                    normal = -normal;

                // Sample the whole segment, both endpoints included.
                var sampleCount = Math.Max(2, (int)(length / config.SampleInterval) + 1);
                for (var sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
                {
                    // Dividing by sampleCount - 1 cannot divide by zero, because sampleCount is at
                    // least 2.
                    var t = (double)sampleIndex / (sampleCount - 1);
                    var daylightPoint = ComputeDaylightPoint(start + direction * t, normal, config, messages);
                    if (daylightPoint is not null)
                    {
                        daylightPoint.SequenceIndex = daylightPoints.Count;
                        daylightPoints.Add(daylightPoint);
                    }
                }
            }
        }

        /// <summary>
        /// Projects from a corner along the bisector of its two edges. The unit vectors towards
        /// both neighbours add up to a vector pointing into the angle between them, and
        /// ProjectOutward reverses it. When the edges are collinear the sum is zero, TryNormalize
        /// fails and this vertex adds no point. The vectors include Z, so the bisector may tilt,
        /// but the later projection steps use only its X and Y.
        /// </summary>
        private void AddCornerDaylightPoint(
            TinPoint vertex, TinPoint previous, TinPoint next,
            DaylightingConfiguration config, List<DaylightPoint> daylightPoints, List<string> messages)
        {
            var toPrevious = Vector3.Between(vertex, previous);
            var toNext = Vector3.Between(vertex, next);
            if (!toPrevious.TryNormalize(out var unitToPrevious) || !toNext.TryNormalize(out var unitToNext))
                return;

            // Bisector of the two adjacent edges.
            var bisector = unitToPrevious + unitToNext;
            if (!bisector.TryNormalize(out var unitBisector))
                return;

            var projectedDirection = config.ProjectOutward ? -unitBisector : unitBisector;

            var daylightPoint = ComputeDaylightPoint(vertex, projectedDirection, config, messages);
            if (daylightPoint is not null)
            {
                daylightPoint.SequenceIndex = daylightPoints.Count;
                daylightPoints.Add(daylightPoint);
            }
        }

        /// <summary>
        /// Vertex 0 uses the first edge and the last vertex uses the final edge, both oriented
        /// along the walk, so the normal falls on the same side as the edge samples.
        /// </summary>
        private void AddOpenEndDaylightPoint(
            int index, DaylightingConfiguration config, List<DaylightPoint> daylightPoints, List<string> messages)
        {
            // An end vertex of an open polyline uses the normal of its single adjacent segment.
            var vertices = config.ReferenceVertices;
            var direction = index == 0
                ? Vector3.Between(vertices[0], vertices[1])
                : Vector3.Between(vertices[index - 1], vertices[index]);
            var normalCandidate = new Vector3(-direction.Y, direction.X, 0.0);
            if (!normalCandidate.TryNormalize(out var normal))
                return;

            var daylightPoint = ComputeDaylightPoint(
                vertices[index], config.ProjectOutward ? normal : -normal, config, messages);
            if (daylightPoint is not null)
            {
                daylightPoint.SequenceIndex = daylightPoints.Count;
                daylightPoints.Add(daylightPoint);
            }
        }

        #endregion

        #region Daylight point computation

        /// <summary>
        /// Finds where the slope profile starting at origin meets the ground. The origin is marked
        /// cut when it lies above the TIN at its own X,Y, and fill otherwise, with equal heights
        /// counting as fill. Slope and berm segments are applied in order, each starting where the
        /// previous one ended. The first segment that reaches the ground returns the point, with Z
        /// snapped to the ground and the summed distance. Null means no ground under the origin, no
        /// matching segments, or all segments ran out; only the first two cases add a message.
        /// </summary>
        private DaylightPoint? ComputeDaylightPoint(
            TinPoint origin, Vector3 direction,
            DaylightingConfiguration config, List<string> messages)
        {
            // Get original ground elevation at origin.
            if (!_elevationTrackingService.TryGetElevation(
                    config.Surface, origin.X, origin.Y, out var groundElevation))
            {
                messages.Add($"无法获取基坑边线点 ({origin.X:F3},{origin.Y:F3}) 的标高");
                return null;
            }

            // Detect cut or fill.
            var isCut = origin.Z > groundElevation;

            // Select appropriate slope list and direction.
            var iterationSlopes = (isCut ? config.CutSlopes : config.FillSlopes)
                .Where(s => s.AppliesTo == SlopeApplication.BOTH
                    || (isCut && s.AppliesTo == SlopeApplication.CUT)
                    || (!isCut && s.AppliesTo == SlopeApplication.FILL))
                .Select(s => s.Clone())
                .ToList();

            // Empty when every segment is restricted to the other zone or the request had no
            // slopes; a segment whose AppliesTo did not parse counts as BOTH.
            if (iterationSlopes.Count == 0)
            {
                messages.Add($"无可用{(isCut ? "开挖" : "堆填")}放坡数据 at ({origin.X:F3},{origin.Y:F3})");
                return null;
            }

            var currentPoint = origin;
            var cumulativeDistance = 0.0;
            var slopeSegments = iterationSlopes;

            foreach (var segment in slopeSegments)
            {
                // Direction is written only on these per-call clones, so the shared configuration
                // lists are the same for every origin.
                segment.Direction = isCut ? SlopeDirection.Cut : SlopeDirection.Fill;

                if (segment.Type == DaylightingSlopeSegmentType.Slope)
                {
                    // Returns null when the slope line never reaches the ground within its march.
                    var result = ProjectAlongSlopeRatio(
                        currentPoint, direction, segment, config.Surface, out var segmentDistance);

                    if (result is not null)
                    {
                        var finalPoint = result.Value;
                        return new DaylightPoint(finalPoint, isCut, origin, cumulativeDistance + segmentDistance);
                    }

                    // On a miss, the next segment starts at the point 500 units along this slope's
                    // line, and the 500 reported by ProjectAlongSlopeRatio is added to the running
                    // distance.
                    currentPoint = ComputeEndpoint(currentPoint, direction, segment);
                    cumulativeDistance += segmentDistance;
                }
                else
                {
                    // Berm: advance along direction by width, adjust Z.
                    var unitX = new Vector3(direction.X, direction.Y, 0.0);
                    // A direction with no horizontal part skips the berm without moving.
                    if (!unitX.TryNormalize(out var flatDirection))
                        continue;

                    // BermSlope is a percentage, and the berm falls for cut and rises for fill.
                    // Example: width 2 and slope 2 give 2 × 0.02 = 0.04, so Z drops by 0.04 in
                    // cut.
                    var bermRise = segment.BermSlope == 0.0
                        ? 0.0
                        : segment.BermWidth * (segment.BermSlope / 100.0) * (segment.Direction == SlopeDirection.Cut ? -1.0 : 1.0);

                    currentPoint = currentPoint + flatDirection * segment.BermWidth;
                    // A non-zero BermElevation sets an absolute Z and overrides the slope rise; a
                    // zero value is treated as unset.
                    currentPoint = currentPoint with
                    {
                        Z = segment.BermElevation != 0.0 ? segment.BermElevation : currentPoint.Z + bermRise
                    };
                    cumulativeDistance += segment.BermWidth;

                    // Check if new Z is close to the ground elevation → stop.
                    if (_elevationTrackingService.TryGetElevation(
                            config.Surface, currentPoint.X, currentPoint.Y, out var groundAtBerm)
                        && Math.Abs(currentPoint.Z - groundAtBerm) < AdjustSampleDistance)
                    {
                        // The berm end counts as on the ground when it is within 0.1 vertically
                        // (AdjustSampleDistance reused as a tolerance); otherwise the next segment
                        // starts from here.
                        currentPoint = currentPoint with { Z = groundAtBerm };
                        return new DaylightPoint(currentPoint, isCut, origin, cumulativeDistance);
                    }
                }
            }

            // Reached when every segment ran out without meeting the ground.
            return null;
        }

        /// <summary>
        /// Marches along a 3D line that runs HorizontalRatio units across per VerticalRatio units
        /// of height, downward for cut and upward for fill, in steps of 0.1 of line length for up
        /// to 5000 steps. The first sample within 0.05 of the ground, or already past it (below in
        /// cut, above in fill), is returned with Z set to the ground. Samples off the TIN are
        /// skipped. Example: a 1.5:1 fill slope has a direction length of √3.25 ≈ 1.80, so each
        /// step moves about 0.083 across and 0.055 up.
        /// </summary>
        private TinPoint? ProjectAlongSlopeRatio(
            TinPoint origin, Vector3 direction, RuntimeSlopeSegment segment,
            TinSurface surface, out double horizontalDistance)
        {
            horizontalDistance = 0.0;

            var ratio = segment.Direction == SlopeDirection.Cut ? -segment.VerticalRatio : segment.VerticalRatio;

            // Build 3D direction: horizontal length per d, vertical grade = ratio × d.
            var unitX = new Vector3(direction.X, direction.Y, 0.0);
            // Without a horizontal component there is no slope direction to follow.
            if (!unitX.TryNormalize(out var flatDirection))
                return null;

            var scaledDirection = flatDirection * segment.HorizontalRatio + Vector3.ZAxis * ratio;
            // Fails only when both ratios are zero.
            if (!scaledDirection.TryNormalize(out var unitScaledDirection))
                return null;

            // March step-by-step along the 3D line to find the ground intersection.
            var maxSteps = 5000;
            for (var step = 1; step <= maxSteps; step += 1)
            {
                var d = step * AdjustSampleDistance;
                var candidate = origin + unitScaledDirection * d;

                if (!_elevationTrackingService.TryGetElevation(
                        surface, candidate.X, candidate.Y, out var groundZ))
                    continue;

                var alignZ = candidate.Z - groundZ;

                if (Math.Abs(alignZ) < AdjustThreshold ||
                    (segment.Direction == SlopeDirection.Cut && alignZ < -AdjustThreshold) ||
                    (segment.Direction == SlopeDirection.Fill && alignZ > AdjustThreshold))
                {
                    // The reported distance is the 3D march length multiplied by HorizontalRatio.
                    horizontalDistance = d * segment.HorizontalRatio;
                    return candidate with { Z = groundZ };
                }
            }

            // On a miss the caller receives 500 as this segment's distance.
            horizontalDistance = DefaultMaxDistance;
            return null;
        }

        /// <summary>
        /// Gives the start point for the next segment when a slope misses. It is the point 500
        /// units along the same 3D line that ProjectAlongSlopeRatio marched, which equals the
        /// length of its 5000 steps of 0.1. Returns origin unchanged when the direction cannot be
        /// normalized.
        /// </summary>
        private static TinPoint ComputeEndpoint(TinPoint origin, Vector3 direction, RuntimeSlopeSegment segment)
        {
            var ratio = segment.Direction == SlopeDirection.Cut ? -segment.VerticalRatio : segment.VerticalRatio;
            var unitX = new Vector3(direction.X, direction.Y, 0.0);
            if (!unitX.TryNormalize(out var flatDirection))
                return origin;

            var scaledDirection = flatDirection * segment.HorizontalRatio + Vector3.ZAxis * ratio;
            if (!scaledDirection.TryNormalize(out var unitScaledDirection))
                return origin;

            return origin + unitScaledDirection * DefaultMaxDistance;
        }

        #endregion

        #region Output building

        /// <summary>
        /// Returns one polyline when all points are cut or all are fill; otherwise it returns one
        /// polyline per run of consecutive same-type points. Runs with fewer than two points are
        /// dropped, so a lone cut point between fill points produces no line.
        /// </summary>
        private static List<ScEntity> BuildOutputPolylines(
            List<DaylightPoint> daylightPoints, DaylightingConfiguration config, List<string> messages)
        {
            var entities = new List<ScEntity>();

            // Check if all points are same type (all cut or all fill).
            var allCut = daylightPoints.All(p => p.IsCut);
            var allFill = daylightPoints.All(p => !p.IsCut);

            if (allCut || allFill)
            {
                entities.Add(BuildSinglePolyline(daylightPoints, config, daylightPoints[0].IsCut));
                messages.Add($"输出NEW线: {(daylightPoints[0].IsCut ? "开挖" : "堆填")}, {daylightPoints.Count}点");
                return entities;
            }

            // Separate mixed cut/fill segments.
            var segments = SeparateCutFillSegments(daylightPoints);
            // When a closed loop starts and ends in the same zone, the last run and then the first
            // run are joined into one list placed first. The ends of an open line are not adjacent.
            if (config.IsClosedPolyline)
            {
                // Runs alternate in type, so the two ends share a type only when the run count is
                // odd. After one merge the count is even and the ends differ, so at most one of
                // these two calls merges.
                MergeEndpointsIfAdjacentToOppositeType(segments, true, messages);
                MergeEndpointsIfAdjacentToOppositeType(segments, false, messages);
            }

            foreach (var segment in segments.Where(s => s.Count >= 2))
                entities.Add(BuildSinglePolyline(segment, config, segment[0].IsCut));

            messages.Add($"输出NEW线: {entities.Count}");
            return entities;
        }

        private static ScPolyline BuildSinglePolyline(
            IReadOnlyList<DaylightPoint> points, DaylightingConfiguration config, bool isCut)
        {
            // With ColorCode, cut lines are green and fill lines red; without it, all lines are
            // grey.
            var color = config.ColorCode ? (isCut ? "#00FF00" : "#FF0000") : "#808080";
            var output = new ScPolyline(
                points.Select(p => p.Position.ToScPoint()), config.OutputLayer, color, "SOLID", -1f, false, 0f, null, null);

            // Each output polyline carries XData describing its surface, type, settings and point
            // elevations; see BuildXData.
            output.SetXData(BuildXData(config, points, isCut));
            return output;
        }

        /// <summary>
        /// Lazily yields one two-point line per daylight point, from its origin on the reference
        /// line to where it met the ground, tagged with the end Z. The AddRange call in Generate
        /// enumerates it at once.
        /// </summary>
        private static IEnumerable<ScEntity> BuildProjectionLines(IEnumerable<DaylightPoint> points, string outputLayer)
        {
            foreach (var point in points)
            {
                var start = point.ReferencePoint;
                var end = point.Position;
                var line = new ScPolyline(
                    new[] { start.ToScPoint(), end.ToScPoint() }, outputLayer + "_投影线", "#808080", "SOLID", -1f, false, 0f, null, null);

                line.SetXData(new CadXData
                {
                    ApplicationName = "ScDaylighting",
                    Items = new System.Collections.Generic.List<CadXDataItem>
                    {
                        CadXDataItem.FromString("ScDaylighting"),
                        CadXDataItem.FromString("PROJECTION_LINE"),
                        CadXDataItem.FromString("Z=" + end.Z.ToString(CultureInfo.InvariantCulture)),
                    },
                });

                yield return line;
            }
        }

        /// <summary>
        /// Values are written as KEY=value strings under the ScDaylighting application name.
        /// POINT_LIST holds each daylight point's Z and GROUND_LIST each origin point's Z, in point
        /// order. Both use up to three decimals and invariant culture, so '.' is the decimal mark
        /// and ';' separates values.
        /// </summary>
        private static CadXData BuildXData(DaylightingConfiguration config, IReadOnlyList<DaylightPoint> points, bool isCut)
        {
            return new CadXData
            {
                ApplicationName = "ScDaylighting",
                Items = new System.Collections.Generic.List<CadXDataItem>
                {
                    CadXDataItem.FromString("ScDaylighting"),
                    CadXDataItem.FromString("OUTPUT_POINTS"),
                    CadXDataItem.FromString("TIN=" + config.TinName),
                    CadXDataItem.FromString("TYPE=" + (isCut ? "开挖" : "堆填")),
                    CadXDataItem.FromString("OUTWARD=" + (config.ProjectOutward ? "1" : "0")),
                    CadXDataItem.FromString("CORNER_PROJ=" + (config.UseCornerProjection ? "1" : "0")),
                    CadXDataItem.FromString("POINT_COUNT=" + points.Count.ToString(CultureInfo.InvariantCulture)),
                    CadXDataItem.FromString("POINT_LIST=" + string.Join(";", points.Select(p => p.Position.Z.ToString("0.###", CultureInfo.InvariantCulture)))),
                    CadXDataItem.FromString("GROUND_LIST=" + string.Join(";", points.Select(p => p.ReferencePoint.Z.ToString("0.###", CultureInfo.InvariantCulture)))),
                },
            };
        }

        /// <summary>
        /// Splits the ordered points into runs of consecutive same-type points. Example: cut, cut,
        /// fill, fill, cut gives [cut, cut], [fill, fill], [cut]. On a closed line the first and
        /// last runs are then merged into [cut, cut, cut].
        /// </summary>
        private static List<List<DaylightPoint>> SeparateCutFillSegments(IReadOnlyList<DaylightPoint> points)
        {
            var result = new List<List<DaylightPoint>>();
            if (points.Count == 0)
                return result;

            var currentSegment = new List<DaylightPoint> { points[0] };
            var currentIsCut = points[0].IsCut;

            for (var index = 1; index < points.Count; index++)
            {
                if (points[index].IsCut == currentIsCut)
                {
                    currentSegment.Add(points[index]);
                    continue;
                }

                result.Add(currentSegment.ToList());
                currentSegment = new List<DaylightPoint> { points[index] };
                currentIsCut = points[index].IsCut;
            }

            // Always true here, because currentSegment always starts with one point.
            if (currentSegment.Count > 0)
                result.Add(currentSegment);

            return result;
        }

        /// <summary>
        /// Merges only when both the first and the last run have the requested type. The last run's
        /// points come first, so the merged list continues across the loop's start, and it replaces
        /// both runs at index 0.
        /// </summary>
        private static void MergeEndpointsIfAdjacentToOppositeType(
            List<List<DaylightPoint>> segments, bool isCut, List<string> messages)
        {
            if (segments.Count < 2 || segments[0].Count == 0 || segments[^1].Count == 0)
                return;

            if (segments[0][0].IsCut != isCut || segments[^1][0].IsCut != isCut)
                return;

            var mergedPoints = segments[^1].Concat(segments[0]).ToList();

            segments.RemoveAt(segments.Count - 1);
            segments.RemoveAt(0);

            segments.Insert(0, mergedPoints);
            messages.Add("将两端开挖/堆填线段合并为一条 At (" + (isCut ? "开挖" : "堆填") + ")");
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Converts a request segment and zeroes the fields that do not apply to its type: slopes
        /// keep only their ratios, berms only their width and slope. AppliesTo is parsed
        /// case-insensitively; if it does not parse, TryParse leaves the default value BOTH, so the
        /// segment applies to cut and fill alike.
        /// </summary>
        private static RuntimeSlopeSegment ToRuntimeSlopeSegment(DaylightingSlopeSegment segment)
        {
            Enum.TryParse(segment.AppliesTo, true, out SlopeApplication applyType);
            return new RuntimeSlopeSegment
            {
                Type = segment.Type,
                AppliesTo = applyType,
                HorizontalRatio = segment.Type == DaylightingSlopeSegmentType.Slope ? segment.HorizontalRatio : 0.0,
                VerticalRatio = segment.Type == DaylightingSlopeSegmentType.Slope ? segment.VerticalRatio : 0.0,
                BermWidth = segment.Type == DaylightingSlopeSegmentType.Berm ? segment.BermWidth : 0.0,
                BermSlope = segment.Type == DaylightingSlopeSegmentType.Berm ? segment.BermSlope : 0.0,
                HeightLimit = segment.HeightLimit,
                BermElevation = segment.BermElevation,
            };
        }

        /// <summary>
        /// Builds one TinPoint per vertex from PreciseX and PreciseY. Z comes from the elevation
        /// list at the same index when present, and otherwise from the single fallback elevation.
        /// Example: three vertices with a two-value list give the third vertex the fallback Z.
        /// </summary>
        private static List<TinPoint> ToTinPoints(ScPolyline polyline)
        {
            var fallbackElevation = ReadElevation(polyline);
            var elevations = ReadElevationList(polyline);

            var points = new List<TinPoint>();
            for (var i = 0; i < polyline.Vertices.Count; i += 1)
            {
                var vertex = polyline.Vertices[i];
                var z = elevations is not null && i < elevations.Count ? elevations[i] : fallbackElevation;
                points.Add(new TinPoint(vertex.PreciseX, vertex.PreciseY, z));
            }
            return points;
        }

        /// <summary>
        /// Reads a per-vertex elevation list from XData, trying the ScDaylightingElevationList key
        /// first. Tokens may be separated by '|', ';' or ',' and must use '.' decimals. Unparsable
        /// tokens are dropped, which moves later values up one vertex. Returns null when no usable
        /// value remains.
        /// </summary>
        private static IReadOnlyList<double>? ReadElevationList(ScEntity entity)
        {
            var raw = ReadXDataString(entity, "ScDaylightingElevationList")
                ?? ReadXDataString(entity, "ScDaylightingElevations");

            if (string.IsNullOrWhiteSpace(raw))
                return null;

            var result = new List<double>();
            foreach (var token in raw.Split(new[] { '|', ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    result.Add(value);

            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Finds the first XData string item that starts with key plus '=' (case-insensitive) and
        /// returns the text after it, or null when none matches. The '=' keeps
        /// ScDaylightingElevation from matching ScDaylightingElevations=.
        /// </summary>
        private static string? ReadXDataString(ScEntity entity, string key)
        {
            var prefix = key + "=";
            var item = entity.XData.Items.Select(i => i.StringValue)
                .FirstOrDefault(v => v is not null && v.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            if (item is null)
                return null;
            return item[prefix.Length..];
        }

        /// <summary>
        /// Falls back in order: a ScDaylightingElevation=value string, then the first numeric XData
        /// item of any kind, then 0.
        /// </summary>
        private static double ReadElevation(ScEntity entity)
        {
            if (double.TryParse(ReadXDataString(entity, "ScDaylightingElevation"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var value))
                return value;

            return entity.XData.Items.Select(i => i.DoubleValue).FirstOrDefault(v => v.HasValue) ?? 0.0;
        }

        /// <summary>
        /// Plan distance with Z ignored, so sample counts depend only on horizontal length.
        /// </summary>
        private static double Distance2D(TinPoint a, TinPoint b)
        {
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        #endregion

        #region Private types

        /// <summary>
        /// Settings built once per Generate call and read by every projection and output step.
        /// </summary>
        private sealed class DaylightingConfiguration
        {
            public List<TinPoint> ReferenceVertices { get; init; } = new();
            public bool IsClosedPolyline { get; init; }
            public required TinSurface Surface { get; init; }
            public string TinName { get; init; } = string.Empty;
            public List<RuntimeSlopeSegment> CutSlopes { get; init; } = new();
            public List<RuntimeSlopeSegment> FillSlopes { get; init; } = new();
            public bool AutoDetectCutFill { get; init; }
            public bool ColorCode { get; init; }
            public bool ShowProjectionLines { get; init; }
            public bool ProjectOutward { get; init; } = true;
            public bool UseCornerProjection { get; init; } = true;
            public double SampleInterval { get; init; } = 1.0;
            public string OutputLayer { get; init; } = "放坡线";
        }

        /// <summary>
        /// A slope or berm segment in working form. Direction is its only settable property:
        /// ComputeDaylightPoint sets it on its own clone for each origin. ProjectAlongSlopeRatio,
        /// ComputeEndpoint and the berm rise read it to choose the sign of the vertical change.
        /// </summary>
        private sealed class RuntimeSlopeSegment
        {
            public DaylightingSlopeSegmentType Type { get; init; }
            public double HorizontalRatio { get; init; }
            public double VerticalRatio { get; init; }
            public double BermWidth { get; init; }
            public double BermSlope { get; init; }
            public double HeightLimit { get; init; }
            public double BermElevation { get; init; }
            public SlopeDirection Direction { get; set; }
            public SlopeApplication AppliesTo { get; init; }

            /// <summary>
            /// Copies every property, including Direction.
            /// </summary>
            public RuntimeSlopeSegment Clone() => new()
            {
                Type = Type,
                HorizontalRatio = HorizontalRatio,
                VerticalRatio = VerticalRatio,
                BermWidth = BermWidth,
                BermSlope = BermSlope,
                HeightLimit = HeightLimit,
                BermElevation = BermElevation,
                Direction = Direction,
                AppliesTo = AppliesTo,
            };
        }

        private enum SlopeDirection { Cut, Fill }
        private enum SlopeApplication { BOTH, CUT, FILL }

        /// <summary>
        /// A projected ground point. Position is where the profile met the ground, ReferencePoint
        /// is the origin on the reference line, and HorizontalDistance is the summed distance of
        /// the segments applied.
        /// </summary>
        private sealed record DaylightPoint(
            TinPoint Position,
            bool IsCut,
            TinPoint ReferencePoint,
            double HorizontalDistance)
        {
            public int SequenceIndex { get; set; }
        }

        /// <summary>
        /// Small vector type for these calculations; it also defines TinPoint + Vector3, and
        /// Between gives the vector from a to b.
        /// </summary>
        private readonly record struct Vector3(double X, double Y, double Z)
        {
            public static Vector3 ZAxis => new(0.0, 0.0, 1.0);
            public double Length2D => Math.Sqrt(X * X + Y * Y);
            public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

            public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
            public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
            public static Vector3 operator *(Vector3 a, double scale) => new(a.X * scale, a.Y * scale, a.Z * scale);
            public static TinPoint operator +(TinPoint a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
            public static Vector3 Between(TinPoint a, TinPoint b) => new(b.X - a.X, b.Y - a.Y, b.Z - a.Z);

            /// <summary>
            /// Normalizes by full 3D length. Vectors shorter than 1e-12 count as zero and fail,
            /// which callers use to skip degenerate edges and directions.
            /// </summary>
            public bool TryNormalize(out Vector3 normalized)
            {
                var length = Length;
                if (length <= 1e-12)
                {
                    normalized = default;
                    return false;
                }
                normalized = new Vector3(X / length, Y / length, Z / length);
                return true;
            }
        }

        /// <summary>
        /// Step length along a slope line, and also the vertical tolerance for a berm end to count
        /// as on the ground.
        /// </summary>
        private const double AdjustSampleDistance = 0.1;
        /// <summary>
        /// Vertical tolerance for a slope sample to count as on the ground.
        /// </summary>
        private const double AdjustThreshold = 0.05;
        /// <summary>
        /// Lower bound applied to the requested sample interval.
        /// </summary>
        private const double MinimumSampleInterval = 0.1;
        /// <summary>
        /// Distance assumed for a slope segment that never met the ground; it equals 5000 march
        /// steps of 0.1.
        /// </summary>
        private const double DefaultMaxDistance = 500.0;

        /// <summary>
        /// One elevation lookup service per instance, used for every ground query.
        /// </summary>
        private readonly ElevationTrackingService _elevationTrackingService = new();

        #endregion
    }
}
