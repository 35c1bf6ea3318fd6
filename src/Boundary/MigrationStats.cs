/*
 * Accumulates counters and messages for a migration run. Merge folds another instance's totals
 * into this one, adding each count and appending its messages after the existing ones.
 */
using System.Collections.Generic;

namespace Boundary;

public sealed class MigrationStats
{
    public int ConvertedEntities { get; set; }

    public int XDataUpdated { get; set; }

    public int LayersNormalized { get; set; }

    public int EntitiesNormalized { get; set; }

    public int TraverseStationsCreated { get; set; }

    public int TraverseLinesConverted { get; set; }

    public int TitleBlockValuesSaved { get; set; }

    public List<string> Messages { get; } = [];

    /// <summary>
    /// The other instance is only read, not cleared, so merging it twice counts it twice.
    /// </summary>
    public void Merge(MigrationStats other)
    {
        ConvertedEntities += other.ConvertedEntities;
        XDataUpdated += other.XDataUpdated;
        LayersNormalized += other.LayersNormalized;
        EntitiesNormalized += other.EntitiesNormalized;
        TraverseStationsCreated += other.TraverseStationsCreated;
        TraverseLinesConverted += other.TraverseLinesConverted;
        TitleBlockValuesSaved += other.TitleBlockValuesSaved;
        Messages.AddRange(other.Messages);
    }
}
