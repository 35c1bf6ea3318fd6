/*
 * Builds block definitions from drawing entities and inserts them, using each entity's 2D extent
 * both to decide which entities qualify and to place the base point. TryCreateBlock keeps the
 * entities whose extent can be computed, unions their boxes, and takes the box centre as base
 * point. It then passes them to CreateBlockDefinition, which clones each entity and shifts the
 * clone so that the base point becomes its local origin. The Insert methods hand the definition
 * and the original entities to the drawing, which swaps them for the block. Extents come from
 * TryGetBlockBounds, which handles each entity kind and falls back to the entity's cached bounds.
 */
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace CadImport;

public static class BlockBuilder
{
    public static ScBlockDefinition CreateBlockDefinition(
        CadDrawing drawing,
        string name,
        ScPoint basePoint,
        IEnumerable<ScEntity> entities,
        string description = "",
        bool applyInsertBaseToChildren = true,
        bool includeBlockReferences = false)
    {
        // Only clones are changed, never the input entities. Block references are dropped unless
        // includeBlockReferences is true. Shifting by minus the base point makes that point the
        // local origin: with base (10,5), a point at (12,5) is stored as (2,0).
        List<ScEntity> copiedEntities = new();
        foreach (ScEntity entity in entities.Where(entity => includeBlockReferences || entity is not ScBlockReference))
        {
            ScEntity clone = entity.Clone();
            clone.ResetIdentity();
            clone.Translate(-basePoint.PreciseX, -basePoint.PreciseY);
            copiedEntities.Add(clone);
        }

        // The requested name goes through drawing.CreateUniqueBlockName instead of being used as
        // given.
        return new ScBlockDefinition(drawing.CreateUniqueBlockName(name), basePoint, copiedEntities, description, StringTable.DefaultBlockSource(), applyInsertBaseToChildren, null);
    }

    /// <summary>
    /// Entities with no computable extent are skipped without error. copiedEntities holds the
    /// qualifying originals, not clones, even when false is returned, and these are what the Insert
    /// methods later replace.
    /// </summary>
    public static bool TryCreateBlock(CadDrawing drawing, IEnumerable<ScEntity> entities, out ScBlockDefinition? definition, out IReadOnlyList<ScEntity> copiedEntities)
    {
        definition = null;
        List<ScEntity> matchedEntities = new();
        BoundingBox bounds = default;
        bool hasBounds = false;
        foreach (ScEntity entity in entities)
        {
            if (!TryGetBlockBounds(entity, out BoundingBox entityBounds))
            {
                continue;
            }

            matchedEntities.Add(entity);
            // The first box seeds the union. Starting from the default box would wrongly pull the
            // origin (0,0) into the extent.
            bounds = hasBounds ? bounds.Union(entityBounds) : entityBounds;
            hasBounds = true;
        }

        copiedEntities = matchedEntities;
        if (!hasBounds || matchedEntities.Count == 0)
        {
            return false;
        }

        // The base point is the centre of the union box. For example, a box from (0,0) to (10,4)
        // gives (5,2,0).
        ScPoint basePoint = new ScPoint((bounds.MinX + bounds.MaxX) / 2.0, (bounds.MinY + bounds.MaxY) / 2.0, 0.0);
        // includeBlockReferences is true here, so nested references that produced an extent are
        // kept in the block.
        definition = CreateBlockDefinition(drawing, CreateImplicitBlockName(drawing), basePoint, matchedEntities,
            StringTable.EditableTableBlockDescription(), true, true);
        return true;
    }

    public static bool HasBounds(ScEntity entity)
    {
        return TryGetBlockBounds(entity, out _);
    }

    /// <summary>
    /// Keeps entities that are not render-suppressed, are not on a locked layer and have an extent,
    /// then removes duplicates. An entity whose layer is not found counts as unlocked, because a
    /// null IsLocked is not equal to true.
    /// </summary>
    public static IReadOnlyList<ScEntity> GetVisibleUnlockedEntities(CadDrawing drawing)
    {
        return drawing.VisibleEntities
            .Where(entity => !entity.IsRenderSuppressed)
            .Where(entity => drawing.Layers.FindByName(entity.LayerName)?.IsLocked != true)
            .Where(HasBounds)
            .Distinct()
            .ToList();
    }

    public static void InsertBlock(
        CadDrawing drawing,
        ScBlockDefinition definition,
        IReadOnlyList<ScEntity> copiedEntities,
        string description)
    {
        // Placing the reference at BasePoint pairs with the minus-BasePoint shift applied to the
        // children. Layer, colour and line type come from StringTable defaults, not from the
        // drawing's current settings.
        ScBlockReference reference = new ScBlockReference(
            definition,
            definition.BasePoint,
            1.0f,
            0f,
            StringTable.DefaultLayerName(),
            StringTable.DefaultColorName(),
            StringTable.DefaultLineTypeName(),
            -1f);
        drawing.ReplaceEntitiesWithBlock(definition, copiedEntities, reference, description);
    }

