/*
 * Runs cleanup passes over a CAD drawing, driven by values read from a sidecar data object.
 * CleanupMultipleSheets fills a CleanupState with the document, sidecar, owner, message callback,
 * message list and stats object. It then runs named steps in a fixed order, choosing one of two
 * branches by applyInitialProjectScale. FinalizeSectionSheet separately strips text from the
 * TBL-ATT layer and tries to delete that layer. The static helpers add wipeouts, circle outlines
 * and numbered or parcel labels straight into the document's entity list, so the order of their
 * calls affects entity order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using CadUndoCommands;
using Geometry;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace Boundary;

public sealed partial class BoundaryCleanup
{
    /// <summary>
    /// Layer holding adjoining parcel outlines. The corner cleanup skips it, and the parcel number
    /// labels are read from polylines on it.
    /// </summary>
    internal const string ParcelLineAdjoin = "AdjoiningParcelLine";
    private const string AdjoiningParcelNoLayer = "AdjoiningParcelNo";
    private const string SheetMatchLineLayer = "SheetMatchLine";
    private const double VertexBreakGapFeet = 0.1d;
    /// <summary>
    /// Used as the minimum length a match line must have before its direction can be normalised;
    /// shorter lines are left alone.
    /// </summary>
    private const double HeavyLineGapTolerance = 0.001d;
    private const double CoordinateTolerance = 0.001d;
    private const double FineTolerance = 0.0001d;
    private const double StandardTextWidth = 0.02d;
    private const double MinimumTextWidth = 0.001d;
    private const double MinimumCornerScale = 0.01d;
    private const double WipeoutGapFactor = 0.03d;
    private const double ConnectionClearanceFactor = 0.03d;
    private const double DefaultTextHeightFactor = 0.2d;
    private const double TinyTolerance = 0.000001d;

    /// <summary>
    /// Every step runs through RunStep, so a step that throws is reported and the remaining steps
    /// still run. One undo snapshot is pushed before any step, so undo reverts the whole cleanup
    /// together.
    /// </summary>
    public MultipleSheetCleanupResult CleanupMultipleSheets(CadDrawing document, CadNodSidecarData sidecar, string? drawingPath = null, bool applyInitialProjectScale = false, Action<string>? writeMessage = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(sidecar);

        var state = new CleanupState();
        state.messageCallback = writeMessage;
        state.processingContext = document;
        state.sidecarData = sidecar;
        state.owner = this;
        state.clusterLayerName = drawingPath;
        state.pendingMessages = new List<string>();
        // The snapshot must be taken before the first step changes entities; taking it later would
        // let undo miss those earlier changes.
        document.PushUndo(new EntitiesUndoAction("Multiple sheet cleanup", document.Entities, document.BlockDefinitions));
        state.Report(applyInitialProjectScale ? "Initial project scale build started." : "Multiple sheet cleanup started.");
        state.counterTarget = new MultipleSheetCleanupStats();

        // Both branches start with these two steps, so style defaults and attribute lists are
        // settled before any label or height work.
        RunStep(state.Report, "Text style normalization", state.ApplyTextStyleResults);
        RunStep(state.Report, "Attribute text synchronization", state.ApplyAttributeSyncResults);

        // The initial branch runs text height normalization last, after its geometry steps; the
        // other branch runs its text height variant first.
        if (applyInitialProjectScale)
        {
            RunStep(state.Report, "Initial adjoining polyline wipeout", state.ApplyWipeoutResults);
            RunStep(state.Report, "Initial match line extent extension", state.ApplyAdjoiningResults);
            RunStep(state.Report, "Initial connection wipeout and clearance", state.ApplyCornerResults);
            RunStep(state.Report, "Initial adjoining parcel number generation", state.ApplyAdjoiningGenerationResults);
            RunStep(state.Report, "Initial text height and style normalization", state.RunTextHeightUpdate);
        }
        else
        {
            RunStep(state.Report, "Text height and style normalization", state.RunTextHeightUpdateVariant);
            RunStep(state.Report, "Adjoining polyline wipeout", state.ApplyWipeouts);
            RunStep(state.Report, "Match line extent extension", state.ApplyAdjoiningParcelLines);
            RunStep(state.Report, "Connection wipeout and clearance", state.ApplyCornerCleanup);
            RunStep(state.Report, "Adjoining parcel number generation", state.ApplyAdjoiningGeneration);
        }

        // These three steps run after either branch, so they see the wipeouts, lines and labels
        // the branch produced.
        RunStep(state.Report, "Split boundary cleanup", state.ApplySplitBoundaryCleanup);
        RunStep(state.Report, "Section guide trim", state.ApplySectionGuideTrim);
        RunStep(state.Report, "Adjoining heavy line cleanup", state.ApplyAdjoiningOverlayCleanup);

        // Cluster labels are generated and the cluster layer cleaned up only when building the
        // initial project scale.
        if (applyInitialProjectScale)
        {
            RunStep(state.Report, "Cluster label generation", state.ApplyClusterLabels);
            RunStep(state.Report, "Cluster layer cleanup", state.ApplyClusterLayerDelete);
        }

        // Leaves every entity in the drawing selected once the cleanup finishes.
        document.Selection.SetSelectionRange(document.Entities, document.Entities);
        document.MarkDirty();

        // Stats are written back into the sidecar before the completion message, using the same
        // flag that chose the branch.
        WriteStats(state.sidecarData, state.counterTarget, applyInitialProjectScale);
        state.Report("Multiple sheet cleanup completed.");

        return new MultipleSheetCleanupResult(state.counterTarget, state.pendingMessages);
    }

    /// <summary>
    /// Returns early without pushing an undo snapshot when TBL-ATT does not exist; the layer name
    /// is matched case-insensitively here and below.
    /// </summary>
    public FinalizeSectionSheetResult FinalizeSectionSheet(CadDrawing document, Action<string>? writeMessage = null)
    {
        ArgumentNullException.ThrowIfNull(document);

        if (document.Layers.Find("TBL-ATT") == null)
        {
            writeMessage?.Invoke("Section finalization: TBL-ATT layer not found.");
            return new FinalizeSectionSheetResult(
                ErasedEntityCount: 0,
                LayerDeleted: false,
                Warning: "TBL-ATT layer not found.");
        }

        document.PushUndo(new EntitiesUndoAction("Finalize section sheet", document.Entities, document.BlockDefinitions));

        // Only plain text and multiline text are removed. Other entities on TBL-ATT stay and may
        // stop the layer deletion below.
        var textAttributes = document.Entities
            .Where(entity =>
                entity.LayerName.Equals("TBL-ATT", StringComparison.OrdinalIgnoreCase) &&
                (entity is ScDText or ScMText))
            .ToList();

        // The entities were copied into a list first, so removing them does not change the
        // collection being iterated.
        foreach (var textAttribute in textAttributes)
        {
            document.RemoveEntity(textAttribute);
        }

        // Moves the current layer to "0" before the delete, so the layer being deleted is not the
        // current one.
        if (document.CurrentLayerName.Equals("TBL-ATT", StringComparison.OrdinalIgnoreCase))
        {
            document.SetCurrentLayer("0");
        }

        var deleted = document.Layers.Delete("TBL-ATT");
        document.MarkDirty();

        writeMessage?.Invoke($"Section finalization: moved text from TBL-ATT. Moved: {textAttributes.Count}");
        writeMessage?.Invoke($"Section finalization: delete TBL-ATT result: {deleted}");

        // The warning is empty when the delete succeeds. The returned count is the number of
        // removed text entities, whatever the delete result.
        var warning = deleted
            ? string.Empty
            : "TBL-ATT may still be referenced by non-text or non-standard objects, or it is protected.";

        if (!string.IsNullOrWhiteSpace(warning))
        {
            writeMessage?.Invoke("Section finalization warning: " + warning);
        }

        return new FinalizeSectionSheetResult(textAttributes.Count, deleted, warning);
    }

    /// <summary>
    /// Reports the step name before running it. Any exception is reduced to a "Step warning"
    /// message and swallowed. Changes the step made before throwing stay in the document.
    /// </summary>
    private static void RunStep(Action<string> report, string name, Action action)
    {
        try
        {
            report(name);
            action();
        }
        catch (Exception ex)
        {
            report("Step warning: " + ex.Message);
        }
    }

    /// <summary>
    /// Gets or creates the "Standard" style and resets it to Arial Regular with width factor 1 and
    /// no oblique. A zero style height lets each text carry its own height. Always returns 1, the
    /// number of styles touched.
    /// </summary>
    private static int ApplyTextStyleDefaults(CadDrawing document)
    {
        var style = document.TextStyles.Find("Standard") ?? document.TextStyles.GetModelTextStyle("Standard");
        style.FontName = "Arial";
        style.FontStyle = "Regular";
        style.Height = 0f;
        style.WidthFactor = 1f;
        style.ObliqueAngle = 0f;
        return 1;
    }

    /// <summary>
    /// Rebuilds each block reference's attribute list from its definition, skipping constant
    /// definitions. Values are carried over by tag, case-insensitively, with the last duplicate
    /// winning. Attributes whose tag has no definition are dropped. Example: definitions A and
    /// constant B, existing attributes a="1" and C="x", give a single attribute A with value "1".
    /// </summary>
    private static AttributeSyncResult SyncBlockAttributes(CadDrawing document)
    {
        var markersUpdated = 0;
        var textsUpdated = 0;

        foreach (var block in document.Entities.OfType<ScBlockReference>())
        {
            if (block.Definition.AttributeDefinitions.Count == 0)
            {
                continue;
            }

            var existingAttributes = block.Attributes
                .GroupBy(attribute => attribute.Tag, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
            var syncedAttributes = new List<ScBlockAttributeReference>();

            foreach (var definition in block.Definition.AttributeDefinitions)
            {
                if (definition.IsConstant)
                {
                    continue;
                }

                var attribute = definition.ToAttributeReference(null);
                if (existingAttributes.TryGetValue(definition.Tag, out var existing))
                {
                    attribute = attribute.WithValue(existing.Value);
                    // Only a positive existing width is kept; otherwise the width from the
                    // definition stands.
                    if (existing.TextWidth.HasValue && existing.TextWidth.Value > 0)
                    {
                        attribute = attribute.WithTextWidth(existing.TextWidth);
                    }
                }

                syncedAttributes.Add(attribute);
            }

            if (syncedAttributes.Count == 0)
            {
                continue;
            }

            block.SetAttributes(syncedAttributes);
            // markersUpdated counts block references, while textsUpdated counts attributes across
            // all of them.
            markersUpdated++;
            textsUpdated += syncedAttributes.Count;
        }

        if (markersUpdated > 0)
        {
            document.MarkDirty();
        }

        return new AttributeSyncResult(markersUpdated, textsUpdated);
    }

    private UpdateTextHeightExecutionResult UpdateTextHeight(CadDrawing document, CadNodSidecarData sidecar)
    {
        return textAnnotationTools.UpdateTextHeights(document, sidecar, true, true);
    }

    /// <summary>
    /// Adds one wipeout per SheetMatchLine polyline, using the polyline's own vertices. It then
    /// rebuilds the whole entity list in three groups: ordinary entities, the new wipeouts, and
    /// entities on the listed protected layers. This places the wipeouts after ordinary entities
    /// and before the protected ones. With no such polylines the document is left untouched.
    /// </summary>
    private static int ApplyPolylineWipeouts(CadDrawing document)
    {
        var polylines = document.Entities.OfType<ScPolyline>()
            .Where(polyline => polyline.LayerName.Equals(SheetMatchLineLayer, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (polylines.Count == 0)
        {
            return 0;
        }

        LabelFactory.EnsureLayer(document, SheetMatchLineLayer, "WIPEOUT", false);

        // The snapshot is taken before the wipeouts are created, so they are not removed or
        // re-added twice.
        var candidateEntities = document.Entities.ToList();
        var wipeouts = polylines.Select(polyline => new ScWipeout(polyline.Vertices, SheetMatchLineLayer, "WIPEOUT", "Continuous", -1f)).ToList();
        var layerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CB",
            "CB-XXXX",
            "MP",
            SheetMatchLineLayer,
            "SheetMatchLineRemnant"
        };

        var protectedEntities = candidateEntities.Where(entity => layerNames.Contains(entity.LayerName)).ToList();
        var excludedEntities = new HashSet<ScEntity>(protectedEntities);
        var otherEntities = candidateEntities.Where(entity => !excludedEntities.Contains(entity)).ToList();
        foreach (var entity in candidateEntities)
        {
            document.RemoveEntity(entity);
        }

        foreach (var entity in otherEntities)
        {
            document.AddEntityInternal(entity);
        }

        foreach (var wipeout in wipeouts)
        {
            document.AddEntityInternal(wipeout);
        }

        foreach (var entity in protectedEntities)
        {
            document.AddEntityInternal(entity);
        }

        return wipeouts.Count;
    }

    /// <summary>
    /// Sets every SheetMatchLine line to a fixed length along its current direction, measured from
    /// its start point. Example with the defaults: 1000 / 40 = 25 drawing units, and a line type
    /// scale of 1000 / 75 ≈ 13.33. Lines of length 0.001 or less have no usable direction and are
    /// skipped. A non-positive scale or length changes nothing.
    /// </summary>
    private static int ScaleLineEndpoints(CadDrawing document, CadNodSidecarData sidecar)
    {
        var modelScale = ReadDouble(sidecar, "NodSidecarModelScale.scale", 1000d);
        var extensionLength = ReadDouble(sidecar, "NodExistAdjoinMatchLineData.length", 40d);
        if (modelScale <= 0 || extensionLength <= 0)
        {
            return 0;
        }

        var scaledExtension = modelScale / extensionLength;
        var lineTypeScale = (float)(modelScale / 75d);
        var changed = 0;
        foreach (var line in document.Entities.OfType<ScLine>().Where(line => line.LayerName.Equals(SheetMatchLineLayer, StringComparison.OrdinalIgnoreCase)))
        {
            var length = ScPoint.PreciseDistance(line.Start, line.End);
            if (length <= HeavyLineGapTolerance)
            {
                continue;
            }

            var ux = (line.End.PreciseX - line.Start.PreciseX) / length;
            var uy = (line.End.PreciseY - line.Start.PreciseY) / length;
            // The new end takes the start point's Z, so the line ends up flat at the start's
            // elevation.
            line.SetEnd(new ScPoint(line.Start.PreciseX + (ux * scaledExtension), line.Start.PreciseY + (uy * scaledExtension), line.Start.PreciseZ));
            line.SetLineTypeScale(lineTypeScale);
            changed++;
        }

        if (changed > 0)
        {
            document.MarkDirty();
        }

        return changed;
    }

    /// <summary>
    /// Works on a snapshot of every polyline not on AdjoiningParcelLine. Circle outlines added
    /// below are not part of that snapshot. If there are no such polylines, the method returns
    /// before SheetMatchLineRemnant entities are removed.
    /// </summary>
    private static CornerCleanupResult CleanupPolylineCorners(CadDrawing document, CadNodSidecarData sidecar)
    {
        var polylines = document.Entities.OfType<ScPolyline>()
            .Where(polyline => !polyline.LayerName.Equals(ParcelLineAdjoin, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (polylines.Count == 0)
        {
            return new CornerCleanupResult(0, 0);
        }

        foreach (var entity in document.Entities.Where(entity => entity.LayerName.Equals("SheetMatchLineRemnant", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            document.RemoveEntity(entity);
        }

        LabelFactory.EnsureLayer(document, SheetMatchLineLayer, "WIPEOUT", false);
        LabelFactory.EnsureLayer(document, "CB", "WIPEOUT", false);
        LabelFactory.EnsureLayer(document, "MP", "WIPEOUT", false);

        var modelScale = ReadDouble(sidecar, "NodSidecarModelScale.scale", 1000d);
        var matchGap = ReadDouble(sidecar, "NodSidecarCornerGap.size", 2d);
        // Example with defaults: 1000 × 2 / 1000 / 2 = 1 unit. The result never drops below 0.001.
        var lingerDistance = Math.Max(modelScale * matchGap / 1000d / 2d, 0.001d);
        var clearanceDistance = ReadDouble(sidecar, "NodSidecarClearanceFactor.factor", 1.8d);
        // Values above 10 are read as a percentage, so 180 becomes 1.8.
        if (clearanceDistance > 10d)
        {
            clearanceDistance /= 100d;
        }

        var wipeouts = 0;
        var labels = 0;
        var textHeight = LabelFactory.GetDefaultTextHeight(document);
        foreach (var polyline in polylines)
        {
            foreach (var vertex in polyline.Vertices)
            {
                // Each vertex gets a CB circle outline, plus a wipeout on SheetMatchLine built
                // from that outline's vertices. The wipeout is added before the outline.
                var wipeoutBoundary = CreateCircleOutline(vertex, lingerDistance, "CB", "WIPEOUT");
                document.AddEntityInternal(new ScWipeout(wipeoutBoundary.Vertices, SheetMatchLineLayer, "WIPEOUT", "Continuous", -1f));
                document.AddEntityInternal(wipeoutBoundary);
                wipeouts++;

                if (polyline.LayerName.Equals("MatchLine", StringComparison.OrdinalIgnoreCase) || polyline.LayerName.Equals("SheetLimitLine", StringComparison.OrdinalIgnoreCase))
                {
                    // Match and sheet limit lines also get an MP outline sized by the clearance
                    // factor, e.g. 1 × 1.8 = 1.8. These outlines are counted in the wipeout total
                    // too.
                    document.AddEntityInternal(CreateCircleOutline(vertex, lingerDistance * Math.Max(clearanceDistance, 0.01d), "MP", "ByLayer"));
                    wipeouts++;
                }
            }

            labels += LabelPolylineVertices(document, polyline, textHeight);
        }

        return new CornerCleanupResult(wipeouts, labels);
    }

    /// <summary>
    /// Numbers vertices 1..n in the order given by CounterClockwiseIndices and places the labels on
    /// "HeavyLines-" plus the source layer. Each position is computed with the positions already
    /// placed, so later labels can account for earlier ones. Each label carries a vertex-label
    /// XData tag. Returns the number of labels added.
    /// </summary>
    private static int LabelPolylineVertices(CadDrawing document, ScPolyline polyline, float textHeight)
    {
        var labelLayerName = "HeavyLines-" + polyline.LayerName;
        LabelFactory.EnsureLayer(document, labelLayerName, SelectSidecarKey(labelLayerName), false);

        // Polylines on layers starting with "Adjoin" pass true as the last argument; all others
        // pass false.
        var includeFirstVertex = !polyline.LayerName.StartsWith("Adjoin", StringComparison.OrdinalIgnoreCase);

        var offsets = PolylineMath.CounterClockwiseIndices(polyline);
        var generated = new List<ScPoint>();
        var labels = 0;
        for (var offsetIndex = 0; offsetIndex < offsets.Count; offsetIndex++)
        {
            var currentIndex = offsets[offsetIndex];
            var labelPoint = PolylineMath.ComputeLabelPosition(polyline, currentIndex, textHeight, generated, !includeFirstVertex);
            generated.Add(labelPoint);
            var text = new ScDText(labelPoint, (offsetIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), textHeight, labelLayerName, "ByLayer", "Continuous", -1f, null);
            text.SetJustification(TextHorizontalJustification.Center, TextVerticalJustification.Middle);
            text.SetXData(LabelFactory.BuildXData("SELTANO_VERTEX_LABEL", Array.Empty<CadXDataItem>()));
            document.AddEntityInternal(text);
            labels++;
        }

        return labels;
    }

    /// <summary>
    /// Runs connectors, parcel labels, projected lines and polyline removal in that order. The
    /// parcel label count is not included in the result.
    /// </summary>
    private static AdjoiningGenerationResult GenerateAdjoiningOutputs(CadDrawing document, CadNodSidecarData sidecar)
    {
        var connectorLines = AddConnectorLines(document, sidecar);
        AddAdjoiningParcelLabels(document, sidecar);
        var projectedLines = AddProjectedLines(document, sidecar);
        var removedPolylines = RemoveMatchingPolylines(document);
        return new AdjoiningGenerationResult(connectorLines, projectedLines, removedPolylines);
    }

    /// <summary>
    /// Polylines on AdjoiningParcelNo only decide whether the step runs; the numbers come from the
    /// AdjoiningParcelLine polylines' XData. Example height with defaults: 2 × 1000 / 1000 × 2 = 4.
    /// </summary>
    private static int AddAdjoiningParcelLabels(CadDrawing document, CadNodSidecarData sidecar)
    {
        var lines = GetPolylinesOnLayer(document, ParcelLineAdjoin);
        if (lines.Count == 0 || GetPolylinesOnLayer(document, AdjoiningParcelNoLayer).Count == 0)
        {
            return 0;
        }

        var modelScale = ReadDouble(sidecar, "NodSidecarModelScale.scale", 1000d);
        var textHeight = (float)(ReadDouble(sidecar, "NodXDataParcelTextHeight.height", 2d) * modelScale / 1000d * 2d);
        LabelFactory.EnsureLayer(document, "AdjoiningPropertyText", "WIPEOUT", false);
        var style = document.TextStyles.Find("SeltaNoText") ?? document.TextStyles.GetModelTextStyle("SeltaNoText");
        // This changes the shared SeltaNoText style, so every text using that style is
        // affected, not only the new labels.
        style.FontName = "Arial Narrow";

        var created = 0;
        // Polylines without a readable number get no label. Others get "P" plus the number at
        // their vertex centroid, centred both ways.
        foreach (var polyline in lines)
        {
            var number = ReadAdjoiningParcelNo(polyline);
            if (string.IsNullOrEmpty(number))
            {
                continue;
            }

            var text = new ScDText(ComputePolygonCentroid(polyline.Vertices), "P" + number, textHeight, "AdjoiningPropertyText", "WIPEOUT", "Continuous", -1f, style);
            text.SetJustification(TextHorizontalJustification.Center, TextVerticalJustification.Middle);
            text.SetXData(LabelFactory.BuildXData("SELTANO_ADJOINING_LABEL", Array.Empty<CadXDataItem>()));
            document.AddEntityInternal(text);
            created++;
        }

        return created;
    }

    /// <summary>
    /// Returns the number only when the XData application is SELTANO and its first item is a 1071
    /// (32-bit integer) entry with a value; otherwise it returns an empty string. The invariant
    /// culture keeps 12 as "12", giving the label "P12".
    /// </summary>
    private static string ReadAdjoiningParcelNo(ScEntity entity)
    {
        if (!string.Equals(entity.XData.ApplicationName, "SELTANO", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        var item = entity.XData.Items.FirstOrDefault();
        if (item == null || item.Code != 1071 || !item.IntegerValue.HasValue)
        {
            return string.Empty;
        }

        return item.IntegerValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

}
