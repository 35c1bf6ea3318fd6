/*
 * Turns the blocks, inserts, tables, dimensions, leaders, multileaders and attributes of an
 * ACadSharp drawing into the app's Sc entity model. ImportBlock builds a block definition whose
 * child entities and attribute definitions are moved so the block's base point becomes the origin.
 * ImportInsert asks the shared BlockDefinitionResolver for that definition and falls back to
 * exploding the insert into loose entities. Tables and dimensions reuse these paths before falling
 * back to other output. Every method records its outcome in the counters and messages of a shared
 * ImportStatistics instance.
 */
using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using CSMath;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;

namespace CadImport;

public sealed partial class CadEntityImporter
{
    /// <summary>
    /// Returns null when the record is not importable. Otherwise child entities are converted with
    /// blockAttribute true and shifted by the negative base point, so a base point of (10,5) moves
    /// a child at (12,5) to (2,0). BlocksImported is incremented only when a definition is
    /// returned.
    /// </summary>
    private static ScBlockDefinition? ImportBlock(BlockRecord blockRecord, BlockDefinitionResolver context)
    {
        if (!IsImportableBlock(blockRecord, context.Document))
            return null;

        // When the record has no BlockEntity the base point is the origin, so ShiftEntity leaves
        // every child where it is.
        var basePoint = ToScPoint(blockRecord.BlockEntity?.BasePoint ?? new XYZ(0.0, 0.0, 0.0));
        var definitionEntities = new List<ScEntity>();
        var definitionAttributes = new List<ScBlockAttributeDefinition>();

        foreach (var entity in blockRecord.Entities)
        {
            // Attribute definitions found among the entities go into the attribute list instead of
            // the geometry list. A tagless one converts to null and is dropped without being
            // counted.
            if (entity is AttributeDefinition attributeDefinition)
            {
                var definition = ToBlockAttributeDefinition(attributeDefinition, basePoint);
                if (definition is null) continue;
                definitionAttributes.Add(definition);
                context.Diagnostics.AttributesImported++;
                continue;
            }

            foreach (var converted in ConvertEntity(entity, context.Diagnostics, context, blockAttribute: true))
            {
                ShiftEntity(converted, basePoint);
                definitionEntities.Add(converted);
            }
        }

        // Adds definitions from AttributeDefinitions, skipping any whose tag, ignoring case,
        // matches one already collected. A definition present in both collections is therefore
        // added and counted once.
        foreach (var attributeDefinition in blockRecord.AttributeDefinitions)
        {
            if (definitionAttributes.Any(existing => string.Equals(existing.Tag, attributeDefinition.Tag, StringComparison.OrdinalIgnoreCase)))
                continue;

            var definition = ToBlockAttributeDefinition(attributeDefinition, basePoint);
            if (definition is null) continue;
            definitionAttributes.Add(definition);
            context.Diagnostics.AttributesImported++;
        }

        var scDefinition = new ScBlockDefinition(
            blockRecord.Name,
            basePoint,
            definitionEntities,
            blockRecord.BlockEntity?.Comments ?? string.Empty,
            blockRecord.Units.ToString(),
            blockRecord.IsExplodable,
            definitionAttributes);

        context.Diagnostics.BlocksImported++;
        return scDefinition;
    }

    /// <summary>
    /// Rejects model space and paper space, matched both by reference and by name. It also rejects
    /// blank names, records bound to a layout and unloaded records. The name check catches a record
    /// named "*Paper_Space" that is not the document's PaperSpace instance.
    /// </summary>
    private static bool IsImportableBlock(BlockRecord blockRecord, CadDocument document)
    {
        if (ReferenceEquals(blockRecord, document.ModelSpace) ||
            ReferenceEquals(blockRecord, document.PaperSpace) ||
            string.IsNullOrWhiteSpace(blockRecord.Name) ||
            blockRecord.Layout is not null ||
            blockRecord.IsUnloaded)
        {
            return false;
        }

        return !blockRecord.Name.Equals("*Model_Space", StringComparison.OrdinalIgnoreCase) &&
               !blockRecord.Name.Equals("*Paper_Space", StringComparison.OrdinalIgnoreCase);
    }

