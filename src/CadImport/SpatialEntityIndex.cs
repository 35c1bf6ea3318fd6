/*
 * Indexes document entities by their cached bounds so that a viewport-sized rectangle can quickly
 * yield the entities that may touch it. Rebuild reads every entity's bounds once, drops those that
 * throw or are not finite, stamps each survivor with its position in the input list and inserts it
 * into a quadtree sized to the padded union of all bounds. Query walks only the nodes whose bounds
 * meet the query rectangle and uses a per-query counter to collect each entry at most once. It
 * then sorts the hits back into input-list order. The index holds no entities until Rebuild runs,
 * and each Rebuild replaces all earlier state.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace CadImport;

/// <summary>
/// Quadtree spatial index over entity bounds with generation-token candidate de-duplication.
/// </summary>
public sealed class SpatialEntityIndex
{
    /// <summary>
    /// A node at this depth never splits, so its item list can grow past MaxItemsPerLeaf without
    /// limit.
    /// </summary>
    private const int MaxDepth = 9;
    private const int MaxItemsPerLeaf = 16;

    private sealed class SpatialEntry
    {
        /// <summary>
        /// Writing drawOrder onto the entity itself is what lets Query sort plain ScEntity results;
        /// the value is the index in the list given to Rebuild, so skipped entities leave gaps.
        /// </summary>
        public SpatialEntry(ScEntity entity, SKRect bounds, int drawOrder)
        {
            Entity = entity;
            Bounds = bounds;
            DrawOrder = drawOrder;
            entity.SpatialDrawOrder = drawOrder;
        }

        public ScEntity Entity { get; }
        public SKRect Bounds { get; }
        public int DrawOrder { get; }
        /// <summary>
        /// Holds the id of the last query that collected this entry; starts at 0, below every id
        /// Query hands out.
        /// </summary>
        public int LastQueryId { get; set; }
    }

    private sealed class QuadTreeNode
    {
        private readonly List<SpatialEntry> _items = new();
        private QuadTreeNode[]? _children;

        public QuadTreeNode(SKRect bounds, int depth)
        {
            Bounds = bounds;
            Depth = depth;
        }

        private SKRect Bounds { get; }
        private int Depth { get; }

        /// <summary>
        /// An item goes down only when one child's bounds fully contain it; items straddling a
        /// midline stay in this node, so interior nodes also keep items.
        /// </summary>
        public void Insert(SpatialEntry indexedEntity)
        {
            if (_children != null && TryChild(indexedEntity.Bounds, out QuadTreeNode child))
            {
                child.Insert(indexedEntity);
                return;
            }

            _items.Add(indexedEntity);
            // Only reaches TrySubdivide while children are absent in practice, because
            // TrySubdivide returns at once when they already exist.
            if (_items.Count > MaxItemsPerLeaf && Depth < MaxDepth)
            {
                TrySubdivide();
            }
        }

        public void CollectIntersecting(SKRect queryBounds, int queryId, List<ScEntity> results)
        {
            // Prunes the whole subtree, since every descendant lies inside this node's bounds.
            if (!Intersects(Bounds, queryBounds))
            {
                return;
            }

            for (int i = 0; i < _items.Count; i++)
            {
                SpatialEntry candidate = _items[i];
                // Setting the id below means a later sighting of the same entry in this query is
                // skipped.
                if (candidate.LastQueryId == queryId || !Intersects(candidate.Bounds, queryBounds))
                {
                    continue;
                }

                candidate.LastQueryId = queryId;
                results.Add(candidate.Entity);
            }

            if (_children == null)
            {
                return;
            }

            for (int i = 0; i < _children.Length; i++)
            {
                _children[i].CollectIntersecting(queryBounds, queryId, results);
            }
        }

        private void TrySubdivide()
        {
            // A zero-width or zero-height node cannot be split, so its items stay together.
            if (_children != null || Bounds.Width <= 0f || Bounds.Height <= 0f)
            {
                return;
            }

            float midX = Bounds.MidX;
            float midY = Bounds.MidY;
            // Children in order: left-top, right-top, left-bottom, right-bottom in SKRect terms,
            // where Top is the smaller Y. Neighbours share their midline edges.
            _children =
            [
                new QuadTreeNode(new SKRect(Bounds.Left, Bounds.Top, midX, midY), Depth + 1),
                new QuadTreeNode(new SKRect(midX, Bounds.Top, Bounds.Right, midY), Depth + 1),
                new QuadTreeNode(new SKRect(Bounds.Left, midY, midX, Bounds.Bottom), Depth + 1),
                new QuadTreeNode(new SKRect(midX, midY, Bounds.Right, Bounds.Bottom), Depth + 1)
            ];

            // Walks backwards so RemoveAt does not shift the items still to be visited.
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                SpatialEntry candidate = _items[i];
                if (!TryChild(candidate.Bounds, out QuadTreeNode child))
                {
                    continue;
                }

                _items.RemoveAt(i);
                child.Insert(candidate);
            }
        }

        private bool TryChild(SKRect itemBounds, out QuadTreeNode child)
        {
            child = null!;
            if (_children == null)
            {
                return false;
            }

            // Edges are inclusive, so an item lying exactly on a midline can fit two children; the
            // first match in the order above wins.
            for (int i = 0; i < _children.Length; i++)
            {
                if (ContainsWithinBoundary(_children[i].Bounds, itemBounds))
                {
                    child = _children[i];
                    return true;
                }
            }

            return false;
        }

        private static bool ContainsWithinBoundary(SKRect container, SKRect item)
        {
            return item.Left >= container.Left &&
                   item.Right <= container.Right &&
                   item.Top >= container.Top &&
                   item.Bottom <= container.Bottom;
        }

        private static bool Intersects(SKRect a, SKRect b)
        {
            if (!IsFinite(a) || !IsFinite(b))
            {
                return false;
            }

            // Edges are inclusive: rectangles that only touch count as intersecting.
            return a.Left <= b.Right &&
                   a.Right >= b.Left &&
                   a.Top <= b.Bottom &&
                   a.Bottom >= b.Top;
        }

        private static bool IsFinite(SKRect rect)
        {
            return float.IsFinite(rect.Left) &&
                   float.IsFinite(rect.Top) &&
                   float.IsFinite(rect.Right) &&
                   float.IsFinite(rect.Bottom);
        }
    }

    private readonly List<SpatialEntry> _entities = new();
    private QuadTreeNode? _root;
    private int _queryId;

    public void Rebuild(IReadOnlyList<ScEntity> entities)
    {
        _entities.Clear();
        _root = null;
        if (entities.Count == 0)
        {
            return;
        }

        SKRect worldBounds = SKRect.Empty;
        bool hasBounds = false;
        for (int i = 0; i < entities.Count; i++)
        {
            SKRect bounds;
            try
            {
                // An entity whose bounds throw is left out of the index rather than aborting the
                // whole rebuild.
                bounds = entities[i].GetCachedBounds();
            }
            catch (Exception)
            {
                continue;
            }

            if (!HasFiniteSpatialGeometry(bounds))
            {
                continue;
            }

            _entities.Add(new SpatialEntry(entities[i], bounds, i));
            if (!hasBounds)
            {
                worldBounds = bounds;
                hasBounds = true;
            }
            else
            {
                worldBounds.Union(bounds);
            }
        }

        if (!hasBounds || !HasFiniteSpatialGeometry(worldBounds))
        {
            return;
        }

        float spanX = MathF.Max(worldBounds.Width, 1f);
        float spanY = MathF.Max(worldBounds.Height, 1f);
        // Example: union 200 by 50 gives padding 200 times 0.01 plus 1 = 3, so the root becomes
        // 206 by 56. The 1-unit floor gives a world of coincident points a positive size, which
        // TrySubdivide needs to split.
        float padding = MathF.Max(spanX, spanY) * 0.01f + 1f;
        worldBounds.Inflate(padding, padding);

        _root = new QuadTreeNode(worldBounds, depth: 0);
        for (int i = 0; i < _entities.Count; i++)
        {
            _root.Insert(_entities[i]);
        }
    }

    public void Query(SKRect queryBounds, List<ScEntity> results)
    {
        // Results are cleared and the query counter bumped even when the index is empty or the
        // rectangle is not finite.
        results.Clear();
        CadRenderDiagnostics.SpatialQueryCount++;
        if (_root == null || !HasFiniteSpatialGeometry(queryBounds))
        {
            return;
        }

        // A fresh id per call makes every entry's stored id stale, so no reset pass over the tree
        // is needed.
        _queryId++;
        _root.CollectIntersecting(queryBounds, _queryId, results);

        // Ordering is restored by each entity's original whole-document draw order so spatial
        // buckets do not perturb CAD z-order.
        results.Sort((a, b) => a.SpatialDrawOrder.CompareTo(b.SpatialDrawOrder));
        CadRenderDiagnostics.SpatialCandidateCount += results.Count;
    }

    /// <summary>
    /// Tests only that all four edges are finite; an empty or inverted rectangle still passes.
    /// </summary>
    private static bool HasFiniteSpatialGeometry(SKRect rect)
    {
        return float.IsFinite(rect.Left) &&
               float.IsFinite(rect.Top) &&
               float.IsFinite(rect.Right) &&
               float.IsFinite(rect.Bottom);
    }
}
