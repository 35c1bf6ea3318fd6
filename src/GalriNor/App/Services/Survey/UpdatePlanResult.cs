using System.Collections.Generic;

namespace GalriNor.App.Services.Survey;

/// <summary>
/// Summary of the standalone Update Plan operation.
/// </summary>
public sealed record UpdatePlanResult(
    bool TitleBlockFound,
    int TitleBlockReferenceCount,
    int AttributesUpdatedCount,
    int MissingDataCount,
    IReadOnlyList<string> MissingAttributeTags,
    int UpdatedTextCount,
    int UpdatedCircleCount,
    int UpdatedAdjoiningParcelLineCount,
    int UpdatedAdjoiningParcelLabelCount,
    int CornerMonumentCount,
    int BoundaryCornerMonumentCount,
    int WipeoutSurrogateCount,
    int UpdatedCornerLabelCount,
    double CornerLabelHeight,
    double CornerLabelOffset,
    string CornerLabelLayer,
    double CornerLabelLinetypeScale)
{
    /// <summary>
    /// True when anything visible on the source plan was updated.
    /// </summary>
    public bool HasPlanUpdates =>
        TitleBlockFound ||
        UpdatedTextCount > 0 ||
        UpdatedCircleCount > 0 ||
        UpdatedAdjoiningParcelLineCount > 0 ||
        UpdatedAdjoiningParcelLabelCount > 0 ||
        CornerMonumentCount > 0 ||
        BoundaryCornerMonumentCount > 0 ||
        WipeoutSurrogateCount > 0 ||
        UpdatedCornerLabelCount > 0;
}