    public static void InsertBlockWithMode(
        CadDrawing drawing,
        ScBlockDefinition definition,
        IReadOnlyList<ScEntity> copiedEntities,
        TextFindScope insertMode,
        string description)
    {
        // All only adds the definition and then selects drawing.Entities. Layer replaces the
        // source entities with no reference. Selection, and any other value, inserts a reference
        // that uses the drawing's current layer, colour, line type and weight.
        switch (insertMode)
        {
            case TextFindScope.All:
                drawing.AddBlockDefinitionWithUndo(definition, description);
                drawing.Selection.SetSelectionRange(drawing.Entities, drawing.Entities);
                break;
            case TextFindScope.Layer:
                drawing.ReplaceEntitiesWithBlock(definition, copiedEntities, null, description);
                break;
            case TextFindScope.Selection:
            default:
                ScBlockReference reference = new ScBlockReference(
                    definition,
                    definition.BasePoint,
                    1.0f,
                    0f,
                    drawing.CurrentLayerName,
                    drawing.CurrentColorName,
                    drawing.CurrentLineTypeName,
                    drawing.CurrentLineWeight);
                drawing.ReplaceEntitiesWithBlock(definition, copiedEntities, reference, description);
                break;
        }
    }

    /// <summary>
    /// Tries the prefix followed by 1, 2, 3 and so on until no definition with that name exists. If
    /// prefix1 and prefix2 are taken, the result is prefix3.
    /// </summary>
    private static string CreateImplicitBlockName(CadDrawing drawing)
    {
        int counter = 1;
        string candidate;
        do
        {
            candidate = $"{StringTable.DrawingInternalBlockPrefix()}{counter}";
            counter++;
        }
        while (drawing.FindBlockDefinition(candidate) is not null);
        return candidate;
    }

    /// <summary>
    /// Each result is an axis-aligned box. A point entity gives a zero-size box. Ellipses are
    /// sampled at 96 outline points, so their box is approximate. Text and any kind not listed use
    /// the cached native bounds.
    /// </summary>
    private static bool TryGetBlockBounds(ScEntity entity, out BoundingBox bounds)
    {
        switch (entity)
        {
            case ScLine line:
                bounds = BoundingBox.FromPoints(line.Start, line.End);
                return true;
            case ScPolyline polyline:
                // An empty polyline breaks out of the switch and falls through to the
                // native-bounds check instead of returning false.
                if (polyline.Vertices.Count == 0)
                {
                    break;
                }

                bounds = BoundingBox.FromPoints(polyline.Vertices);
                for (int index = 0; index < polyline.SegmentCount; index++)
                {
                    // Straight segments are already covered by the vertices. Only segments with a
                    // bulge magnitude above 1e-6 add their segment points, so near-zero bulges
                    // count as straight.
                    if (MathF.Abs(polyline.GetBulge(index)) > 0.000001f)
                    {
                        bounds = bounds.Union(BoundingBox.FromPoints(polyline.GetSegmentPoints(index)));
                    }
                }

                return true;
            case ScCircle circle:
                bounds = new BoundingBox(
                    circle.Center.PreciseX - circle.Radius,
                    circle.Center.PreciseY - circle.Radius,
                    circle.Center.PreciseX + circle.Radius,
                    circle.Center.PreciseY + circle.Radius);
                return true;
            case ScArc arc:
                bounds = GetArcBounds(arc);
                return true;
            case ScText text:
                return TryGetEntityNativeBounds(text, out bounds);
            case ScBlockReference reference:
                return TryGetBlockReferenceBounds(reference, out bounds);
            case ScPointEntity point:
                bounds = BoundingBox.FromPoints(point.Position);
                return true;
            case ScEllipse ellipse:
                bounds = BoundingBox.FromPoints(ellipse.SampleOutline(96));
                return true;
        }

        return TryGetEntityNativeBounds(entity, out bounds);
    }

    private static bool TryGetBlockReferenceBounds(ScBlockReference reference, out BoundingBox bounds)
    {
        bounds = default;
        bool hasBounds = false;
        // The union covers every flattened child that has an extent. If no child has one, the
        // result is false, so TryCreateBlock skips that reference.
        foreach (ScEntity child in reference.GetFlattenedEntities())
        {
            if (!TryGetBlockBounds(child, out BoundingBox childBounds))
            {
                continue;
            }

            bounds = hasBounds ? bounds.Union(childBounds) : childBounds;
            hasBounds = true;
        }

        return hasBounds;
    }