    private static void ShiftEntity(ScEntity entity, ScPoint basePoint)
    {
        // Skips the translation when both coordinates are within 1e-7 of zero, for example
        // (0.00000005, 0).
        if (Math.Abs(basePoint.PreciseX) <= 0.0000001 &&
            Math.Abs(basePoint.PreciseY) <= 0.0000001) return;

        entity.Translate(-basePoint.PreciseX, -basePoint.PreciseY);
    }

    /// <summary>
    /// Produces a single block reference when the resolver yields a definition. Otherwise it counts
    /// the insert as skipped and returns whatever ExplodeInsert produces, which may be an empty
    /// list. The insertion point and rotation are converted from object coordinates using the
    /// insert's normal before the transform is built.
    /// </summary>
    private static List<ScEntity> ImportInsert(Insert insert, LayerStyleKey layer, ImportStatistics diagnostics, BlockDefinitionResolver context)
    {
        var definition = context.GetOrBuildBlockDefinition(insert.Block);
        if (definition is null)
        {
            diagnostics.InsertsSkipped++;
            return ExplodeInsert(insert, diagnostics, context);
        }

        var position = ObjectToWorldPoint(insert.InsertPoint, insert.Normal);
        var transform = BlockInsertTransform.Create(position, insert.XScale, insert.YScale, ObjectToWorldAngle(insert.Rotation, insert.Normal));
        // Each attribute reference is expressed in the insert's local frame through the same
        // transform. Tagless attributes convert to null and are removed, so AttributesImported
        // counts only the attributes kept.
        var attributes = insert.Attributes
            .Select(attribute => ToBlockAttributeReference(attribute, transform))
            .Where(attribute => attribute is not null)
            .Select(attribute => attribute!)
            .ToList();

        diagnostics.InsertsImported++;
        diagnostics.AttributesImported += attributes.Count;

        // Scale and rotation are taken from the transform rather than from the insert directly,
        // and are clamped to float for the Sc model.
        var converted = new ScBlockReference(
            definition,
            position,
            ClampToFloat(transform.ScaleX),
            ClampToFloat(transform.ScaleY),
            ClampToFloat(transform.RotationDegrees),
            layer.LayerName,
            layer.ColorName,
            layer.LineTypeName,
            layer.LineWeight,
            attributes);
        ExportBlockReference(converted, transform, diagnostics);
        return [converted];
    }

    /// <summary>
    /// Converts each exploded child with blockAttribute false. A message is added only when at
    /// least one entity results. An explode that yields nothing returns an empty list silently. An
    /// exception is caught, logged with the block name or "&lt;unnamed&gt;", and turned into an
    /// empty list instead of propagating.
    /// </summary>
    private static List<ScEntity> ExplodeInsert(Insert insert, ImportStatistics diagnostics, BlockDefinitionResolver context)
    {
        try
        {
            var exploded = new List<ScEntity>();
            foreach (var child in insert.Explode())
            {
                exploded.AddRange(ConvertEntity(child, diagnostics, context, blockAttribute: false));
            }

            if (exploded.Count > 0)
            {
                diagnostics.Messages.Add(
                    $"DXF INSERT '{insert.Block?.Name ?? "<unnamed>"}' could not be resolved as a block definition, so its child entities were imported directly.");
            }
            return exploded;
        }
        catch (Exception ex)
        {
            diagnostics.Messages.Add(
                $"DXF INSERT '{insert.Block?.Name ?? "<unnamed>"}' could not be resolved or exploded: {ex.Message}");
            return [];
        }
    }

    /// <summary>
    /// The table is counted before its outcome is known. Exploding is tried first. When it yields
    /// nothing, or throws, because ImportExploded catches and returns empty, the table is handled
    /// as an Insert through ImportInsert.
    /// </summary>
    private static List<ScEntity> ImportTable(
        TableEntity table,
        LayerStyleKey layer,
        ImportStatistics diagnostics,
        BlockDefinitionResolver context)
    {
        diagnostics.TablesImported++;

        var converted = ImportExploded(table, diagnostics, context, "TABLE");
        if (converted.Count > 0)
            return converted;

        return ImportInsert(table, layer, diagnostics, context);
    }

