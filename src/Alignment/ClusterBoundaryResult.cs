namespace Alignment
{
    /// <summary>
    /// What one cluster boundary run found, removed and created, and why it stopped early if it
    /// did.
    /// </summary>
    public sealed class ClusterBoundaryResult
    {
        public int SectionGuideCount { get; set; }

        public int ResultantLotCount { get; set; }

        public int DeletedSectionLabels { get; set; }

        public int CreatedClusterBoundaries { get; set; }

        public List<string> Messages { get; } = [];
    }
}
