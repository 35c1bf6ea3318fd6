/*
 * Converts a CAD drawing to and from a JSON document file in both directions. Saving goes through
 * CreateDocument, which copies the drawing's entities, block definitions, layers, styles and
 * settings into a CadDrawingDocument; the result is serialized and written to disk. Loading first
 * reads and deserializes the file, then ApplyDocument turns the document back into live objects
 * and loads them into a drawing. ApplyDocument builds block definitions first, nested ones
 * depth-first, because block references can only be created against a definition that already
 * exists. Entities of unknown type, or with incomplete geometry, are dropped in both directions
 * rather than failing the whole operation. The only shared state is the static serializer options,
 * used by both save and load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CloudSync2;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Terrain;

namespace CadImport;

public sealed class CadDrawingFileService
{
    /// <summary>
    /// Save and load share these options so that the camelCase names written out are the names read
    /// back. System.Text.Json matches property names case-sensitively by default, so reading with
    /// other options would leave properties unset.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
    public const string FileExtension = ".scad";
    public const string FileTypeDescription = "SeltaNo CAD Drawing";

    public async Task SaveDrawingAsync(string filePath, CadDrawing drawing, string documentName)
    {
        // The document is built and serialized fully in memory before the file is opened. An
        // exception from CreateDocument or the serializer therefore leaves an existing file at
        // this path unchanged.
        string contents = JsonSerializer.Serialize(CreateDocument(drawing, documentName), SerializerOptions);
        await File.WriteAllTextAsync(filePath, contents);
        // This is reached only after the write completes. If WriteAllTextAsync throws, the
        // exception propagates and the drawing is not marked as saved.
        drawing.MarkSaved();
    }

    public async Task<CadDrawingDocument> LoadDrawingAsync(string filePath)
    {
        string content = await File.ReadAllTextAsync(filePath);
        // A file holding only the JSON literal null deserializes to null, which is turned into an
        // InvalidOperationException; malformed JSON makes the serializer throw instead. The
        // returned document is not applied to any drawing here; ApplyDocument does that.
        return JsonSerializer.Deserialize<CadDrawingDocument>(content, SerializerOptions) ?? throw new InvalidOperationException(StringTable.eIU());
    }

    /// <summary>
    /// Builds a snapshot of the drawing, copying or cloning collections and settings so that later
    /// edits to the drawing do not change a document already built. Entities whose runtime type
    /// ToEntityDocument has no case for come back null. OfType then removes them, so they are left
    /// out of the file without an error.
    /// </summary>
    public CadDrawingDocument CreateDocument(CadDrawing drawing, string documentName, Dictionary<string, object>? projectMetadata = null)
    {
        // The format version is fixed at 1, and a blank name gets a fallback from the string
        // table. The viewport is reduced to zoom and pan, and the document-level XData is always
        // written empty. Project metadata is copied into a new dictionary, so adding or removing
        // keys later does not affect the caller's dictionary, though the values are the same
        // objects; null gives an empty dictionary.
        return new CadDrawingDocument
        {
            FileFormatVersion = 1,
            DrawingName = (string.IsNullOrWhiteSpace(documentName) ? StringTable.ug() : documentName),
            Entities = drawing.Entities.Select(ToEntityDocument).OfType<CadEntityDocument>().ToList(),
            BlockDefinitions = drawing.BlockDefinitions.Select(ToBlockDefinitionDocument).ToList(),
            Layers = drawing.Layers.Layers.Select(CloneLayer).ToList(),
            TextStyles = drawing.TextStyles.Styles.Select((CadTextStyle style) => style.Clone()).ToList(),
            CurrentTextStyle = drawing.TextStyles.CurrentStyleName,
            CurrentLayer = drawing.CurrentLayerName,
            CurrentColor = drawing.CurrentColorName,
            CurrentLineType = drawing.CurrentLineTypeName,
            CurrentLineWeight = drawing.CurrentLineWeight,
            DefaultLineWeight = drawing.DefaultLineWeight,
            LineWeightDisplayEnabled = drawing.LineWeightDisplayEnabled,
            DrawingUnits = drawing.DrawingUnits.Clone(),
            PointDisplaySettings = drawing.PointDisplaySettings.Clone(),
            PointLabelSettings = drawing.PointLabelSettings.Sanitized(),
            Viewport = new CadViewportDocument
            {
                ZoomScale = drawing.Viewport.ZoomScale,
                PanX = drawing.Viewport.PanX,
                PanY = drawing.Viewport.PanY
            },
            GridSettings = CloneGridSettings(drawing.GridSettings),
            SnapSettings = CloneOsnapSettings(drawing.OsnapSettings),
            XData = new CadXData(),
            Sketchpad = drawing.Sketchpad.ToDocument(),
            ProjectMetadata = ((projectMetadata == null) ? new Dictionary<string, object>() : new Dictionary<string, object>(projectMetadata))
        };
    }

    /// <summary>
    /// Rebuilds runtime objects from a loaded document and replaces the drawing's state with them.
    /// Block definitions are created first because model-space block references are built only
    /// against a definition found by name. A reference whose block name is unknown is dropped.
    /// </summary>
    public void ApplyDocument(CadDrawing drawing, CadDrawingDocument document)
    {
        // CreateBlockDefinitions returns at most one definition per non-blank name, in the order
        // the names first appear in the file.
        List<ScBlockDefinition> list = CreateBlockDefinitions(document.BlockDefinitions);
        // This builds a case-insensitive lookup by name. The GroupBy and First step keeps the
        // first definition if two names still collide, where ToDictionary on its own would throw
        // on a duplicate key.
        Dictionary<string, ScBlockDefinition> blockDefinitions = list.GroupBy((ScBlockDefinition definition) => definition.Name, StringComparer.OrdinalIgnoreCase).ToDictionary((IGrouping<string, ScBlockDefinition> group) => group.Key, (IGrouping<string, ScBlockDefinition> group) => group.First(), StringComparer.OrdinalIgnoreCase);
        List<ScEntity> list2 = new List<ScEntity>();
        foreach (CadEntityDocument bs in document.Entities)
        {
            // TryCreateEntity returns false for a null or unknown type string and for geometry
            // missing a required value. Such entries are skipped rather than aborting the load;
            // for example, a line saved without an End point simply disappears.
            if (TryCreateEntity(bs, blockDefinitions, out var entity) && entity != null)
            {
                list2.Add(entity);
            }
        }
        // This is logged before the drawing is touched, pairing the counts found in the file with
        // the counts actually created.
        LogLoadSummary(document, list, list2);
        // Every missing or blank value gets a default here. An empty layer list becomes a single
        // default layer flagged as current, and a blank current layer, colour or line type falls
        // back to string-table values. A missing viewport gives zoom 1 and pan 40, 40. Both line
        // weights pass through CadLineWeight before reaching the drawing.
        drawing.LoadDocumentState(list2, document.Layers.Count > 0 ? document.Layers : new List<CadLayer>(1)
        {
            new CadLayer(StringTable.n(), StringTable.CHW(), StringTable.bHv(), 0f)
            {
                IsCurrent = true
            }
        }, string.IsNullOrWhiteSpace(document.CurrentLayer) ? StringTable.n() : document.CurrentLayer, string.IsNullOrWhiteSpace(document.CurrentColor) ? StringTable.bHx() : document.CurrentColor, string.IsNullOrWhiteSpace(document.CurrentLineType) ? StringTable.bHv() : document.CurrentLineType, CadLineWeight.Normalize(document.CurrentLineWeight), CadLineWeight.ToNonNegative(document.DefaultLineWeight), document.LineWeightDisplayEnabled, document.DrawingUnits ?? new CadDrawingUnitsSettings(), document.GridSettings ?? new GridSettings(), document.SnapSettings ?? new OsnapSettings(), document.Viewport?.ZoomScale ?? 1f, document.Viewport?.PanX ?? 40f, document.Viewport?.PanY ?? 40f);
        // Text styles are replaced only when the file has at least one, so a document with an
        // empty list keeps the drawing's existing styles.
        if (document.TextStyles.Count > 0)
        {
            drawing.TextStyles.A(document.TextStyles, document.CurrentTextStyle);
        }
        // These are the same definition instances that the model-space block references created
        // above were built with.
        drawing.SetBlockDefinitions(list);
        // When the point display section is absent, the defaults are the string-table style, size
        // 5 and screen-relative sizing, the same defaults TryCreateEntity uses for single points.
        drawing.SetPointDisplayStyle(document.PointDisplaySettings?.StyleName ?? StringTable.bMo(), document.PointDisplaySettings?.Size ?? 5f, document.PointDisplaySettings?.IsScreenRelative ?? true);
        drawing.ApplyPointLabelSettings(document.PointLabelSettings ?? new PointLabelSettings());
        drawing.Sketchpad.LoadDocument(document.Sketchpad);
        // This runs last, after every setter above has been applied, matching SaveDrawingAsync,
        // which also marks the drawing as saved once its content matches a file.
        drawing.MarkSaved();
    }

    /// <summary>
    /// Writes a single log line of paired counts, file against created; for example, 10 entities in
    /// the file and 8 created shows that two were dropped. Block contents are counted one level
    /// deep: only the direct entities of each definition, not what nested references would expand
    /// to.
    /// </summary>
    private static void LogLoadSummary(CadDrawingDocument document, IReadOnlyList<ScBlockDefinition> blockDefinitions, IReadOnlyList<ScEntity> modelEntities)
    {
        // Counted on the document side, so entities of definitions that were skipped, such as
        // those with blank names, are still included here.
        int documentBlockEntityCount = document.BlockDefinitions.Sum((CadBlockDefinitionDocument d) => d.Entities.Count);
        int blockEntityCount = blockDefinitions.Sum((ScBlockDefinition d) => d.Entities.Count);
        // Marked entities and block references are each totalled over model space and block
        // contents together.
        int markedCount = modelEntities.Count(IsMarkedEntity) + blockDefinitions.SelectMany((ScBlockDefinition definition) => definition.Entities).Count(IsMarkedEntity);
        int blockReferenceCount = modelEntities.OfType<ScBlockReference>().Count() + blockDefinitions.SelectMany((ScBlockDefinition definition) => definition.Entities).OfType<ScBlockReference>().Count();
        // The nine parts are a header followed by eight label and value pairs. Each pair except
        // the last ends with the same separator string.
        string[] parts = new string[9]
        {
            StringTable.dEe(),
            $"{StringTable.dEF()}{document.Entities.Count}{StringTable.bIZ()}",
            $"{StringTable.dEf()}{modelEntities.Count}{StringTable.bIZ()}",
            $"{StringTable.dEG()}{document.BlockDefinitions.Count}{StringTable.bIZ()}",
            $"{StringTable.dEg()}{blockDefinitions.Count}{StringTable.bIZ()}",
            $"{StringTable.dEH()}{documentBlockEntityCount}{StringTable.bIZ()}",
            $"{StringTable.dEh()}{blockEntityCount}{StringTable.bIZ()}",
            $"{StringTable.dEI()}{markedCount}{StringTable.bIZ()}",
            $"{StringTable.dEi()}{blockReferenceCount}"
        };
        AppLogger.WriteLog(string.Concat(parts));
    }

    /// <summary>
    /// Classifies an entity by text matching alone, ignoring case in every comparison. An entity is
    /// marked when its layer name contains a lookup string. A block reference is also marked when
    /// its block name contains either of two strings, or when any XData item's string value
    /// contains either of two others.
    /// </summary>
    private static bool IsMarkedEntity(ScEntity entity)
    {
        // The layer test runs first for every entity type, so for example a plain line on a
        // matching layer counts as marked.
        if (!entity.LayerName.Equals(StringTable.CHF(), StringComparison.OrdinalIgnoreCase) && !entity.LayerName.Contains(StringTable.CHF(), StringComparison.OrdinalIgnoreCase))
        {
            if (entity is ScBlockReference scBlockReference)
            {
                if (!scBlockReference.BlockName.Contains(StringTable.CHF(), StringComparison.OrdinalIgnoreCase) && !scBlockReference.BlockName.Contains(StringTable.cGv(), StringComparison.OrdinalIgnoreCase))
                {
                    // An XData item with a null StringValue counts as no match instead of
                    // throwing.
                    return scBlockReference.XData.Items.Any((CadXDataItem item) => (item.StringValue?.Contains(StringTable.eBn(), StringComparison.OrdinalIgnoreCase) ?? false) || (item.StringValue?.Contains(StringTable.CachedString12873(), StringComparison.OrdinalIgnoreCase) ?? false));
                }

                return true;
            }

            // Any entity that is not a block reference and is not on a matching layer is never
            // marked.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Writes the entity's type string and only the geometry fields that type uses; every other
    /// geometry field keeps its default. Returns null for entity types with no case, and callers
    /// filter those out.
    /// </summary>
    private static CadEntityDocument? ToEntityDocument(ScEntity entity)
    {
        CadEntityGeometryDocument cadEntityGeometryDocument = new CadEntityGeometryDocument();
        string entityType;
        // In a type-pattern switch the first matching case wins, so the case order matters
        // wherever one entity class derives from another.
        switch (entity)
        {
            case ScLeader scLeader:
                entityType = StringTable.cHR();
                // A leader is stored with both its vertex list and its start and end points. On
                // load, the vertex list is preferred whenever it has at least two entries.
                cadEntityGeometryDocument.Vertices = scLeader.Vertices.ToList();
                cadEntityGeometryDocument.Start = scLeader.Start;
                cadEntityGeometryDocument.End = scLeader.End;
                cadEntityGeometryDocument.ArrowSize = scLeader.ArrowSize;
                break;
            case ScLine scLine:
                entityType = StringTable.cHs();
                cadEntityGeometryDocument.Start = scLine.Start;
                cadEntityGeometryDocument.End = scLine.End;
                break;
            case ScPolyline scPolyline:
                entityType = StringTable.cHt();
                // Lists are copied with ToList, so the document does not share them with the live
                // entity.
                cadEntityGeometryDocument.Vertices = scPolyline.Vertices.ToList();
                cadEntityGeometryDocument.IsClosed = scPolyline.IsClosed;
                cadEntityGeometryDocument.ConstantWidth = scPolyline.ConstantWidth;
                cadEntityGeometryDocument.SegmentWidths = scPolyline.SegmentWidths.ToList();
                cadEntityGeometryDocument.Bulges = scPolyline.Bulges.ToList();
                break;
            case ScCircle scCircle:
                entityType = StringTable.cHr();
                cadEntityGeometryDocument.Center = scCircle.Center;
                cadEntityGeometryDocument.Radius = scCircle.Radius;
                break;
            case ScArc scArc:
                entityType = StringTable.cHU();
                cadEntityGeometryDocument.Center = scArc.Center;
                cadEntityGeometryDocument.Radius = scArc.Radius;
                cadEntityGeometryDocument.StartAngleDegrees = scArc.StartAngleDegrees;
                cadEntityGeometryDocument.SweepAngleDegrees = scArc.SweepAngleDegrees;
                break;
            case ScPointEntity scPointEntity:
                entityType = StringTable.cHu();
                cadEntityGeometryDocument.Position = scPointEntity.Position;
                // Each point keeps its own display settings, separate from the drawing-wide point
                // display settings written by CreateDocument.
                cadEntityGeometryDocument.PointElevation = scPointEntity.Elevation;
                cadEntityGeometryDocument.PointStyleName = scPointEntity.DisplaySettings.StyleName;
                cadEntityGeometryDocument.PointSize = scPointEntity.DisplaySettings.Size;
                cadEntityGeometryDocument.PointSizeIsScreenRelative = scPointEntity.DisplaySettings.IsScreenRelative;
                break;
            case ScHatch scHatch:
                entityType = StringTable.cHv();
                cadEntityGeometryDocument.BoundaryVertices = scHatch.BoundaryVertices.ToList();
                cadEntityGeometryDocument.PatternName = scHatch.PatternName;
                break;
            case ScWipeout scWipeout:
                entityType = StringTable.cHx();
                cadEntityGeometryDocument.BoundaryVertices = scWipeout.BoundaryVertices.ToList();
                break;
            case ScRegion scRegion:
                entityType = StringTable.cHS();
                cadEntityGeometryDocument.Vertices = scRegion.Vertices.ToList();
                break;
            case ScEllipse scEllipse:
                entityType = StringTable.cHY();
                cadEntityGeometryDocument.Center = scEllipse.Center;
                cadEntityGeometryDocument.MajorRadius = scEllipse.MajorRadius;
                cadEntityGeometryDocument.MinorRadius = scEllipse.MinorRadius;
                cadEntityGeometryDocument.RotationDegrees = scEllipse.RotationDegrees;
                break;
            case ScConstructionLine scConstructionLine:
                entityType = StringTable.cgG();
                // The base point is stored in the Position field, and TryCreateEntity reads it
                // back from there.
                cadEntityGeometryDocument.Position = scConstructionLine.BasePoint;
                cadEntityGeometryDocument.DirectionX = scConstructionLine.DirectionX;
                cadEntityGeometryDocument.DirectionY = scConstructionLine.DirectionY;
                cadEntityGeometryDocument.IsRay = scConstructionLine.IsRay;
                break;
            case ScDonut scDonut:
                entityType = StringTable.cHW();
                cadEntityGeometryDocument.Center = scDonut.Center;
                cadEntityGeometryDocument.InnerRadius = scDonut.InnerRadius;
                cadEntityGeometryDocument.OuterRadius = scDonut.OuterRadius;
                break;
            case ScDText scDText:
                entityType = StringTable.cHw();
                cadEntityGeometryDocument.InsertionPoint = scDText.InsertionPoint;
                cadEntityGeometryDocument.Text = scDText.Text;
                cadEntityGeometryDocument.Height = scDText.Height;
                cadEntityGeometryDocument.RotationDegrees = scDText.RotationDegrees;
                cadEntityGeometryDocument.StyleName = scDText.StyleName;
                cadEntityGeometryDocument.FontName = scDText.FontName;
                cadEntityGeometryDocument.FontStyle = scDText.FontStyle;
                cadEntityGeometryDocument.WidthFactor = scDText.WidthFactor;
                cadEntityGeometryDocument.ObliqueAngle = scDText.ObliqueAngle;
                cadEntityGeometryDocument.IsUpsideDown = scDText.IsUpsideDown;
                cadEntityGeometryDocument.IsBackwards = scDText.IsBackwards;
                // Enum values are stored by name and parsed back with Enum.TryParse in
                // ApplyTextProperties, which substitutes defaults for names it cannot parse.
                cadEntityGeometryDocument.HorizontalJustification = scDText.HorizontalJustification.ToString();
                cadEntityGeometryDocument.VerticalJustification = scDText.VerticalJustification.ToString();
                cadEntityGeometryDocument.AttachmentPoint = scDText.AttachmentPoint.ToString();
                break;
            case ScMText scMText:
                entityType = StringTable.cHX();
                cadEntityGeometryDocument.InsertionPoint = scMText.InsertionPoint;
                cadEntityGeometryDocument.Text = scMText.Text;
                cadEntityGeometryDocument.Height = scMText.Height;
                cadEntityGeometryDocument.Width = scMText.Width;
                cadEntityGeometryDocument.RotationDegrees = scMText.RotationDegrees;
                cadEntityGeometryDocument.StyleName = scMText.StyleName;
                cadEntityGeometryDocument.FontName = scMText.FontName;
                cadEntityGeometryDocument.FontStyle = scMText.FontStyle;
                cadEntityGeometryDocument.WidthFactor = scMText.WidthFactor;
                cadEntityGeometryDocument.ObliqueAngle = scMText.ObliqueAngle;
                cadEntityGeometryDocument.IsUpsideDown = scMText.IsUpsideDown;
                cadEntityGeometryDocument.IsBackwards = scMText.IsBackwards;
                cadEntityGeometryDocument.HorizontalJustification = scMText.HorizontalJustification.ToString();
                cadEntityGeometryDocument.VerticalJustification = scMText.VerticalJustification.ToString();
                cadEntityGeometryDocument.AttachmentPoint = scMText.AttachmentPoint.ToString();
                // Each paragraph format is cloned, so the document keeps its own copies.
                cadEntityGeometryDocument.ParagraphFormats = scMText.ParagraphFormats.Select((CadMTextParagraphFormat paragraphFormat) => paragraphFormat.Clone()).ToList();
                break;
            case ScBlockReference scBlockReference:
                entityType = StringTable.cHy();
                // Only the block name is stored here. The definition itself is saved once in the
                // document's block definitions and looked up by name on load.
                cadEntityGeometryDocument.BlockName = scBlockReference.BlockName;
                cadEntityGeometryDocument.InsertionPoint = scBlockReference.InsertionPoint;
                cadEntityGeometryDocument.ScaleX = scBlockReference.ScaleX;
                cadEntityGeometryDocument.ScaleY = scBlockReference.ScaleY;
                cadEntityGeometryDocument.RotationDegrees = scBlockReference.RotationDegrees;
                cadEntityGeometryDocument.Attributes = scBlockReference.Attributes.Select(ToAttributeReferenceDocument).ToList();
                break;
            case ScTinSurface scTinSurface:
                entityType = StringTable.cHZ();
                // The whole surface is cloned into the document rather than referenced.
                cadEntityGeometryDocument.TinSurface = scTinSurface.Surface.Clone();
                break;
            case ScRasterImage scRasterImage:
                entityType = StringTable.cHV();
                cadEntityGeometryDocument.InsertionPoint = scRasterImage.InsertionPoint;
                cadEntityGeometryDocument.SourceFilePath = scRasterImage.SourceFilePath;
                cadEntityGeometryDocument.WidthVector = scRasterImage.WidthVector;
                cadEntityGeometryDocument.HeightVector = scRasterImage.HeightVector;
                cadEntityGeometryDocument.ImageWidthPixels = scRasterImage.ImageWidthPixels;
                cadEntityGeometryDocument.ImageHeightPixels = scRasterImage.ImageHeightPixels;
                cadEntityGeometryDocument.TransparencyPercent = scRasterImage.TransparencyPercent;
                break;
            default:
                // Unhandled entity types are omitted from the file without an error.
                return null;
        }
        // These common properties are written the same way for every handled type; the XData and
        // each foreign XData entry are cloned.
        return new CadEntityDocument
        {
            Id = entity.Id,
            Handle = entity.EnsureHandle(),
            EntityType = entityType,
            Layer = entity.LayerName,
            Color = entity.ColorName,
            LineType = entity.LineTypeName,
            LineWeight = entity.LineWeight,
            LineTypeScale = entity.LineTypeScale,
            Geometry = cadEntityGeometryDocument,
            XData = entity.XData.Clone(),
            ForeignXData = entity.ForeignXData.Select((CadXData xData) => xData.Clone()).ToList()
        };
    }

    /// <summary>
    /// Chooses a constructor by comparing the type string with string-table values, then requires
    /// that type's mandatory geometry and fills optional values with defaults. A null type, an
    /// unknown type or incomplete geometry all leave the entity null and return false.
    /// </summary>
    private static bool TryCreateEntity(CadEntityDocument document, IReadOnlyDictionary<string, ScBlockDefinition> blockDefinitions, out ScEntity? entity)
    {
        // A null type string takes the first arm; a string matching no arm falls through to the
        // discard arm, and both give a null entity.
        string? entityType = document.EntityType;
        CadEntityGeometryDocument geometry = document.Geometry;
        // Minimum geometry per type: a leader needs two vertices or both start and end, a line
        // needs start and end, and a polyline needs two vertices. Hatch, wipeout and region need
        // three vertices, an arc needs centre, radius and both angles, and a donut needs centre
        // and outer radius. Two different type strings both lead to CreateDText. A block reference
        // loads only if its name is already in blockDefinitions; for example, a hatch saved with
        // two boundary vertices returns false.
        entity = entityType switch
        {
            null => null,
            _ when entityType == StringTable.cHR() => (geometry.Vertices is { Count: >= 2 } leaderVertices)
                ? new ScLeader(leaderVertices, geometry.ArrowSize ?? 1f, document.Layer, document.Color, document.LineType, document.LineWeight)
                : (geometry.Start is ScPoint leaderStart && geometry.End is ScPoint leaderEnd)
                    ? new ScLeader(leaderStart, leaderEnd, geometry.ArrowSize ?? 1f, document.Layer, document.Color, document.LineType, document.LineWeight)
                    : null,
            _ when entityType == StringTable.cHs() => (geometry.Start is ScPoint lineStart && geometry.End is ScPoint lineEnd)
                ? new ScLine(lineStart, lineEnd, document.Layer, document.Color, document.LineType, document.LineWeight)
                : null,
            _ when entityType == StringTable.cHt() => (geometry.Vertices is { Count: >= 2 } polylineVertices)
                ? new ScPolyline(polylineVertices, document.Layer, document.Color, document.LineType, document.LineWeight, geometry.IsClosed, geometry.ConstantWidth ?? 0f, geometry.SegmentWidths, geometry.Bulges)
                : null,
            _ when entityType == StringTable.cHr() => (geometry.Center is ScPoint circleCenter && geometry.Radius is float circleRadius)
                ? new ScCircle(circleCenter, circleRadius, document.Layer, document.Color, document.LineType, document.LineWeight)
                : null,
            _ when entityType == StringTable.cHU() => (geometry.Center is ScPoint arcCenter && geometry.Radius is float arcRadius && geometry.StartAngleDegrees is float startAngle && geometry.SweepAngleDegrees is float sweepAngle)
                ? new ScArc(arcCenter, arcRadius, startAngle, sweepAngle, document.Layer, document.Color, document.LineType, document.LineWeight)
                : null,
            _ when entityType == StringTable.cHu() => (geometry.Position is ScPoint pointPosition)
                ? new ScPointEntity(pointPosition, document.Layer, document.Color, document.LineType, document.LineWeight, new CadPointDisplaySettings
                {
                    StyleName = geometry.PointStyleName ?? StringTable.bMo(),
                    Size = geometry.PointSize ?? 5f,
                    IsScreenRelative = geometry.PointSizeIsScreenRelative ?? true
                }, geometry.PointElevation ?? 0d)
                : null,
            _ when entityType == StringTable.cHv() => (geometry.BoundaryVertices is { Count: >= 3 } hatchVertices)
                ? new ScHatch(hatchVertices, document.Layer, document.Color, document.LineType, document.LineWeight, geometry.PatternName ?? StringTable.bRU())
                : null,
            _ when entityType == StringTable.cHx() => (geometry.BoundaryVertices is { Count: >= 3 } wipeoutVertices)
                ? new ScWipeout(wipeoutVertices, document.Layer, document.Color, document.LineType, document.LineWeight)
                : null,
            _ when entityType == StringTable.cHS() => (geometry.Vertices is { Count: >= 3 } regionVertices)
                ? new ScRegion(regionVertices, document.Layer, document.Color, document.LineType, document.LineWeight)
                : null,
            _ when entityType == StringTable.cHY() => (geometry.Center is ScPoint ellipseCenter && geometry.MajorRadius is float majorRadius && geometry.MinorRadius is float minorRadius)
                ? new ScEllipse(ellipseCenter, majorRadius, minorRadius, geometry.RotationDegrees ?? 0f, document.Layer, document.Color, document.LineType, document.LineWeight)
                : null,
            _ when entityType == StringTable.cgG() => (geometry.Position is ScPoint basePoint)
                ? new ScConstructionLine(basePoint, geometry.DirectionX, geometry.DirectionY, geometry.IsRay, document.Layer, document.Color, document.LineType, document.LineWeight)
                : null,
            _ when entityType == StringTable.cHW() => (geometry.Center is ScPoint donutCenter && geometry.OuterRadius is float outerRadius)
                ? new ScDonut(donutCenter, geometry.InnerRadius ?? 0f, outerRadius, document.Layer, document.Color, document.LineType, document.LineWeight)
                : null,
            _ when entityType == StringTable.cHT() => (geometry.InsertionPoint is ScPoint textInsertionPoint)
                ? CreateDText(document, textInsertionPoint)
                : null,
            _ when entityType == StringTable.cHw() => (geometry.InsertionPoint is ScPoint dTextInsertionPoint)
                ? CreateDText(document, dTextInsertionPoint)
                : null,
            _ when entityType == StringTable.cHX() => (geometry.InsertionPoint is ScPoint mTextInsertionPoint)
                ? CreateMText(document, mTextInsertionPoint)
                : null,
            _ when entityType == StringTable.cHy() => (geometry.BlockName is string blockName && geometry.InsertionPoint is ScPoint blockInsertionPoint && blockDefinitions != null && blockDefinitions.TryGetValue(blockName, out var blockDefinition))
                ? CreateBlockReference(document, blockDefinition, blockInsertionPoint)
                : null,
            _ when entityType == StringTable.cHZ() => (geometry.TinSurface is TinSurface surface)
                ? new ScTinSurface(surface, document.Layer, document.Color, document.LineType, document.LineWeight)
                : null,
            _ when entityType == StringTable.cHV() => (geometry.InsertionPoint is ScPoint insertionPoint && geometry.WidthVector is ScPoint widthVector && geometry.HeightVector is ScPoint heightVector)
                ? new ScRasterImage(geometry.SourceFilePath ?? string.Empty, insertionPoint, widthVector, heightVector, document.Layer, document.Color, document.LineType, document.LineWeight, geometry.TransparencyPercent.GetValueOrDefault(), geometry.ImageWidthPixels.GetValueOrDefault(), geometry.ImageHeightPixels.GetValueOrDefault())
                : null,
            _ => null,
        };
        if (entity == null)
        {
            return false;
        }
        // A non-positive scale becomes 1, so for example 0 or -1 give 1 while 2.5 stays 2.5.
        entity.SetLineTypeScale(document.LineTypeScale <= 0f ? 1f : document.LineTypeScale);
        // The saved id, XData, handle and foreign XData are applied to the newly constructed
        // entity, so it carries the identity stored in the file.
        entity.Initialize(document.Id, document.XData, document.Handle, document.ForeignXData);
        return true;
    }

    /// <summary>
    /// Block contents go through the same ToEntityDocument as model space, so unsupported entity
    /// types are dropped from blocks too, and nested references are written by name only.
    /// </summary>
    private static CadBlockDefinitionDocument ToBlockDefinitionDocument(ScBlockDefinition definition)
    {
        return new CadBlockDefinitionDocument
        {
            Id = definition.Id,
            Name = definition.Name,
            BasePoint = definition.BasePoint,
            Description = definition.Description,
            Unit = definition.Unit,
            AllowExplode = definition.AllowExplode,
            Annotative = definition.Annotative,
            CreatedAt = definition.CreatedAt,
            XData = definition.XData.Clone(),
            Entities = definition.Entities.Select(ToEntityDocument).OfType<CadEntityDocument>().ToList(),
            AttributeDefinitions = definition.AttributeDefinitions.Select(ToAttributeDefinitionDocument).ToList()
        };
    }

    /// <summary>
    /// Converts definitions so that any block used inside another is built first. Blank names are
    /// skipped, duplicate names resolve to the first document with that name, and the returned list
    /// holds one entry per name in the order names first appear in the file.
    /// </summary>
    private static List<ScBlockDefinition> CreateBlockDefinitions(IEnumerable<CadBlockDefinitionDocument> documents)
    {
        List<CadBlockDefinitionDocument> definitionsByName = documents.ToList();
        // This name index is used to find nested definitions; for duplicate names the first
        // occurrence wins.
        Dictionary<string, CadBlockDefinitionDocument> documentsByName = definitionsByName.Where((CadBlockDefinitionDocument d) => !string.IsNullOrWhiteSpace(d.Name)).GroupBy((CadBlockDefinitionDocument d) => d.Name, StringComparer.OrdinalIgnoreCase).ToDictionary((IGrouping<string, CadBlockDefinitionDocument> group) => group.Key, (IGrouping<string, CadBlockDefinitionDocument> group) => group.First(), StringComparer.OrdinalIgnoreCase);
        // The converted definitions and the set of names currently being resolved are both shared
        // across every ResolveBlockDefinition call made below.
        Dictionary<string, ScBlockDefinition> dictionary = new Dictionary<string, ScBlockDefinition>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (CadBlockDefinitionDocument item in definitionsByName)
        {
            // The return value is ignored because results accumulate in the dictionary. A
            // definition already built as another block's nested block is returned from there
            // without being rebuilt.
            ResolveBlockDefinition(item, documentsByName, dictionary, hashSet);
        }
        // This second pass restores file order. For example, with file order A, B where A contains
        // B, resolution builds B before A, yet the list comes back as A, B.
        HashSet<string> insertedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<ScBlockDefinition> list = new List<ScBlockDefinition>();
        foreach (CadBlockDefinitionDocument item2 in definitionsByName)
        {
            // insertedNames lets only the first entry for each name through, so later duplicates
            // do not add a second copy.
            if (!string.IsNullOrWhiteSpace(item2.Name) && insertedNames.Add(item2.Name) && dictionary.TryGetValue(item2.Name, out var value))
            {
                list.Add(value);
            }
        }
        return list;
    }

    /// <summary>
    /// Converts depth-first: nested block references are resolved before the definition containing
    /// them, so CreateBlockDefinition finds them in convertedByName. inProgressNames guards against
    /// cycles. If A contains B and B contains A, resolving A enters B, and B's reference back to A
    /// returns null. B is then built without that reference, and A is built afterwards with B.
    /// </summary>
    private static ScBlockDefinition? ResolveBlockDefinition(CadBlockDefinitionDocument document, IReadOnlyDictionary<string, CadBlockDefinitionDocument> documentsByName, Dictionary<string, ScBlockDefinition> convertedByName, HashSet<string> inProgressNames)
    {
        if (string.IsNullOrWhiteSpace(document.Name))
        {
            return null;
        }
        // The definition was already built, for example as an earlier block's nested block, so
        // each name is converted only once.
        if (convertedByName.TryGetValue(document.Name, out var value))
        {
            return value;
        }
        // Add fails when this name is already on the current resolution path, which means the
        // definitions form a cycle.
        if (!inProgressNames.Add(document.Name))
        {
            return null;
        }
        foreach (CadEntityDocument entity in document.Entities)
        {
            // Only block-reference entities whose name is found among the file's definitions
            // trigger recursion. References to names not in the file are left to fail later in
            // TryCreateEntity.
            if (entity.EntityType == StringTable.cHy() && !string.IsNullOrWhiteSpace(entity.Geometry.BlockName) && documentsByName.TryGetValue(entity.Geometry.BlockName, out var value2))
            {
                ResolveBlockDefinition(value2, documentsByName, convertedByName, inProgressNames);
            }
        }
        // The name is removed before building, so it is no longer treated as in progress by later
        // calls.
        inProgressNames.Remove(document.Name);
        ScBlockDefinition scBlockDefinition = CreateBlockDefinition(document, convertedByName);
        // The dictionary is keyed by the built definition's Name, and the indexer overwrites an
        // existing key rather than throwing.
        convertedByName[scBlockDefinition.Name] = scBlockDefinition;
        return scBlockDefinition;
    }

    /// <summary>
    /// Entities are created against the definitions converted so far. A nested reference whose
    /// block is not there yet, as happens in a cycle, is dropped.
    /// </summary>
    private static ScBlockDefinition CreateBlockDefinition(CadBlockDefinitionDocument document, IReadOnlyDictionary<string, ScBlockDefinition> blockDefinitions)
    {
        List<ScEntity> list = new List<ScEntity>();
        foreach (CadEntityDocument item in document.Entities)
        {
            if (TryCreateEntity(item, blockDefinitions, out var entity) && entity != null)
            {
                list.Add(entity);
            }
        }
        ScBlockDefinition scBlockDefinition = new ScBlockDefinition(document.Name, document.BasePoint, list, document.Description, document.Unit, document.AllowExplode, document.AttributeDefinitions.Select(CreateAttributeDefinition));
        // The id, creation time and XData from the file are applied to the definition after
        // construction.
        scBlockDefinition.RestoreState(document.Id, document.CreatedAt, document.XData);
        return scBlockDefinition;
    }

    private static ScDText CreateDText(CadEntityDocument document, ScPoint insertionPoint)
    {
        CadEntityGeometryDocument cadEntityGeometryDocument = document.Geometry;
        // Height falls back to 12 when absent and is floored at 0.001; for example, null gives 12,
        // 0 or -3 give 0.001, and 2.5 stays 2.5.
        ScDText scDText = new ScDText(insertionPoint, cadEntityGeometryDocument.Text ?? string.Empty, Math.Max(cadEntityGeometryDocument.Height ?? 12f, 0.001f), document.Layer, document.Color, document.LineType, document.LineWeight);
        // A missing rotation means 0 degrees.
        scDText.SetRotationDegrees(cadEntityGeometryDocument.RotationDegrees ?? 0f);
        ApplyTextProperties(scDText, cadEntityGeometryDocument);
        return scDText;
    }

    private static ScMText CreateMText(CadEntityDocument document, ScPoint insertionPoint)
    {
        CadEntityGeometryDocument cadEntityGeometryDocument = document.Geometry;
        // Width follows the same rule as height, with a fallback of 120 and the same 0.001 floor.
        // The remaining text settings are shared with single-line text through
        // ApplyTextProperties.
        ScMText scMText = new ScMText(insertionPoint, cadEntityGeometryDocument.Text ?? string.Empty, Math.Max(cadEntityGeometryDocument.Height ?? 12f, 0.001f), Math.Max(cadEntityGeometryDocument.Width ?? 120f, 0.001f), document.Layer, document.Color, document.LineType, document.LineWeight);
        scMText.SetRotationDegrees(cadEntityGeometryDocument.RotationDegrees ?? 0f);
        ApplyTextProperties(scMText, cadEntityGeometryDocument);
        // The saved paragraph formats are handed to SetParagraphFormats.
        scMText.SetParagraphFormats(cadEntityGeometryDocument.ParagraphFormats);
        return scMText;
    }

    private static ScBlockReference CreateBlockReference(CadEntityDocument document, ScBlockDefinition definition, ScPoint insertionPoint)
    {
        float scaleX = document.Geometry.ScaleX ?? 1f;
        // ScaleY falls back to ScaleX before falling back to 1. A file with ScaleX 2 and no ScaleY
        // therefore gives a uniform 2 by 2 scale; with neither value the scale is 1 by 1.
        float scaleY = document.Geometry.ScaleY ?? document.Geometry.ScaleX ?? 1f;
        float num = document.Geometry.RotationDegrees ?? 0f;
        // The attribute values come from this reference's own saved attributes, each converted by
        // CreateAttributeReference.
        return new ScBlockReference(definition, insertionPoint, scaleX, scaleY, num, document.Layer, document.Color, document.LineType, document.LineWeight, document.Geometry.Attributes.Select(CreateAttributeReference));
    }

    private static CadBlockAttributeDefinitionDocument ToAttributeDefinitionDocument(ScBlockAttributeDefinition definition)
    {
        // Enum values are written by name, the same way as for the text entities, so the same
        // parsing logic can read them back.
        return new CadBlockAttributeDefinitionDocument
        {
            Tag = definition.Tag,
            Prompt = definition.Prompt,
            DefaultValue = definition.DefaultValue,
            Position = definition.Position,
            Height = definition.Height,
            RotationDegrees = definition.RotationDegrees,
            Layer = definition.LayerName,
            Color = definition.ColorName,
            LineType = definition.LineTypeName,
            LineWeight = definition.LineWeight,
            StyleName = definition.StyleName,
            FontName = definition.FontName,
            FontStyle = definition.FontStyle,
            WidthFactor = definition.WidthFactor,
            TextWidth = definition.TextWidth,
            IsVisible = definition.IsVisible,
            IsConstant = definition.IsConstant,
            IsVerifiable = definition.IsVerifiable,
            IsPreset = definition.IsPreset,
            HorizontalJustification = definition.HorizontalJustification.ToString(),
            VerticalJustification = definition.VerticalJustification.ToString(),
            AttachmentPoint = definition.AttachmentPoint.ToString(),
            IsUpsideDown = definition.IsUpsideDown,
            IsBackwards = definition.IsBackwards
        };
    }

    private static CadBlockAttributeReferenceDocument ToAttributeReferenceDocument(ScBlockAttributeReference reference)
    {
        // The same fields as the definition form, except that the prompt and the constant,
        // verifiable and preset flags are absent and the entered Value is added.
        return new CadBlockAttributeReferenceDocument
        {
            Tag = reference.Tag,
            Value = reference.Value,
            Position = reference.Position,
            Height = reference.Height,
            RotationDegrees = reference.RotationDegrees,
            Layer = reference.LayerName,
            Color = reference.ColorName,
            LineType = reference.LineTypeName,
            LineWeight = reference.LineWeight,
            StyleName = reference.StyleName,
            FontName = reference.FontName,
            FontStyle = reference.FontStyle,
            WidthFactor = reference.WidthFactor,
            TextWidth = reference.TextWidth,
            IsVisible = reference.IsVisible,
            HorizontalJustification = reference.HorizontalJustification.ToString(),
            VerticalJustification = reference.VerticalJustification.ToString(),
            AttachmentPoint = reference.AttachmentPoint.ToString(),
            IsUpsideDown = reference.IsUpsideDown,
            IsBackwards = reference.IsBackwards
        };
    }

    private static ScBlockAttributeDefinition CreateAttributeDefinition(CadBlockAttributeDefinitionDocument document)
    {
        // A missing or unrecognised name falls back to Left. Enum.TryParse also accepts numeric
        // strings, so a number stored in place of a name still parses.
        if (!Enum.TryParse<TextHorizontalJustification>(document.HorizontalJustification, out var result))
        {
            result = TextHorizontalJustification.Left;
        }
        if (!Enum.TryParse<TextVerticalJustification>(document.VerticalJustification, out var result2))
        {
            result2 = TextVerticalJustification.Baseline;
        }
        if (!Enum.TryParse<TextAttachmentPoint>(document.AttachmentPoint, out var result3))
        {
            // When the attachment point is missing, it is derived from the two justifications
            // already settled. A file with no justification data at all therefore gets the
            // attachment point for Left and Baseline.
            result3 = ScText.ToAttachmentPoint(result, result2);
        }
        return new ScBlockAttributeDefinition(document.Tag, document.Prompt, document.DefaultValue, document.Position, document.Height, document.RotationDegrees, document.Layer, document.Color, document.LineType, document.LineWeight, document.StyleName, document.IsVisible, document.IsConstant, document.IsVerifiable, document.IsPreset, result, result2, result3, document.IsUpsideDown, document.IsBackwards, document.WidthFactor, document.TextWidth, document.FontName, document.FontStyle);
    }

    /// <summary>
    /// Uses the same parsing and fallbacks as CreateAttributeDefinition, so definitions and
    /// references read back consistently.
    /// </summary>
    private static ScBlockAttributeReference CreateAttributeReference(CadBlockAttributeReferenceDocument document)
    {
        if (!Enum.TryParse<TextHorizontalJustification>(document.HorizontalJustification, out var result))
        {
            result = TextHorizontalJustification.Left;
        }
        if (!Enum.TryParse<TextVerticalJustification>(document.VerticalJustification, out var result2))
        {
            result2 = TextVerticalJustification.Baseline;
        }
        if (!Enum.TryParse<TextAttachmentPoint>(document.AttachmentPoint, out var result3))
        {
            result3 = ScText.ToAttachmentPoint(result, result2);
        }
        return new ScBlockAttributeReference(document.Tag, document.Value, document.Position, document.Height, document.RotationDegrees, document.Layer, document.Color, document.LineType, document.LineWeight, document.StyleName, document.IsVisible, result, result2, result3, document.IsUpsideDown, document.IsBackwards, document.WidthFactor, document.TextWidth, document.FontName, document.FontStyle);
    }

    /// <summary>
    /// Shared by single-line and multi-line text loading; the enum parsing and fallbacks match the
    /// attribute helpers.
    /// </summary>
    private static void ApplyTextProperties(ScText text, CadEntityGeometryDocument geometry)
    {
        if (!Enum.TryParse<TextHorizontalJustification>(geometry.HorizontalJustification, out var result))
        {
            result = TextHorizontalJustification.Left;
        }
        if (!Enum.TryParse<TextVerticalJustification>(geometry.VerticalJustification, out var result2))
        {
            result2 = TextVerticalJustification.Baseline;
        }
        if (!Enum.TryParse<TextAttachmentPoint>(geometry.AttachmentPoint, out var result3))
        {
            result3 = ScText.ToAttachmentPoint(result, result2);
        }
        // A missing style, font or font style comes from the string table. The width factor
        // defaults to 1, the oblique angle to 0, and both flip flags to false.
        text.SetTextProperties(geometry.StyleName ?? StringTable.WS(), geometry.FontName ?? StringTable.aOp(), geometry.FontStyle ?? StringTable.biJ(), geometry.WidthFactor ?? 1f, geometry.ObliqueAngle ?? 0f, geometry.IsUpsideDown ?? false, geometry.IsBackwards ?? false, result, result2, result3);
    }

    private static CadLayer CloneLayer(CadLayer layer)
    {
        // A new layer object means the document and the drawing do not share layer instances. The
        // current-layer flag is copied as well, so it survives a save and load round trip.
        return new CadLayer(layer.Name, layer.ColorName, layer.LineTypeName, layer.LineWeight)
        {
            IsOn = layer.IsOn,
            IsFrozen = layer.IsFrozen,
            IsLocked = layer.IsLocked,
            IsPlotEnabled = layer.IsPlotEnabled,
            IsCurrent = layer.IsCurrent
        };
    }

    private static GridSettings CloneGridSettings(GridSettings settings)
    {
        // Each property is copied into a new instance, so changing the drawing's grid settings
        // after CreateDocument does not reach the document.
        return new GridSettings
        {
            GridEnabled = settings.GridEnabled,
            GridXSpacing = settings.GridXSpacing,
            GridYSpacing = settings.GridYSpacing,
            SnapToGridEnabled = settings.SnapToGridEnabled,
            SnapXSpacing = settings.SnapXSpacing,
            SnapYSpacing = settings.SnapYSpacing,
            EqualSnapSpacing = settings.EqualSnapSpacing,
            ShowMinorGrid = settings.ShowMinorGrid,
            MajorGridEvery = settings.MajorGridEvery
        };
    }

    private static OsnapSettings CloneOsnapSettings(OsnapSettings settings)
    {
        // The same per-property copy as the grid settings, so the saved snap settings are
        // independent of the drawing's live object.
        return new OsnapSettings
        {
            Enabled = settings.Enabled,
            Endpoint = settings.Endpoint,
            Midpoint = settings.Midpoint,
            Center = settings.Center,
            Intersection = settings.Intersection,
            Perpendicular = settings.Perpendicular,
            Node = settings.Node,
            Insertion = settings.Insertion,
            Nearest = settings.Nearest,
            SnapToleranceScreenPixels = settings.SnapToleranceScreenPixels
        };
    }
}