    /// <summary>
    /// Every dimension is counted, even one that ends up producing no entities. When its block
    /// resolves, the result is one block reference at (0,0) with scale 1 and rotation 0. Otherwise
    /// only the measurement text is produced, with no geometry.
    /// </summary>
    private static List<ScEntity> ImportDimension(Dimension dimension, LayerStyleKey layer, ImportStatistics diagnostics, BlockDefinitionResolver context)
    {
        diagnostics.DimensionsImported++;

        if (dimension.Block is not null)
        {
            var definition = context.GetOrBuildBlockDefinition(dimension.Block);
            if (definition is not null)
            {
                var converted = new ScBlockReference(
                    definition,
                    new ScPoint(0, 0),
                    1f,
                    1f,
                    0f,
                    layer.LayerName,
                    layer.ColorName,
                    layer.LineTypeName,
                    layer.LineWeight);
                return [converted];
            }
        }

        var entities = new List<ScEntity>();
        // A non-blank text override wins. A blank override falls back to the computed measurement
        // text. If both are blank the returned list is empty.
        var measurementText = string.IsNullOrWhiteSpace(dimension.Text) ? dimension.GetMeasurementText() : dimension.Text;
        if (!string.IsNullOrWhiteSpace(measurementText))
        {
            var position = ToScPoint(dimension.TextMiddlePoint);
            // Text height comes from the dimension style when that height is positive. A null
            // style or a non-positive height falls back to 2.5.
            var text = new ScDText(
                position,
                measurementText!,
                ClampToFloat(dimension.Style?.TextHeight > 0 ? dimension.Style.TextHeight : 2.5),
                layer.LayerName,
                layer.ColorName,
                layer.LineTypeName,
                layer.LineWeight);
            text.SetRotationDegrees(RadiansToNormalizedDegrees(dimension.TextRotation));
            entities.Add(text);
        }

        return entities;
    }

    /// <summary>
    /// Vertices are mapped to world points through the leader's normal, and a leader line is
    /// emitted only with at least two points. The associated annotation is converted separately.
    /// LeadersImported rises once per leader that produced anything, whether line, annotation or
    /// both.
    /// </summary>
    private static List<ScEntity> ImportLeader(Leader leader, LayerStyleKey layer, ImportStatistics diagnostics, BlockDefinitionResolver context)
    {
        var converted = new List<ScEntity>();
        var points = leader.Vertices.Select(vertex => ObjectToWorldPoint(vertex, leader.Normal)).ToList();
        if (points.Count >= 2)
        {
            var scale = LeaderTextHeight(leader);
            converted.Add(new ScLeader(points, scale, layer.LayerName, layer.ColorName, layer.LineTypeName, layer.LineWeight));
        }

        if (leader.AssociatedAnnotation is not null)
        {
            converted.AddRange(ConvertEntity(leader.AssociatedAnnotation, diagnostics, context, blockAttribute: false));
        }

        if (converted.Count > 0)
            diagnostics.LeadersImported++;

        return converted;
    }

    /// <summary>
    /// Derives a size from the first segment: 12% of its length, clamped to 0.75 to 3. A length of
    /// 10 gives 1.2, 50 gives 6 and so 3, and 2 gives 0.24 and so 0.75. Fewer than two vertices
    /// give 1.
    /// </summary>
    private static float LeaderTextHeight(Leader leader)
    {
        if (leader.Vertices.Count < 2)
            return 1f;

        var first = ObjectToWorldPoint(leader.Vertices[0], leader.Normal);
        var second = ObjectToWorldPoint(leader.Vertices[1], leader.Normal);
        var length = ScPoint.PreciseDistance(first, second);
        return ClampToFloat(Math.Clamp(length * 0.12, 0.75, 3.0));
    }

