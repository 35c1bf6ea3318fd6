/*
 * Places text labels beside boundary segments of a lot polyline and can later move existing labels
 * of that kind back into clear space. Both public entry points follow one pipeline: gather the
 * adjoining-layer line segments, build obstacle boxes from nearby text and those segments,
 * generate an ordered list of candidate positions per label, and pick the first clear one or the
 * least-penalised one. Each chosen label's box is appended to the shared obstacle list before the
 * next label is handled, so earlier labels claim space first. Placement details are written into
 * the label's XData. The stored line endpoints and rotation override are read back from there when
 * repositioning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CadImport;
using Localization;
using ParcelImport;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;

namespace Alignment
{
    public sealed class AdjoiningLabelPlacer
    {
        public const string AdjoiningParcelNo = "AdjoiningParcelNo";

        public const string AdjoiningParcelLine = "AdjoiningParcelLine";

        public const string AdjoiningLabelPlacement = "SeltaNo.AdjoiningLabelPlacement";

        public const string AdjoiningLabelRotationOverride = "SeltaNo.AdjoiningLabelRotationOverride";

        /// <summary>
        /// Tolerance for zero-length lines and segments, degenerate polygon area, orientation tests
        /// and bounds checks.
        /// </summary>
        private const double Epsilon = 1e-09;

        /// <summary>
        /// Creates one centred text entity per request whose label is not blank, in request order.
        /// The text height is textScaleMillimetres as passed, clamped by ToClampedFloat. When
        /// checkLotCorners is false, each label takes the first generated candidate without any
        /// collision check.
        /// </summary>
        public IReadOnlyList<ScDText> PlaceAdjoiningLabels(CadDrawing drawing,
            ScPolyline resultantLot,
            IEnumerable<AdjoiningLabelRequest> requests,
            CadTextStyle textStyle,
            double textScaleMillimetres,
            double minimumClearanceMetres,
            bool checkLotCorners = true)
        {
            // In each of these guards the string-table value is passed as the parameter name
            // reported by the exception.
            System.ArgumentNullException.ThrowIfNull(drawing,
                    StringTable.bjZ());
            System.ArgumentNullException.ThrowIfNull(resultantLot,
                    StringTable.bnt());
            System.ArgumentNullException.ThrowIfNull(requests,
                    StringTable.bnU());
            // The adjoining segments are collected once and shared by obstacle building and by
            // every request's outward-direction lookup.
            List<(ScPoint Start, ScPoint End)> existingAdjoiningLines = CollectAdjoiningLines(drawing);
            // Passing null for excluded ids makes BuildObstacles treat every qualifying text in
            // the drawing as an obstacle.
            List<ObstacleBox> placementObstacles = BuildObstacles(drawing, resultantLot, textScaleMillimetres, existingAdjoiningLines, null);
            List<ScDText> results = new List<ScDText>();

            foreach (AdjoiningLabelRequest request in requests)
            {
                // Blank labels yield no entity, so the result can be shorter than the request
                // sequence.
                if (string.IsNullOrWhiteSpace(request.Label)) continue;

                LabelCandidate selected = SelectCandidate(resultantLot, request, textScaleMillimetres, minimumClearanceMetres, placementObstacles, existingAdjoiningLines, checkLotCorners);
                // The fourth argument is the same string-table value that
                // RepositionAdjoiningLabels uses as its label-layer filter. That shared value is
                // what lets repositioning find these entities again.
                ScDText entity = new ScDText(
                    selected.Position,
                    request.Label,
                    ToClampedFloat(textScaleMillimetres),
                    StringTable.bbI(),
                    StringTable.bHx(),
                    StringTable.bHv(),
                    -1f,
                    textStyle);
                entity.SetRotationDegrees(ToClampedFloat(selected.RotationDegrees));
                // Centre/middle justification makes the insertion point the text's centre, which
                // matches the box CreateLabelBox builds around the same point.
                entity.SetJustification(TextHorizontalJustification.Center,
                    TextVerticalJustification.Middle);
                // The XData records the source line endpoints and rotation override, so
                // RepositionAdjoiningLabels can rebuild the request later.
                entity.SetXData(BuildXData(request, selected));

                results.Add(entity);
                // The new label becomes an obstacle for the requests that follow it, so two labels
                // are not placed on top of each other unless every candidate is blocked.
                placementObstacles.Add(new ObstacleBox(selected.Box, true));
            }

            return results;
        }

        /// <summary>
        /// Re-runs candidate selection for every existing label that can be matched to a lot and
        /// updates the labels whose position, rotation or height differs. It returns how many
        /// labels changed, and 0 when the sidecar flag is false or there are no lots or labels.
        /// </summary>
        public int RepositionAdjoiningLabels(CadDrawing drawing,
            CadNodSidecarData sidecar,
            double textScaleMillimetres)
        {
            System.ArgumentNullException.ThrowIfNull(drawing,
                    StringTable.bjZ());
            System.ArgumentNullException.ThrowIfNull(sidecar,
                    StringTable.bnu());
            // When the flag is missing or is not "true"/"false" text, the fallback true applies
            // and repositioning proceeds.
            if (!ReadBool(sidecar,
                    StringTable.bnV(),
                    true))
            {
                return 0;
            }

            // Only closed polylines with at least three vertices on the lot layer are considered,
            // so each one can serve in point-in-polygon tests.
            List<ScPolyline> lots = drawing.Entities
                .OfType<ScPolyline>()
                .Where(static polyline => polyline.IsClosed &&
                    polyline.Vertices.Count >= 3 &&
                    polyline.LayerName.Equals(StringTable.jF(),
                        StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (lots.Count == 0) return 0;

            // Height is scale times a sidecar factor (default 2.0) divided by 1000, with a floor
            // of 0.001. For example, scale 500 with the default factor gives 500 × 2 / 1000 = 1.0.
            double textHeight = Math.Max(textScaleMillimetres *
                ReadDouble(sidecar,
                    StringTable.bnv(),
                    2.0) / 1000.0, 0.001);
            // The clearance factor defaults to 2.0 and is floored at 0.25.
            double configuredTextClearanceMetres = Math.Max(ReadDouble(sidecar,
                    StringTable.bnW(),
                    2.0), 0.25);
            // Clearance is never less than one text height. Height 1.0 with factor 2.0 gives 2.0,
            // while factor 0.5 gives max(0.5, 1.0) = 1.0.
            double minimumClearanceMetres = Math.Max(textHeight *
                configuredTextClearanceMetres,
                textHeight);
            List<ScDText> labels = drawing.Entities
                .OfType<ScDText>()
                .Where(static text => text.LayerName.Equals(StringTable.bbI(),
                    StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (labels.Count == 0) return 0;

            int repaired = 0;
            List<(ScPoint Start, ScPoint End)> existingAdjoiningLines = CollectAdjoiningLines(drawing);
            // Labels that cannot be matched to a lot become null and are dropped by OfType. The
            // rest are grouped by matched lot, so obstacles are rebuilt once per lot.
            foreach (var group in labels
                .Select(label => TryMatchLabel(label, lots, out ScPolyline? lot, out AdjoiningLabelRequest request)
                    ? new LabelMatch(label, lot!, request)
                    : null)
                .OfType<LabelMatch>()
                .GroupBy(static association => association.ResultantLot))
            {
                // The group's own labels are excluded so their current positions do not block
                // their new ones. Labels belonging to other lots still count as obstacles.
                List<ObstacleBox> obstacles = BuildObstacles(drawing,
                    group.Key,
                    textHeight,
                    existingAdjoiningLines,
                    excludedTextIds: new HashSet<Guid>(
                        group.Select(static item => item.Label.Id)));
                foreach (LabelMatch association in group)
                {
                    // Corner checking is always on here, unlike the optional flag in
                    // PlaceAdjoiningLabels.
                    LabelCandidate selected = SelectCandidate(group.Key,
                        association.Request,
                        textHeight,
                        minimumClearanceMetres,
                        obstacles,
                        existingAdjoiningLines,
                        true);
                    // A label is rewritten only if it moves more than 1e-6, its
                    // readable-normalised rotation differs by more than 1e-4 degrees, or its
                    // height differs by more than 1e-4. Otherwise it counts as already correct.
                    if (ScPoint.PreciseDistance(association.Label.InsertionPoint, selected.Position) > 1e-06 ||
                        Math.Abs(NormalizeReadableAngle(association.Label.RotationDegrees) -
                            NormalizeReadableAngle(selected.RotationDegrees)) > 0.0001 ||
                        Math.Abs(association.Label.Height - ToClampedFloat(textHeight)) > 0.0001f)
                    {
                        association.Label.SetHeight(ToClampedFloat(textHeight));
                        association.Label.SetInsertionPoint(selected.Position);
                        association.Label.SetRotationDegrees(ToClampedFloat(selected.RotationDegrees));
                        association.Label.SetXData(BuildXData(association.Request, selected));
                        repaired++;
                    }

                    // The box is added whether or not the label changed, so later labels in the
                    // same group avoid it.
                    obstacles.Add(new ObstacleBox(selected.Box, true));
                }
            }

            // The drawing is flagged as modified only when at least one label was rewritten.
            if (repaired > 0)
            {
                drawing.MarkDirty();
            }

            return repaired;
        }

        /// <summary>
        /// Candidates are tried in generation order and the first clear one wins. If none is clear,
        /// the lowest penalty from ScoreCandidate wins, and ties go to the earlier candidate (lower
        /// Priority).
        /// </summary>
        private static LabelCandidate SelectCandidate(ScPolyline resultantLot, AdjoiningLabelRequest request, double textScaleMillimetres, double minimumClearanceMetres, List<ObstacleBox> placementObstacles, IReadOnlyList<(ScPoint Start, ScPoint End)> adjoiningLines, bool checkLotCorners)
        {
            List<LabelCandidate> candidates = BuildCandidates(resultantLot, request, textScaleMillimetres, minimumClearanceMetres, adjoiningLines);
            if (!checkLotCorners)
            {
                // Without corner checks, the first generated candidate is used: the directed
                // midpoint candidate if that branch ran, otherwise the midpoint at the nearest
                // outward distance.
                return candidates[0];
            }

            foreach (LabelCandidate candidate in candidates)
            {
                if (IsCandidateClear(resultantLot, candidate, placementObstacles))
                {
                    return candidate;
                }
            }

            // This fallback is reached only when every candidate is blocked, so some overlap or
            // lot intrusion is accepted.
            return candidates.OrderBy(candidate => ScoreCandidate(resultantLot, candidate, placementObstacles))
                .ThenBy(candidate => candidate.Priority)
                .First();
        }

        /// <summary>
        /// Builds candidates in preference order, numbering them by an increasing Priority. The
        /// standard set holds 1 + 4 + 3 + 16 + 16 = 40 candidates, which matches the initial
        /// capacity. When the directed branch runs, 4 + 4 × 3 = 16 more come first, for 56 in
        /// total.
        /// </summary>
        private static List<LabelCandidate> BuildCandidates(ScPolyline resultantLot, AdjoiningLabelRequest request, double textScaleMillimetres, double minimumClearanceMetres, IReadOnlyList<(ScPoint Start, ScPoint End)> adjoiningLines)
        {
            ScPoint lineStart = request.Start;
            ScPoint lineEnd = request.End;
            double deltaX = lineEnd.PreciseX - lineStart.PreciseX;
            double deltaY = lineEnd.PreciseY - lineStart.PreciseY;
            double lineLength = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            // A zero-length request line falls back to a unit +X direction with length 1. Anchors
            // at parameter t then sit t units to the +X side of the start point.
            if (lineLength <= Epsilon)
            {
                deltaX = 1.0;
                deltaY = 0.0;
                lineLength = 1.0;
            }

            double unitX = deltaX / lineLength;
            // (-unitY, unitX) is the left-hand normal of the line. OrientOutward flips it so it
            // points away from the lot.
            double unitY = deltaY / lineLength;
            (double bisectorX, double bisectorY) = OrientOutward(resultantLot,
                Midpoint(lineStart, lineEnd),
                -unitY,
                unitX);
            double naturalRotation = Math.Atan2(deltaY, deltaX) * 180.0 / Math.PI;
            // Both the natural and the override angle are made readable. A line from (0,0) to
            // (-10,0) has atan2 = 180°, which normalises to 0°, so the text still reads left to
            // right.
            double rotation = NormalizeReadableAngle(request.RotationOverrideDegrees ?? naturalRotation);
            // The larger of the estimated text width and the height is used as the label's extent
            // along its baseline.
            double terminalDepth = Math.Max(EstimateTextWidth(request.Label, textScaleMillimetres), textScaleMillimetres);
            List<LabelCandidate> placements = new(40);
            int priority = 0;

            // When the label is longer than its line and no override is given, text laid along the
            // line would overhang it. These candidates turn the text to run outward, perpendicular
            // to the line, and they are tried before all others.
            if (request.RotationOverrideDegrees is null && terminalDepth > lineLength)
            {
                (double perpendicularX, double perpendicularY) =
                    ResolveOutwardDirection(request,
                        bisectorX,
                        bisectorY,
                        adjoiningLines);
                // The text rotation follows the outward direction, normalised so it stays
                // readable.
                double perpendicularRotation = NormalizeReadableAngle(
                    Math.Atan2(perpendicularY,
                        perpendicularX) * 180.0 / Math.PI);
                // Half the text length plus 0.2 heights pushes the text's centre out, so its near
                // end clears the line by the chosen distance. An estimated width of 1.24 at height
                // 1 gives 0.62 + 0.2 = 0.82.
                double directedDepth = terminalDepth / 2.0 +
                    textScaleMillimetres * 0.20;
                // With clearance 2 and height 1, the distances are 2, 3.5, 5.5 and 8.
                double baseDistance = Math.Max(minimumClearanceMetres, textScaleMillimetres);
                double[] distances = new[]
                {
                    baseDistance,
                    baseDistance * 1.75,
                    baseDistance * 2.75,
                    baseDistance * 4.0
                };
                foreach (double distance in distances)
                {
                    AddDirectedCandidate(0.50, distance);
                }

                // The off-centre anchors use only the three nearest distances.
                foreach (double parameter in new[] { 0.35, 0.65, 0.25, 0.75 })
                {
                    foreach (double distance in distances.Take(3))
                    {
                        AddDirectedCandidate(parameter, distance);
                    }
                }

                void AddDirectedCandidate(double parameter, double distance)
                {
                    ScPoint anchor = new(lineStart.PreciseX + deltaX * parameter,
                        lineStart.PreciseY + deltaY * parameter, 0.0);
                    double directedOffset = distance + directedDepth;
                    ScPoint position = anchor.Translate(
                        perpendicularX * directedOffset,
                        perpendicularY * directedOffset);
                    LabelBox box = CreateLabelBox(position,
                        request.Label,
                        textScaleMillimetres,
                        perpendicularRotation);
                    placements.Add(new LabelCandidate(position, perpendicularRotation, directedOffset,
                        StringTable.bOC(), priority++, box));
                }
            }

            // Each step takes the larger of a clearance multiple and a height multiple. For
            // clearance 2 and height 1 this gives 2, 3, 4.5, 6.5 and 9.
            double[] distanceCandidates = new[]
            {
                Math.Max(minimumClearanceMetres, textScaleMillimetres),
                Math.Max(minimumClearanceMetres * 1.5, textScaleMillimetres * 2.0),
                Math.Max(minimumClearanceMetres * 2.25, textScaleMillimetres * 3.0),
                Math.Max(minimumClearanceMetres * 3.25, textScaleMillimetres * 4.5),
                Math.Max(minimumClearanceMetres * 4.5, textScaleMillimetres * 6.0)
            };
            // This is the text's baseline direction. Along-offset candidates shift along it rather
            // than along the request line, and these differ when an override is set.
            double radians = rotation * Math.PI / 180.0;
            double rotatedX = Math.Cos(radians),
                rotatedY = Math.Sin(radians);

            AddCandidate(0.50, bisectorX, bisectorY,
                distanceCandidates[0], rotation,
                StringTable.bnw(), 0.0);
            for (int index = 1; index < distanceCandidates.Length; index++)
                AddCandidate(0.50, bisectorX, bisectorY,
                    distanceCandidates[index], rotation,
                    StringTable.bnX(), 0.0);

            for (int index = 1; index < Math.Min(distanceCandidates.Length, 4);
                index++)
            {
                // These probe the lot side of the line at the 2nd to 4th distances. They pass the
                // clear test only where the offset point and box fall outside the lot polygon, and
                // otherwise serve only as scored fallbacks.
                AddCandidate(0.50, -bisectorX, -bisectorY,
                    distanceCandidates[index], rotation,
                    StringTable.bnx(), 0.0);
            }

            // Short lines (at most four text heights long) spread their anchors further toward the
            // ends, to 0.20 and 0.80 instead of 0.25 and 0.75.
            double[] parameters = lineLength <= textScaleMillimetres * 4.0
                ? new[] { 0.30, 0.70, 0.20, 0.80 }
                : new[] { 0.38, 0.62, 0.25, 0.75 };
            foreach (double parameter in parameters)
            {
                foreach (double distance in distanceCandidates.Take(4))
                {
                    AddCandidate(parameter, bisectorX, bisectorY, distance,
                        rotation, StringTable.bnY(), 0.0);
                }
            }

            // Half the label's extent, the same value as terminalDepth / 2. Shifts of ±0.75 and
            // ±1.25 of it slide the label sideways along its baseline from the midpoint anchor.
            double offset = Math.Max(EstimateTextWidth(request.Label, textScaleMillimetres), textScaleMillimetres) / 2.0;
            foreach (double directedOffset in new[]
            { offset * 0.75, -offset * 0.75, offset * 1.25, -offset * 1.25 })
            {
                foreach (double distance in distanceCandidates.Take(4))
                {
                    AddCandidate(0.50, bisectorX, bisectorY, distance,
                        rotation, StringTable.bny(), directedOffset);
                }
            }

            return placements;

            // The anchor lies at fraction parameter along the request line. It is then pushed by
            // distance along the given direction and by alongOffset along the text baseline, and
            // the rotated box is recorded with the next Priority.
            void AddCandidate(double parameter, double directionX, double directionY, double distance, double rotationDegrees, string strategy, double alongOffset = 0.0)
            {
                ScPoint anchor = new(lineStart.PreciseX + deltaX * parameter,
                    lineStart.PreciseY + deltaY * parameter, 0.0);
                ScPoint position = anchor.Translate(directionX * distance + rotatedX * alongOffset,
                    directionY * distance + rotatedY * alongOffset);
                LabelBox box = CreateLabelBox(position, request.Label, textScaleMillimetres, rotationDegrees);
                placements.Add(new LabelCandidate(position, rotationDegrees, distance, strategy, priority++, box));
            }
        }

        /// <summary>
        /// A candidate is clear only if its centre lies outside the lot, its box neither enters nor
        /// crosses the lot boundary, and its box overlaps no obstacle box, including adjoining-line
        /// segments.
        /// </summary>
        private static bool IsCandidateClear(ScPolyline resultantLot, LabelCandidate candidate, IReadOnlyList<ObstacleBox> placementObstacles)
        {
            if (LotInfoBuilder.PolygonContainsPoint(resultantLot, candidate.Position) ||
                BoxIntersectsPolyline(candidate.Box, resultantLot))
            {
                return false;
            }

            return !placementObstacles.Any(obstacle => BoxesOverlap(candidate.Box, obstacle.Box));
        }

        /// <summary>
        /// Penalty: 1000 if the centre is inside the lot, 500 if the box touches the lot, and 100
        /// per overlapped obstacle. A box that touches the lot and hits two obstacles scores 700,
        /// which still beats any centre inside the lot.
        /// </summary>
        private static int ScoreCandidate(ScPolyline resultantLot, LabelCandidate candidate, IReadOnlyList<ObstacleBox> placementObstacles)
        {
            int score = LotInfoBuilder.PolygonContainsPoint(resultantLot, candidate.Position) ? 1000 : 0;
            if (BoxIntersectsPolyline(candidate.Box, resultantLot))
            {
                score += 500;
            }

            score += placementObstacles.Count(obstacle => BoxesOverlap(candidate.Box, obstacle.Box)) * 100;
            return score;
        }

        /// <summary>
        /// Returns every non-zero-length segment of lines and polylines on the adjoining-line
        /// layer. Other entity types on that layer are ignored.
        /// </summary>
        private static List<(ScPoint Start, ScPoint End)> CollectAdjoiningLines(CadDrawing drawing)
        {
            List<(ScPoint Start, ScPoint End)> result = new();
            foreach (ScEntity entity in drawing.Entities)
            {
                if (!entity.LayerName.Equals(StringTable.bnZ(),
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (entity is ScLine line)
                {
                    AddSegment(line.Start, line.End, ref result);
                    continue;
                }

                if (entity is not ScPolyline polyline) continue;
                for (int index = 0; index < polyline.SegmentCount; index++)
                {
                    if (polyline.TryGetSegment(index, out ScPoint start, out ScPoint end))
                    {
                        AddSegment(start, end, ref result);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Averages the directions of adjoining lines that start within 0.15 of either request
        /// endpoint and head roughly outward. It returns their normalised sum, or the preferred
        /// direction if none qualify or they cancel out.
        /// </summary>
        private static (double X, double Y) ResolveOutwardDirection(AdjoiningLabelRequest request,
            double preferredX,
            double preferredY,
            IReadOnlyList<(ScPoint Start, ScPoint End)> adjoiningLines)
        {
            double adjoiningX = 0.0,
                adjoiningY = 0.0;
            foreach ((ScPoint firstEnd, ScPoint secondEnd) in adjoiningLines)
            {
                // Both orientations are tried, so a segment counts whichever of its ends touches
                // the request line.
                foreach ((ScPoint sharedEnd, ScPoint otherEnd) in new[]
                {
                    (firstEnd, secondEnd),
                    (secondEnd, firstEnd)
                })
                {
                    if (ScPoint.PreciseDistance(sharedEnd, request.Start) > 0.15 &&
                        ScPoint.PreciseDistance(sharedEnd, request.End) > 0.15)
                    {
                        continue;
                    }

                    double otherDeltaX = otherEnd.PreciseX - sharedEnd.PreciseX,
                        otherDeltaY = otherEnd.PreciseY - sharedEnd.PreciseY;
                    double otherLength = Math.Sqrt(otherDeltaX * otherDeltaX + otherDeltaY * otherDeltaY);
                    if (otherLength <= Epsilon) continue;
                    double otherUnitX = otherDeltaX / otherLength,
                        otherUnitY = otherDeltaY / otherLength;
                    // A dot product above 0.2 keeps directions within about 78° of the preferred
                    // outward normal. A segment lying along the request line gives a dot near 0
                    // and is left out.
                    if (otherUnitX * preferredX +
                        otherUnitY * preferredY > 0.2)
                    {
                        adjoiningX += otherUnitX;
                        adjoiningY += otherUnitY;
                    }
                }
            }

            double vectorLength = Math.Sqrt(adjoiningX * adjoiningX +
                adjoiningY * adjoiningY);
            if (vectorLength <= Epsilon) return (preferredX, preferredY);
            return (adjoiningX / vectorLength, adjoiningY / vectorLength);
        }

        /// <summary>
        /// Obstacles are text boxes on three layers plus every adjoining-line segment. The height
        /// used for each text box is at least textScaleMillimetres, so very small texts still
        /// reserve label-sized space.
        /// </summary>
        private static List<ObstacleBox> BuildObstacles(CadDrawing drawing, ScPolyline resultantLot, double textScaleMillimetres, IReadOnlyList<(ScPoint Start, ScPoint End)> adjoiningLines, IReadOnlySet<Guid>? excludedTextIds = null)
        {
            excludedTextIds ??= new HashSet<Guid>();
            List<ObstacleBox> obstacles = new();
            foreach (ScText existingText in drawing.Entities.OfType<ScText>().ToList())
            {
                if (excludedTextIds.Contains(existingText.Id)) continue;
                bool isAdjoiningLabel = existingText.LayerName.Equals(
                    StringTable.bbI(),
                    StringComparison.OrdinalIgnoreCase);
                if (!isAdjoiningLabel &&
                    !existingText.LayerName.Equals(StringTable.aIR(),
                        StringComparison.OrdinalIgnoreCase) &&
                    !existingText.LayerName.Equals(StringTable.Wz(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                LabelBox existing = CreateLabelBox(existingText.InsertionPoint,
                    existingText.TextString,
                    Math.Max(existingText.Height, textScaleMillimetres),
                    existingText.RotationDegrees);
                // Texts on the two non-adjoining layers block placement only when their box
                // touches the lot. Adjoining labels block placement wherever they are.
                if (!isAdjoiningLabel && !BoxIntersectsPolyline(existing, resultantLot))
                {
                    continue;
                }
                obstacles.Add(new ObstacleBox(existing, isAdjoiningLabel));
            }

            foreach ((ScPoint start, ScPoint end) in adjoiningLines)
            {
                // A two-point LabelBox acts as a segment in the separating-axis test. Its two
                // edges share one normal, so the test checks the segment against the label box.
                obstacles.Add(new ObstacleBox(new LabelBox([start, end]), false));
            }

            return obstacles;
        }

        /// <summary>
        /// Rebuilds a placement request from an existing label. It uses the line endpoints stored
        /// in XData when present, with the nearest lot to those endpoints. Otherwise it uses the
        /// lot segment nearest the label's insertion point.
        /// </summary>
        private static bool TryMatchLabel(ScDText label, IReadOnlyList<ScPolyline> lots, out ScPolyline? lot, out AdjoiningLabelRequest request)
        {
            lot = null;
            request = default;
            if (!TryReadLinePoints(label, out ScPoint start, out ScPoint end))
            {
                lot = FindNearestLotSegment(label.InsertionPoint, lots, out start, out end);
                if (lot is null) return false;
            }
            else
            {
                lot = lots.OrderBy(polyline => DistanceToLot(polyline, start, end)).FirstOrDefault();
            }

            // This also covers an empty lot list in the stored-endpoint branch, where
            // FirstOrDefault returns null.
            if (lot is null) return false;
            request = new AdjoiningLabelRequest(label.TextString, start, end, ReadSourceLayer(label), label.XData, ReadRotationOverride(label));
            return true;
        }

        /// <summary>
        /// Takes the first two XData items with code 1010, the DXF extended-data point code.
        /// Coincident points return false, which makes TryMatchLabel fall back to the nearest lot
        /// segment.
        /// </summary>
        private static bool TryReadLinePoints(ScDText label, out ScPoint start, out ScPoint end)
        {
            start = default;
            end = default;
            List<ScPoint> points = label.XData.Items
                .Where(static item => item.Code == 1010 && item.PointValue.HasValue)
                .Select(static item => item.PointValue!.Value)
                .ToList();
            if (points.Count >= 2)
            {
                start = points[0];
                end = points[1];
                return ScPoint.PreciseDistance(start, end) > Epsilon;
            }

            return false;
        }

        /// <summary>
        /// Scans every segment of every lot. The strict comparison keeps the first segment found
        /// when two are equally near. Null is returned when no segment is readable.
        /// </summary>
        private static ScPolyline? FindNearestLotSegment(ScPoint point, IReadOnlyList<ScPolyline> lots, out ScPoint start, out ScPoint end)
        {
            start = default;
            end = default;
            ScPolyline? closest = null;
            double closestDistance = double.MaxValue;
            foreach (ScPolyline lot in lots)
            {
                for (int index = 0; index < lot.SegmentCount; index++)
                {
                    if (!lot.TryGetSegment(index, out ScPoint lotStart, out ScPoint lotEnd)) continue;
                    double distance = DistanceToSegment(point, lotStart, lotEnd);
                    if (distance >= closestDistance) continue;
                    closestDistance = distance;
                    closest = lot;
                    start = lotStart;
                    end = lotEnd;
                }
            }

            return closest;
        }

        /// <summary>
        /// A lot's distance is the smallest distance from either stored endpoint to any of its
        /// segments. It is MaxValue if the lot has no readable segment.
        /// </summary>
        private static double DistanceToLot(ScPolyline polyline, ScPoint start, ScPoint end)
        {
            double distance = double.MaxValue;
            for (int index = 0; index < polyline.SegmentCount; index++)
            {
                if (!polyline.TryGetSegment(index, out ScPoint lotStart, out ScPoint lotEnd)) continue;
                distance = Math.Min(distance, DistanceToSegment(start, lotStart, lotEnd));
                distance = Math.Min(distance, DistanceToSegment(end, lotStart, lotEnd));
            }

            return distance;
        }

        /// <summary>
        /// Keeps any existing XData but cuts off the old placement block before appending a new
        /// one, so repeated placement does not pile up entries. The appended order is marker,
        /// label, source layer, start, end, second marker, rotation, offset, strategy and an
        /// optional override pair. ReadSourceLayer and ReadRotationOverride depend on this order.
        /// </summary>
        private static CadXData BuildXData(AdjoiningLabelRequest request, LabelCandidate selected)
        {
            CadXData result = request.XData?.Clone() ?? new CadXData { ApplicationName = StringTable.bLc() };
            result.ApplicationName = string.IsNullOrWhiteSpace(result.ApplicationName)
                ? StringTable.bLc() : result.ApplicationName;
            RemovePlacementItems(result.Items);
            result.Items.Add(CadXDataItem.FromString(StringTable.bnz()));
            result.Items.Add(CadXDataItem.FromString(request.Label));
            result.Items.Add(CadXDataItem.FromString(request.SourceLayer));
            result.Items.Add(CadXDataItem.FromPoint(request.Start));
            result.Items.Add(CadXDataItem.FromPoint(request.End));
            result.Items.Add(CadXDataItem.FromString(StringTable.bOA()));
            result.Items.Add(CadXDataItem.FromDouble(selected.RotationDegrees));
            result.Items.Add(CadXDataItem.FromDouble(selected.Offset));
            result.Items.Add(CadXDataItem.FromString(selected.Strategy));
            if (request.RotationOverrideDegrees is double rotation)
            {
                result.Items.Add(CadXDataItem.FromString(StringTable.bOa()));
                result.Items.Add(CadXDataItem.FromDouble(rotation));
            }

            return result;
        }

        /// <summary>
        /// The override is the value of the item just after the override marker. A marker that is
        /// the last item yields null.
        /// </summary>
        private static double? ReadRotationOverride(ScDText label)
        {
            int rotationMarker = label.XData.Items.FindIndex(static item =>
                item.Code == 1000 &&
                item.StringValue?.Equals(StringTable.bOa(), StringComparison.OrdinalIgnoreCase) == true);
            if (rotationMarker >= 0 && rotationMarker + 1 < label.XData.Items.Count)
            {
                return label.XData.Items[rotationMarker + 1].DoubleValue;
            }

            return null;
        }

        /// <summary>
        /// Truncates the list from the first placement marker to the end, removing that marker and
        /// everything after it.
        /// </summary>
        private static void RemovePlacementItems(List<CadXDataItem> items)
        {
            int start = items.FindIndex(static item =>
                item.Code == 1000 &&
                (item.StringValue?.Equals(StringTable.bOA(),
                    StringComparison.OrdinalIgnoreCase) == true ||
                    item.StringValue?.Equals(StringTable.bnz(),
                        StringComparison.OrdinalIgnoreCase) == true));
            if (start >= 0) items.RemoveRange(start, items.Count - start);
        }

        /// <summary>
        /// Returns the second code-1000 string after the first placement marker. In the layout
        /// BuildXData writes, the label text is first and the source layer is second. It returns
        /// empty if there is no marker or no such string.
        /// </summary>
        private static string ReadSourceLayer(ScDText label)
        {
            int marker = label.XData.Items.FindIndex(static item =>
                item.Code == 1000 &&
                (item.StringValue?.Equals(StringTable.bOA(), StringComparison.OrdinalIgnoreCase) == true ||
                    item.StringValue?.Equals(StringTable.bnz(), StringComparison.OrdinalIgnoreCase) == true));
            if (marker >= 0)
            {
                return label.XData.Items.Skip(marker + 1)
                    .Where(static item => item.Code == 1000)
                    .Select(static item => item.StringValue ?? string.Empty)
                    .Skip(1)
                    .FirstOrDefault() ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds a rotated rectangle centred on the point. At height 1 with an estimated width of
        /// 3.1, the margin is 0.2, the width is 3.1 + 0.4 = 3.5 and the height is 1.25 + 0.4 =
        /// 1.65.
        /// </summary>
        private static LabelBox CreateLabelBox(ScPoint point, string text, double textHeight, double rotationDegrees)
        {
            double boxWidth = Math.Max(EstimateTextWidth(text, textHeight), textHeight);
            double boxHeight = Math.Max(textHeight * 1.25, 0.001);
            double margin = Math.Max(textHeight * 0.20, 0.001);
            boxWidth += margin * 2.0;
            boxHeight += margin * 2.0;
            double halfWidth = boxWidth / 2.0,
                halfHeight = boxHeight / 2.0;
            double radians = rotationDegrees * Math.PI / 180.0;
            double rotatedX = Math.Cos(radians),
                rotatedY = Math.Sin(radians);
            // Each local corner (x, y) is rotated by the text angle using x·cos − y·sin and x·sin
            // + y·cos, then moved to the centre point.
            return new LabelBox(new[]
            {
                new ScPoint(-halfWidth, -halfHeight, 0.0),
                new ScPoint(halfWidth, -halfHeight, 0.0),
                new ScPoint(halfWidth, halfHeight, 0.0),
                new ScPoint(-halfWidth, halfHeight, 0.0)
            }.Select(corner => new ScPoint(
                point.PreciseX + corner.PreciseX * rotatedX - corner.PreciseY * rotatedY,
                point.PreciseY + corner.PreciseX * rotatedY + corner.PreciseY * rotatedX,
                0.0)).ToArray());
        }

        /// <summary>
        /// Estimates 0.62 heights per character after the string-table substitutions are applied to
        /// the text.
        /// </summary>
        private static double EstimateTextWidth(string text, double textHeight)
        {
            string displayable = text.Replace(
                StringTable.bMp(),
                string.Empty).Replace(
                StringTable.bjk(),
                StringTable.bDQ());
            return displayable.Length * textHeight * 0.62;
        }

        /// <summary>
        /// True when any box corner lies inside the polygon or any box edge touches or crosses a
        /// polygon segment.
        /// </summary>
        private static bool BoxIntersectsPolyline(LabelBox box, ScPolyline polyline)
        {
            if (box.Points.Any(point => LotInfoBuilder.PolygonContainsPoint(polyline, point))) return true;
            for (int index = 0; index < polyline.SegmentCount; index++)
            {
                if (!polyline.TryGetSegment(index, out ScPoint start, out ScPoint end)) continue;
                for (int pointIndex = 0; pointIndex < box.Points.Length; pointIndex++)
                {
                    ScPoint start1 = box.Points[pointIndex];
                    ScPoint end1 = box.Points[(pointIndex + 1) % box.Points.Length];
                    if (SegmentsIntersect(start1, end1, start, end)) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Separating-axis test for convex point sets. The sets overlap only if no edge normal of
        /// either set separates their projections.
        /// </summary>
        private static bool BoxesOverlap(LabelBox first, LabelBox second)
            => ProjectionsOverlap(first.Points, second.Points) && ProjectionsOverlap(second.Points, first.Points);

        private static bool ProjectionsOverlap(ScPoint[] firstPoints, ScPoint[] secondPoints)
        {
            for (int index = 0; index < firstPoints.Length; index++)
            {
                ScPoint first = firstPoints[index];
                ScPoint second = firstPoints[(index + 1) % firstPoints.Length];
                double axisX = second.PreciseX - first.PreciseX;
                // After these steps, (axisY, normalX) holds the unit edge normal (-dy, dx) /
                // length. Zero-length edges are skipped.
                double axisY = -(second.PreciseY - first.PreciseY);
                double normalX = axisX;
                double normalY = Math.Sqrt(axisY * axisY + normalX * normalX);
                if (normalY <= Epsilon) continue;
                axisY /= normalY;
                normalX /= normalY;
                Project(firstPoints, axisY, normalX, out double firstMin, out double firstMax);
                Project(secondPoints, axisY, normalX, out double secondMin, out double secondMax);
                // Disjoint projection intervals on any axis prove that the two shapes do not
                // overlap. Touching intervals still count as overlapping.
                if (secondMax < firstMin || firstMax < secondMin) return false;
            }

            return true;
        }

        /// <summary>
        /// Gives the range of dot products of the points with the given axis. The caller must pass
        /// a non-empty array.
        /// </summary>
        private static void Project(ScPoint[] points, double normalX, double normalY, out double minimum, out double maximum)
        {
            minimum = maximum = points[0].PreciseX * normalX + points[0].PreciseY * normalY;
            for (int index = 1; index < points.Length; index++)
            {
                double projection = points[index].PreciseX * normalX + points[index].PreciseY * normalY;
                minimum = Math.Min(minimum, projection);
                maximum = Math.Max(maximum, projection);
            }
        }

        /// <summary>
        /// Probes one unit to each side of the midpoint and returns the normal whose probe lies
        /// outside the lot. If both probes or neither fall inside, it chooses the side facing away
        /// from the centroid.
        /// </summary>
        private static (double PerpendicularX, double PerpendicularY) OrientOutward(ScPolyline polyline, ScPoint midpoint, double perpendicularX, double perpendicularY)
        {
            ScPoint positive = new(midpoint.PreciseX + perpendicularX, midpoint.PreciseY + perpendicularY, 0.0);
            ScPoint negative = new(midpoint.PreciseX - perpendicularX, midpoint.PreciseY - perpendicularY, 0.0);
            bool positiveInside = LotInfoBuilder.PolygonContainsPoint(polyline, positive);
            bool negativeInside = LotInfoBuilder.PolygonContainsPoint(polyline, negative);
            if (!positiveInside && negativeInside) return (perpendicularX, perpendicularY);
            if (positiveInside && !negativeInside) return (-perpendicularX, -perpendicularY);

            ScPoint centroid = ComputeCentroid(polyline); // Fallback for boundary-edge ambiguity.
            double rx = centroid.PreciseX - midpoint.PreciseX,
                ry = centroid.PreciseY - midpoint.PreciseY;
            return perpendicularX * rx + perpendicularY * ry > 0.0
                ? (-perpendicularX, -perpendicularY)
                : (perpendicularX, perpendicularY);
        }

        /// <summary>
        /// Shoelace centroid over all vertices, including the closing edge back to the first. The
        /// sign of the area cancels in the division, so either winding works. A near-zero area
        /// falls back to the average of the vertices.
        /// </summary>
        private static ScPoint ComputeCentroid(ScPolyline polyline)
        {
            double signedArea = 0.0, centroidX = 0.0, centroidY = 0.0;
            for (int index = 0; index < polyline.Vertices.Count; index++)
            {
                ScPoint start = polyline.Vertices[index];
                ScPoint end = polyline.Vertices[(index + 1) % polyline.Vertices.Count];
                double cross = start.PreciseX * end.PreciseY - end.PreciseX * start.PreciseY;
                signedArea += cross;
                centroidX += (start.PreciseX + end.PreciseX) * cross;
                centroidY += (start.PreciseY + end.PreciseY) * cross;
            }

            signedArea *= 0.5;
            return Math.Abs(signedArea) <= Epsilon
                ? new ScPoint(polyline.Vertices.Average(static vertex => vertex.PreciseX),
                    polyline.Vertices.Average(static vertex => vertex.PreciseY), 0.0)
                : new ScPoint(centroidX / (6.0 * signedArea), centroidY / (6.0 * signedArea), 0.0);
        }

        private static ScPoint Midpoint(ScPoint first, ScPoint second)
            => new((first.PreciseX + second.PreciseX) / 2.0,
                (first.PreciseY + second.PreciseY) / 2.0,
                0.0);

        /// <summary>
        /// Segments intersect when each one's endpoints lie strictly on opposite sides of the
        /// other. Collinear or touching cases pass when an endpoint is within Epsilon of the other
        /// line and inside its bounding range.
        /// </summary>
        private static bool SegmentsIntersect(ScPoint firstStart, ScPoint firstEnd, ScPoint secondStart, ScPoint secondEnd)
        {
            double d1 = Orientation(secondStart, secondEnd, firstStart);
            double d2 = Orientation(secondStart, secondEnd, firstEnd);
            double d3 = Orientation(firstStart, firstEnd, secondStart);
            double d4 = Orientation(firstStart, firstEnd, secondEnd);
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
                ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
            {
                return true;
            }

            return (Math.Abs(d1) <= Epsilon && IsWithinSegmentBounds(secondStart, secondEnd, firstStart)) ||
                (Math.Abs(d2) <= Epsilon && IsWithinSegmentBounds(secondStart, secondEnd, firstEnd)) ||
                (Math.Abs(d3) <= Epsilon && IsWithinSegmentBounds(firstStart, firstEnd, secondStart)) ||
                (Math.Abs(d4) <= Epsilon && IsWithinSegmentBounds(firstStart, firstEnd, secondEnd));
        }

        /// <summary>
        /// Cross product of (candidate − origin) with (target − origin). Its sign tells which side
        /// of the line the candidate lies on, and zero means collinear.
        /// </summary>
        private static double Orientation(ScPoint origin, ScPoint target, ScPoint candidate)
            => (candidate.PreciseX - origin.PreciseX) * (target.PreciseY - origin.PreciseY) -
                (candidate.PreciseY - origin.PreciseY) * (target.PreciseX - origin.PreciseX);

        private static bool IsWithinSegmentBounds(ScPoint start, ScPoint end, ScPoint point)
            => Math.Min(start.PreciseX, end.PreciseX) - Epsilon <= point.PreciseX &&
                point.PreciseX <= Math.Max(start.PreciseX, end.PreciseX) + Epsilon &&
                Math.Min(start.PreciseY, end.PreciseY) - Epsilon <= point.PreciseY &&
                point.PreciseY <= Math.Max(start.PreciseY, end.PreciseY) + Epsilon;

        /// <summary>
        /// Projects the point onto the segment, clamps the parameter to [0,1] and measures to that
        /// closest point. A segment with near-zero squared length is treated as its start point.
        /// </summary>
        private static double DistanceToSegment(ScPoint point, ScPoint start, ScPoint end)
        {
            double x = end.PreciseX - start.PreciseX, y = end.PreciseY - start.PreciseY;
            double lengthSquared = x * x + y * y;
            if (lengthSquared <= Epsilon) return ScPoint.PreciseDistance(point, start);
            double t = ((point.PreciseX - start.PreciseX) * x +
                (point.PreciseY - start.PreciseY) * y) / lengthSquared;
            t = Math.Clamp(t, 0.0, 1.0);
            ScPoint closest = new(start.PreciseX + t * x, start.PreciseY + t * y, 0.0);
            return ScPoint.PreciseDistance(point, closest);
        }

        /// <summary>
        /// Maps any angle into [0,90] ∪ (270,360) so text is never upside down. For example 135
        /// becomes 315, 270 becomes 90 and −45 becomes 315.
        /// </summary>
        private static double NormalizeReadableAngle(double degrees)
        {
            double value = degrees % 360.0;
            if (value < 0.0) value += 360.0;
            if (value > 90.0 && value <= 270.0) value = (value + 180.0) % 360.0;
            return value;
        }

        /// <summary>
        /// Checks six sidecar contexts in order and returns the first value that parses. Invariant
        /// culture is tried first, then the current culture with thousands separators allowed. The
        /// fallback is used if nothing parses.
        /// </summary>
        private static double ReadDouble(CadNodSidecarData sidecar, string key, double fallback)
        {
            foreach (string contextKey in new[]
                     {
                         StringTable.pl(), StringTable.axR(),
                         StringTable.aYc(), StringTable.bOB(),
                         StringTable.axi(), StringTable.bOb()
                     })
            {
                if (SidecarStore.CollectStringValues(sidecar, contextKey).TryGetValue(key, out string? value) &&
                    (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ||
                        double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out parsed)))
                {
                    return parsed;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Checks two contexts in order. bool.TryParse accepts only "true" or "false" text,
        /// ignoring case.
        /// </summary>
        private static bool ReadBool(CadNodSidecarData sidecar, string key, bool fallback)
        {
            foreach (string contextKey in new[] { StringTable.pl(), StringTable.axR() })
            {
                if (SidecarStore.CollectStringValues(sidecar, contextKey).TryGetValue(key, out string? value) &&
                    bool.TryParse(value, out bool boolean))
                {
                    return boolean;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Clamps to [0.001, 1e6] before narrowing to float, so heights and angles never become
        /// zero or overflow the float range.
        /// </summary>
        private static float ToClampedFloat(double height)
            => (float)Math.Clamp(height, 0.001, 1000000.0);

        private static void AddSegment(ScPoint start, ScPoint end, ref List<(ScPoint Start, ScPoint End)> result)
        {
            if (ScPoint.PreciseDistance(start, end) > Epsilon) result.Add((start, end));
        }

        private sealed record LabelMatch(ScDText Label, ScPolyline ResultantLot, AdjoiningLabelRequest Request);

        /// <summary>
        /// Offset is the outward distance recorded in XData. Priority is the generation index used
        /// to break ties between equal scores.
        /// </summary>
        private readonly record struct LabelCandidate(ScPoint Position, double RotationDegrees, double Offset, string Strategy, int Priority, LabelBox Box);

        /// <summary>
        /// IsAdjoiningLabel marks boxes that come from labels rather than from other texts or line
        /// segments.
        /// </summary>
        private readonly record struct ObstacleBox(LabelBox Box, bool IsAdjoiningLabel);

        /// <summary>
        /// Holds four rotated corners for a text box, or two endpoints for a segment obstacle.
        /// </summary>
        private readonly record struct LabelBox(ScPoint[] Points);
    }
}
