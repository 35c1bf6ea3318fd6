/*
 * Turns a circle that crosses a boundary polyline into the arc lying inside it, strips entities
 * and empty layers before export, and deletes numbered layers together with their entities. It
 * also copies selected polylines into another drawing and writes the counts from all these steps
 * into one sidecar report section. Placement against a cutter polyline is decided by
 * ClassifyEntity, which reduces every entity to straight segments through GetEntitySegments or to
 * sample points through GetSamplePoints before testing them. Both layer cleanups work in the same
 * order: delete entities, move the current layer off any layer about to go, clear the frozen, off
 * and locked states, then remove each layer and count the removals that succeed.
 */
namespace Subdivision
{
    public sealed partial class AdjoiningCleanup
    {
        /// <summary>
        /// Returns false and leaves the drawing untouched when there are fewer than two distinct
        /// crossings, no gap whose midpoint is inside the boundary, or when the best gap covers
        /// almost the whole circle. Otherwise the circle is replaced by an arc over the largest
        /// inside gap.
        /// </summary>
        internal static bool TrimCircleToArc(global::CadImport.CadDrawing drawing, global::GalriNor.App.CAD.Entities.ScCircle circle, global::GalriNor.App.CAD.Entities.ScPolyline boundary)
        {
            var centerDistance = new CircleCenterDistance
            {
                Circle = circle,
            };
            // Only each segment's start and end points are used here, so the crossings below are
            // found against straight chords between those points.
            var boundarySegments = GetPolylineSegments(boundary);
            // Collects the crossing points between the circle and the boundary chords; a circle
            // that never touches the boundary yields an empty list.
            var allPoints = global::System.Linq.Enumerable.ToList(EnumerateOffsetPoints(centerDistance.Circle.Center, centerDistance.Circle.Radius, boundarySegments));
            // Crossings within 0.0001 drawing units of each other count as one, so a crossing
            // found on two adjoining segments is not counted twice.
            RemoveClosePoints(allPoints, 0.0001);
            // A single crossing cannot split the circle into an inside part and an outside part.
            if (allPoints.Count < 2) return false;
            // Maps every crossing point to its polar angle about the centre (via PolarAngleAboutCenter)
            // and sorts ascending, so each neighbouring pair in the list bounds one gap of the
            // circle between crossings.
            var sortedAngles = global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.OrderBy(global::System.Linq.Enumerable.Select(allPoints, new global::System.Func<global::GalriNor.App.CAD.Entities.ScPoint, double>(centerDistance.PolarAngleAboutCenter)), new global::System.Func<double, double>(LambdaCache.Instance.PassThroughDouble)));
            // Merging angles closer than 0.001 degree can drop the count below two again, hence
            // the second check.
            RemoveClosePoints(sortedAngles, 0.001);
            if (sortedAngles.Count < 2) return false;
            // bestSweep starts at zero, so the first gap whose midpoint is inside wins unless a
            // strictly larger inside gap follows; on ties the earlier gap is kept.
            var bestStart = sortedAngles[0];
            double bestSweep = 0;
            for (var i = 0; i < sortedAngles.Count; i++)
            {
                var s = sortedAngles[i];
                // The last gap wraps past 360: with angles 30, 120 and 300 the gaps are 30 to 120
                // (90), 120 to 300 (180) and 300 to 390 (90), so the three gaps always add up to
                // 360.
                var e = i == sortedAngles.Count - 1 ? sortedAngles[0] + 360.0 : sortedAngles[i + 1];
                var sw = e - s;
                // Degenerate gaps are skipped so a rounding sliver can never become the chosen
                // arc.
                if (sw <= 0.001) continue;
                // Only the point halfway along the gap is tested against the boundary; in the
                // example above the 120 to 300 gap is tested at 210 degrees and, if that point is
                // inside, wins with a sweep of 180.
                if (IsPointInPolygon(MoveByAngle(centerDistance.Circle.Center, centerDistance.Circle.Radius, s + (sw / 2.0)), boundary.Vertices) && sw > bestSweep) { bestStart = s; bestSweep = sw; }
            }
            // A sweep of at least 359.999 means almost the whole circle is inside, so the circle
            // is kept as it is rather than turned into a near-closed arc.
            if (bestSweep <= 0.001 || bestSweep >= 359.999) return false;
            // The start angle can exceed 360 after the wrap, for example 300 plus a carried
            // offset, so it is normalised before the cast to float; the sweep stays the raw
            // difference.
            var arc = new global::GalriNor.App.CAD.Entities.ScArc(centerDistance.Circle.Center, centerDistance.Circle.Radius, (float)NormalizeDegrees(bestStart), (float)bestSweep, centerDistance.Circle.LayerName, centerDistance.Circle.ColorName, centerDistance.Circle.LineTypeName, centerDistance.Circle.LineWeight);
            // Properties are copied before the circle is removed, while the source entity is still
            // in the drawing.
            CopyEntityProperties(centerDistance.Circle, arc);
            drawing.RemoveEntity(centerDistance.Circle);
            drawing.AddEntityInternal(arc);
            return true;
        }

