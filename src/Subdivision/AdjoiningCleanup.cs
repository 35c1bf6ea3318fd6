/*
 * Gathers section guide polylines whose extended data carries a positive sheet number and moves
 * each guide onto the center of its sheet's polylines. For each sheet it then queues the entities
 * the guide classifies as kept, runs the two cleanup passes, and writes the resulting counters
 * back into the sidecar value set. Separately, it offsets closed polylines on numbered layers onto
 * derived layers, and clones labelled source entities that adjoin a target drawing's section
 * boundary into that target. Every step reports progress through a caller-supplied log delegate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Boundary;
using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Project;
using GalriNor.App.Services.Survey;
using TiePoints;

namespace Subdivision
{
    public sealed partial class AdjoiningCleanup
    {
        private const string SectionGuideKey = "SectionGuide";
        private const string CustomDataKey = "SeltaNoCustomData";
        /// <summary>
        /// Distance threshold in drawing units used by AlignSectionSheets: a guide whose offset
        /// from its sheet center is at most this value is left where it is.
        /// </summary>
        private const double LineTolerance = 0.000001d;
        private const double DegenerateDisplacementToleranceMeters = 0.0001d;

        private readonly ScalcProjectService _projectService;
        private readonly PlotScaleCalculator plotScaleCalculator;
        private readonly TitleBlockInserter sheetWriter;
        private readonly SurveyPlanUpdater planUpdater;
        private readonly BoundaryCleanup cleanupService;

        /// <summary>
        /// Every dependency is optional, and a null argument is replaced by a fresh default
        /// instance. The default title block inserter and survey plan updater are each built with
        /// all five constructor arguments null.
        /// </summary>
        public AdjoiningCleanup(
            ScalcProjectService? projectService = null,
            PlotScaleCalculator? scaleCalculator = null,
            TitleBlockInserter? titleBlockInserter = null,
            SurveyPlanUpdater? surveyPlanUpdater = null,
            BoundaryCleanup? boundaryCleanup = null)
        {
            _projectService = projectService ?? new ScalcProjectService();
            plotScaleCalculator = scaleCalculator ?? new PlotScaleCalculator();
            sheetWriter = titleBlockInserter ?? new TitleBlockInserter(null, null, null, null, null);
            planUpdater = surveyPlanUpdater ?? new SurveyPlanUpdater(null, null, null, null, null);
            cleanupService = boundaryCleanup ?? new BoundaryCleanup();
        }

        /// <summary>
        /// Returns one SheetBoundary per polyline on the guide layer, with the layer name compared
        /// case-insensitively. Polylines whose extended data yields no positive sheet number are
        /// dropped. OrderBy is stable, so two guides with the same number keep their drawing order.
        /// </summary>
        private List<SheetBoundary> CollectSectionGuides(CadDrawing drawing, Action<string> log)
        {
            var result = new List<SheetBoundary>();

            log(StringTable.CachedString12729());

            foreach (var polyline in drawing.Entities.OfType<ScPolyline>())
            {
                if (!polyline.LayerName.Equals(StringTable.Cge(), StringComparison.OrdinalIgnoreCase))
                    continue;

                var sheetNumber = ReadSheetNumberFromXData(polyline);

                // Zero or negative means the extended data holds no usable sheet number, so the
                // polyline is not treated as a guide.
                if (sheetNumber <= 0)
                    continue;

                result.Add(new SheetBoundary(sheetNumber, polyline));

                log($"{StringTable.CSV()}{sheetNumber}");
            }

            return result
                .OrderBy(x => x.SheetNumber)
                .ToList();
        }

        /// <summary>
        /// For each sheet, gathers every vertex of the polylines on the layer built from the prefix
        /// plus the sheet number. The guide is then translated by the sheet's bounds center minus
        /// the guide's vertex average. Example: a bounds center of (105, 210) and a guide average
        /// of (100, 200) give dx = 5 and dy = 10, a distance of about 11.18, so the guide moves by
        /// (5, 10). Because the guide side is a plain vertex average, a repeated closing vertex
        /// pulls that center toward itself.
        /// </summary>
        private void AlignSectionSheets(CadDrawing drawing, IReadOnlyList<SheetBoundary> sheets, Action<string> log)
        {
            log(StringTable.CachedString12731());

            foreach (var sheet in sheets)
            {
                log($"{StringTable.CachedString12732()}{sheet.SheetNumber}{StringTable.IR()}");

                var layerFilter = new LayerNameFilter();
                layerFilter.LayerName = $"{StringTable.bqQ()}{sheet.SheetNumber}";

                var sheetPoints = drawing.Entities
                    .OfType<ScPolyline>()
                    .Where(layerFilter.MatchesLayer)
                    .SelectMany(p => p.Vertices)
                    .ToList();

                // A sheet layer with no polyline vertices gives nothing to align to, so its guide
                // keeps its current position.
                if (sheetPoints.Count == 0)
                {
                    log($"{StringTable.CachedString12733()}{layerFilter.LayerName}{StringTable.CachedString12734()}{sheet.SheetNumber}{StringTable.aRH()}");
                    continue;
                }

                var sheetCenter = GetBoundsCenter(sheetPoints);
                var guideCenter = GetAveragePoint(sheet.SectionGuide.Vertices);
                var dx = sheetCenter.PreciseX - guideCenter.PreciseX;
                var dy = sheetCenter.PreciseY - guideCenter.PreciseY;

                log($"{StringTable.CachedString12735()}{sheet.SheetNumber}{StringTable.CachedString12736()}{sheetCenter.PreciseX.ToString()}{StringTable.iR()}{sheetCenter.PreciseY.ToString()}{StringTable.Bbb()}");
                log($"{StringTable.CachedString12737()}{guideCenter.PreciseX.ToString()}{StringTable.iR()}{guideCenter.PreciseY.ToString()}{StringTable.Bbb()}");
                log($"{StringTable.CachedString12738()}{dx.ToString()}{StringTable.iR()}{dy.ToString()}{StringTable.Bbb()}");

                // Compares the Euclidean length of the shift, not each axis separately.
                if (Math.Sqrt(dx * dx + dy * dy) <= LineTolerance)
                {
                    log($"{StringTable.CachedString12739()}{sheet.SheetNumber}{StringTable.CachedString12740()}");
                }
                else
                {
                    ((ScEntity)sheet.SectionGuide).Translate(dx, dy);
                    log($"{StringTable.CachedString12741()}{sheet.SheetNumber}{StringTable.CachedString12742()}");
                }
            }
        }

        /// <summary>
        /// Builds the guide's segments once and visits every entity in the drawing. Protected
        /// entities are counted as excluded, Alternate placements are dropped, and everything else
        /// is appended to ObjectsToExport. Default counts as completely inside, and any other kept
        /// mode counts as intersecting.
        /// </summary>
        private void ExportSheetEntities(CadDrawing drawing, SheetBoundary sheet, Action<string> log)
        {
            log($"{StringTable.CachedString12743()}{sheet.SheetNumber}{StringTable.bqp()}");

            var segments = GetPolylineSegments(sheet.SectionGuide);

            log($"{StringTable.CachedString12744()}{segments.Count}{StringTable.CachedString12745()}");

            var counts = new ClassificationCounts();

            foreach (ScEntity entity in drawing.Entities)
            {
                counts.TotalProcessed++;

                if (IsProtectedEntity(entity, sheet.SheetNumber))
                {
                    counts.Excluded++;
                    continue;
                }

                // ByManualTest, ByBoundingBox and BySampling are never set in this method. Their
                // only source is the counts instance handed to ClassifyEntity.
                var mode = ClassifyEntity(entity, sheet.SectionGuide, segments, out var reason, counts);

                if (mode == CutterPlacement.Alternate)
                {
                    continue;
                }

                // ObjectsToExport is never cleared here, so running the method twice for one sheet
                // appends its entities twice.
                sheet.ObjectsToExport.Add(entity);

                if (mode == CutterPlacement.Default)
                {
                    counts.CompletelyInside++;
                }
                else
                {
                    counts.Intersecting++;
                }

                // Per-entity log lines are written only for these four geometry types. Other kept
                // entities are counted but not logged.
                if (entity is ScLine || entity is ScPolyline || entity is ScArc || entity is ScCircle)
                {
                    log($"{StringTable.CachedString12746()}{entity.GetType().Name}{StringTable.brj()}{entity.LayerName}{StringTable.CachedString12747()}{reason}");
                }
            }

            log($"{StringTable.CachedString12748()}{sheet.SheetNumber}{StringTable.bqp()}");
            log($"{StringTable.CachedString12749()}{counts.TotalProcessed}");
            log($"{StringTable.CachedString12750()}{sheet.ObjectsToExport.Count}");
            log($"{StringTable.CachedString12751()}{counts.CompletelyInside}");
            log($"{StringTable.CachedString12752()}{counts.Intersecting}");
            log(StringTable.CachedString12753());
            log($"{StringTable.CachedString12754()}{counts.ByManualTest}");
            log($"{StringTable.CachedString12755()}{counts.ByBoundingBox}");
            log($"{StringTable.CachedString12756()}{counts.BySampling}");
            log($"{StringTable.CachedString12757()}{counts.Excluded}");
        }

        /// <summary>
        /// First runs CleanupMultipleSheets and then FinalizeSectionSheet on the drawing, each
        /// reporting through a TextLinePrinter wired to the log. It then reads the survey value set
        /// from the sidecar, overwrites the sheet properties, fixed entries and counter entries,
        /// and stores the set back.
        /// </summary>
        private void WriteSheetOutputs(
            CadDrawing drawing,
            CadNodSidecarData sidecarData,
            string sheetPath,
            SheetBoundary sheet,
            int sheetCount,
            Action<string> log)
        {
            var printer = new TextLinePrinter();
            // The printer forwards through this delegate. Its WriteTrimmedLine and
            // WriteTrimmedLineAlt methods are what the two cleanup calls receive as callbacks.
            printer.ahea = log;

            log($"{StringTable.CachedString12758()}{sheet.SheetNumber}{StringTable.CachedString12759()}");

            var cleanupResult = cleanupService.CleanupMultipleSheets(drawing, sidecarData, sheetPath, true, printer.WriteTrimmedLine);

            log($"{StringTable.CachedString12760()}{sheet.SheetNumber}{StringTable.bIz()}"
                + $"{StringTable.CachedString12761()}{cleanupResult.Counters.UpdatedAdjoiningParcelLines}{StringTable.iR()}"
                + $"{StringTable.CachedString12762()}{cleanupResult.Counters.CreatedAdjoiningParcelLines}{StringTable.iR()}"
                + $"{StringTable.CachedString12763()}{cleanupResult.Counters.SectionGuideTrimmedEntities}{StringTable.iR()}"
                + $"{StringTable.CachedString12764()}{cleanupResult.Counters.SectionGuideDeletedEntities}{StringTable.iR()}"
                + $"{StringTable.CachedString12765()}{cleanupResult.Counters.ClusterLabelsAdded}{StringTable.iR()}"
                + $"{StringTable.CachedString12766()}{cleanupResult.Counters.ClusterLayersDeleted}{StringTable.aRH()}");

            var finalizeResult = cleanupService.FinalizeSectionSheet(drawing, printer.WriteTrimmedLineAlt);

            log($"{StringTable.CachedString12767()}{sheet.SheetNumber}{StringTable.bIz()}"
                + $"{StringTable.CachedString12768()}{finalizeResult.ErasedEntityCount}{StringTable.iR()}"
                + $"{StringTable.CachedString12769()}{finalizeResult.LayerDeleted}{StringTable.aRH()}");

            // Starting from the stored values means that entries not overwritten below go back
            // into the sidecar unchanged.
            var values = SidecarStore.CollectSurveyValues(sidecarData, StringTable.ayc());
            FillSheetProperties(values, sheet, sheetCount);

            values[StringTable.CachedString12770()] = StringTable.Cgu();
            values[StringTable.CachedString12771()] = StringTable.CachedString12772();
            values[StringTable.CachedString12773()] = StringTable.CachedString12774();
            // Counters are formatted with the invariant culture, so the stored text does not
            // depend on the thread's current culture.
            values[StringTable.CachedString12775()] = cleanupResult.Counters.UpdatedAdjoiningParcelLines.ToString(CultureInfo.InvariantCulture);
            values[StringTable.CachedString12776()] = cleanupResult.Counters.CreatedAdjoiningParcelLines.ToString(CultureInfo.InvariantCulture);
            values[StringTable.Css()] = cleanupResult.Counters.ClusterLabelsAdded.ToString(CultureInfo.InvariantCulture);
            values[StringTable.CachedString12778()] = cleanupResult.Counters.ClusterLayersDeleted.ToString(CultureInfo.InvariantCulture);
            values[StringTable.CachedString12779()] = finalizeResult.ErasedEntityCount.ToString(CultureInfo.InvariantCulture);
            values[StringTable.CachedString12780()] = finalizeResult.LayerDeleted.ToString(CultureInfo.InvariantCulture);

            SidecarStore.StoreValueSet(sidecarData, StringTable.ayc(), values, true);
        }

        /// <summary>
        /// Computes the offset distance once from the sidecar and returns how many offset polylines
        /// were added. A polyline is skipped silently when its layer name does not parse to a
        /// number. It is skipped with a log line when no offset polyline could be built.
        /// </summary>
        private static int ConvertPolylineLayers(CadDrawing drawing, CadNodSidecarData sidecarData, int sheetNumber, Action<string> log)
        {
            var offsetDistance = ComputeOffsetDistance(sidecarData);

            // ToList snapshots the matches before the loop adds entities. Otherwise the offset
            // copies would be added to drawing.Entities while the lazy query was still enumerating
            // it.
            var polylines = drawing.Entities
                .OfType<ScPolyline>()
                .Where(LambdaCache.Instance.IsClosedOnNumberedLayer)
                .ToList();

            if (polylines.Count == 0)
            {
                log($"{StringTable.CachedString12781()}{sheetNumber}{StringTable.CachedString12782()}");
                return 0;
            }

            var converted = 0;

            foreach (var polyline in polylines)
            {
                if (!TryParsePrefixedNumber(polyline.LayerName, out var number))
                {
                    continue;
                }

                var layerName = $"{StringTable.bqQ()}{number}{StringTable.auy()}";
                var offsetPolyline = BuildOffsetPolyline(polyline, offsetDistance, layerName);

                if (offsetPolyline == null)
                {
                    log($"{StringTable.Csv()}{number}{StringTable.CachedString12784()}");
                    continue;
                }

                // The derived layer is registered before the entity that uses it is added.
                drawing.Layers.ImportLayer(new CadLayer(layerName, StringTable.bHV(), StringTable.bHv(), -1f));
                drawing.AddEntityInternal(offsetPolyline);
                converted++;
            }

            log($"{StringTable.CachedString12785()}{converted}{StringTable.CachedString12786()}{sheetNumber}{StringTable.CachedString12787()}{offsetDistance.ToString(CultureInfo.InvariantCulture)}{StringTable.aRH()}");

            return converted;
        }

        /// <summary>
        /// Takes the first closed polyline on the named layer in the target as the section boundary
        /// and returns all zeros if there is none. A labelled source entity counts as adjoining
        /// when it is classified Default or Extended, lies within 10 units of a boundary segment,
        /// or touches a linked target entity. For each adjoining label not already present as a
        /// target lot, the matching section-labelled source entities are either counted as existing
        /// or queued for copying.
        /// </summary>
        private static CompleteAdjoiningBoundaryResult CompleteAdjoiningBoundary(CadDrawing source, CadDrawing target, int sheetNumber, Action<string> log)
        {
            var sectionBoundary = target.Entities
                .OfType<ScPolyline>()
                .FirstOrDefault(LambdaCache.Instance.IsClosedOnNamedLayer);

            if (sectionBoundary == null)
            {
                log($"{StringTable.CachedString12788()}{sheetNumber}{StringTable.CachedString12789()}");
                return new CompleteAdjoiningBoundaryResult(0, 0, 0, 0);
            }

            var lotPolylines = target.Entities
                .OfType<ScPolyline>()
                .Where(LambdaCache.Instance.IsClosedOnNumberedLayerAlt)
                .ToList();

            var segments = GetPolylineSegments(sectionBoundary);
            // A label is recorded only after it passes every test. If one entity with a label is
            // rejected or skipped, a later entity with the same label is still evaluated and can
            // be counted again.
            var processedLabels = new HashSet<string>();
            var lotsCompleted = 0;
            var segmentsAdded = 0;
            var existingSegments = 0;
            var lotsSkipped = 0;
            var entitiesToCopy = new List<ScEntity>();

            foreach (var entity in source.Entities.Where(HasSectionNumber))
            {
                var entityFilter = new EntityMatchFilter();
                entityFilter.Entity = entity;

                var label = GetXDataText(entity);

                if (string.IsNullOrEmpty(label) || processedLabels.Contains(label))
                {
                    continue;
                }

                // The placement reason and a throwaway counts object are discarded; only the mode
                // matters here.
                var mode = ClassifyEntity(entity, sectionBoundary, segments, out _, new ClassificationCounts());
                var isAdjoining = mode == CutterPlacement.Default || mode == CutterPlacement.Extended;

                if (!isAdjoining && IsWithinTolerance(entity, segments, 10d))
                {
                    isAdjoining = true;
                }

                if (!isAdjoining && TouchesLinkedEntity(entity, target))
                {
                    isAdjoining = true;
                }

                if (!isAdjoining)
                {
                    continue;
                }

                // A target lot polyline that matches the entity means the lot is already present,
                // so the entity adds to lotsSkipped. Its label stays unrecorded.
                if (lotPolylines.Any(entityFilter.MatchesEntity))
                {
                    lotsSkipped++;
                    continue;
                }

                processedLabels.Add(label);

                var labelledEntities = FindEntitiesByLabel(source, label);

                if (labelledEntities.Count == 0)
                {
                    continue;
                }

                // This counts a lot once it has any labelled entity, even if every candidate later
                // turns out to exist already or lacks a section label.
                lotsCompleted++;

                foreach (var candidate in labelledEntities)
                {
                    if (!HasSectionLabel(candidate))
                    {
                        continue;
                    }

                    if (HasCoincidentLabel(target, candidate))
                    {
                        existingSegments++;
                    }
                    else
                    {
                        entitiesToCopy.Add(candidate);
                        segmentsAdded++;
                    }
                }
            }

            // Copying is deferred until the scan ends, so the coincidence and linked-entity checks
            // above run against the target's original entities only. Each clone has its identity
            // reset and its layer imported with the clone's own color, line type and weight before
            // it is added.
            foreach (var entity in entitiesToCopy)
            {
                var copy = entity.Clone();
                copy.ResetIdentity();
                target.Layers.ImportLayer(new CadLayer(copy.LayerName, copy.ColorName, copy.LineTypeName, copy.LineWeight));
                target.AddEntityInternal(copy);
            }

            log($"{StringTable.CachedString12790()}{sheetNumber}{StringTable.bIz()}"
                + $"{StringTable.CachedString12791()}{lotsCompleted}{StringTable.CachedString12792()}{segmentsAdded}"
                + $"{StringTable.CachedString12793()}{existingSegments}{StringTable.CachedString12794()}{lotsSkipped}{StringTable.aRH()}");

            return new CompleteAdjoiningBoundaryResult(lotsCompleted, segmentsAdded, existingSegments, lotsSkipped);
        }
    }
}