    /// <summary>
    /// Every line of every leader root with at least two points becomes its own ScLeader. Points go
    /// through ToScPoint with no normal conversion, unlike ImportLeader. A non-blank label adds one
    /// MText. The counter still rises only once per multileader.
    /// </summary>
    private static List<ScEntity> ImportMultiLeader(MultiLeader multiLeader, LayerStyleKey layer, ImportStatistics diagnostics)
    {
        var converted = new List<ScEntity>();
        foreach (var root in multiLeader.ContextData.LeaderRoots)
        {
            foreach (var line in root.Lines)
            {
                var points = line.Points.Select(ToScPoint).ToList();
                if (points.Count >= 2)
                {
                    converted.Add(new ScLeader(
                        points,
                        LeaderTextHeight(points),
                        layer.LayerName,
                        layer.ColorName,
                        layer.LineTypeName,
                        layer.LineWeight));
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(multiLeader.ContextData.TextLabel))
        {
            // Height falls back to 2.5 when non-positive, and the boundary width is raised to at
            // least 1.0.
            var text = new ScMText(
                ToScPoint(multiLeader.ContextData.TextLocation),
                multiLeader.ContextData.TextLabel,
                ClampToFloat(multiLeader.ContextData.TextHeight <= 0 ? 2.5 : multiLeader.ContextData.TextHeight),
                ClampToFloat(Math.Max(multiLeader.ContextData.BoundaryWidth, 1.0)),
                layer.LayerName,
                layer.ColorName,
                layer.LineTypeName,
                layer.LineWeight);
            text.SetRotationDegrees(RadiansToNormalizedDegrees(multiLeader.ContextData.TextRotation));
            converted.Add(text);
        }

        if (converted.Count > 0)
            diagnostics.LeadersImported++;

        return converted;
    }

    /// <summary>
    /// Uses the same 12%-clamped-to-0.75-to-3 rule as the Leader overload, applied to points that
    /// are already converted.
    /// </summary>
    private static float LeaderTextHeight(IReadOnlyList<ScPoint> points)
    {
        if (points.Count < 2)
            return 1f;

        var first = points[0];
        var second = points[1];
        var length = ScPoint.PreciseDistance(first, second);
        return ClampToFloat(Math.Clamp(length * 0.12, 0.75, 3.0));
    }

    /// <summary>
    /// A standalone attribute definition outside a block becomes ordinary text through ConvertText
    /// and is counted as an attribute.
    /// </summary>
    private static List<ScEntity> ImportAttributeDefinition(AttributeDefinition attribute, LayerStyleKey layer, ImportStatistics diagnostics)
    {
        var converted = ConvertText(attribute, layer, diagnostics);
        diagnostics.AttributesImported++;
        return [converted];
    }

    /// <summary>
    /// Same handling as ImportAttributeDefinition, for attribute entities outside any insert.
    /// </summary>
    private static List<ScEntity> ImportAttributeEntity(AttributeEntity attribute, LayerStyleKey layer, ImportStatistics diagnostics)
    {
        var converted = ConvertText(attribute, layer, diagnostics);
        diagnostics.AttributesImported++;
        return [converted];
    }

    /// <summary>
    /// A tagless definition yields null and is skipped by callers. The world anchor point is
    /// shifted by the negative base point, matching the shift applied to definition entities.
    /// Missing values default: height 2.5, width factor 1, style "Standard", empty prompt and
    /// value. Visibility is the inverse of the Hidden flag.
    /// </summary>
    private static ScBlockAttributeDefinition? ToBlockAttributeDefinition(AttributeDefinition attribute, ScPoint basePoint)
    {
        if (string.IsNullOrWhiteSpace(attribute.Tag))
            return null;

        var layer = CreateLayerStyleKey(attribute);
        var position = ObjectToWorldPoint(GetTextAnchorPoint(attribute, null), attribute.Normal);
        var localPosition = position.Translate(-basePoint.PreciseX, -basePoint.PreciseY);
        var (styleFileName, styleFontFamily) = ResolveFontPair(attribute.Style);

        return new ScBlockAttributeDefinition(
            attribute.Tag,
            attribute.Prompt ?? string.Empty,
            attribute.Value ?? string.Empty,
            localPosition,
            ClampToFloat(attribute.Height <= 0 ? 2.5 : attribute.Height),
            ObjectToWorldAngle(attribute.Rotation, attribute.Normal),
            layer.LayerName,
            layer.ColorName,
            layer.LineTypeName,
            layer.LineWeight,
            attribute.Style?.Name ?? "Standard",
            !attribute.Flags.HasFlag(AttributeFlags.Hidden),
            attribute.Flags.HasFlag(AttributeFlags.Constant),
            attribute.Flags.HasFlag(AttributeFlags.Verify),
            attribute.Flags.HasFlag(AttributeFlags.Preset),
            horizontalJustification: ToHorizontalJustification(attribute.HorizontalAlignment),
            verticalJustification: ToVerticalJustification(attribute.VerticalAlignment),
            attachmentPoint: ToAttachmentPoint(attribute.HorizontalAlignment, attribute.VerticalAlignment),
            isUpsideDown: attribute.Mirror.HasFlag(TextMirrorFlag.UpsideDown),
            isBackwards: attribute.Mirror.HasFlag(TextMirrorFlag.Backward),
            widthFactor: ClampToFloat(attribute.WidthFactor <= 0 ? 1.0 : attribute.WidthFactor),
            fontName: styleFileName,
            fontStyle: styleFontFamily);
    }

    /// <summary>
    /// The position is mapped into the insert's local frame, and height is divided by the
    /// transform's uniform scale: height 5 on an insert scaled 2 stores 2.5. Rotation is made
    /// relative to the insert: an attribute at 30° on an insert at 90° gives −60 before
    /// NormalizeDegrees.
    /// </summary>
    private static ScBlockAttributeReference? ToBlockAttributeReference(AttributeEntity attribute, BlockInsertTransform transform)
    {
        if (string.IsNullOrWhiteSpace(attribute.Tag))
            return null;

        var layer = CreateLayerStyleKey(attribute);
        var scale = transform.UniformScale;
        var position = transform.ToLocal(ObjectToWorldPoint(GetTextAnchorPoint(attribute, null), attribute.Normal));
        var (styleFileName, styleFontFamily) = ResolveFontPair(attribute.Style);

        return new ScBlockAttributeReference(
            attribute.Tag,
            attribute.Value ?? string.Empty,
            position,
            ClampToFloat((attribute.Height <= 0 ? 2.5 : attribute.Height) / scale),
            NormalizeDegrees(ClampToFloat(ObjectToWorldAngle(attribute.Rotation, attribute.Normal) - transform.RotationDegrees)),
            layer.LayerName,
            layer.ColorName,
            layer.LineTypeName,
            layer.LineWeight,
            attribute.Style?.Name ?? "Standard",
            isVisible: !attribute.Flags.HasFlag(AttributeFlags.Hidden),
            horizontalJustification: ToHorizontalJustification(attribute.HorizontalAlignment),
            verticalJustification: ToVerticalJustification(attribute.VerticalAlignment),
            attachmentPoint: ToAttachmentPoint(attribute.HorizontalAlignment, attribute.VerticalAlignment),
            isUpsideDown: attribute.Mirror.HasFlag(TextMirrorFlag.UpsideDown),
            isBackwards: attribute.Mirror.HasFlag(TextMirrorFlag.Backward),
            widthFactor: ClampToFloat(attribute.WidthFactor <= 0 ? 1.0 : attribute.WidthFactor),
            textWidth: null,
            fontName: styleFileName,
            fontStyle: styleFontFamily);
    }

    /// <summary>
    /// The entity's runtime type decides which Explode runs: Hatch, TableEntity or Insert. Any
    /// other type yields no children. The kind string is only a label for messages and for
    /// counting. HatchesSkipped rises when a "HATCH" import ends empty or throws. For other kinds a
    /// failure only adds a message.
    /// </summary>
    private static List<ScEntity> ImportExploded(Entity entity, ImportStatistics diagnostics, BlockDefinitionResolver context, string kind)
    {
        try
        {
            IEnumerable<Entity> children = entity switch
            {
                Hatch hatch => hatch.Explode(),
                TableEntity table => table.Explode(),
                Insert insert => insert.Explode(),
                _ => Array.Empty<Entity>()
            };

            var exploded = new List<ScEntity>();
            foreach (var child in children)
            {
                exploded.AddRange(ConvertEntity(child, diagnostics, context, blockAttribute: false));
            }

            if (exploded.Count == 0 && kind.Equals("HATCH", StringComparison.OrdinalIgnoreCase))
            {
                diagnostics.HatchesSkipped++;
            }

            return exploded;
        }
        catch (Exception ex)
        {
            diagnostics.Messages.Add($"DXF {kind} could not be imported: {ex.Message}");
            if (kind.Equals("HATCH", StringComparison.OrdinalIgnoreCase))
            {
                diagnostics.HatchesSkipped++;
            }
            return [];
        }
    }
}
