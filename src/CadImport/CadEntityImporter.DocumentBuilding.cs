/*
 * Converts an in-memory drawing model into an ACadSharp CadDocument. Application ids and text
 * styles go in first, then layers, then block definitions, then top-level entities, and metadata
 * last. Layers and block records are kept in case-insensitive name maps that BuildEntity,
 * BuildBlockRecord and BuildInsert share, so every entity and insert resolves to a record that is
 * already in the document. Block records are created on first use, whether that comes from the
 * definitions list or from an insert, and their contents are built by recursing through
 * BuildEntity. Small switch helpers translate justification, attachment and mirror settings
 * between the model's enums and ACadSharp's.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.Types.Units;
using CSMath;
using Localization;
using Platform;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using AciBaseColor = ACadSharp.Color;
using AciEntity = ACadSharp.Entities.Entity;

namespace CadImport;

public sealed partial class CadEntityImporter
{
    /// <summary>
    /// Any horizontal alignment without its own arm maps to Left.
    /// </summary>
    private static TextHorizontalJustification ToHorizontalJustification(TextHorizontalAlignment value)
    {
        return value switch
        {
            TextHorizontalAlignment.Center => TextHorizontalJustification.Center,
            TextHorizontalAlignment.Right => TextHorizontalJustification.Right,
            TextHorizontalAlignment.Aligned => TextHorizontalJustification.Aligned,
            TextHorizontalAlignment.Middle => TextHorizontalJustification.Middle,
            TextHorizontalAlignment.Fit => TextHorizontalJustification.Fit,
            _ => TextHorizontalJustification.Left
        };
    }

    /// <summary>
    /// Any vertical alignment without its own arm maps to Baseline.
    /// </summary>
    private static TextVerticalJustification ToVerticalJustification(TextVerticalAlignmentType value)
    {
        return value switch
        {
            TextVerticalAlignmentType.Bottom => TextVerticalJustification.Bottom,
            TextVerticalAlignmentType.Middle => TextVerticalJustification.Middle,
            TextVerticalAlignmentType.Top => TextVerticalJustification.Top,
            _ => TextVerticalJustification.Baseline
        };
    }

    /// <summary>
    /// Collapses a horizontal/vertical pair into one of twelve attachment points. Center and Middle
    /// both select the centre column and Right the right column. Every other horizontal value,
    /// Aligned and Fit included, selects the left column. A vertical value other than Top, Middle
    /// or Bottom gives the row-less Center, Right or Left point. For example, (Baseline, Fit)
    /// reaches the last arm and gives Left.
    /// </summary>
    private static TextAttachmentPoint ToAttachmentPoint(
        TextHorizontalAlignment horizontal,
        TextVerticalAlignmentType vertical)
    {
        // Arms are tried in order, so the Top, Middle and Bottom rows must stay above the arms
        // whose vertical is a wildcard.
        return (vertical, horizontal) switch
        {
            (TextVerticalAlignmentType.Top, TextHorizontalAlignment.Center or TextHorizontalAlignment.Middle) => TextAttachmentPoint.TopCenter,
            (TextVerticalAlignmentType.Top, TextHorizontalAlignment.Right) => TextAttachmentPoint.TopRight,
            (TextVerticalAlignmentType.Top, _) => TextAttachmentPoint.TopLeft,
            (TextVerticalAlignmentType.Middle, TextHorizontalAlignment.Center or TextHorizontalAlignment.Middle) => TextAttachmentPoint.MiddleCenter,
            (TextVerticalAlignmentType.Middle, TextHorizontalAlignment.Right) => TextAttachmentPoint.MiddleRight,
            (TextVerticalAlignmentType.Middle, _) => TextAttachmentPoint.MiddleLeft,
            (TextVerticalAlignmentType.Bottom, TextHorizontalAlignment.Center or TextHorizontalAlignment.Middle) => TextAttachmentPoint.BottomCenter,
            (TextVerticalAlignmentType.Bottom, TextHorizontalAlignment.Right) => TextAttachmentPoint.BottomRight,
            (TextVerticalAlignmentType.Bottom, _) => TextAttachmentPoint.BottomLeft,
            (_, TextHorizontalAlignment.Center or TextHorizontalAlignment.Middle) => TextAttachmentPoint.Center,
            (_, TextHorizontalAlignment.Right) => TextAttachmentPoint.Right,
            _ => TextAttachmentPoint.Left
        };
    }

    /// <summary>
    /// Any value not listed, TopLeft among them, maps to TopLeft.
    /// </summary>
    private static TextAttachmentPoint ToAttachmentPointFromType(AttachmentPointType value)
    {
        return value switch
        {
            AttachmentPointType.TopCenter => TextAttachmentPoint.TopCenter,
            AttachmentPointType.TopRight => TextAttachmentPoint.TopRight,
            AttachmentPointType.MiddleLeft => TextAttachmentPoint.MiddleLeft,
            AttachmentPointType.MiddleCenter => TextAttachmentPoint.MiddleCenter,
            AttachmentPointType.MiddleRight => TextAttachmentPoint.MiddleRight,
            AttachmentPointType.BottomLeft => TextAttachmentPoint.BottomLeft,
            AttachmentPointType.BottomCenter => TextAttachmentPoint.BottomCenter,
            AttachmentPointType.BottomRight => TextAttachmentPoint.BottomRight,
            _ => TextAttachmentPoint.TopLeft
        };
    }

    /// <summary>
    /// Keeps only the column of an attachment point and drops the row. The three centre values give
    /// Center, the three right values give Right, and all others give Left.
    /// </summary>
    private static TextHorizontalJustification ToHorizontalJustificationFromType(AttachmentPointType value)
    {
        return value switch
        {
            AttachmentPointType.TopCenter or AttachmentPointType.MiddleCenter or AttachmentPointType.BottomCenter => TextHorizontalJustification.Center,
            AttachmentPointType.TopRight or AttachmentPointType.MiddleRight or AttachmentPointType.BottomRight => TextHorizontalJustification.Right,
            _ => TextHorizontalJustification.Left
        };
    }

    private static CadDocument BuildDocument(
        CadDrawing drawing,
        string title,
        CadNodSidecarData nodSidecarData,
        IEnumerable<string> registeredApplications,
        Dictionary<string, object> appMetadata,
        bool embedMetadata,
        ExportStatistics report)
    {
        CadDocument document = new(ACadVersion.AC1032);
        document.SummaryInfo.Title = title;
        // The report counts the collected names, whatever GetOrAddAppId does with a name the
        // document already holds.
        List<string> applicationNames = CollectApplicationNames(drawing, registeredApplications);

        foreach (string applicationName in applicationNames)
        {
            GetOrAddAppId(document, applicationName);
        }

        report.ExportedRegisteredAppCount = applicationNames.Count;
        // Text styles are added before any layer or entity is built, and those later call
        // GetOrCreateTextStyle on the same document.
        ImportTextStyles(document, drawing);

        // Case-insensitive map from each source layer name to the layer object held by the
        // document; entities look up their layer here.
        Dictionary<string, Layer> layers = new(StringComparer.OrdinalIgnoreCase);
        foreach (CadLayer cadLayer in drawing.Layers.Layers)
        {
            Layer layer = BuildLayer(cadLayer, document);
            // The layer returned by TryAdd is stored rather than the one just built, so the map
            // points at whatever the document holds under that name. The key stays the source name
            // even when BuildLayer substituted StringTable.n() for a blank one.
            Layer added = document.Layers.TryAdd(layer);
            layers[cadLayer.Name] = added;
        }

        // If no source layer claimed the name from StringTable.n(), the document's own layer of
        // that name is mapped. ApplyEntityProperties sends blank layer names to that key, so those
        // entities still find a layer.
        if (!layers.ContainsKey(StringTable.n()) && document.Layers.TryGetValue(StringTable.n(), out Layer? defaultLayer))
        {
            layers[StringTable.n()] = defaultLayer;
        }

        // Shared with BuildInsert. A block reached first through an insert is not built again when
        // its definition comes up in this loop, and the reverse also holds.
        Dictionary<string, BlockRecord> createdBlocks = new(StringComparer.OrdinalIgnoreCase);
        foreach (ScBlockDefinition blockDefinition in drawing.BlockDefinitions)
        {
            BuildBlockRecord(blockDefinition, document, layers, createdBlocks, report);
        }

        // Source entities of a type BuildEntity has no arm for come back null and are dropped.
        foreach (ScEntity source in drawing.Entities)
        {
            AciEntity? entity = BuildEntity(source, document, layers, createdBlocks, report);
            if (entity is not null)
            {
                document.Entities.Add(entity);
            }
        }

        // Metadata is written after every layer and block exists, and it receives the final layer
        // map and application list.
        WriteMetadata(document, layers, nodSidecarData, applicationNames, appMetadata, embedMetadata, report);
        return document;
    }

    private static Layer BuildLayer(CadLayer source, CadDocument document)
    {
        // ACI 0 and 256 mean ByBlock and ByLayer, which a layer cannot use as its own colour, so
        // both become 7. Any other index is used as it stands.
        int colorIndex = LayerStandards.ColorNameToAci(source.ColorName);
        Layer layer = new(string.IsNullOrWhiteSpace(source.Name) ? StringTable.n() : source.Name);
        bool usesDefaultColor = colorIndex == 0 || colorIndex == 256;
        layer.Color = new AciBaseColor((short)(usesDefaultColor ? 7 : colorIndex));
        layer.IsOn = source.IsOn;
        layer.PlotFlag = source.IsPlotEnabled;
        layer.LineWeight = LineWeightFromValue(source.LineWeight);

        // When GetLineType returns null, the layer keeps the line type it was constructed with.
        LineType? lineType = GetLineType(document, source.LineTypeName);
        if (lineType is not null)
        {
            layer.LineType = lineType;
        }

        // Frozen and locked combine. A layer that is neither gets None, which replaces any flags
        // set by the constructor.
        LayerFlags flags = LayerFlags.None;
        if (source.IsFrozen)
        {
            flags |= LayerFlags.Frozen;
        }

        if (source.IsLocked)
        {
            flags |= LayerFlags.Locked;
        }

        layer.Flags = flags;
        return layer;
    }

    private static AciEntity? BuildEntity(
        ScEntity source,
        CadDocument document,
        IDictionary<string, Layer> layers,
        IDictionary<string, BlockRecord> createdBlocks,
        ExportStatistics report)
    {
        // Arcs run counter-clockwise from start angle to end angle, so a negative sweep is
        // flipped. A start of 90 with a sweep of -30 gives 60 to 90 degrees, while a sweep of 30
        // gives 90 to 120. Block references build or reuse their block record before the insert
        // exists.
        AciEntity? entity = source switch
        {
            ScLine line => new Line(ToXyz(line.Start), ToXyz(line.End)),
            ScPolyline polyline => BuildLwPolyline(polyline),
            ScCircle circle => new Circle
            {
                Center = ToXyz(circle.Center),
                Radius = circle.Radius
            },
            ScArc arc => new Arc(
                ToXyz(arc.Center),
                arc.Radius,
                ToRadians(arc.StartAngleDegrees + Math.Min(arc.SweepAngleDegrees, 0f)),
                ToRadians(arc.StartAngleDegrees + Math.Max(arc.SweepAngleDegrees, 0f))),
            ScDText text => BuildTextEntity(text, document),
            ScMText multiline => BuildMText(multiline, document),
            ScBlockReference blockReference => BuildInsert(blockReference, document, layers, createdBlocks, report),
            _ => null
        };

        // Layer, colour, line weight and extended data are applied only to entities that were
        // actually built.
        if (entity is not null)
        {
            ApplyEntityProperties(entity, source, document, layers);
            ImportEntityXData(entity, source, document, report);
        }

        return entity;
    }

    /// <summary>
    /// Returns the block record for a definition, building it at most once per name.
    /// </summary>
    private static BlockRecord BuildBlockRecord(
        ScBlockDefinition source,
        CadDocument document,
        IDictionary<string, Layer> layers,
        IDictionary<string, BlockRecord> createdBlocks,
        ExportStatistics report)
    {
        if (createdBlocks.TryGetValue(source.Name, out BlockRecord? created))
        {
            return created;
        }

        // A record already in the document is reused as it stands. The definition's entities and
        // attribute definitions are not added to it.
        if (document.BlockRecords.TryGetValue(source.Name, out BlockRecord? existing))
        {
            createdBlocks[source.Name] = existing;
            return existing;
        }

        BlockRecord record = new(source.Name)
        {
            IsExplodable = source.AllowExplode
        };

        // Unit text is parsed case-insensitively against UnitsType names, and a numeric string is
        // accepted as well. Null or unrecognised text leaves the record's default units.
        if (Enum.TryParse(source.Unit, true, out UnitsType units))
        {
            record.Units = units;
        }

        if (record.BlockEntity is not null && !string.IsNullOrWhiteSpace(source.Description))
        {
            record.BlockEntity.Comments = source.Description;
        }

        // The record enters the document and the shared map before its children are built. A child
        // insert naming this same block then finds it in the map instead of recursing without end.
        document.BlockRecords.Add(record);
        createdBlocks[source.Name] = record;

        foreach (ScEntity childEntity in source.Entities)
        {
            AciEntity? child = BuildEntity(childEntity, document, layers, createdBlocks, report);
            if (child is not null)
            {
                record.Entities.Add(child);
            }
        }

        // Attribute definitions are appended after the drawn entities of the block.
        foreach (ScBlockAttributeDefinition attDef in source.AttributeDefinitions)
        {
            record.Entities.Add(BuildAttributeDefinition(attDef, document, layers));
        }

        return record;
    }

    private static Insert BuildInsert(
        ScBlockReference source,
        CadDocument document,
        IDictionary<string, Layer> layers,
        IDictionary<string, BlockRecord> createdBlocks,
        ExportStatistics report)
    {
        // Resolves or creates the referenced block first, so an insert works even when its block
        // is missing from the drawing's definition list.
        BlockRecord definition = BuildBlockRecord(source.Definition, document, layers, createdBlocks, report);
        // ZScale is the magnitude of ScaleX, or 1 when ScaleX is within 1e-6 of zero. For example,
        // ScaleX -2 gives ZScale 2 and ScaleX 0 gives 1.
        Insert insert = new(definition)
        {
            InsertPoint = ToXyz(source.InsertionPoint),
            XScale = source.ScaleX,
            YScale = source.ScaleY,
            ZScale = Math.Abs(source.ScaleX) > 1e-6f ? Math.Abs(source.ScaleX) : 1.0,
            Rotation = ToRadians(source.RotationDegrees)
        };

        // Removes any attributes the new Insert already holds, so only the source's attribute
        // references remain. ToList copies the collection, so removals do not disturb the
        // enumeration.
        foreach (AttributeEntity defaultAttribute in insert.Attributes.ToList())
        {
            insert.Attributes.Remove(defaultAttribute);
        }

        foreach (ScBlockAttributeReference attribute in source.Attributes)
        {
            insert.Attributes.Add(BuildAttributeEntity(source, attribute, document, layers));
        }

        return insert;
    }

    private static AttributeDefinition BuildAttributeDefinition(
        ScBlockAttributeDefinition source,
        CadDocument document,
        IDictionary<string, Layer> layers)
    {
        // Each source boolean adds one flag. Invisible is added when IsVisible is false.
        AttributeFlags flags = AttributeFlags.None;
        if (!source.IsVisible)
        {
            flags |= AttributeFlags.Invisible;
        }

        if (source.IsConstant)
        {
            flags |= AttributeFlags.Constant;
        }

        if (source.IsVerifiable)
        {
            flags |= AttributeFlags.Verification;
        }

        if (source.IsPreset)
        {
            flags |= AttributeFlags.Preset;
        }

        // InsertPoint is the first baseline start for the chosen justification, while
        // AlignmentPoint keeps the raw position as the justification anchor. For Left/Baseline
        // text the two points are equal.
        AttributeDefinition attDef = new()
        {
            Tag = source.Tag,
            Prompt = source.Prompt,
            Value = source.DefaultValue,
            InsertPoint = ToXyz(OffsetForJustification(
                source.Position,
                source.DefaultValue,
                source.Height,
                source.RotationDegrees,
                source.StyleName,
                source.FontName,
                source.FontStyle,
                source.WidthFactor,
                source.IsUpsideDown,
                source.IsBackwards,
                source.HorizontalJustification,
                source.VerticalJustification)),
            AlignmentPoint = ToXyz(source.Position),
            Height = source.Height,
            Rotation = ToRadians(source.RotationDegrees),
            WidthFactor = source.WidthFactor,
            Style = GetOrCreateTextStyle(document, source.StyleName, source.FontName, source.Height, source.WidthFactor, source.FontStyle),
            HorizontalAlignment = ToHorizontalAlignment(source.HorizontalJustification),
            VerticalAlignment = ToVerticalAlignment(source.VerticalJustification),
            Mirror = ToMirrorFlag(source.IsUpsideDown, source.IsBackwards),
            Flags = flags
        };

        ApplyEntityProperties(attDef, source.LayerName, source.ColorName, source.LineWeight, layers);
        return attDef;
    }

    private static AttributeEntity BuildAttributeEntity(
        ScBlockReference insert,
        ScBlockAttributeReference source,
        CadDocument document,
        IDictionary<string, Layer> layers)
    {
        // Height is scaled by the mean of the absolute X and Y scales, floored at 0.001 so that a
        // zero-scaled insert never yields zero height. For example, ScaleX 2 and ScaleY -4 give 3,
        // so a height of 2.5 becomes 7.5.
        float scale = Math.Max((Math.Abs(insert.ScaleX) + Math.Abs(insert.ScaleY)) / 2f, 0.001f);
        // The position goes through the transform built from the insert, and InsertPoint,
        // AlignmentPoint and the justification offset all derive from the result.
        ScPoint transformed = insert.CreateTransform().TransformPoint(source.Position);
        float height = source.Height * scale;
        // The attribute's own rotation adds to the insert's rotation, so 30 plus 45 gives 75
        // degrees.
        float rotation = source.RotationDegrees + insert.RotationDegrees;

        AttributeEntity attribute = new()
        {
            Tag = source.Tag,
            Value = source.Value,
            InsertPoint = ToXyz(OffsetForJustification(
                transformed,
                source.Value,
                height,
                rotation,
                source.StyleName,
                source.FontName,
                source.FontStyle,
                source.WidthFactor,
                source.IsUpsideDown,
                source.IsBackwards,
                source.HorizontalJustification,
                source.VerticalJustification)),
            AlignmentPoint = ToXyz(transformed),
            Height = height,
            Rotation = ToRadians(rotation),
            WidthFactor = source.WidthFactor,
            Style = GetOrCreateTextStyle(document, source.StyleName, source.FontName, height, source.WidthFactor, source.FontStyle),
            HorizontalAlignment = ToHorizontalAlignment(source.HorizontalJustification),
            VerticalAlignment = ToVerticalAlignment(source.VerticalJustification),
            Mirror = ToMirrorFlag(source.IsUpsideDown, source.IsBackwards),
            Flags = source.IsVisible ? AttributeFlags.None : AttributeFlags.Invisible
        };

        ApplyEntityProperties(attribute, source.LayerName, source.ColorName, source.LineWeight, layers);
        return attribute;
    }

    private static ScPoint OffsetForJustification(
        ScPoint position,
        string value,
        float height,
        float degrees,
        string? styleName,
        string? fontName,
        string fontStyle,
        float widthFactor,
        bool upsideDown,
        bool backwards,
        TextHorizontalJustification horizontalJustification,
        TextVerticalJustification verticalJustification)
    {
        // Left/Baseline text starts exactly at its anchor, so no layout probe is needed.
        if (horizontalJustification == TextHorizontalJustification.Left &&
            verticalJustification == TextVerticalJustification.Baseline)
        {
            return position;
        }

        // Builds a throwaway ScDText at the anchor with the same text, height, rotation, style and
        // justification, and reads its first baseline start. The offset therefore comes from the
        // model's own text layout. A null value becomes an empty string.
        ScDText probe = new(position, value ?? string.Empty, height, StringTable.n(), StringTable.bHx(), StringTable.bHv(), 0f, null);
        probe.SetRotationDegrees(degrees);
        // A width factor of zero or less becomes 1, and the oblique angle is forced to 0. The
        // attachment point is found by a round trip through ToHorizontalAlignment and
        // ToVerticalAlignment, so Aligned or Fit justification lands in the left column.
        probe.SetTextProperties(
            styleName,
            fontName,
            fontStyle,
            widthFactor <= 0 ? 1f : widthFactor,
            0f,
            upsideDown,
            backwards,
            horizontalJustification,
            verticalJustification,
            ToAttachmentPoint(ToHorizontalAlignment(horizontalJustification), ToVerticalAlignment(verticalJustification)));

        return probe.GetFirstBaselineStart();
    }

    private static void ApplyEntityProperties(
        AciEntity entity,
        string layerName,
        string colorName,
        float lineWeight,
        IDictionary<string, Layer> layers)
    {
        // Blank layer names use the StringTable.n() key. A name missing from the map leaves the
        // entity's layer untouched.
        string key = string.IsNullOrWhiteSpace(layerName) ? StringTable.n() : layerName;
        if (layers.TryGetValue(key, out Layer? layer))
        {
            entity.Layer = layer;
        }

        // 0 and 256 become ByBlock and ByLayer. Any other index is clamped into 1 to 255, so -1
        // becomes 1 and 300 becomes 255.
        int colorIndex = LayerStandards.ColorNameToAci(colorName);
        entity.Color = colorIndex switch
        {
            0 => AciBaseColor.ByBlock,
            256 => AciBaseColor.ByLayer,
            _ => new AciBaseColor((short)Math.Clamp(colorIndex, 1, 255))
        };

        entity.LineWeight = LineWeightFromValue(lineWeight);
    }

    /// <summary>
    /// Aligned, Fit and any other unlisted justification map to Left, so this is not the inverse of
    /// ToHorizontalJustification.
    /// </summary>
    private static TextHorizontalAlignment ToHorizontalAlignment(TextHorizontalJustification value)
    {
        return value switch
        {
            TextHorizontalJustification.Center => TextHorizontalAlignment.Center,
            TextHorizontalJustification.Right => TextHorizontalAlignment.Right,
            TextHorizontalJustification.Middle => TextHorizontalAlignment.Middle,
            _ => TextHorizontalAlignment.Left
        };
    }

    /// <summary>
    /// Any vertical justification not listed maps to Baseline.
    /// </summary>
    private static TextVerticalAlignmentType ToVerticalAlignment(TextVerticalJustification value)
    {
        return value switch
        {
            TextVerticalJustification.Bottom => TextVerticalAlignmentType.Bottom,
            TextVerticalJustification.Middle => TextVerticalAlignmentType.Middle,
            TextVerticalJustification.Top => TextVerticalAlignmentType.Top,
            _ => TextVerticalAlignmentType.Baseline
        };
    }

    /// <summary>
    /// The two flags combine, so text that is both upside down and backwards gets both bits.
    /// </summary>
    private static TextMirrorFlag ToMirrorFlag(bool upsideDown, bool backwards)
    {
        TextMirrorFlag flag = TextMirrorFlag.None;
        if (upsideDown)
        {
            flag |= TextMirrorFlag.UpsideDown;
        }

        if (backwards)
        {
            flag |= TextMirrorFlag.Backward;
        }

        return flag;
    }

    private static LwPolyline BuildLwPolyline(ScPolyline source)
    {
        LwPolyline polyline = new()
        {
            IsClosed = source.IsClosed,
            ConstantWidth = source.ConstantWidth
        };

        // The bulge and width lists may be shorter than the vertex list, and missing entries
        // default to 0. Each vertex uses one segment width for both start and end, so a segment
        // cannot taper. Only X and Y are carried over.
        for (int i = 0; i < source.Vertices.Count; i++)
        {
            ScPoint vertex = source.Vertices[i];
            LwPolyline.Vertex dxfVertex = new(new XY(vertex.PreciseX, vertex.PreciseY))
            {
                Bulge = i < source.Bulges.Count ? source.Bulges[i] : 0.0,
                StartWidth = i < source.SegmentWidths.Count ? source.SegmentWidths[i] : 0.0,
                EndWidth = i < source.SegmentWidths.Count ? source.SegmentWidths[i] : 0.0
            };
            polyline.Vertices.Add(dxfVertex);
        }

        return polyline;
    }

    /// <summary>
    /// InsertPoint is the model's computed first baseline start, and AlignmentPoint is its
    /// insertion point, as OffsetForJustification does for attributes. The oblique angle is
    /// converted from degrees just like the rotation.
    /// </summary>
    private static TextEntity BuildTextEntity(ScDText source, CadDocument document)
    {
        return new TextEntity
        {
            Value = source.TextString,
            InsertPoint = ToXyz(source.GetFirstBaselineStart()),
            AlignmentPoint = ToXyz(source.InsertionPoint),
            Height = source.Height,
            Rotation = ToRadians(source.RotationDegrees),
            WidthFactor = source.WidthFactor,
            ObliqueAngle = ToRadians(source.ObliqueAngle),
            Mirror = ToMirrorFlag(source.IsUpsideDown, source.IsBackwards),
            HorizontalAlignment = ToHorizontalAlignment(source.HorizontalJustification),
            VerticalAlignment = ToVerticalAlignment(source.VerticalJustification),
            Style = GetOrCreateTextStyle(document, source.StyleName, source.FontName, source.Height, source.WidthFactor, source.FontStyle)
        };
    }

    /// <summary>
    /// The rectangle width and the horizontal width both take the source width, and line spacing is
    /// always AtLeast. Rotation is not set, so multiline text keeps the rotation given by the
    /// constructor.
    /// </summary>
    private static MText BuildMText(ScMText source, CadDocument document)
    {
        return new MText(source.TextString)
        {
            InsertPoint = ToXyz(source.InsertionPoint),
            Height = source.Height,
            RectangleWidth = source.Width,
            HorizontalWidth = source.Width,
            LineSpacingStyle = LineSpacingStyleType.AtLeast,
            AttachmentPoint = ToAttachmentPoint(source.AttachmentPoint),
            Style = GetOrCreateTextStyle(document, source.StyleName, source.FontName, source.Height, source.WidthFactor, source.FontStyle)
        };
    }
}
