using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using Collections;
using GalriNor.App.CAD.Entities;

namespace Geometry;

/// <summary>
/// Groups block references by name and applies scale updates to them.
/// </summary>
public sealed class BlockReferenceGrouper
{
    /// <summary>
    /// Builds grouped block reference summaries.
    /// </summary>
    /// <param name="engine">Drawing.</param>
    /// <returns>Grouped summaries.</returns>
    public IReadOnlyList<BlockGroup> GroupBlocks(CadDrawing engine)
    {
        ArgumentNullException.ThrowIfNull(engine);

        var summaries = new List<BlockGroup>();
        // Names are grouped and sorted ignoring case, so "Tree" and "TREE" form one group keyed by
        // whichever spelling comes first.
        summaries.AddRange(engine.Entities
            .OfType<ScBlockReference>()
            .Where(IsSelectableBlockName)
            .GroupBy(reference => reference.BlockName, StringComparer.OrdinalIgnoreCase)
            .Select(group => new BlockGroup(
                BlockName: group.Key,
                Count: group.Count(),
                CurrentScale: group.First().ScaleX,
                MinScale: group.Min(reference => reference.ScaleX),
                MaxScale: group.Max(reference => reference.ScaleX)))
            .OrderBy(summary => summary.BlockName, StringComparer.OrdinalIgnoreCase));

        // Returned in a read-only wrapper so callers cannot change the list.
        return new ListReadOnlyWrapper<BlockGroup>(summaries);
    }

    /// <summary>
    /// Applies a scale to one block name.
    /// </summary>
    /// <param name="engine">Drawing.</param>
    /// <param name="targetBlockName">Block name to update.</param>
    /// <param name="scale">Scale to apply.</param>
    /// <returns>Changed block reference count.</returns>
    public int CountBlocksAtScale(CadDrawing engine, string targetBlockName, double scale)
    {
        ArgumentNullException.ThrowIfNull(engine);
        // Zero and negative scales are rejected before the drawing is touched.
        if (scale <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(scale), "Scale must be positive.");
        }

        // The returned count is whatever the drawing reports as changed references.
        return engine.ScaleNamedBlockReferences(targetBlockName, scale);
    }

    /// <summary>
    /// Blank names and names starting with "*" are left out of the list.
    /// </summary>
    private static bool IsSelectableBlockName(ScBlockReference blockReference)
    {
        return !string.IsNullOrWhiteSpace(blockReference.BlockName) &&
               !blockReference.BlockName.StartsWith("*", StringComparison.Ordinal);
    }
}

/// <summary>
/// Describes one selectable block name in the drawing.
/// </summary>
/// <param name="BlockName">Block name.</param>
/// <param name="Count">Insert reference count.</param>
/// <param name="CurrentScale">First current X scale.</param>
/// <param name="MinScale">Minimum X scale.</param>
/// <param name="MaxScale">Maximum X scale.</param>
public sealed record BlockGroup(
    string BlockName,
    int Count,
    double CurrentScale,
    double MinScale,
    double MaxScale);
