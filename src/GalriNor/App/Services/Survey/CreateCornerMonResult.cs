/*
 * Counts reported after creating corner monuments; the two extra properties are aliases of
 * WipeoutCount and LabelCount.
 */
namespace GalriNor.App.Services.Survey;

public sealed record CreateCornerMonResult(int CornerMonumentCount, int BoundaryCornerMonumentCount, int WipeoutCount, int LabelCount, int DuplicateTextRemovedCount, int DuplicateObjectRemovedCount)
{
    public int WipeoutSurrogateCount => WipeoutCount;
    public int CornerLabelCount => LabelCount;
}
