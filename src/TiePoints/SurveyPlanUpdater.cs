/*
 * Refreshes an opened survey drawing from sidecar settings in one pass. UpdatePlan snapshots the
 * entities for undo and picks the title block references, then merges rebuilt attributes into
 * them. It then rescales text, rebuilds adjoining parcel lines, and deletes and redraws corner
 * monuments, wipeouts and numbered corner labels before repositioning adjoining labels. Sidecar
 * values come through FirstSidecarValue, which searches well-known values, then a fixed list of
 * namespaces, then the product dictionary; ResolveDouble adds a numeric fallback. The counts from
 * each step become an UpdatePlanResult, which is returned and also written back to the sidecar as
 * strings with a UTC timestamp.
 */
using System.Globalization;
using Alignment;
using CadImport;
using CadUndoCommands;
using Collections;
using Geometry;
using Subdivision;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.BlockReferences;
using GalriNor.App.CAD.Blocks;
using GalriNor.App.CAD.Boundaries;
using GalriNor.App.CAD.Curves;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Layout;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Shapes;
using GalriNor.App.Services.Survey;

namespace TiePoints;

/// <summary>
/// Re-paints an opened native CAD drawing with the current sidecar plot settings.
/// </summary>
public sealed class SurveyPlanUpdater(
    TitleBlockBuilder? titleBlockBuilder = null,
    PlotScaleCalculator? plotScaleCalculator = null,
    TextAnnotationTools? textAnnotationTools = null,
    LabelGenerator? labelGenerator = null,
    AdjoiningLabelPlacer? adjoiningLabelPlacer = null)
{
    /// <summary>
    /// Layers that qualify a closed polyline of at least three vertices for corner monuments and
    /// corner labels; matched case-insensitively in CanUpdateCornerMonuments.
    /// </summary>
    private static readonly string[] CornerBoundaryLayers =
    [
        CadLayerNames.Boundary,
        CadLayerNames.BoundaryPostSurvey,
        TitleBlockKeys.TitleBlockLayer,
        TitleBlockKeys.Layer,
        TitleBlockKeys.CadDraftingTitleBlockLayer,
        TitleBlockKeys.SourceDrawingLayer,
        TitleBlockKeys.SourceDrawingBreaklineLayer,
        TitleBlockKeys.UpdateTitleLayer,
    ];

    /// <summary>
    /// Sidecar keys searched, in this order, for a configured title block name when the drawing
    /// holds more than one attributed block reference.
    /// </summary>
    private static readonly string[] TitleBlockNameKeys =
    [
        TitleBlockKeys.SourceDwgLayer,
        TitleBlockKeys.DwgLayer,
        TitleBlockKeys.SourceDrawingLayer,
        TitleBlockKeys.SourceDrawingBreaklineLayer,
        TitleBlockKeys.UpdateTitleLayer,
    ];

    /// <summary>
    /// Each collaborator passed as null is replaced by a default instance, so the class works with
    /// no constructor arguments.
    /// </summary>
    private readonly TitleBlockBuilder _titleBlockBuilder = titleBlockBuilder ?? new TitleBlockBuilder(null, null);
    private readonly PlotScaleCalculator _plotScaleCalculator = plotScaleCalculator ?? new PlotScaleCalculator();
    private readonly TextAnnotationTools _textAnnotationTools = textAnnotationTools ?? new TextAnnotationTools();
    private readonly AdjoiningLabelPlacer _adjoiningLabelPlacer = adjoiningLabelPlacer ?? new AdjoiningLabelPlacer();

    /// <summary>
    /// Runs every update step in a fixed order against the same drawing and returns the combined
    /// counts. Throws ArgumentNullException when either argument is null.
    /// </summary>
    public UpdatePlanResult UpdatePlan(
        CadDrawing cadFile,
        CadNodSidecarData sidecar)
    {
        ArgumentNullException.ThrowIfNull(cadFile);
        ArgumentNullException.ThrowIfNull(sidecar);

        // Settings are read once and shared by the title block, parcel line, corner and adjoining
        // label steps, so all of them use the same plot scale.
        var settings = _plotScaleCalculator.ReadPlottingSettings(sidecar);
        // The undo snapshot holds the entity list and block definitions as they stand before any
        // step below edits them.
        cadFile.PushUndo(new EntitiesUndoAction(CadNodVersionInfo.SourceApp, cadFile.Entities, cadFile.BlockDefinitions));

        var titleBlockReferences = FindTitleBlockReferences(cadFile, sidecar);
        var titleBlock = UpdateTitleBlockAttributes(cadFile, sidecar, settings, titleBlockReferences);
        // The first text pass runs before corner labels exist; the second pass at the later
        // UpdateText call runs after they are added, and the result sums the text and circle
        // counts of both passes.
        var text = UpdateText(cadFile, sidecar);
        // Returns only a count, which goes into the result unchanged.
        var lines = UpdateAdjoiningParcelLines(cadFile, sidecar, settings);
        var cornerLabels = UpdatePlanCorners(cadFile, sidecar, settings);
        var cornerText = UpdateText(cadFile, sidecar);
        // Adjoining labels are repositioned last, after the parcel lines and corner entities have
        // been rebuilt.
        var adjoiningLabels = _adjoiningLabelPlacer.RepositionAdjoiningLabels(cadFile, sidecar, settings.PlotScale);

        // MissingDataCount is taken from the number of distinct normalized missing tags, not from
        // per-reference occurrences.
        var result = new UpdatePlanResult(
            titleBlock.TitleBlockFound,
            titleBlock.TitleBlockReferenceCount,
            titleBlock.AttributesUpdatedCount,
            titleBlock.MissingAttributeTags.Count,
            titleBlock.MissingAttributeTags,
            text.TextCount + cornerText.TextCount,
            text.CircleCount + cornerText.CircleCount,
            lines,
            adjoiningLabels,
            cornerLabels.CornerMonumentCount,
            cornerLabels.BoundaryCornerMonumentCount,
            cornerLabels.WipeoutSurrogateCount,
            cornerLabels.CornerLabelCount,
            cornerLabels.CornerLabelHeight,
            cornerLabels.CornerLabelOffset,
            cornerLabels.CornerLabelLayer,
            cornerLabels.CornerLabelLinetypeScale);

        // The result is flattened into strings by ApplyVersionInfo before being stored under the
        // source application name.
        SidecarStore.StoreValueSet(
            sidecar,
            CadNodVersionInfo.SourceApp,
            ApplyVersionInfo(result),
            true);

        return result;
    }

    /// <summary>
    /// Rebuilds the attributes of every chosen title block reference and writes them back only
    /// where at least one attribute differs. missingTags is shared across the loop, so a tag that
    /// had no value for an earlier reference is also treated as missing for every later one.
    /// </summary>
    private UpdateTitleBlockResult UpdateTitleBlockAttributes(
        CadDrawing cadFile,
        CadNodSidecarData sidecar,
        SurveyPlottingSettings settings,
        IReadOnlyList<ScBlockReference> titleBlockReferences)
    {
        // With no candidate references the result reports that no title block was found and
        // nothing is touched.
        if (titleBlockReferences.Count == 0)
        {
            return new UpdateTitleBlockResult(false, 0, 0, []);
        }

        var updatedCount = 0;
        var missingTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var reference in titleBlockReferences)
        {
            // A definition without attribute definitions cannot drive the builder, so one is
            // synthesized from the reference's own attributes.
            var definition = reference.Definition.AttributeDefinitions.Count > 0
                ? reference.Definition
                : CreateDefinitionFromReferences(reference);
            var sourceDrawingLayerName = ResolveTemplateSourceDrawingLayer(reference);
            var buildResult = _titleBlockBuilder.BuildTitleBlockAttributes(
                definition,
                sidecar,
                settings,
                cadFile,
                null,
                sourceDrawingLayerName);
            // Tags are normalized (trimmed, upper-cased) before entering the set, matching the
            // lookups in MergeAndNormalizeAttributes.
            foreach (var tag in buildResult.MissingTags)
            {
                missingTags.Add(NormalizeTag(tag));
            }

            var updatedAttributes = MergeAndNormalizeAttributes(
                reference.Attributes,
                buildResult.Attributes,
                missingTags,
                out var observableChangeCount);
            // A reference whose merge changed nothing is left as is, so unchanged blocks are not
            // rewritten.
            if (observableChangeCount == 0)
            {
                continue;
            }

            reference.SetAttributes(updatedAttributes);
            updatedCount += observableChangeCount;
        }

        // The drawing is marked dirty only when some attribute actually changed; TitleBlockFound
        // stays true even when updatedCount is zero.
        if (updatedCount > 0)
        {
            cadFile.MarkDirty();
        }

        // Missing tags are returned sorted case-insensitively, so the stored list is stable
        // between runs.
        return new UpdateTitleBlockResult(
            true,
            titleBlockReferences.Count,
            updatedCount,
            new ListReadOnlyWrapper<string>(missingTags.Order(StringComparer.OrdinalIgnoreCase).ToList()));
    }

    /// <summary>
    /// Merges the rebuilt attributes with the existing ones, keeping an existing attribute where
    /// the rebuild has no value for its tag, and counts the attributes that change.
    /// </summary>
    private static IReadOnlyList<ScBlockAttributeReference> MergeAndNormalizeAttributes(
        IReadOnlyList<ScBlockAttributeReference> existingAttributes,
        IReadOnlyList<ScBlockAttributeReference> rebuiltAttributes,
        IReadOnlySet<string> missingTags,
        out int observableChangeCount)
    {
        // Existing attributes are keyed by normalized tag; when a tag repeats, the last occurrence
        // wins. For example, tags "Owner" and " OWNER " both key as "OWNER" and only the second is
        // used as the existing value.
        var existingByTag = existingAttributes
            .GroupBy(attribute => NormalizeTag(attribute.Tag), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
        var rebuiltTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var updatedAttributes = new List<ScBlockAttributeReference>();
        observableChangeCount = 0;

        // Result order is the rebuilt order first, followed by existing attributes whose tags the
        // rebuild did not produce, in their original order.
        foreach (var rebuilt in rebuiltAttributes)
        {
            var tag = NormalizeTag(rebuilt.Tag);
            rebuiltTags.Add(tag);

            var selected = rebuilt;
            // A hidden, blank SourceDwgLayer attribute takes precedence over the rebuilt one; this
            // check runs before the missing-tag rule.
            if (existingByTag.TryGetValue(tag, out var existing) && ShouldPreserveExistingAttribute(tag, existing))
            {
                selected = existing;
            }
            else if (missingTags.Contains(tag) && existingByTag.TryGetValue(tag, out existing))
            {
                // No value was found for this tag; keep the existing attribute.
                selected = existing;
            }

            // Every entry is cloned, so the returned list shares no attribute instances with
            // either input.
            updatedAttributes.Add(selected.Clone());

            // A change is counted when the tag is new or the chosen attribute differs from the
            // existing one by SameAttribute; reordering and the appended leftovers below never add
            // to the count.
            if (!existingByTag.TryGetValue(tag, out var previous) || !SameAttribute(previous, selected))
            {
                observableChangeCount++;
            }
        }

        // When the rebuild does not produce a tag, every existing attribute with that tag is kept,
        // including repeated ones; for tags it does produce, only the single selected attribute
        // survives.
        foreach (var existing in existingAttributes)
        {
            if (rebuiltTags.Contains(NormalizeTag(existing.Tag)))
            {
                continue;
            }

            // Keep attributes the rebuild did not produce.
            updatedAttributes.Add(existing.Clone());
        }

        return updatedAttributes;
    }

    /// <summary>
    /// True only for the SourceDwgLayer tag when the existing attribute is invisible and its value
    /// is null, empty or whitespace.
    /// </summary>
    private static bool ShouldPreserveExistingAttribute(string tag, ScBlockAttributeReference existing)
    {
        return tag.Equals(TitleBlockKeys.SourceDwgLayer, StringComparison.OrdinalIgnoreCase)
               && !existing.IsVisible
               && string.IsNullOrWhiteSpace(existing.Value);
    }

    private static ScBlockDefinition CreateDefinitionFromReferences(ScBlockReference reference)
    {
        var attributes = reference.Attributes
            .Select(attribute => new ScBlockAttributeDefinition(
                attribute.Tag,
                attribute.Tag,
                attribute.Value,
                attribute.Position,
                attribute.Height,
                attribute.RotationDegrees,
                attribute.LayerName,
                attribute.ColorName,
                attribute.LineTypeName,
                attribute.LineWeight,
                attribute.StyleName,
                attribute.IsVisible,
                false,
                false,
                false,
                attribute.HorizontalJustification,
                attribute.VerticalJustification,
                attribute.AttachmentPoint,
                attribute.IsUpsideDown,
                attribute.IsBackwards,
                attribute.WidthFactor,
                null,
                CadSurveyPlanStructuredDataNames.SourceApplicationName,
                SeltaNo.Core.XData.TitleBlockAttributeState.VisibleFlag))
            .ToList();
        return new ScBlockDefinition(
            reference.Definition.Name,
            reference.Definition.BasePoint,
            reference.Definition.Entities,
            reference.Definition.Description,
            reference.Definition.Unit,
            reference.Definition.AllowExplode,
            attributes);
    }

    /// <summary>
    /// Reads the source drawing layer from the reference's XData. It requires at least two items
    /// and a first string equal to the survey plan application name, ignoring case; the second item
    /// is returned trimmed, or null when blank.
    /// </summary>
    private static string? ResolveTemplateSourceDrawingLayer(ScBlockReference reference)
    {
        if (reference.XData.Items.Count < 2
            || !string.Equals(
                reference.XData.Items[0].StringValue,
                CadSurveyPlanStructuredDataNames.SourceApplicationName,
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var sourceLayer = reference.XData.Items[1].StringValue;
        return string.IsNullOrWhiteSpace(sourceLayer) ? null : sourceLayer.Trim();
    }

    /// <summary>
    /// Compares attributes field by field. Tag, layer, colour, linetype and style names ignore
    /// case, but Value is compared ordinally, so a case-only change in the value counts as a
    /// change. Numeric fields match within 0.000001.
    /// </summary>
    private static bool SameAttribute(ScBlockAttributeReference left, ScBlockAttributeReference right)
    {
        return left.Tag.Equals(right.Tag, StringComparison.OrdinalIgnoreCase)
               && string.Equals(left.Value, right.Value, StringComparison.Ordinal)
               && ScPoint.PreciseDistance(left.Position, right.Position) <= 0.000001
               && Math.Abs(left.Height - right.Height) <= 0.000001f
               && Math.Abs(left.RotationDegrees - right.RotationDegrees) <= 0.000001f
               && left.LayerName.Equals(right.LayerName, StringComparison.OrdinalIgnoreCase)
               && left.ColorName.Equals(right.ColorName, StringComparison.OrdinalIgnoreCase)
               && left.LineTypeName.Equals(right.LineTypeName, StringComparison.OrdinalIgnoreCase)
               && Math.Abs(left.LineWeight - right.LineWeight) <= 0.000001f
               && left.StyleName.Equals(right.StyleName, StringComparison.OrdinalIgnoreCase)
               && left.IsVisible == right.IsVisible
               && left.HorizontalJustification == right.HorizontalJustification
               && left.VerticalJustification == right.VerticalJustification
               && left.AttachmentPoint == right.AttachmentPoint
               && left.IsUpsideDown == right.IsUpsideDown
               && left.IsBackwards == right.IsBackwards
               && Math.Abs(left.WidthFactor - right.WidthFactor) <= 0.000001f;
    }

    /// <summary>
    /// Chooses which attributed block references to treat as title blocks. Candidates are
    /// references with attributes or with attribute definitions. With zero or one candidate the
    /// list is returned as is; otherwise a configured name is tried first, then the name heuristic,
    /// and finally every candidate.
    /// </summary>
    private IReadOnlyList<ScBlockReference> FindTitleBlockReferences(CadDrawing cadFile, CadNodSidecarData sidecar)
    {
        var references = cadFile.Entities.OfType<ScBlockReference>()
            .Where(reference => reference.Attributes.Count > 0 || reference.Definition.AttributeDefinitions.Count > 0)
            .ToList();
        if (references.Count <= 1)
        {
            return references;
        }

        // Both the configured value and each block name pass through NormalizeTemplateName, so a
        // configured "Plan.dwg" matches a block named "Plan", ignoring case.
        var configuredName = NormalizeTemplateName(FirstSidecarValue(sidecar, TitleBlockNameKeys));
        if (!string.IsNullOrWhiteSpace(configuredName))
        {
            var namedReferences = references
                .Where(reference => NormalizeTemplateName(reference.BlockName).Equals(configuredName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (namedReferences.Count > 0)
            {
                return namedReferences;
            }
        }

        var titleReferences = references
            .Where(IsLikelyTitleBlockReference)
            .ToList();
        // When no name looks like a title block, every attributed reference is updated rather than
        // none.
        return titleReferences.Count > 0 ? titleReferences : references;
    }

    /// <summary>
    /// Both calls in UpdatePlan go through here with the same fixed flags, so the two text passes
    /// differ only in the entities present at the time.
    /// </summary>
    private UpdateTextHeightExecutionResult UpdateText(CadDrawing cadFile, CadNodSidecarData sidecar)
    {
        return _textAnnotationTools.UpdateTextHeights(
            cadFile,
            sidecar,
            true,
            false);
    }

    private static int UpdateAdjoiningParcelLines(
        CadDrawing cadFile,
        CadNodSidecarData sidecar,
        SurveyPlottingSettings settings)
    {
        // A non-positive plot scale from the settings falls back to the sidecar PlotScale value,
        // then to 1000.
        var plotScale = settings.PlotScale > 0 ? settings.PlotScale : ResolveDouble(sidecar, CadNodTemplateKeys.PlotScale, 1000d);
        var distance = ResolveDouble(sidecar, "AdjPlnDist", 40d);
        // A zero or negative scale or distance would give a degenerate or reversed line, so the
        // step is skipped and reports zero.
        if (plotScale <= 0 || distance <= 0)
        {
            return 0;
        }

        var lines = cadFile.Entities.OfType<ScLine>()
            .Where(line => line.LayerName.Equals(CadLayerNames.AdjoiningParcelLines, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (lines.Count == 0)
        {
            return 0;
        }

        var updated = 0;
        var lineTypeScale = (float)(plotScale / 75.0);
        var groundToPaperRatio = plotScale / distance;
        foreach (var line in lines)
        {
            var lengthGround = ScPoint.PreciseDistance(line.Start, line.End);
            // A line with effectively zero length has no direction to keep, so it is left
            // untouched and not counted.
            if (lengthGround <= 0.0000001)
            {
                continue;
            }

            var dx = (line.End.PreciseX - line.Start.PreciseX) / lengthGround;
            var dy = (line.End.PreciseY - line.Start.PreciseY) / lengthGround;
            // The new end point gets Z = 0 whatever the original elevation, and the start point is
            // never moved.
            line.SetEnd(new ScPoint(
                line.Start.PreciseX + (dx * groundToPaperRatio),
                line.Start.PreciseY + (dy * groundToPaperRatio),
                0));
            line.SetLineTypeScale(lineTypeScale);
            updated += 1;
        }

        if (updated > 0)
        {
            cadFile.MarkDirty();
        }

        return updated;
    }

    /// <summary>
    /// Deletes every existing corner monument, wipeout surrogate and corner label entity, then
    /// redraws them from the qualifying boundaries. When no boundary qualifies, the method returns
    /// before deleting anything, so old markers stay in place.
    /// </summary>
    private UpdatePlanCornerResult UpdatePlanCorners(
        CadDrawing cadFile,
        CadNodSidecarData sidecar,
        SurveyPlottingSettings settings)
    {
        var boundaries = cadFile.Entities.OfType<ScPolyline>()
            .Where(CanUpdateCornerMonuments)
            .ToList();
        if (boundaries.Count == 0)
        {
            return new UpdatePlanCornerResult(0, 0, 0, 0, 0, 0, string.Empty, 1);
        }

        // Label scale mode is read from the first of three keys that has a value;
        // FirstSidecarValue returns an empty string when none do, so the Equals call never sees
        // null.
        var preserveDrawingScale = FirstSidecarValue(
                sidecar,
                CadNodTemplateKeys.CornerLabelScaleMode,
                CadNodTemplateKeys.LabelScaleMode,
                CadNodTemplateKeys.TextScaleMode)
            .Equals(CadNodTemplateKeys.DrawingScaleModeValue, StringComparison.OrdinalIgnoreCase);
        // The matching entities are copied to a list before removal so the drawing's entity
        // collection is not changed while it is being enumerated. Labels on the CornerLabelsText
        // layer are removed only when drawing scale mode is set; otherwise they survive.
        foreach (var entity in cadFile.Entities
                     .Where(entity =>
                         entity.LayerName.Equals(CadLayerNames.CornerMonuments, StringComparison.OrdinalIgnoreCase)
                         || entity.LayerName.Equals(CadLayerNames.BoundaryCornerMonuments, StringComparison.OrdinalIgnoreCase)
                         || entity.LayerName.Equals(CadLayerNames.WipeoutSurrogate, StringComparison.OrdinalIgnoreCase)
                         || (entity.LayerName.StartsWith(CadLayerNames.CornerMonumentLabelPrefix, StringComparison.OrdinalIgnoreCase)
                             && (preserveDrawingScale || !entity.LayerName.Equals(CadLayerNames.CornerLabelsText, StringComparison.OrdinalIgnoreCase))))
                     .ToList())
        {
            cadFile.RemoveEntity(entity);
        }

        LabelFactory.EnsureLayer(cadFile, CadLayerNames.WipeoutSurrogate, CadLayerColors.Active, false);
        LabelFactory.EnsureLayer(cadFile, CadLayerNames.CornerMonuments, CadLayerColors.Active, false);
        LabelFactory.EnsureLayer(cadFile, CadLayerNames.BoundaryCornerMonuments, CadLayerColors.Active, false);

        // Monument radius is half of plotScale × size / 1000, never below 0.001. For example,
        // scale 1000 and size 2 give radius 1; scale 500 gives 0.5.
        var plotScale = settings.PlotScale > 0 ? settings.PlotScale : ResolveDouble(sidecar, CadNodTemplateKeys.PlotScale, 1000d);
        var monumentSizeFeet = ResolveDouble(sidecar, "CornerMonumentSize", 2);
        var radiusMapFeet = Math.Max(plotScale * monumentSizeFeet / 1000.0 / 2.0, 0.001);
        var labelSizeChains = ResolveDouble(sidecar, "CornernumSize", 1.8);
        // Values above 10 are treated as hundredths, so 180 becomes 1.8.
        if (labelSizeChains > 10)
        {
            labelSizeChains /= 100.0;
        }

        var monuments = new List<ScEntity>();
        var styles = new List<ScEntity>();
        var cornerMonumentCount = 0;
        var boundaryMonumentCount = 0;
        // Every vertex of every qualifying boundary gets a 20-sided outline and a wipeout over the
        // same vertices. Only boundaries on the Boundary or BoundaryPostSurvey layers also get a
        // larger circle, radius × max(labelSizeChains, 0.01); for example, radius 1 with size 1.8
        // gives 1.8.
        foreach (var boundary in boundaries)
        {
            foreach (var vertex in boundary.Vertices)
            {
                var outline = CreateCirclePolyline(
                    vertex,
                    radiusMapFeet,
                    CadLayerNames.CornerMonuments,
                    CadLayerColors.Active);
                styles.Add(outline);
                monuments.Add(new ScWipeout(
                    outline.Vertices,
                    CadLayerNames.WipeoutSurrogate,
                    CadLayerColors.Active,
                    CadLayerColors.Background,
                    -1));
                cornerMonumentCount += 1;

                if (boundary.LayerName.Equals(CadLayerNames.Boundary, StringComparison.OrdinalIgnoreCase)
                    || boundary.LayerName.Equals(CadLayerNames.BoundaryPostSurvey, StringComparison.OrdinalIgnoreCase))
                {
                    var boundaryMonument = CreateCirclePolyline(
                        vertex,
                        radiusMapFeet * Math.Max(labelSizeChains, 0.01),
                        CadLayerNames.BoundaryCornerMonuments,
                        CadLayerColors.Monuments);
                    styles.Add(boundaryMonument);
                    boundaryMonumentCount += 1;
                }
            }
        }

        // All wipeouts are added before any outline polyline, so the entity list holds them ahead
        // of the outlines and boundary circles.
        foreach (var monument in monuments)
        {
            cadFile.AddEntityInternal(monument);
        }

        foreach (var style in styles)
        {
            cadFile.AddEntityInternal(style);
        }

        var labelsUpdated = 0;
        // The height, offset and linetype scale used for labels are also reported in the result
        // and stored in the sidecar.
        var labelHeight = PreferencesSidecar.GetArrowScaleFactor(sidecar, null);
        var labelOffset = PolylineMath.ComputeMinimumSpacing(labelHeight);
        var labelLayer = string.Empty;
        var labelLinetypeScale = 1.0;
        foreach (var boundary in boundaries)
        {
            // Boundaries on any qualifying layer other than Boundary get neighbour-aware labels,
            // which changes both the placement argument and the label layer recorded in the XData.
            var resolveAdjacentNeighborLabelLayers = !boundary.LayerName.Equals(CadLayerNames.Boundary, StringComparison.OrdinalIgnoreCase);
            var updated = UpsertPlanCornerLabels(
                cadFile,
                boundary,
                resolveAdjacentNeighborLabelLayers,
                labelHeight,
                out var sampleLayer,
                out var sampleLinetypeScale);
            // The reported label layer and linetype scale come from the first boundary that
            // produced any labels; later boundaries do not overwrite them.
            if (updated > 0 && string.IsNullOrWhiteSpace(labelLayer))
            {
                labelLayer = sampleLayer;
                labelLinetypeScale = sampleLinetypeScale;
            }

            labelsUpdated += updated;
        }

        return new UpdatePlanCornerResult(
            cornerMonumentCount,
            boundaryMonumentCount,
            monuments.Count,
            labelsUpdated,
            labelHeight,
            labelOffset,
            labelLayer,
            labelLinetypeScale);
    }

    /// <summary>
    /// Adds one numbered text label per vertex of a closed boundary on a layer named by the label
    /// prefix plus the boundary layer. The boundary filter in UpdatePlanCorners already guarantees
    /// the closed, three-vertex precondition checked here. Labels are numbered from 1 in
    /// counter-clockwise vertex order, and each position is computed with the earlier positions
    /// passed in so it can account for them.
    /// </summary>
    private int UpsertPlanCornerLabels(
        CadDrawing cadFile,
        ScPolyline boundary,
        bool neighborAwareLabelLayer,
        double labelHeight,
        out string labelLayer,
        out double labelLinetypeScale)
    {
        // The out values are set before the early return, so callers get the layer name even when
        // no label is made.
        labelLayer = CadLayerNames.CornerMonumentLabelPrefix + boundary.LayerName;
        labelLinetypeScale = 1.0;
        if (!boundary.IsClosed || boundary.Vertices.Count < 3)
        {
            return 0;
        }

        LabelFactory.EnsureLayer(cadFile, labelLayer, ResolveCornerLabelColor(labelLayer), false);

        // Heights below 0.001 are raised to 0.001 so the text entity never gets a zero or negative
        // height.
        var height = (float)Math.Max(labelHeight, 0.001);
        var vertices = PolylineMath.CounterClockwiseIndices(boundary);
        var placedLabels = new List<ScPoint>();
        var updated = 0;
        var textStyle = ResolveCornerLabelTextStyle(cadFile);

        for (var i = 0; i < vertices.Count; i++)
        {
            var vertexIndex = vertices[i];
            // The final argument is the inverse of neighborAwareLabelLayer, so placement follows
            // the opposite flag from the XData target layer.
            var projection = PolylineMath.ComputeLabelPosition(boundary, vertexIndex, height, placedLabels, !neighborAwareLabelLayer);
            placedLabels.Add(projection);
            // The label text uses invariant culture, so vertex numbers never pick up locale digit
            // grouping.
            var label = new ScDText(projection, (i + 1).ToString(CultureInfo.InvariantCulture), height, labelLayer, CadLayerColors.Monuments, CadLayerColors.Background, -1, textStyle);
            label.SetJustification(
                TextHorizontalJustification.Center,
                TextVerticalJustification.Middle);
            ((ScEntity)label).SetLineTypeScale((float)labelLinetypeScale);
            ((ScEntity)label).SetXData(ResolveLabelXData(boundary, i + 1, neighborAwareLabelLayer));
            cadFile.AddEntityInternal(label);
            updated += 1;
        }

        return updated;
    }

    /// <summary>
    /// Maps a label layer to a colour: CornerLabelsText gets Good, the new and acquired label
    /// layers get Monuments, and every other layer gets Active.
    /// </summary>
    private static string ResolveCornerLabelColor(string layerName)
    {
        if (layerName.Equals(CadLayerNames.CornerLabelsText, StringComparison.OrdinalIgnoreCase))
        {
            return CadLayerColors.Good;
        }

        return layerName.Equals(CadLayerNames.CornerLabelsNew, StringComparison.OrdinalIgnoreCase)
            || layerName.Equals(CadLayerNames.CornerLabelsAcquired, StringComparison.OrdinalIgnoreCase)
                ? CadLayerColors.Monuments
                : CadLayerColors.Active;
    }

    /// <summary>
    /// Builds the label's XData. It holds the boundary's first string item (code 1000) or an empty
    /// string, the boundary layer, the label number, the boundary's handle and the target label
    /// layer. EnsureHandle is called so the handle item is filled from the boundary.
    /// </summary>
    private static CadXData ResolveLabelXData(ScPolyline polyline, int labelNumber, bool neighborAwareLabelLayer)
    {
        var sourceLayer = polyline.XData.Items.FirstOrDefault(item => item.Code == 1000)?.StringValue ?? string.Empty;
        var xData = new CadXData
        {
            ApplicationName = CadSurveyPlanStructuredDataNames.CornerLabelApplicationName,
        };
        xData.Items =
        [
            CadXDataItem.FromString(sourceLayer),
            CadXDataItem.FromString(polyline.LayerName),
            CadXDataItem.FromLongInteger(labelNumber),
            CadXDataItem.FromHandle(polyline.EnsureHandle()),
            CadXDataItem.FromString(neighborAwareLabelLayer
                ? CadLayerNames.CornerMonumentLabelPrefix + CadLayerNames.NeighborMonuments
                : CadLayerNames.CornerLabelsText),
        ];
        return xData;
    }

    /// <summary>
    /// Returns the corner label style by name. Only a newly created style gets the font, width
    /// factor 1 and height 0 set here; an existing style is returned with its settings unchanged.
    /// </summary>
    private static CadTextStyle ResolveCornerLabelTextStyle(CadDrawing cadFile)
    {
        var textStyle = cadFile.TextStyles.TryGetByName(CadLayerNames.CornerLabelsStyle);
        if (textStyle is null)
        {
            textStyle = cadFile.TextStyles.GetOrCreate(CadLayerNames.CornerLabelsStyle);
            textStyle.FontName = CadTextStyleNames.ExistingMonumentLabelFont;
            textStyle.WidthFactor = 1.0f;
            textStyle.Height = 0.0f;
        }

        return textStyle;
    }

    /// <summary>
    /// Approximates a circle with 20 vertices spaced 18 degrees apart, the first at center +
    /// (radius, 0), all at Z = 0. A larger radius does not add vertices.
    /// </summary>
    private static ScPolyline CreateCirclePolyline(ScPoint center, double radius, string layerName, string colorName)
    {
        const int segments = 20;
        var vertices = new List<ScPoint>();
        for (var i = 0; i < segments; i++)
        {
            var theta = (Math.PI * 2d * i) / segments;
            vertices.Add(new ScPoint(
                center.PreciseX + (Math.Cos(theta) * radius),
                center.PreciseY + (Math.Sin(theta) * radius),
                0));
        }

        return new ScPolyline(vertices, layerName, colorName, CadLayerColors.Background, -1f, true, 0f, null, null);
    }

    /// <summary>
    /// Flattens the result into invariant-culture strings for the sidecar. Booleans become "True"
    /// or "False", and doubles keep at most four decimals, so 1.8 stays "1.8" and 0.123456 becomes
    /// "0.1235". The timestamp uses the round-trip "o" format in UTC.
    /// </summary>
    private static Dictionary<string, string> ApplyVersionInfo(UpdatePlanResult result)
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [CadNodTemplateKeys.SourceApp] = CadNodVersionInfo.SourceApp,
            [CadNodTemplateKeys.LastUpdateTitleBlockFound] = result.TitleBlockFound.ToString(CultureInfo.InvariantCulture),
            [CadNodTemplateKeys.LastUpdateTitleBlockReferences] = result.TitleBlockReferenceCount.ToString(CultureInfo.InvariantCulture),
            [CadNodTemplateKeys.LastUpdateAttributesUpdated] = result.AttributesUpdatedCount.ToString(CultureInfo.InvariantCulture),
            [CadNodTemplateKeys.LastUpdateMissingAttributeCount] = result.MissingDataCount.ToString(CultureInfo.InvariantCulture),
            [CadNodTemplateKeys.LastUpdateMissingAttributeTags] = string.Join(", ", result.MissingAttributeTags),
            [CadNodTemplateKeys.LastUpdateTextEntities] = result.UpdatedTextCount.ToString(CultureInfo.InvariantCulture),
            [CadNodTemplateKeys.LastUpdateCircleEntities] = result.UpdatedCircleCount.ToString(CultureInfo.InvariantCulture),
            [CadNodTemplateKeys.LastUpdateAdjoiningParcelLines] = result.UpdatedAdjoiningParcelLineCount.ToString(CultureInfo.InvariantCulture),
            [CadNodTemplateKeys.LastUpdateAdjoiningParcelLabels] = result.UpdatedAdjoiningParcelLabelCount.ToString(CultureInfo.InvariantCulture),
            [CadNodTemplateKeys.LastUpdateCornerMonuments] = result.CornerMonumentCount.ToString(CultureInfo.InvariantCulture),
            [CadNodTemplateKeys.LastUpdateBoundaryCornerMonuments] = result.BoundaryCornerMonumentCount.ToString(CultureInfo.InvariantCulture),
            [CadNodTemplateKeys.LastUpdateWipeoutSurrogates] = result.WipeoutSurrogateCount.ToString(CultureInfo.InvariantCulture),
            [CadNodTemplateKeys.LastUpdateCornerLabels] = result.UpdatedCornerLabelCount.ToString(CultureInfo.InvariantCulture),
            [CadNodTemplateKeys.LastUpdateCornerLabelHeight] = result.CornerLabelHeight.ToString("0.####", CultureInfo.InvariantCulture),
            [CadNodTemplateKeys.LastUpdateCornerLabelOffset] = result.CornerLabelOffset.ToString("0.####", CultureInfo.InvariantCulture),
            [CadNodTemplateKeys.LastUpdateCornerLabelLayer] = result.CornerLabelLayer,
            [CadNodTemplateKeys.LastUpdateCornerLabelLinetypeScale] = result.CornerLabelLinetypeScale.ToString("0.####", CultureInfo.InvariantCulture),
            [CadNodTemplateKeys.LastUpdateVersion] = CadNodVersionInfo.Main,
            [TitleBlockKeys.LastUpdateUtc] = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// Returns the first non-blank value for any of the keys, trimmed, or an empty string. Sources
    /// are searched tier by tier: well-known values, then each namespace in list order, then the
    /// product dictionary. A later key in an earlier tier therefore beats an earlier key in a later
    /// tier.
    /// </summary>
    private static string FirstSidecarValue(CadNodSidecarData sidecar, params string[] keys)
    {
        var values = SidecarStore.CollectWellKnownValues(sidecar);
        foreach (var key in keys)
        {
            if (values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        foreach (var namespaceName in new[]
                 {
                     SurveyPlottingDefaults.PlottingNamespace,
                     CadNodTemplateKeys.PlottingNamespace,
                     CadLayerNames.SurveyPlanLineworkNamespace,
                     CadNodTemplateKeys.SurveyPlanLineworkNamespace,
                     "EPIC_TITLE_BLOCK",
                     "EPIC_TITLE_BLOCK_UPDATE",
                     TitleBlockKeys.EpicUpdateNamespace,
                     "EPIC_PARCEL_SELECTION",
                     CadNodTemplateKeys.CornerLabelNamespace,
                     CadNodTemplateKeys.TitleBlockNamespace,
                 })
        {
            var namespacedValues = SidecarStore.CollectStringValues(sidecar, namespaceName);
            foreach (var key in keys)
            {
                if (namespacedValues.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
        }

        // Product dictionary values may be non-strings; they are converted with invariant culture,
        // and null converts to an empty string, which is skipped.
        if (sidecar.Dictionaries.TryGetValue(CadNodDataService.ProductDictionaryName, out var dictionary))
        {
            foreach (var key in keys)
            {
                if (dictionary.TryGetValue(key, out var value))
                {
                    var normalized = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(normalized))
                    {
                        return normalized.Trim();
                    }
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Tries invariant culture first, then the current culture with thousands separators. In a
    /// culture whose decimal separator is a comma, "1,5" fails the first parse and then yields 1.5.
    /// An empty or unparseable value returns the fallback. Zero or negative results are returned as
    /// parsed, so callers check the range themselves.
    /// </summary>
    private static double ResolveDouble(CadNodSidecarData sidecar, string key, double fallback)
    {
        var value = FirstSidecarValue(sidecar, key);
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            && !double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out parsed))
        {
            return fallback;
        }

        return parsed;
    }

    /// <summary>
    /// Null or whitespace becomes an empty string; otherwise the tag is trimmed and upper-cased
    /// invariantly, so " title " becomes "TITLE".
    /// </summary>
    private static string NormalizeTag(string? tag)
    {
        return string.IsNullOrWhiteSpace(tag) ? string.Empty : tag.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Strips any directory and the last extension, then one trailing block file extension if still
    /// present, so paths and bare block names compare alike.
    /// </summary>
    private static string NormalizeTemplateName(string value)
    {
        var normalized = Path.GetFileNameWithoutExtension(value.Trim());
        return normalized.EndsWith(FormatRegistry.BlockFileExtension, StringComparison.OrdinalIgnoreCase)
            ? normalized[..^FormatRegistry.BlockFileExtension.Length]
            : normalized;
    }

    /// <summary>
    /// Case-insensitive substring match of the normalized block name against a fixed list; any hit
    /// counts.
    /// </summary>
    private static bool IsLikelyTitleBlockReference(ScBlockReference reference)
    {
        var blockName = NormalizeTemplateName(reference.BlockName);
        return blockName.Contains("TITLE", StringComparison.OrdinalIgnoreCase)
               || blockName.Contains("TITLEBLOCK", StringComparison.OrdinalIgnoreCase)
               || blockName.Contains("EPIC", StringComparison.OrdinalIgnoreCase)
               || blockName.Contains("LORDEVIA", StringComparison.OrdinalIgnoreCase)
               || blockName.Contains("STEALTH", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Qualifies a polyline for monuments and labels when it is closed, has at least three vertices
    /// and lies on one of CornerBoundaryLayers, ignoring case.
    /// </summary>
    private static bool CanUpdateCornerMonuments(ScPolyline polyline)
    {
        return polyline.IsClosed
               && polyline.Vertices.Count >= 3
               && CornerBoundaryLayers.Contains(polyline.LayerName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts from the title block step; MissingAttributeTags is already sorted and de-duplicated.
    /// </summary>
    private sealed record UpdateTitleBlockResult(
        bool TitleBlockFound,
        int TitleBlockReferenceCount,
        int AttributesUpdatedCount,
        IReadOnlyList<string> MissingAttributeTags);

    /// <summary>
    /// Counts and label settings from the corner step. WipeoutSurrogateCount equals
    /// CornerMonumentCount because one wipeout is made per vertex outline.
    /// </summary>
    private sealed record UpdatePlanCornerResult(
        int CornerMonumentCount,
        int BoundaryCornerMonumentCount,
        int WipeoutSurrogateCount,
        int CornerLabelCount,
        double CornerLabelHeight,
        double CornerLabelOffset,
        string CornerLabelLayer,
        double CornerLabelLinetypeScale);
}
