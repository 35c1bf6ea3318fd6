/*
 * Helper members of the boundary cleanup: step methods on the nested cleanup state, plus small
 * predicate holders and point and segment generators. Each step method runs one cleanup operation
 * against the shared processingContext, and against sidecarData where it is passed. It then copies
 * chosen counts from the result into counterTarget and reports a message built from localized
 * string pieces and those counts. Each predicate class holds a public field that must be assigned
 * before its method is used as a delegate, for example with Any, and forwards to a geometry test.
 * The enumerators lazily turn a polyline, arc or circle into lines or sample points.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using Localization;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Survey;

namespace Boundary;

public sealed partial class BoundaryCleanup
{
    private sealed partial class CleanupState
    {
        /// <summary>
        /// Adds the text and circle counts with += rather than assigning them, so repeated calls
        /// build running totals in counterTarget, while the report shows only this call's counts.
        /// </summary>
        internal void RunTextHeightUpdate()
        {
            UpdateTextHeightExecutionResult updateTextHeightExecutionResult = owner.UpdateTextHeight(processingContext, sidecarData);
            counterTarget.UpdatedTextEntities += updateTextHeightExecutionResult.TextCount;
            counterTarget.UpdatedTraverseStationCircles += updateTextHeightExecutionResult.CircleCount;
            Report($"{StringTable.LookupString24050()}{updateTextHeightExecutionResult.TextCount}{StringTable.LookupString24051()}{updateTextHeightExecutionResult.CircleCount}{StringTable.aRH()}");
        }

        /// <summary>
        /// Uses the same += accumulation as RunTextHeightUpdate, so running both methods adds both
        /// results into the same two counters.
        /// </summary>
        internal void RunTextHeightUpdateVariant()
        {
            UpdateTextHeightExecutionResult updateTextHeightExecutionResult = owner.UpdateTextHeight(processingContext, sidecarData);
            counterTarget.UpdatedTextEntities += updateTextHeightExecutionResult.TextCount;
            counterTarget.UpdatedTraverseStationCircles += updateTextHeightExecutionResult.CircleCount;
            Report($"{StringTable.LookupString24050()}{updateTextHeightExecutionResult.TextCount}{StringTable.LookupString24051()}{updateTextHeightExecutionResult.CircleCount}{StringTable.aRH()}");
        }

        internal void ApplyWipeouts()
        {
            // Assigns the count, so a later call replaces the earlier value instead of adding to
            // it.
            counterTarget.WipeoutsCreated = ApplyPolylineWipeouts(processingContext);
            Report($"{StringTable.bKQ()}{counterTarget.WipeoutsCreated}{StringTable.cDv()}");
        }

        internal void ApplyAdjoiningParcelLines()
        {
            // The count returned by ScaleLineEndpoints is stored as is and overwrites any earlier
            // value.
            counterTarget.UpdatedAdjoiningParcelLines = ScaleLineEndpoints(processingContext, sidecarData);
            Report($"{counterTarget.UpdatedAdjoiningParcelLines}{StringTable.LookupString24044()}");
        }

        internal void ApplyCornerCleanup()
        {
            // CornerLabelsUpdated receives the result's CornerLabelsCreated count.
            CornerCleanupResult cornerCleanupResult = CleanupPolylineCorners(processingContext, sidecarData);
            counterTarget.CornerMonumentsCreated = cornerCleanupResult.CornerMonumentsCreated;
            counterTarget.CornerLabelsUpdated = cornerCleanupResult.CornerLabelsCreated;
            Report($"{StringTable.LookupString24045()}{cornerCleanupResult.CornerMonumentsCreated}{StringTable.LookupString24046()}{cornerCleanupResult.CornerLabelsCreated}{StringTable.aRH()}");
        }

        internal void ApplyAdjoiningGeneration()
        {
            // All three counts are assigned, so they reflect only the most recent generation run.
            AdjoiningGenerationResult adjoiningGenerationResult = GenerateAdjoiningOutputs(processingContext, sidecarData);
            counterTarget.CreatedAdjoiningParcelLines = adjoiningGenerationResult.AdjoiningLines;
            counterTarget.SheetMatchLinesCreated = adjoiningGenerationResult.SheetMatchLines;
            counterTarget.IntersectingSplitBdryDeleted = adjoiningGenerationResult.DeletedSplitBdry;
            Report($"{StringTable.LookupString24047()}{adjoiningGenerationResult.AdjoiningLines}{StringTable.LookupString24048()}{adjoiningGenerationResult.SheetMatchLines}{StringTable.LookupString24049()}{adjoiningGenerationResult.DeletedSplitBdry}{StringTable.aRH()}");
        }

        internal void ApplySplitBoundaryCleanup()
        {
            // Only the two deletion counts are stored, while ProcessedEntities and
            // AdjoiningParcelNoDeleted appear only in the report.
            SplitBoundaryCleanupResult splitBoundaryCleanupResult = RemoveSplitBoundaries(processingContext);
            counterTarget.SplitBoundaryDeletedEntities = splitBoundaryCleanupResult.DeletedEntities;
            counterTarget.SplitBdryOffsetEntitiesDeleted = splitBoundaryCleanupResult.SplitBdryOffsetEntitiesDeleted;
            Report($"{StringTable.LookupString24052()}{splitBoundaryCleanupResult.DeletedEntities}{StringTable.LookupString24053()}{splitBoundaryCleanupResult.ProcessedEntities}{StringTable.EXP()}{splitBoundaryCleanupResult.AdjoiningParcelNoDeleted}{StringTable.LookupString24055()}{splitBoundaryCleanupResult.SplitBdryOffsetEntitiesDeleted}{StringTable.aRH()}");
        }

        internal void ApplySectionGuideTrim()
        {
            // ProtectedBlocks and KeptEntities are reported but not stored in counterTarget.
            SectionGuideTrimResult sectionGuideTrimResult = TrimSectionGuides(processingContext);
            counterTarget.SectionGuideDeletedEntities = sectionGuideTrimResult.DeletedEntities;
            counterTarget.SectionGuideTrimmedEntities = sectionGuideTrimResult.TrimmedEntities;
            Report($"{StringTable.LookupString24056()}{sectionGuideTrimResult.ProtectedBlocks}{StringTable.CachedString12823()}{sectionGuideTrimResult.TrimmedEntities}{StringTable.CachedString12816()}{sectionGuideTrimResult.DeletedEntities}{StringTable.CachedString12817()}{sectionGuideTrimResult.KeptEntities}{StringTable.aRH()}");
        }

        internal void ApplyAdjoiningOverlayCleanup()
        {
            AdjoiningParcelLineOverlayCleanupResult adjoiningOverlayCleanupResult = CleanAdjoiningParcelOverlays(processingContext);
            // Stores the whole result object and reports its own Summary text instead of composing
            // a message here.
            counterTarget.AdjoiningOverlayCleanup = adjoiningOverlayCleanupResult;
            Report(adjoiningOverlayCleanupResult.Summary);
        }

        internal void ApplyClusterLabels()
        {
            // Passes the state's clusterLayerName, and OutsideSheetNoRemoved and TextHeight are
            // reported but not stored.
            ClusterLabelResult clusterLabelResult = AddClusterLabels(processingContext, clusterLayerName);
            counterTarget.ClusterLabelsAdded = clusterLabelResult.LabelsAdded;
            counterTarget.ClusterLabelsRemoved = clusterLabelResult.ExistingLabelsRemoved;
            Report($"{StringTable.LookupString24057()}{clusterLabelResult.ExistingLabelsRemoved}{StringTable.LookupString24058()}{clusterLabelResult.LabelsAdded}{StringTable.LookupString24059()}{clusterLabelResult.OutsideSheetNoRemoved}{StringTable.LookupString24060()}{clusterLabelResult.TextHeight.ToString()}");
        }

        internal void ApplyClusterLayerDelete()
        {
            ClusterLayerDeleteResult clusterLayerDeleteResult = DeleteClusterLayers(processingContext);
            counterTarget.ClusterEntitiesDeleted = clusterLayerDeleteResult.EntitiesDeleted;
            counterTarget.ClusterLayersDeleted = clusterLayerDeleteResult.LayersDeleted;
            Report($"{StringTable.LookupString24061()}{clusterLayerDeleteResult.EntitiesDeleted}{StringTable.LookupString24062()}{clusterLayerDeleteResult.LayersDeleted}");
        }
    }

    /// <summary>
    /// Both sets must be assigned before either predicate runs, and membership follows each set's
    /// own comparer.
    /// </summary>
    private sealed class LayerEntityFilter
    {
        public HashSet<string> layerNames;
        public HashSet<ScEntity> excludedEntities;

        internal bool IsInLayerSet(ScEntity entity)
        {
            return layerNames.Contains(entity.LayerName);
        }

        internal bool IsNotExcluded(ScEntity entity)
        {
            return !excludedEntities.Contains(entity);
        }
    }

    private sealed class PolylineFilter
    {
        public List<ScPolyline> polylines;

        /// <summary>
        /// Builds a fresh matcher for each candidate so the captured polyline is never shared
        /// between calls. The result is true as soon as any listed polyline intersects the
        /// candidate, and false for an empty list.
        /// </summary>
        internal bool HasOverlappingPolyline(ScPolyline candidate)
        {
            PolylineMatcher matcher = new PolylineMatcher();
            matcher.polyline = candidate;
            return polylines.Any(matcher.MatchesPolyline);
        }
    }

    private sealed class PolylineMatcher
    {
        public ScPolyline polyline;

        internal bool MatchesPolyline(ScPolyline other)
        {
            return PolylinesIntersect(polyline, other);
        }
    }

    private sealed class LayerFilter
    {
        public string layerName;

        internal bool HasLayerName(ScPolyline polyline)
        {
            // Ordinal case-insensitive match, so "Wall" equals "WALL". Equals is called on the
            // polyline's LayerName, so that value must be non-null, while a null layerName simply
            // gives false.
            return polyline.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class EntityExclusionFilter
    {
        public List<ScEntity> entities;

        internal bool IsEligibleEntity(ScEntity entity)
        {
            // An entity is eligible only if its layer is not a reserved one and it is not in the list.
            // The list lookup is linear in the list's size.
            return !IsReservedLayerName(entity.LayerName) && !entities.Contains(entity);
        }
    }

    private sealed class PointInPolylineFilter
    {
        public ScPoint point;

        internal bool ContainsPointInVertices(ScPolyline polyline)
        {
            return IsPointInPolygon(point, polyline.Vertices);
        }
    }

    private sealed class PolylineVertexMatcher
    {
        public ScPolyline polyline;

        internal bool MatchesVertexPoint(ScPoint point)
        {
            // Accepts a point that is inside the polygon or on an edge within the 0.001 tolerance
            // passed to IsPointOnPolygonEdge, so boundary points count even when the inside test
            // alone rejects them.
            return IsPointInPolygon(point, polyline.Vertices) || IsPointOnPolygonEdge(point, polyline.Vertices, 0.001);
        }
    }

    private sealed class LineEntityFilter
    {
        public CadDrawing source;

        /// <summary>
        /// Enumerable.Contains scans the whole entity collection using default equality, so each
        /// call costs time in proportion to the drawing's entity count.
        /// </summary>
        internal bool ContainsLine(ScLine line)
        {
            return source.Entities.Contains<ScEntity>(line);
        }

        internal bool IsLinkedLine(ScLine line)
        {
            // Performs the same linear membership scan as ContainsLine.
            return source.Entities.Contains<ScEntity>(line);
        }
    }

    private sealed class LineCandidate
    {
        public ScLine line;

        internal bool IntersectsPolyline(ScPolyline polyline)
        {
            // All three predicates call IsLineOnPolyline with the same arguments and return
            // identical results.
            return IsLineOnPolyline(line, polyline);
        }

        internal bool TouchesPolyline(ScPolyline polyline)
        {
            return IsLineOnPolyline(line, polyline);
        }

        internal bool OverlapsPolyline(ScPolyline polyline)
        {
            return IsLineOnPolyline(line, polyline);
        }
    }

    private sealed class LayerSetFilter
    {
        public HashSet<string> layerNames;

        internal bool IsInLayerNames(ScEntity entity)
        {
            return layerNames.Contains(entity.LayerName);
        }
    }

    private sealed class TextNearPolyline
    {
        public ScPolyline polyline;

        internal bool IsTextOutsidePolyline(ScText text)
        {
            // True only for text on the one layer named by the string table, compared
            // case-insensitively, whose insertion point is not inside the polyline. Text on any
            // other layer always gives false.
            return text.LayerName.Equals(StringTable.CgM(), StringComparison.OrdinalIgnoreCase) && !IsPointInPolygon(text.InsertionPoint, polyline.Vertices);
        }
    }

    private sealed class EntityPolylineCheck
    {
        public ScEntity entity;
        public IReadOnlyList<ScPolyline> polylines;

        /// <summary>
        /// The two predicates read different fields, so only the field a given predicate uses needs
        /// to be assigned.
        /// </summary>
        internal bool MatchesEntity(ScPolyline polyline)
        {
            return DoSegmentsIntersect(entity, polyline);
        }

        internal bool IsOutsidePolylines(ScPoint point)
        {
            return !IsPointInPolygon(point, polylines);
        }
    }

    private sealed class PointPolylineCheck
    {
        public ScPoint point;

        /// <summary>
        /// Uses the same inside-or-on-edge test and 0.001 tolerance as PolylineVertexMatcher, but
        /// the point is fixed and each polyline varies.
        /// </summary>
        internal bool HasVertexNear(ScPolyline polyline)
        {
            return IsPointInPolygon(point, polyline.Vertices) || IsPointOnPolygonEdge(point, polyline.Vertices, 0.001);
        }
    }

    private sealed class PointProximityFilter
    {
        public ScPolyline polyline;

        internal bool HasPointNear(ScPoint point)
        {
            // Uses the same combined test with the polyline fixed and each point varying.
            return IsPointInPolygon(point, polyline.Vertices) || IsPointOnPolygonEdge(point, polyline.Vertices, 0.001);
        }
    }

    private sealed class PolylineSegmentEnumerator : IEnumerable<ScLine>
    {
        public ScPolyline SourcePolyline;

        public IEnumerator<ScLine> GetEnumerator()
        {
            // An iterator body runs on the first MoveNext, so SourcePolyline is read when
            // enumeration starts, not when the object is built, and each enumeration creates new
            // ScLine objects.
            ScPolyline polyline = SourcePolyline;
            for (int index = 0; index < polyline.SegmentCount; index++)
            {
                // Skips curved segments and any index TryGetSegment rejects, so fewer lines than
                // SegmentCount may come out, and a polyline with no straight segments yields
                // nothing.
                if (!IsSegmentStraight(polyline, index) || !polyline.TryGetSegment(index, out ScPoint start, out ScPoint end))
                {
                    continue;
                }

                // Copies layer, color, line type, weight, type scale and XData so each line
                // carries its source polyline's properties.
                ScLine segment = new ScLine(start, end, polyline.LayerName, polyline.ColorName, polyline.LineTypeName, polyline.LineWeight);
                segment.SetLineTypeScale(polyline.LineTypeScale);
                segment.SetXData(polyline.XData);
                yield return segment;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    private sealed class ArcPointEnumerator : IEnumerable<ScPoint>
    {
        public ScArc Arc;
        public int PointCount;

        public IEnumerator<ScPoint> GetEnumerator()
        {
            ScArc arc = Arc;
            int pointCount = PointCount;
            // The inclusive bound yields PointCount + 1 points and covers both ends of the arc.
            // For example, start 0°, sweep 90° and PointCount 2 give 0°, 45° and 90°. PointCount
            // must be positive, because zero makes the single angle 0/0 and the point's
            // coordinates NaN.
            for (int index = 0; index <= pointCount; index++)
            {
                // The angle stays in degrees until the final π/180 factor, and a negative sweep
                // walks the angles downward. Every point lies at Z = 0.
                double angle = (arc.StartAngleDegrees + (double)(arc.SweepAngleDegrees * index) / (double)pointCount) * Math.PI / 180d;
                yield return new ScPoint(arc.Center.PreciseX + arc.Radius * Math.Cos(angle), arc.Center.PreciseY + arc.Radius * Math.Sin(angle), 0d);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    private sealed class CirclePointEnumerator : IEnumerable<ScPoint>
    {
        public int PointCount;
        public ScPoint Center;
        public double Radius;

        public IEnumerator<ScPoint> GetEnumerator()
        {
            ScPoint center = Center;
            double radius = Radius;
            int pointCount = PointCount;
            // The exclusive bound yields exactly PointCount points with no repeated closing point,
            // and zero or a negative count yields none. For example, PointCount 4 around (cx, cy)
            // gives (cx+r, cy), (cx, cy+r), (cx−r, cy) and (cx, cy−r), up to rounding.
            for (int index = 0; index < pointCount; index++)
            {
                double angle = 2d * Math.PI * index / pointCount;
                yield return new ScPoint(center.PreciseX + radius * Math.Cos(angle), center.PreciseY + radius * Math.Sin(angle), 0d);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    private enum PolygonClipResult
    {
        Default = 0,
        Alternate = 1,
        Extended = 2,
    }

    private enum EntityPlacement
    {
        Off = 0,
        Partial = 1,
        Full = 2,
    }
}
