/*
 * Holds the outcome record of the block traverse build and a two-dimensional bounding box value.
 * BoundingBox.From measures each entity according to its kind: endpoints, vertices, centre plus
 * radius, a sampled outline, flattened block contents, or cached bounds. It then merges the
 * per-entity boxes by taking the minimum and maximum on each axis. Z is ignored throughout, and
 * MinPoint reports Z as 0.
 */
using System.Collections.Generic;
using Collections;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Survey
{
    /// <summary>
    /// On failure, EntityCount is 0 and both InsertionPoint and BlockName are null, while Messages
    /// still holds the full log.
    /// </summary>
    public sealed record BlockTraverseSideshotResult(
        bool Success,
        int EntityCount,
        ScPoint? InsertionPoint,
        string? BlockName,
        IReadOnlyList<string> Messages);
}

namespace Alignment
{
    internal readonly record struct BoundingBox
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
        /// <summary>
        /// This lower-left corner is what the service uses both as the block base point and as the
        /// insertion point.
        /// </summary>
        public ScPoint MinPoint => new(MinX, MinY, 0d);

        public static BoundingBox From(IReadOnlyList<ScEntity> entities)
        {
            if (entities.Count == 0)
            {
                return new BoundingBox(0d, 0d, 0d, 0d);
            }

            // Seeding with the first entity's box, rather than a zero box, keeps the origin out of
            // the result; otherwise entities that all lie at x ≥ 100 would report a MinX of 0.
            var result = From(entities[0]);
            for (var i = 1; i < entities.Count; i++)
            {
                result = result.Merge(From(entities[i]));
            }

            return result;
        }

        private BoundingBox Merge(BoundingBox other)
        {
            return new BoundingBox(
                System.Math.Min(MinX, other.MinX),
                System.Math.Min(MinY, other.MinY),
                System.Math.Max(MaxX, other.MaxX),
                System.Math.Max(MaxY, other.MaxY));
        }

        private static BoundingBox From(ScEntity entity)
        {
            // Circles and arcs both use the full circle's extent, so an arc's box can be larger
            // than the arc itself. Ellipses are approximated from 96 outline samples. Block
            // references recurse through their flattened contents.
            return entity switch
            {
                ScLine line => From(new ArrayReadOnlyList<ScPoint>(new[] { line.Start, line.End })),
                ScPolyline polyline => From(polyline.Vertices),
                ScCircle circle => From(circle.Center, circle.Radius),
                ScArc arc => From(arc.Center, arc.Radius),
                ScEllipse ellipse => From(ellipse.SampleOutline(96)),
                ScText text => From(text),
                ScHatch hatch => From(hatch.BoundaryVertices),
                ScBlockReference reference => From(reference.GetFlattenedEntities()),
                _ => Generic(entity)
            };
        }

        private static BoundingBox From(IReadOnlyList<ScPoint> points)
        {
            // An empty point list yields a zero box at the origin, and that box takes part in any
            // merge it is given to.
            if (points.Count == 0)
            {
                return new BoundingBox(0d, 0d, 0d, 0d);
            }

            double minX = points[0].PreciseX;
            double maxX = points[0].PreciseX;
            double minY = points[0].PreciseY;
            double maxY = points[0].PreciseY;
            for (var i = 1; i < points.Count; i++)
            {
                var point = points[i];
                minX = System.Math.Min(minX, point.PreciseX);
                maxX = System.Math.Max(maxX, point.PreciseX);
                minY = System.Math.Min(minY, point.PreciseY);
                maxY = System.Math.Max(maxY, point.PreciseY);
            }

            return new BoundingBox(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Example: centre (5,5) with radius 2 gives a box from (3,3) to (7,7).
        /// </summary>
        private static BoundingBox From(ScPoint center, double radius)
        {
            return new BoundingBox(
                center.PreciseX - radius,
                center.PreciseY - radius,
                center.PreciseX + radius,
                center.PreciseY + radius);
        }

        private static BoundingBox From(ScText text)
        {
            // Merging in the insertion point keeps that point inside the text's box even when the
            // cached bounds do not include it.
            var localBounds = Generic(text);
            return localBounds.Merge(new BoundingBox(
                text.InsertionPoint.PreciseX,
                text.InsertionPoint.PreciseY,
                text.InsertionPoint.PreciseX,
                text.InsertionPoint.PreciseY));
        }

        private static BoundingBox Generic(ScEntity entity)
        {
            var bounds = entity.GetCachedBounds();
            return new BoundingBox(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
        }
    }
}
