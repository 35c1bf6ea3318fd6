/*
 * Declares private positional records nested in the partial BoundaryCleanup class that bundle
 * integer counts as immutable values compared by content.
 */
namespace Boundary;

public sealed partial class BoundaryCleanup
{
    private sealed partial record SplitBoundaryCleanupResult;

    private sealed record SectionGuideTrimResult(
        int ProtectedBlocks,
        int TrimmedEntities,
        int DeletedEntities,
        int KeptEntities);

    /// <summary>
    /// Unlike the other records here, this one also carries a double text height beside its counts.
    /// </summary>
    private sealed record ClusterLabelResult(
        int ExistingLabelsRemoved,
        int LabelsAdded,
        int OutsideSheetNoRemoved,
        double TextHeight);

    private sealed record ClusterLayerDeleteResult(
        int EntitiesDeleted,
        int LayersDeleted);
}
