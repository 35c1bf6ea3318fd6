/*
 * Reworks one section's target drawing in place: it recolours and relayers adjoining entities,
 * adds text labels for road or alley polylines and for neighbouring section numbers, removes stray
 * sheet-number texts, and trims or deletes geometry against a closed boundary polyline. Each pass
 * finds its own boundary or clip polylines through the shared predicates in LambdaCache. If that
 * polyline is missing, the pass logs and returns an all-zero result without touching the drawing.
 * Most passes call ClassifyEntity against the boundary and its segment list, then act on the
 * CutterPlacement it returns. Each pass reports its counters through the log delegate and returns
 * them in a small result record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;

namespace Subdivision
{
    public sealed partial class AdjoiningCleanup
    {
        /// <summary>
        /// Moves entities that are not kept in the cluster onto the adjoining text or line layer,
        /// unless ClassifyEntity returns Alternate for them or a nearby clip polyline conflicts
        /// with them. pendingMoveCount counts every entity that reaches classification, so pending
        /// equals moved plus skipped plus those returned as Alternate; Alternate entities raise no
        /// other counter.
        /// </summary>
        private static AdjoiningLayerMoveResult MoveAdjoiningLayers(
            CadDrawing targetDrawing,
            CadNodSidecarData sidecar,
            int sectionNumber,
            Action<string> log)
        {
            // Only the first closed polyline matching this predicate is used; any later matches
            // are ignored.
            var boundary = targetDrawing.Entities.OfType<ScPolyline>()
                .FirstOrDefault(LambdaCache.Instance.IsClosedOnNamedLayerAlt);
            if (boundary == null)
            {
                log($"{StringTable.CachedString12788()}{sectionNumber}{StringTable.CachedString12795()}");
                return new AdjoiningLayerMoveResult(0, 0, 0, 0);
            }

            // A plotting scale of zero or less falls back to 1000. For example, a stored 0 becomes
            // 1000 and a stored 500 stays 500; the result is passed only to the conflict check.
            var lineTypeScaleSettings = PlotScaleCalculator.ReadLineTypeScale(sidecar, null);
            var plottingScale = lineTypeScaleSettings.PlottingScale > 0
                ? lineTypeScaleSettings.PlottingScale
                : 1000.0;
            // The line type scale is clamped to at least 0.01 and narrowed to float, so a stored 0
            // or a negative value becomes 0.01f.
            var lineTypeScale = (float)Math.Max(lineTypeScaleSettings.LineTypeScale, 0.01);

            // Both target layers are created or restyled before any entity is assigned to them, so
            // each moved entity lands on a layer that exists with the expected colour and line
            // type.
            EnsureLayerStyle(targetDrawing, StringTable.AdjoiningTextLayerName(), StringTable.AdjoiningTextColor(), StringTable.DefaultLineType());
            EnsureLayerStyle(targetDrawing, StringTable.AdjoiningLineLayerName(), StringTable.AdjoiningLineColor(), StringTable.AdjoiningLineType());

            // The boundary is split into segments once, and that list is reused for every
            // classification in the loop.
            var boundarySegments = GetPolylineSegments(boundary);
            // These two lists of clip polylines are passed on to HasConflictingPolyline. They are
            // built before the loop, so the relayering inside it does not change them.
            var activeClipPolylines = targetDrawing.Entities.OfType<ScPolyline>()
                .Where(LambdaCache.Instance.IsClosedOnNumberedLayerThird)
                .ToList();
            var nearAdjoiningClipPolylines = targetDrawing.Entities.OfType<ScPolyline>()
                .Where(LambdaCache.Instance.IsClosedOnNumberedLayerFourth)
                .ToList();

            var pendingMoveCount = 0;
            var movedCount = 0;
            var skippedCount = 0;
            var keptInClusterCount = 0;
            // The entity list is copied first, so changing entity properties cannot disturb the
            // enumeration of the live collection.
            foreach (var entity in targetDrawing.Entities.ToList())
            {
                // Entities for which IsRelevantEntity returns true stay where they are and are
                // only counted.
                if (IsRelevantEntity(entity))
                {
                    keptInClusterCount++;
                    continue;
                }

                pendingMoveCount++;
                // A new ClassificationCounts is passed on each call, so no tallies carry over from
                // one entity to the next.
                if (ClassifyEntity(entity, boundary, boundarySegments, out _, new ClassificationCounts()) == CutterPlacement.Alternate)
                {
                    continue;
                }

                if (HasConflictingPolyline(entity, nearAdjoiningClipPolylines, activeClipPolylines, plottingScale))
                {
                    skippedCount++;
                    continue;
                }

                // Texts keep the default line type and get no line type scale. All other entity
                // kinds get the adjoining line type and the clamped scale.
                if (entity is ScText)
                {
                    entity.SetProperties(
                        StringTable.AdjoiningTextLayerName(),
                        StringTable.AdjoiningTextColor(),
                        StringTable.DefaultLineType(),
                        entity.LineWeight);
                }
                else
                {
                    entity.SetProperties(
                        StringTable.AdjoiningLineLayerName(),
                        StringTable.AdjoiningLineColor(),
                        StringTable.AdjoiningLineType(),
                        entity.LineWeight);
                    entity.SetLineTypeScale(lineTypeScale);
                }

                movedCount++;
            }

            log(
                $"{StringTable.CachedString12796()}{sectionNumber}" +
                $"{StringTable.CachedString12797()}{pendingMoveCount}" +
                $"{StringTable.CachedString12798()}{movedCount}" +
                $"{StringTable.CachedString12799()}{skippedCount}" +
                $"{StringTable.CachedString12800()}{keptInClusterCount}{StringTable.LogMessageSuffix()}");
            return new AdjoiningLayerMoveResult(pendingMoveCount, movedCount, skippedCount, keptInClusterCount);
        }

        /// <summary>
        /// Adds a centred text label at the centroid of each sheet-layer polyline that carries
        /// non-blank XData text and that ClassifyEntity places as Default or Extended. Positions
        /// are collected first and the labels added afterwards, so the new texts are never
        /// revisited as sources.
        /// </summary>
        private static RoadAlleyLabelResult LabelRoadAlleys(
            CadDrawing targetDrawing,
            CadNodSidecarData sidecar,
            int sectionNumber,
            Action<string> log)
        {
            var boundary = targetDrawing.Entities.OfType<ScPolyline>()
                .FirstOrDefault(LambdaCache.Instance.IsClosedOnNamedLayerFourth);
            if (boundary == null)
            {
                log($"{StringTable.CachedString12788()}{sectionNumber}{StringTable.CachedString12801()}");
                return new RoadAlleyLabelResult(0, 0);
            }

            // Text height is the plotting scale divided by 200, with a floor of 0.001. A missing
            // or unparsable value falls back to 1000, giving a height of 5; a scale of 500 gives
            // 2.5.
            var textHeight = (float)Math.Max(
                ParseDoubleOrDefault(LookupSidecarValue(sidecar, new[] { StringTable.PlottingScaleKey() }), 1000.0) / 200.0,
                0.001);
            var boundarySegments = GetPolylineSegments(boundary);
            var replacements = new List<(ScPoint Position, string Text)>();
            var candidateCount = 0;

            // candidateCount counts every polyline on a sheet layer, including those later skipped
            // for blank text or an unsuitable placement.
            foreach (var source in targetDrawing.Entities.OfType<ScPolyline>().ToList())
            {
                if (!IsSheetLayer(source.LayerName))
                {
                    continue;
                }

                candidateCount++;
                var text = GetTrimmedXDataText(source);
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                var classification = ClassifyEntity(source, boundary, boundarySegments, out _, new ClassificationCounts());
                // Only Default and Extended placements are labelled; Alternate and any other value
                // are skipped.
                if (classification == CutterPlacement.Default || classification == CutterPlacement.Extended)
                {
                    replacements.Add((GetCentroid(source), text!));
                }
            }

            // The layer is ensured even when there are no replacements, so it may be created
            // without any labels on it.
            EnsureLayerStyle(targetDrawing, StringTable.AdjoiningTextLayerName(), StringTable.AdjoiningTextColor(), StringTable.DefaultLineType());
            foreach (var replacement in replacements)
            {
                var label = new ScDText(
                    replacement.Position,
                    replacement.Text,
                    textHeight,
                    StringTable.AdjoiningTextLayerName(),
                    StringTable.AdjoiningTextColor(),
                    StringTable.DefaultLineType(),
                    -1f,
                    null);
                // Centre and middle justification put the middle of the text on the centroid
                // instead of on its bottom-left corner.
                label.SetJustification(TextHorizontalJustification.Center, TextVerticalJustification.Middle);
                targetDrawing.AddEntityInternal(label);
            }

            log(
                $"{StringTable.CachedString12802()}{sectionNumber}" +
                $"{StringTable.CachedString12803()}{candidateCount}" +
                $"{StringTable.CachedString12804()}{replacements.Count}{StringTable.LogMessageSuffix()}");
            return new RoadAlleyLabelResult(candidateCount, replacements.Count);
        }

        /// <summary>
        /// Finds a neighbouring section number for each line or polyline on the adjoining line
        /// layer and adds one text label per distinct key at that entity's centre. The number is
        /// resolved in order: from the XData text through the sheet lookup, then from the nearest
        /// cluster point, then from the nearest source sheet. A step is skipped whenever it yields
        /// zero, a negative value or the current section.
        /// </summary>
        private static AdjoiningSectionLabelResult LabelAdjoiningSections(
            CadDrawing sourceDrawing,
            CadDrawing targetDrawing,
            CadNodSidecarData sidecar,
            int sectionNumber,
            Action<string> log)
        {
            var boundary = targetDrawing.Entities.OfType<ScPolyline>()
                .FirstOrDefault(LambdaCache.Instance.IsClosedSurveyLayerPolyline);
            if (boundary == null)
            {
                log($"{StringTable.CachedString12788()}{sectionNumber}{StringTable.CachedString12805()}");
                return new AdjoiningSectionLabelResult(0, 0, 0, 0);
            }

            // The sheets and cluster points come from the source drawing, while the candidates and
            // the new labels belong to the target drawing.
            var sourceSheets = GetSheetSections(sourceDrawing).ToList();
            var sheetLookup = BuildSheetLookup(sourceDrawing, sourceSheets, sectionNumber);
            var clusterPoints = CollectClusterPoints(sourceDrawing);
            var sectionPoints = new List<AdjoiningSectionLabelPoint>();
            // Keys are compared without regard to case, so XData texts that differ only in case
            // yield a single label.
            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var candidateCount = 0;

            foreach (var entity in targetDrawing.Entities.ToList())
            {
                // Only ScLine and ScPolyline entities on the adjoining line layer are candidates;
                // any other kind on that layer is ignored.
                if (!entity.LayerName.Equals(StringTable.AdjoiningLineLayerName(), StringComparison.OrdinalIgnoreCase) ||
                    (entity is not ScLine && entity is not ScPolyline))
                {
                    continue;
                }

                candidateCount++;
                var adjoiningText = GetTrimmedXDataText(entity);
                var selfPoint = GetEntityCenter(entity);
                var targetSectionNumber = -1;
                // An exact match on the XData text takes priority, but a match that resolves to
                // the current section is discarded by the check below.
                if (!string.IsNullOrWhiteSpace(adjoiningText) &&
                    sheetLookup.TryGetValue(adjoiningText, out var exactSectionNumberByText))
                {
                    targetSectionNumber = exactSectionNumberByText;
                }

                // -1 marks an unresolved number, so this fallback also runs when there is no text
                // or the text has no match in the lookup.
                if (targetSectionNumber <= 0 || targetSectionNumber == sectionNumber)
                {
                    targetSectionNumber = FindNearestClusterNumber(
                        selfPoint,
                        clusterPoints,
                        sectionNumber);
                }

                if (targetSectionNumber <= 0 || targetSectionNumber == sectionNumber)
                {
                    targetSectionNumber = FindNearestClusterNumber(
                        selfPoint,
                        sourceSheets,
                        sectionNumber);
                }

                // Entities still unresolved after both fallbacks are counted as candidates but get
                // no label.
                if (targetSectionNumber <= 0 || targetSectionNumber == sectionNumber)
                {
                    continue;
                }

                // Without text, the key combines the section number with the centre rounded to
                // 0.1. Two untexted lines to section 7 whose centres are (10.04, 5.0) and (10.01,
                // 5.0) both round to 10.0 and collapse into one label. With text, the key depends
                // on the text alone, so repeats of that text produce a single label.
                var key = string.IsNullOrWhiteSpace(adjoiningText)
                    ? $"{StringTable.CachedString12806()}{targetSectionNumber}{StringTable.CoordinateSeparator()}{Math.Round(selfPoint.PreciseX, 1)}{StringTable.CoordinateSeparator()}{Math.Round(selfPoint.PreciseY, 1)}"
                    : StringTable.CachedString12807() + adjoiningText;
                if (seenKeys.Add(key))
                {
                    sectionPoints.Add(new AdjoiningSectionLabelPoint(
                        selfPoint,
                        targetSectionNumber,
                        string.IsNullOrWhiteSpace(adjoiningText) ? StringTable.CachedString12808() : adjoiningText));
                }
            }

            EnsureLayerStyle(targetDrawing, StringTable.SectionLabelLayerName(), StringTable.AdjoiningLineColor(), StringTable.DefaultLineType());
            // An existing style is reused, but its font name and font style are overwritten on
            // every call.
            var textStyle = targetDrawing.TextStyles.FindStyle(StringTable.SectionLabelStyleName())
                ?? targetDrawing.TextStyles.AddStyle(StringTable.SectionLabelStyleName());
            textStyle.FontName = StringTable.SectionLabelFontName();
            textStyle.FontStyle = StringTable.SectionLabelFontStyle();
            // ComputeDrawingScale sets the label height directly, with a floor of 0.001.
            var textHeight = (float)Math.Max(ComputeDrawingScale(targetDrawing, sidecar), 0.001);
            foreach (var sectionPoint in sectionPoints)
            {
                var label = new ScDText(
                    sectionPoint.Position,
                    $"{StringTable.SectionLabelPrefix()}{sectionPoint.SectionNumber}",
                    textHeight,
                    StringTable.SectionLabelLayerName(),
                    StringTable.SectionLabelColor(),
                    StringTable.DefaultLineType(),
                    -1f,
                    textStyle);
                label.SetJustification(TextHorizontalJustification.Center, TextVerticalJustification.Middle);
                targetDrawing.AddEntityInternal(label);
            }

            log(
                $"{StringTable.CachedString12809()}{sectionNumber}{StringTable.LogSectionSuffix()}" +
                $"{StringTable.CachedString12810()}{sourceSheets.Count}" +
                $"{StringTable.CachedString12811()}{sheetLookup.Count}" +
                $"{StringTable.CachedString12812()}{candidateCount}" +
                $"{StringTable.CachedString12804()}{sectionPoints.Count}{StringTable.LogMessageSuffix()}");
            return new AdjoiningSectionLabelResult(
                sourceSheets.Count,
                sheetLookup.Count,
                candidateCount,
                sectionPoints.Count);
        }

        /// <summary>
        /// Creates the layer with the given colour and line type if it is absent. Otherwise it
        /// overwrites only those two properties on the existing layer and leaves everything else as
        /// it is.
        /// </summary>
        private static void EnsureLayerStyle(
            CadDrawing drawing,
            string layerName,
            string colorName,
            string lineTypeName)
        {
            var layer = drawing.Layers.FindLayer(layerName);
            if (layer == null)
            {
                drawing.Layers.ImportLayer(new CadLayer(layerName, colorName, lineTypeName, -1f));
                return;
            }

            layer.ColorName = colorName;
            layer.LineTypeName = lineTypeName;
        }

        /// <summary>
        /// Removes sheet-number texts whose insertion point lies inside none of the closed
        /// sheet-layer polylines, and keeps those that fall inside at least one. Texts on layers
        /// that start with the scratch prefix are never touched.
        /// </summary>
        private static AdjoiningCornerCleanupResult CleanupAdjoiningCorners(
            CadDrawing targetDrawing,
            int sectionNumber,
            Action<string> log)
        {
            // With no clip polylines every sheet-number text would count as outside, so the pass
            // stops early and removes nothing.
            var clipPolylines = targetDrawing.Entities.OfType<ScPolyline>()
                .Where(LambdaCache.Instance.IsClosedSheetLayerPolyline)
                .ToList();
            if (clipPolylines.Count == 0)
            {
                log($"{StringTable.CachedString12813()}{sectionNumber}{StringTable.CachedString12814()}");
                return new AdjoiningCornerCleanupResult(0, 0, 0);
            }

            var candidateCount = 0;
            var removedCount = 0;
            var retainedCount = 0;
            var removableTexts = new List<ScText>();
            // A copy is enumerated and removals are collected for afterwards, so the entity
            // collection is never modified while it is being walked.
            foreach (var text in targetDrawing.Entities.OfType<ScText>().ToList())
            {
                var labelFilter = new InsertionPointLabelFilter();
                labelFilter.Text = text;
                if (text.LayerName.StartsWith(StringTable.ScratchLayerPrefix(), StringComparison.OrdinalIgnoreCase) ||
                    !IsSheetNumberText(text.TextString))
                {
                    continue;
                }

                candidateCount++;
                // A text is kept as soon as any polyline contains its insertion point; containment
                // is checked through the filter's predicate.
                if (clipPolylines.Any(labelFilter.InsertionPointInPolyline))
                {
                    retainedCount++;
                    continue;
                }

                removableTexts.Add(text);
            }

            foreach (var text in removableTexts)
            {
                targetDrawing.RemoveEntity(text);
                removedCount++;
            }

            log(
                $"{StringTable.CachedString12815()}{sectionNumber}" +
                $"{StringTable.CachedString12803()}{candidateCount}" +
                $"{StringTable.CachedString12816()}{removedCount}" +
                $"{StringTable.CachedString12817()}{retainedCount}{StringTable.LogMessageSuffix()}");
            return new AdjoiningCornerCleanupResult(candidateCount, removedCount, retainedCount);
        }

        /// <summary>
        /// Trims or deletes geometry against a closed clip polyline. The polyline itself and
        /// auxiliary entities are protected. Anything ClassifyEntity places as Alternate is
        /// deleted, Default is kept, and Extended goes through TrimEntityToSection. Deletions are
        /// gathered and applied after the loop.
        /// </summary>
        private static SectionGuideExtrimResult TrimSectionGuides(
            CadDrawing targetDrawing,
            int sectionNumber,
            Action<string> log)
        {
            var clipPolyline = targetDrawing.Entities.OfType<ScPolyline>()
                .FirstOrDefault(LambdaCache.Instance.IsClosedSurveyLayerPolylineAgain);
            if (clipPolyline == null)
            {
                log($"{StringTable.CachedString12788()}{sectionNumber}{StringTable.CachedString12818()}");
                return new SectionGuideExtrimResult(0, 0, 0, 0, 0, 0);
            }

            var clipSegments = GetPolylineSegments(clipPolyline);
            // Entities are walked from this snapshot, so anything added to the drawing during
            // trimming is not visited in this pass.
            var entities = targetDrawing.Entities.ToList();
            var removableEntities = new List<ScEntity>();
            var protectedCount = 0;
            var protectedAdjoiningParcelLineCount = 0;
            var processedCount = 0;
            var trimmedCount = 0;
            var deletedCount = 0;
            var keptCount = 0;
            foreach (var entity in entities)
            {
                // The clip polyline is skipped by reference, so it can never classify or trim
                // against itself.
                if (ReferenceEquals(entity, clipPolyline))
                {
                    protectedCount++;
                    keptCount++;
                    continue;
                }

                if (IsAuxiliaryEntity(entity))
                {
                    protectedCount++;
                    if (entity.LayerName.Equals(StringTable.AdjoiningLineLayerName(), StringComparison.OrdinalIgnoreCase))
                    {
                        protectedAdjoiningParcelLineCount++;
                    }

                    keptCount++;
                    continue;
                }

                processedCount++;
                // Placements other than the three named cases are counted as processed but raise
                // neither the kept, trimmed nor deleted counter.
                switch (ClassifyEntity(entity, clipPolyline, clipSegments, out _, new ClassificationCounts()))
                {
                    case CutterPlacement.Alternate:
                        removableEntities.Add(entity);
                        deletedCount++;
                        continue;
                    case CutterPlacement.Default:
                        keptCount++;
                        continue;
                    case CutterPlacement.Extended:
                        break;
                    default:
                        continue;
                }

                // A true return means the entity changed: it was either trimmed in place or
                // flagged for deletion. A false return leaves it untouched, and it is counted as
                // kept.
                if (TrimEntityToSection(targetDrawing, entity, clipPolyline, out var shouldDelete))
                {
                    if (shouldDelete)
                    {
                        // The Contains check stops an entity from being counted as deleted twice.
                        if (!removableEntities.Contains(entity))
                        {
                            removableEntities.Add(entity);
                            deletedCount++;
                        }
                    }
                    else
                    {
                        trimmedCount++;
                    }
                }
                else
                {
                    keptCount++;
                }
            }

            // Distinct guards the removal as well, so no entity is removed more than once.
            foreach (var entity in removableEntities.Distinct().ToList())
            {
                targetDrawing.RemoveEntity(entity);
            }

            // The drawing is marked dirty only when something was trimmed or deleted.
            if (trimmedCount > 0 || deletedCount > 0)
            {
                targetDrawing.MarkDirty();
            }

            log(
                $"{StringTable.CachedString12819()}{sectionNumber}{StringTable.LogSectionSuffix()}" +
                $"{StringTable.CachedString12820()}{protectedCount}" +
                $"{StringTable.CachedString12821()}{protectedAdjoiningParcelLineCount}{StringTable.LogSeparator()}" +
                $"{StringTable.CachedString12822()}{processedCount}" +
                $"{StringTable.CachedString12823()}{trimmedCount}" +
                $"{StringTable.CachedString12816()}{deletedCount}" +
                $"{StringTable.CachedString12817()}{keptCount}{StringTable.LogMessageSuffix()}");
            return new SectionGuideExtrimResult(
                protectedCount,
                protectedAdjoiningParcelLineCount,
                processedCount,
                trimmedCount,
                deletedCount,
                keptCount);
        }

        /// <summary>
        /// Block references are always auxiliary. Other entities are auxiliary when their layer
        /// equals one of three named layers, compared without case, or when it contains either of
        /// two further fragments.
        /// </summary>
        private static bool IsAuxiliaryEntity(ScEntity entity)
        {
            if (entity is ScBlockReference)
            {
                return true;
            }

            return entity.LayerName.Equals(StringTable.RoadCheckLayerName(), StringComparison.OrdinalIgnoreCase) ||
                entity.LayerName.Equals(StringTable.AdjoiningTextLayerName(), StringComparison.OrdinalIgnoreCase) ||
                entity.LayerName.Equals(StringTable.AdjoiningLineLayerName(), StringComparison.OrdinalIgnoreCase) ||
                entity.LayerName.Contains(StringTable.CachedString12824(), StringComparison.OrdinalIgnoreCase) ||
                entity.LayerName.Contains(StringTable.CachedString12825(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true when the entity was changed or must be deleted, and sets shouldDelete only
        /// for deletion. Lines are clipped in place, and arcs and circles go to their own helpers.
        /// Polylines are never reshaped here; they are only deleted when wholly outside. Any other
        /// entity kind is judged from its sample points.
        /// </summary>
        private static bool TrimEntityToSection(
            CadDrawing drawing,
            ScEntity entity,
            ScPolyline section,
            out bool shouldDelete)
        {
            var vertexHitTest = new PolylineVertexHitTest();
            vertexHitTest.Polyline = section;
            shouldDelete = false;

            if (entity is ScLine line)
            {
                // A line that the clipper cannot clip against the polygon is left alone and
                // reported as unchanged.
                if (!ClipSegmentToPolygon(line.Start, line.End, vertexHitTest.Polyline.Vertices, out var clippedStart, out var clippedEnd))
                {
                    return false;
                }

                // If both clipped endpoints lie within 1e-6 of the originals, the line is already
                // inside and is reported as unchanged.
                if (ScPoint.PreciseDistance(line.Start, clippedStart) <= 1e-06 &&
                    ScPoint.PreciseDistance(line.End, clippedEnd) <= 1e-06)
                {
                    return false;
                }

                line.SetEndpoints(clippedStart, clippedEnd);
                return true;
            }

            if (entity is ScPolyline polyline)
            {
                // A polyline is deleted only when none of its vertices is inside and none of its
                // segments crosses the boundary. Any overlap returns false, so partly outside
                // polylines are kept whole.
                var insideCount = polyline.Vertices.Count(vertexHitTest.ContainsVertex);
                var crosses = CrossesSegments(polyline, GetPolylineSegments(vertexHitTest.Polyline));
                if (insideCount == 0 && !crosses)
                {
                    shouldDelete = true;
                    return true;
                }

                return false;
            }

            if (entity is ScArc arc)
            {
                return TrimArcToBoundary(arc, vertexHitTest.Polyline);
            }

            if (entity is ScCircle circle)
            {
                return TrimCircleToArc(drawing, circle, vertexHitTest.Polyline);
            }

            // Other entity kinds are judged by sampled points, and an entity with no samples is
            // kept.
            var samplePoints = GetSamplePoints(entity);
            if (samplePoints.Count == 0)
            {
                return false;
            }

            // The half uses integer division. With 5 samples the threshold is 2, so 1 inside
            // deletes the entity and 2 keep it. With a single sample the threshold is 0, so such
            // an entity is never deleted.
            if (samplePoints.Count(vertexHitTest.ContainsVertexAlt) < samplePoints.Count / 2)
            {
                shouldDelete = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Shortens an arc so that the end lying outside the boundary moves to the nearest crossing
        /// on the arc. It returns false when there is no crossing, when both ends are inside or
        /// both outside, or when the sweep would change by 0.001 degrees or less.
        /// </summary>
        internal static bool TrimArcToBoundary(ScArc arc, ScPolyline boundary)
        {
            var arcFilter = new ArcContainsFilter();
            arcFilter.Arc = arc;
            var boundarySegments = GetPolylineSegments(boundary);
            // Crossings of the full circle with each boundary segment are kept only where they lie
            // on the arc itself. Points closer together than 0.0001 are then merged, so a crossing
            // at a shared vertex counts once.
            var intersections = EnumerateOffsetPoints(arcFilter.Arc.Center, arcFilter.Arc.Radius, boundarySegments)
                .Where(arcFilter.ArcContainsPoint)
                .ToList();
            RemoveClosePoints(intersections, 0.0001);
            if (intersections.Count == 0)
            {
                return false;
            }

            var startPoint = MoveByAngle(arcFilter.Arc.Center, arcFilter.Arc.Radius, arcFilter.Arc.StartAngleDegrees);
            var endPoint = MoveByAngle(
                arcFilter.Arc.Center,
                arcFilter.Arc.Radius,
                arcFilter.Arc.StartAngleDegrees + arcFilter.Arc.SweepAngleDegrees);
            // The endpoints come from the centre, the radius and the start and end angles in
            // degrees, and are tested against the boundary vertices as a polygon.
            var startInside = IsPointInPolygon(startPoint, boundary.Vertices);
            var endInside = IsPointInPolygon(endPoint, boundary.Vertices);
            if (startInside && endInside)
            {
                return false;
            }

            double startAngle = arcFilter.Arc.StartAngleDegrees;
            double endAngle = arcFilter.Arc.StartAngleDegrees + arcFilter.Arc.SweepAngleDegrees;
            double sweepAngle = arcFilter.Arc.SweepAngleDegrees;

            // The start is inside and the end is outside: the start angle stays fixed and the
            // sweep is recomputed up to the crossing nearest the old end point.
            if (startInside && !endInside)
            {
                var nearest = NearestPoint(endPoint, intersections);
                var nearestAngle = AngleBetween(arcFilter.Arc.Center, nearest);
                var newSweep = SweepAngleDelta(startAngle, nearestAngle, sweepAngle);
                // A change of 0.001 degrees or less is treated as no trim, so the arc is not
                // rewritten and the method reports no change.
                if (Math.Abs(newSweep - sweepAngle) <= 0.001)
                {
                    return false;
                }

                arcFilter.Arc.SetSweepAngle((float)newSweep);
                return true;
            }

            // The end is inside and the start is outside: the start angle moves to the crossing
            // nearest the old start point, and the sweep is recomputed from there to the unchanged
            // end angle.
            if (!startInside && endInside)
            {
                var nearest = NearestPoint(startPoint, intersections);
                var nearestAngle = AngleBetween(arcFilter.Arc.Center, nearest);
                var newSweep = SweepAngleDelta(nearestAngle, endAngle, sweepAngle);
                if (Math.Abs(newSweep - sweepAngle) <= 0.001)
                {
                    return false;
                }

                arcFilter.Arc.SetStartAngle((float)nearestAngle);
                arcFilter.Arc.SetSweepAngle((float)newSweep);
                return true;
            }

            // Both ends outside reach this point, so such arcs are left whole even when the
            // boundary crosses them.
            return false;
        }
    }
}