    private static bool TryGetEntityNativeBounds(ScEntity entity, out BoundingBox bounds)
    {
        SKRect nativeBounds = entity.GetCachedBounds();
        // Any NaN or infinite edge means there is no usable extent.
        if (!float.IsFinite(nativeBounds.Left) ||
            !float.IsFinite(nativeBounds.Top) ||
            !float.IsFinite(nativeBounds.Right) ||
            !float.IsFinite(nativeBounds.Bottom))
        {
            bounds = default;
            return false;
        }

        // Left, Top, Right and Bottom map to MinX, MinY, MaxX and MaxY, so Top is taken as the
        // minimum Y.
        bounds = new BoundingBox(nativeBounds.Left, nativeBounds.Top, nativeBounds.Right, nativeBounds.Bottom);
        return true;
    }

    /// <summary>
    /// An immutable axis-aligned box. The default value is all zeros, which is why callers track a
    /// separate hasBounds flag.
    /// </summary>
    private readonly record struct BoundingBox
    {
        public BoundingBox(double minX, double minY, double maxX, double maxY)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }

        public double MinX { get; init; }

        public double MinY { get; init; }

        public double MaxX { get; init; }

        public double MaxY { get; init; }

        public static BoundingBox FromPoints(params ScPoint[] points)
        {
            return FromPoints((IEnumerable<ScPoint>)points);
        }

        public static BoundingBox FromPoints(IEnumerable<ScPoint> points)
        {
            using IEnumerator<ScPoint> enumerator = points.GetEnumerator();
            if (!enumerator.MoveNext())
            {
                // An empty sequence yields the zero box at the origin. This can happen for a
                // bulged segment that returns no segment points.
                return default;
            }

            ScPoint first = enumerator.Current;
            BoundingBox bounds = new BoundingBox(first.PreciseX, first.PreciseY, first.PreciseX, first.PreciseY);
            while (enumerator.MoveNext())
            {
                ScPoint point = enumerator.Current;
                bounds = new BoundingBox(
                    Math.Min(bounds.MinX, point.PreciseX),
                    Math.Min(bounds.MinY, point.PreciseY),
                    Math.Max(bounds.MaxX, point.PreciseX),
                    Math.Max(bounds.MaxY, point.PreciseY));
            }

            return bounds;
        }

        public BoundingBox Union(BoundingBox other)
        {
            return new BoundingBox(Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY), Math.Max(MaxX, other.MaxX),
                Math.Max(MaxY, other.MaxY));
        }

        public void GetBounds(out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = MinX;
            minY = MinY;
            maxX = MaxX;
            maxY = MaxY;
        }
    }

    /// <summary>
    /// The box is built from the arc's two endpoints plus each axis extreme (0, 90, 180 or 270
    /// degrees) that the arc passes through. For example, start 45 with sweep 90 adds the point at
    /// 90 degrees, which gives the arc's top.
    /// </summary>
    private static BoundingBox GetArcBounds(ScArc arc)
    {
        List<ScPoint> points = new() { Sample(arc.Center, arc.Radius, arc.StartAngleDegrees), Sample(arc.Center, arc.Radius, arc.StartAngleDegrees + arc.SweepAngleDegrees) };
        foreach (float candidate in new[] { 0f, 90f, 180f, 270f })
        {
            if (AngleInArc(arc.StartAngleDegrees, arc.SweepAngleDegrees, candidate))
            {
                points.Add(Sample(arc.Center, arc.Radius, candidate));
            }
        }

        return BoundingBox.FromPoints(points);
    }

    private static ScPoint Sample(ScPoint center, float radius, float degrees)
    {
        // The point is center plus radius times (cos, sin) of the angle in radians, with Z set to
        // 0.
        double radians = degrees * Math.PI / 180.0;
        return new ScPoint(center.PreciseX + (Math.Cos(radians) * radius), center.PreciseY + (Math.Sin(radians) * radius), 0.0);
    }

    /// <summary>
    /// A sweep of 360 degrees or more covers every angle. A positive sweep measures the distance
    /// from start to candidate in the direction of increasing angle; a negative sweep measures it
    /// the other way. The 1e-9 tolerance includes the endpoints. For example, start 350, sweep 20
    /// and candidate 0 give Normalize(-350) = 10, which is at most 20, so the result is true.
    /// </summary>
    private static bool AngleInArc(float start, float sweep, float candidate)
    {
        double span = sweep;
        if (Math.Abs(span) >= 360.0)
        {
            return true;
        }

        double normalizedStart = Normalize(start);
        double normalizedCandidate = Normalize(candidate);
        if (span >= 0.0)
        {
            return Normalize(normalizedCandidate - normalizedStart) <= span + 0.000000001;
        }

        return Normalize(normalizedStart - normalizedCandidate) <= Math.Abs(span) + 0.000000001;
    }

    private static double Normalize(double degrees)
    {
        // The C# % operator keeps the dividend's sign, so negative remainders are shifted into [0,
        // 360). For example, -90 becomes 270.
        double normalized = degrees % 360.0;
        return normalized < 0 ? normalized + 360.0 : normalized;
    }
}