        /// <summary>
        /// Deletes every entity that IsExcludedEntity does not accept, except survey marker blocks,
        /// then hands the layers of those blocks to ThawLayers so they survive layer removal.
        /// Returns the number of entities deleted and the number of layer definitions removed.
        /// </summary>
        private static ExportLayerCleanupResult CleanupForExport(global::CadImport.CadDrawing drawing, global::System.Action<string> log)
        {
            // The flag is true when any entity passes HasSheetLayer; it switches the rule set for
            // both entity deletion and layer removal.
            var hasBlockReferences = global::System.Linq.Enumerable.Any(drawing.Entities, new global::System.Func<global::GalriNor.App.CAD.Entities.ScEntity, bool>(LambdaCache.Instance.HasSheetLayer));
            // The two flags are always opposite, so exactly one of the frozen-main and secondary
            // keep rules can be active.
            var preserveFrozenLayers = !hasBlockReferences;
            var blockReferencedLayers = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.OrdinalIgnoreCase);
            var entitiesToDelete = new global::System.Collections.Generic.List<global::GalriNor.App.CAD.Entities.ScEntity>();
            foreach (var entity in drawing.Entities)
            {
                // Survey marker blocks are never deleted, and their layer names are gathered
                // case-insensitively for ThawLayers.
                if (entity is global::GalriNor.App.CAD.Entities.ScBlockReference bl && IsSurveyMarkerBlock(bl)) { blockReferencedLayers.Add(entity.LayerName); continue; }
                if (!IsExcludedEntity(entity, preserveFrozenLayers, hasBlockReferences)) entitiesToDelete.Add(entity);
            }
            // Deletion happens in a second pass so the entity collection is not changed while the
            // first loop enumerates it.
            foreach (var entity in entitiesToDelete) drawing.RemoveEntity(entity);
            var layerStatesChanged = ThawLayers(drawing, preserveFrozenLayers, hasBlockReferences, blockReferencedLayers);
            // The log line joins fixed string table pieces with the deleted entity count and the
            // removed layer count.
            log($"{Localization.StringTable.CachedString12826()}{entitiesToDelete.Count}{Localization.StringTable.CachedString12827()}{Localization.StringTable.CachedString12828()}{layerStatesChanged}{Localization.StringTable.SentenceEnd()}");
            return new ExportLayerCleanupResult(entitiesToDelete.Count, layerStatesChanged);
        }

        /// <summary>
        /// Returns how many layers RemoveLayer reported as removed, not how many had their states
        /// changed. A layer is a candidate only if it is not excluded and holds no entities.
        /// </summary>
        private static int ThawLayers(global::CadImport.CadDrawing drawing, bool preserveFrozenLayers, bool hasBlockReferences, global::System.Collections.Generic.HashSet<string> blockReferencedLayers)
        {
            // The filter carries both flags and the survey-marker layer set, and it reads the
            // drawing to see whether a layer still holds entities.
            var layerFilter = new EntityLayerFilter { PreserveFrozenLayers = preserveFrozenLayers, IncludeUnmatched = hasBlockReferences, ExcludedLayers = blockReferencedLayers, Drawing = drawing };
            // Names are taken from the drawing's layer table and made distinct case-insensitively,
            // so layers differing only in case are handled once.
            var layerNames = global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.Distinct(global::System.Linq.Enumerable.Where(global::System.Linq.Enumerable.Where(global::System.Linq.Enumerable.Select(drawing.Layers.Layers, new global::System.Func<global::GalriNor.App.CAD.Models.CadLayer, string>(LambdaCache.Instance.GetLayerName)), new global::System.Func<string, bool>(layerFilter.IsNotExcludedLayer)), new global::System.Func<string, bool>(layerFilter.HasNoEntityOnLayer)), global::System.StringComparer.OrdinalIgnoreCase));
            // The current layer is moved to the default layer before its own layer can be removed;
            // the comparison ignores case like the filter above.
            if (global::System.Linq.Enumerable.Contains(layerNames, drawing.CurrentLayerName, global::System.StringComparer.OrdinalIgnoreCase)) drawing.SetCurrentLayer(global::Localization.StringTable.DefaultLayerName());

            var changedLayerCount = 0;
            foreach (var layerName in layerNames)
            {
                var layer = drawing.Layers.FindLayer(layerName);
                if (layer is not null)
                {
                    // States are cleared before the removal attempt; a layer whose removal returns
                    // false keeps the cleared states and is not counted.
                    layer.IsFrozen = false;
                    layer.IsOn = true;
                    layer.IsLocked = false;
                }
                if (drawing.Layers.RemoveLayer(layerName)) changedLayerCount++;
            }

            return changedLayerCount;
        }

        /// <summary>
        /// A layer is always kept if it is the default layer, the reserved layer, a layer holding a
        /// survey marker block, or a member of ReservedLayerNames. The frozen-main and secondary rules apply only
        /// under their flags.
        /// </summary>
        private static bool ShouldKeepLayer(string layerName, bool preserveFrozenLayers, bool hasBlockReferences, global::System.Collections.Generic.HashSet<string> blockReferencedLayers) => layerName.Equals(global::Localization.StringTable.DefaultLayerName(), global::System.StringComparison.OrdinalIgnoreCase) || layerName.Equals(global::Localization.StringTable.ReservedLayerName(), global::System.StringComparison.OrdinalIgnoreCase) || blockReferencedLayers.Contains(layerName) || ReservedLayerNames.Contains(layerName) || (preserveFrozenLayers && IsMainLayerName(layerName)) || (hasBlockReferences && IsSecondaryLayerName(layerName));

        /// <summary>
        /// Removes every layer whose name IsLayerNumbered accepts, along with all entities on those
        /// layers. Returns the number of matching layers, the number of deleted entities and the
        /// number of successful layer removals.
        /// </summary>
        private static ConstructionCleanupResult CleanupConstructionLayers(global::CadImport.CadDrawing drawing, global::System.Action<string> log)
        {
            // Layer names are made distinct case-insensitively, so the first count in the result
            // is the number of distinct matching names.
            var constructionLayers = global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.Distinct(global::System.Linq.Enumerable.Where(global::System.Linq.Enumerable.Select(drawing.Layers.Layers, new global::System.Func<global::GalriNor.App.CAD.Models.CadLayer, string>(LambdaCache.Instance.GetLayerNameText)), new global::System.Func<string, bool>(IsLayerNumbered)), global::System.StringComparer.OrdinalIgnoreCase));
            // With no numbered layers nothing is changed; a zero result is returned after a log
            // line.
            if (constructionLayers.Count == 0) { log(global::Localization.StringTable.CachedString12829()); return new ConstructionCleanupResult(0, 0, 0); }

            var layerSet = new global::System.Collections.Generic.HashSet<string>(constructionLayers, global::System.StringComparer.OrdinalIgnoreCase);
            // The list is built fully before any removal, so deleting entities does not disturb
            // the query over drawing.Entities.
            var entitiesToDelete = global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.Where(drawing.Entities, new global::System.Func<global::GalriNor.App.CAD.Entities.ScEntity, bool>(new LayerSetFilter { Layers = layerSet }.LayerInSet)));
            foreach (var entity in entitiesToDelete) drawing.RemoveEntity(entity);
            // The set ignores case, so a current layer named with different letter case is still
            // moved to the default layer.
            if (layerSet.Contains(drawing.CurrentLayerName)) drawing.SetCurrentLayer(global::Localization.StringTable.DefaultLayerName());

            var layerStatesChanged = 0;
            foreach (var layerName in constructionLayers)
            {
                var layer = drawing.Layers.FindLayer(layerName);
                // Same order as in ThawLayers: clear the frozen, off and locked states first, then
                // attempt removal.
                if (layer is not null) { layer.IsFrozen = false; layer.IsOn = true; layer.IsLocked = false; }
                if (drawing.Layers.RemoveLayer(layerName)) layerStatesChanged++;
            }

            log($"{Localization.StringTable.CachedString12830()}{entitiesToDelete.Count}{Localization.StringTable.CachedString12831()}{Localization.StringTable.CachedString12832()}{constructionLayers.Count}{Localization.StringTable.CachedString12833()}{layerStatesChanged}{Localization.StringTable.SentenceEnd()}");
            // LayersDeleted can be lower than LayersProcessed when RemoveLayer returns false for
            // some names.
            return new ConstructionCleanupResult(constructionLayers.Count, entitiesToDelete.Count, layerStatesChanged);
        }

        /// <summary>
        /// Each polyline chosen by SelectSectionPolylines is cloned into the building drawing on
        /// the same layer it had in the source. Returns the number copied.
        /// </summary>
        private static int CopyPolylinesToLayer(global::CadImport.CadDrawing sourceProject, global::CadImport.CadDrawing buildingProject, SheetBoundary boundary, global::System.Action<string> log)
        {
            var copiedCount = 0;
            foreach (var pline in SelectSectionPolylines(sourceProject, boundary))
            {
                // The clone gets a new identity so it does not share its identity with the source
                // entity once it is in the other drawing.
                var copy = (global::GalriNor.App.CAD.Entities.ScPolyline)pline.Clone();
                copy.ResetIdentity();
                var layer = sourceProject.Layers.FindLayer(copy.LayerName);
                // The source layer is cloned when it exists; otherwise a layer is built from the
                // polyline's own colour, line type and weight. ImportLayer is called once per
                // polyline, so a shared layer is offered again for each polyline on it.
                buildingProject.Layers.ImportLayer(layer is null ? new global::GalriNor.App.CAD.Models.CadLayer(copy.LayerName, copy.ColorName, copy.LineTypeName, copy.LineWeight) : CloneLayer(layer));
                buildingProject.AddEntityInternal(copy);
                copiedCount++;
            }
            // Nothing is logged when no polyline was copied.
            if (copiedCount > 0) log($"{Localization.StringTable.CachedString12834()}{copiedCount}{Localization.StringTable.CachedString12835()}");
            return copiedCount;
        }

        /// <summary>
        /// A name counts as numbered when either parse succeeds; the parsed value itself is
        /// discarded.
        /// </summary>
        private static bool IsLayerNumbered(string layerName) => TryParsePrefixedNumber(layerName, out _) || TryParseSurroundedNumber(layerName, out _);

        /// <summary>
        /// Merges the counts from every cleanup step into the report section of the sidecar,
        /// keeping any keys already stored there that are not overwritten below.
        /// </summary>
        private static void WriteCleanupReport(global::GalriNor.App.CAD.Models.CadNodSidecarData sidecar, int copiedCount, CompleteAdjoiningBoundaryResult completeBoundaryResult, AdjoiningLayerMoveResult layerResult, RoadAlleyLabelResult roadAlleyResult, AdjoiningSectionLabelResult sectionLabelResult, AdjoiningCornerCleanupResult cornerCleanupResult, SectionGuideExtrimResult sectionGuideResult, ConstructionCleanupResult constructionCleanupResult, ExportLayerCleanupResult exportLayerResult, int expectedParcelCount)
        {
            // Existing values are read first, so a rerun overwrites its own keys and leaves other
            // keys in the section as they were.
            var values = global::Subdivision.SidecarStore.CollectSurveyValues(sidecar, global::Localization.StringTable.CleanupReportSection());
            // Every number is formatted with the invariant culture, so the stored text does not
            // depend on the machine's regional settings.
            values[global::Localization.StringTable.CachedString12836()] = copiedCount.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12837()] = completeBoundaryResult.LotsProcessed.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12838()] = completeBoundaryResult.SegmentsAdded.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12839()] = completeBoundaryResult.ExistingSegmentsAlreadyPresent.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            // This key stores the default layer's name rather than a count.
            values[global::Localization.StringTable.CachedString12840()] = global::Localization.StringTable.DefaultLayerName();
            values[global::Localization.StringTable.CachedString12841()] = completeBoundaryResult.LotsSkippedInCluster.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12842()] = layerResult.Processed.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12843()] = layerResult.Moved.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12844()] = layerResult.KeptInCluster.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12845()] = layerResult.Skipped.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12846()] = roadAlleyResult.PolylinesScanned.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12847()] = roadAlleyResult.LabelsAdded.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12848()] = sectionLabelResult.SourceSections.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12849()] = sectionLabelResult.MappedLots.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12850()] = sectionLabelResult.AdjoiningEntitiesScanned.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12851()] = sectionLabelResult.LabelsAdded.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12852()] = cornerCleanupResult.Scanned.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12853()] = cornerCleanupResult.Deleted.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12854()] = cornerCleanupResult.Kept.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12855()] = sectionGuideResult.ProtectedEntities.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12856()] = sectionGuideResult.ProtectedAdjoiningParcelLines.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12857()] = sectionGuideResult.ProcessedEntities.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12858()] = sectionGuideResult.TrimmedEntities.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12859()] = sectionGuideResult.DeletedEntities.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12860()] = sectionGuideResult.KeptEntities.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12861()] = constructionCleanupResult.LayersProcessed.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12862()] = constructionCleanupResult.EntitiesDeleted.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12863()] = constructionCleanupResult.LayersDeleted.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12864()] = exportLayerResult.EntitiesDeleted.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12865()] = exportLayerResult.LayerDefinitionsDeleted.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            values[global::Localization.StringTable.CachedString12866()] = expectedParcelCount.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            global::Subdivision.SidecarStore.StoreValueSet(sidecar, global::Localization.StringTable.CleanupReportSection(), values, true);
        }

        /// <summary>
        /// Decides whether an entity belongs to a lot other than lotNumber and must be kept out of
        /// that lot's cleanup. Any entity type not handled below is not protected.
        /// </summary>
        private static bool IsProtectedEntity(global::GalriNor.App.CAD.Entities.ScEntity entity, int lotNumber)
        {
            // Hatches are protected whatever lot they belong to.
            if (entity is global::GalriNor.App.CAD.Entities.ScHatch) return true;

            if (entity is global::GalriNor.App.CAD.Entities.ScPolyline pl)
            {
                // A layer that starts with a number claims the polyline for that lot; if the
                // number equals lotNumber the polyline falls through to the parcel layer check.
                if (TryParsePrefixedNumber(entity.LayerName, out var assignedLot) && assignedLot != lotNumber) return true;
                if (entity.LayerName.Equals(global::Localization.StringTable.ParcelLayerName(), global::System.StringComparison.OrdinalIgnoreCase))
                {
                    var parcelNumber = ReadSheetNumberFromXData(pl);
                    // A sheet number of zero or less counts as unassigned, so the polyline is not
                    // protected; for example, number 7 with lotNumber 5 returns true.
                    return parcelNumber > 0 && parcelNumber != lotNumber;
                }
            }
            // Text is checked only if its layer name or its content contains the marker string.
            if (entity is global::GalriNor.App.CAD.Entities.ScText txt && (entity.LayerName.Contains(global::Localization.StringTable.CachedString12867(), global::System.StringComparison.OrdinalIgnoreCase) || txt.Text.Contains(global::Localization.StringTable.CachedString12868(), global::System.StringComparison.OrdinalIgnoreCase)))
            {
                // Only the first token that parses as an integer decides: "12 A" with lotNumber 12
                // returns false, and text with no integer token is not protected.
                foreach (var token in txt.Text.Split(new[] { ' ', '\n', '\r', '\t' }, global::System.StringSplitOptions.RemoveEmptyEntries))
                    if (int.TryParse(token, global::System.Globalization.NumberStyles.Integer, global::System.Globalization.CultureInfo.InvariantCulture, out var number)) return number != lotNumber;
            }
            return false;
        }

        /// <summary>
        /// Places an entity relative to the cutter: Extended when it crosses the boundary or lies
        /// partly inside, Default when all sampled points are inside, Alternate when it lies
        /// outside. Any exception makes it Extended with a failure reason, so a faulty entity is
        /// never treated as outside.
        /// </summary>
        private static CutterPlacement ClassifyEntity(global::GalriNor.App.CAD.Entities.ScEntity entity, global::GalriNor.App.CAD.Entities.ScPolyline cutter, global::System.Collections.Generic.IReadOnlyList<LineSegment> boundarySegments, out string reason, ClassificationCounts stats)
        {
            try
            {
                // All three tests always run and each one bumps its own counter, so one entity can
                // raise several counters whatever the result.
                var intersects = CrossesSegments(entity, boundarySegments);
                if (intersects) stats.ByManualTest++;
                var boundingPass = BoundsOverlap(entity, cutter);
                if (boundingPass) stats.ByBoundingBox++;
                var sampling = SamplePointsInside(entity, cutter.Vertices);
                if (sampling.HasIntersection) stats.BySampling++;
                // The reason lists every test that found a crossing, joined with the separator,
                // for example both the segment reason and the sampling reason.
                if (intersects || sampling.HasIntersection)
                {
                    var parts = new global::System.Collections.Generic.List<string>();
                    if (intersects) parts.Add(global::Localization.StringTable.SegmentIntersectionReason());
                    if (sampling.HasIntersection) parts.Add(global::Localization.StringTable.CachedString12869());
                    reason = string.Join(global::Localization.StringTable.ReasonSeparator(), parts); return CutterPlacement.Extended;
                }
                if (sampling.AllPointsInside) { reason = global::Localization.StringTable.CachedString12870(); return CutterPlacement.Default; }
                // A failed bounding box test sends the entity to Alternate even though sampling
                // has not ruled the entity outside.
                if (!boundingPass || sampling.AllPointsOutside) { reason = global::Localization.StringTable.OutsideReason(); return CutterPlacement.Alternate; }
                if (IsWithinTolerance(entity, boundarySegments, 0.001)) { reason = global::Localization.StringTable.CachedString12871(); return CutterPlacement.Extended; }
                reason = global::Localization.StringTable.OutsideReason(); return CutterPlacement.Alternate;
            }
            catch { reason = global::Localization.StringTable.CachedString12872(); return CutterPlacement.Extended; }
        }

        /// <summary>
        /// Stops at the first crossing found; cost grows with entity segments times boundary
        /// segments.
        /// </summary>
        private static bool CrossesSegments(global::GalriNor.App.CAD.Entities.ScEntity entity, global::System.Collections.Generic.IReadOnlyList<LineSegment> boundarySegments)
        {
            foreach (var entitySegment in GetEntitySegments(entity)) foreach (var boundarySegment in boundarySegments) if (SegmentsIntersect(entitySegment, boundarySegment)) return true;
            return false;
        }

        /// <summary>
        /// Compares axis-aligned boxes around the entity's sample points and the cutter's vertices,
        /// each widened by 0.0001.
        /// </summary>
        private static bool BoundsOverlap(global::GalriNor.App.CAD.Entities.ScEntity entity, global::GalriNor.App.CAD.Entities.ScPolyline cutter)
        {
            var entityBounds = GetBoundingBox(GetSamplePoints(entity));
            var cutterBounds = GetBoundingBox(cutter.Vertices);
            // Touching boxes pass: an entity ending at X 9.99995 against a cutter starting at X 10
            // still overlaps, since 9.99995 is at least 9.9999; an invalid box always fails.
            return entityBounds.IsValid && cutterBounds.IsValid && entityBounds.MaxX >= cutterBounds.MinX - 0.0001 && entityBounds.MinX <= cutterBounds.MaxX + 0.0001 && entityBounds.MaxY >= cutterBounds.MinY - 0.0001 && entityBounds.MinY <= cutterBounds.MaxY + 0.0001;
        }

        /// <summary>
        /// Counts the sample points that pass IsVertex as inside and the rest as outside; the three
        /// returned flags never hold at the same time.
        /// </summary>
        private static SamplingResult SamplePointsInside(global::GalriNor.App.CAD.Entities.ScEntity entity, global::System.Collections.Generic.IReadOnlyList<global::GalriNor.App.CAD.Entities.ScPoint> cutterVertices)
        {
            var vertexFilter = new VertexListFilter { Vertices = cutterVertices };
            var samples = GetSamplePoints(entity);
            // An entity with no sample points is reported as entirely outside.
            if (samples.Count == 0) return new SamplingResult(false, false, true);
            var inside = global::System.Linq.Enumerable.Count(samples, new global::System.Func<global::GalriNor.App.CAD.Entities.ScPoint, bool>(vertexFilter.IsVertex));
            var outside = samples.Count - inside;
            // Mixed, all-inside and all-outside in that order; a non-empty sample always sets
            // exactly one of them.
            return new SamplingResult(inside > 0 && outside > 0, inside > 0 && outside == 0, inside == 0 && outside > 0);
        }

        /// <summary>
        /// True as soon as any sample point lies within the tolerance of any boundary segment.
        /// </summary>
        private static bool IsWithinTolerance(global::GalriNor.App.CAD.Entities.ScEntity entity, global::System.Collections.Generic.IReadOnlyList<LineSegment> boundarySegments, double tolerance)
        {
            foreach (var point in GetSamplePoints(entity)) foreach (var segment in boundarySegments) if (DistanceToSegment(point, segment.Start, segment.End) <= tolerance) return true;
            return false;
        }

        /// <summary>
        /// Segment indices that TryGetSegment rejects are skipped, so the list can be shorter than
        /// SegmentCount.
        /// </summary>
        private static global::System.Collections.Generic.IReadOnlyList<LineSegment> GetPolylineSegments(global::GalriNor.App.CAD.Entities.ScPolyline polyline)
        {
            var segments = new global::System.Collections.Generic.List<LineSegment>();
            for (var i = 0; i < polyline.SegmentCount; i++) if (polyline.TryGetSegment(i, out var start, out var end)) segments.Add(new LineSegment(start, end));
            return segments;
        }

        /// <summary>
        /// Approximates an entity by straight segments for crossing tests; types not listed, such
        /// as text, produce no segments and so can never cross.
        /// </summary>
        private static global::System.Collections.Generic.IReadOnlyList<LineSegment> GetEntitySegments(global::GalriNor.App.CAD.Entities.ScEntity entity)
        {
            var segments = new global::System.Collections.Generic.List<LineSegment>();
            switch (entity)
            {
                case global::GalriNor.App.CAD.Entities.ScLine l:
                    segments.Add(new LineSegment(l.Start, l.End)); break;
                case global::GalriNor.App.CAD.Entities.ScPolyline pl:
                    for (var segmentIndex = 0; segmentIndex < pl.SegmentCount; segmentIndex++)
                    {
                        // Each polyline segment is expanded into points, and consecutive points
                        // become chords, so curved segments are followed more closely than in
                        // GetPolylineSegments.
                        var expanded = pl.GetSegmentPoints(segmentIndex);
                        for (var pointIndex = 0; pointIndex < expanded.Count - 1; pointIndex++) segments.Add(new LineSegment(expanded[pointIndex], expanded[pointIndex + 1]));
                    }
                    break;
                case global::GalriNor.App.CAD.Entities.ScCircle ci:
                    // A full circle is approximated by 72 points joined as a closed loop.
                    AddClosedPolylineEdges(segments, CreateCirclePoints(ci.Center, ci.Radius, 72)); break;
                case global::GalriNor.App.CAD.Entities.ScArc a:
                    // An arc uses 36 points along its sweep, joined as an open chain.
                    AddPolylineEdges(segments, CreateArcPoints(a.Center, a.Radius, a.StartAngleDegrees, a.SweepAngleDegrees, 36)); break;
                case global::GalriNor.App.CAD.Entities.ScBlockReference br:
                    // Block references recurse through their flattened entities, so nested
                    // geometry adds its segments as well.
                    foreach (var blockEntity in br.GetFlattenedEntities()) segments.AddRange(GetEntitySegments(blockEntity));
                    break;
            }
            return segments;
        }

        /// <summary>
        /// Produces the points that the inside and outside tests and the tolerance test use; the
        /// number of points per entity type changes how a mixed result is reached.
        /// </summary>
        private static global::System.Collections.Generic.IReadOnlyList<global::GalriNor.App.CAD.Entities.ScPoint> GetSamplePoints(global::GalriNor.App.CAD.Entities.ScEntity entity)
        {
            var points = new global::System.Collections.Generic.List<global::GalriNor.App.CAD.Entities.ScPoint>();
            switch (entity)
            {
                case global::GalriNor.App.CAD.Entities.ScLine l:
                    // Twenty-one evenly spaced points from t = 0 to t = 1 in steps of 0.05, both
                    // endpoints included.
                    for (var sampleIndex = 0; sampleIndex <= 20; sampleIndex++) points.Add(InterpolatePoint(l.Start, l.End, sampleIndex / 20.0)); break;
                case global::GalriNor.App.CAD.Entities.ScPolyline pl:
                    // All vertices are added first, then nine interior points (t = 0.1 to 0.9) on
                    // every expanded sub-segment, so endpoints are never added twice by the
                    // interpolation.
                    points.AddRange(pl.Vertices);
                    for (var segmentIndex = 0; segmentIndex < pl.SegmentCount; segmentIndex++)
                    {
                        var expanded = pl.GetSegmentPoints(segmentIndex);
                        for (var pointIndex = 0; pointIndex < expanded.Count - 1; pointIndex++) for (var sampleIndex = 1; sampleIndex < 10; sampleIndex++) points.Add(InterpolatePoint(expanded[pointIndex], expanded[pointIndex + 1], sampleIndex / 10.0));
                    }
                    break;
                case global::GalriNor.App.CAD.Entities.ScCircle ci:
                    // The centre is sampled along with 24 rim points, so a circle around the
                    // cutter can count as mixed even when its whole rim is outside.
                    points.Add(ci.Center); points.AddRange(CreateCirclePoints(ci.Center, ci.Radius, 24)); break;
                case global::GalriNor.App.CAD.Entities.ScArc a:
                    points.Add(a.Center); points.AddRange(CreateArcPoints(a.Center, a.Radius, a.StartAngleDegrees, a.SweepAngleDegrees, 20)); break;
                case global::GalriNor.App.CAD.Entities.ScText tx:
                    // Text is judged by its insertion point alone.
                    points.Add(tx.InsertionPoint); break;
                case global::GalriNor.App.CAD.Entities.ScBlockReference br:
                    // The insertion point plus every sample point of the flattened contents.
                    points.Add(br.InsertionPoint);
                    foreach (var blockEntity in br.GetFlattenedEntities()) points.AddRange(GetSamplePoints(blockEntity));
                    break;
                default:
                    // Any other entity is sampled at the centre and four corners of its cached
                    // bounds, with z set to zero.
                    var bounds = entity.GetCachedBounds();
                    points.Add(new global::GalriNor.App.CAD.Entities.ScPoint(bounds.MidX, bounds.MidY, 0f));
                    points.Add(new global::GalriNor.App.CAD.Entities.ScPoint(bounds.Left, bounds.Top, 0f));
                    points.Add(new global::GalriNor.App.CAD.Entities.ScPoint(bounds.Right, bounds.Top, 0f));
                    points.Add(new global::GalriNor.App.CAD.Entities.ScPoint(bounds.Right, bounds.Bottom, 0f));
                    points.Add(new global::GalriNor.App.CAD.Entities.ScPoint(bounds.Left, bounds.Bottom, 0f));
                    break;
            }
            return points;
        }
    }
}
