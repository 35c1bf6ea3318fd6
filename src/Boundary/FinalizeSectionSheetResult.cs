namespace Boundary;

/// <summary>
/// Outcome of finalizing a section sheet: the text entities erased from TBL-ATT, whether the
/// layer itself was deleted, and a warning when it could not be.
/// </summary>
public sealed record FinalizeSectionSheetResult(
    int ErasedEntityCount,
    bool LayerDeleted,
    string Warning);
