using CadImport;
using GalriNor.App.CAD.Models;

namespace Boundary;

public sealed partial class BoundaryCleanup
{
    /// <summary>
    /// The run state of one multiple-sheet cleanup: the drawing and sidecar it works on, the
    /// counters it fills and the messages it reports.
    /// </summary>
    private sealed partial class CleanupState
    {
        public BoundaryCleanup owner = null!;
        public CadDrawing processingContext = null!;
        public CadNodSidecarData sidecarData = null!;
        public string? clusterLayerName;
        public Action<string>? messageCallback;
        public List<string> pendingMessages = new();
        public MultipleSheetCleanupStats counterTarget = new();

        /// <summary>
        /// Every message is kept for the result and passed on to the caller's callback.
        /// </summary>
        internal void Report(string message)
        {
            pendingMessages.Add(message);
            messageCallback?.Invoke(message);
        }

        internal void ApplyTextStyleResults()
        {
            counterTarget.TextStylesUpdated = ApplyTextStyleDefaults(processingContext);
            Report($"{nameof(counterTarget.TextStylesUpdated)}: {counterTarget.TextStylesUpdated}");
        }

        internal void ApplyAttributeSyncResults()
        {
            AttributeSyncResult attributeSyncResult = SyncBlockAttributes(processingContext);
            counterTarget.BlocksSynchronized = attributeSyncResult.BlocksProcessed;
            counterTarget.AttributesSynchronized = attributeSyncResult.AttributesSynchronized;
            Report($"{nameof(counterTarget.BlocksSynchronized)}: {attributeSyncResult.BlocksProcessed}, {nameof(counterTarget.AttributesSynchronized)}: {attributeSyncResult.AttributesSynchronized}");
        }

        // The initial project-scale build runs the same wipeout, match line, connection and
        // adjoining number steps as the normal cleanup, in the same order.

        internal void ApplyWipeoutResults() => ApplyWipeouts();

        internal void ApplyAdjoiningResults() => ApplyAdjoiningParcelLines();

        internal void ApplyCornerResults() => ApplyCornerCleanup();

        internal void ApplyAdjoiningGenerationResults() => ApplyAdjoiningGeneration();
    }
}

/// <summary>
/// Counters of one multiple-sheet cleanup run, written to the sidecar and returned with the
/// result.
/// </summary>
public sealed class MultipleSheetCleanupStats
{
    public int TextStylesUpdated { get; set; }
    public int BlocksSynchronized { get; set; }
    public int AttributesSynchronized { get; set; }
    public int UpdatedTextEntities { get; set; }
    public int UpdatedTraverseStationCircles { get; set; }
    public int WipeoutsCreated { get; set; }
    public int UpdatedAdjoiningParcelLines { get; set; }
    public int CornerMonumentsCreated { get; set; }
    public int CornerLabelsUpdated { get; set; }
    public int CreatedAdjoiningParcelLines { get; set; }
    public int SheetMatchLinesCreated { get; set; }
    public int IntersectingSplitBdryDeleted { get; set; }
    public int SplitBoundaryDeletedEntities { get; set; }
    public int SplitBdryOffsetEntitiesDeleted { get; set; }
    public int SectionGuideDeletedEntities { get; set; }
    public int SectionGuideTrimmedEntities { get; set; }
    public AdjoiningParcelLineOverlayCleanupResult? AdjoiningOverlayCleanup { get; set; }
    public int ClusterLabelsAdded { get; set; }
    public int ClusterLabelsRemoved { get; set; }
    public int ClusterEntitiesDeleted { get; set; }
    public int ClusterLayersDeleted { get; set; }
}

/// <summary>
/// What the adjoining heavy line cleanup removed or split, stage by stage.
/// </summary>
public sealed record AdjoiningParcelLineOverlayCleanupResult(
    int CirclesRemoved,
    int WipeoutsRemoved,
    int DiscretizedCirclesRemoved,
    int DecomposedPolylines,
    int SegmentLinesCreated,
    int ExactDuplicatesRemoved,
    int DuplicateLinesRemoved,
    int CoveredLinesRemoved,
    int FrameLinesRemoved,
    int BoundaryLinesRemoved,
    int AreaLinesRemoved,
    int LinesOnPolylinesRemoved)
{
    public string Summary =>
        $"{nameof(CirclesRemoved)} {CirclesRemoved}, {nameof(WipeoutsRemoved)} {WipeoutsRemoved}, "
        + $"{nameof(DiscretizedCirclesRemoved)} {DiscretizedCirclesRemoved}, {nameof(DecomposedPolylines)} {DecomposedPolylines}, "
        + $"{nameof(SegmentLinesCreated)} {SegmentLinesCreated}, {nameof(ExactDuplicatesRemoved)} {ExactDuplicatesRemoved}, "
        + $"{nameof(DuplicateLinesRemoved)} {DuplicateLinesRemoved}, {nameof(CoveredLinesRemoved)} {CoveredLinesRemoved}, "
        + $"{nameof(LinesOnPolylinesRemoved)} {LinesOnPolylinesRemoved} ({nameof(FrameLinesRemoved)} {FrameLinesRemoved}, {nameof(BoundaryLinesRemoved)} {BoundaryLinesRemoved}, {nameof(AreaLinesRemoved)} {AreaLinesRemoved})";
}
