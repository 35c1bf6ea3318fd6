namespace App.LotAdjustment;

/// <summary>
/// Layers of the resultant lot outlines: the lot exterior, which carries the block in its XData,
/// and the lot lines keyed by block and lot.
/// </summary>
public static class ResultantLotLayers
{
    public const string Exterior = "Exterior";
    public const string LotLine = "LotLine";
}

/// <summary>
/// A resultant lot whose area could be nudged to balance its block: its current area and
/// fraction, how far that fraction is from .5, the sides it shares with the block, and its
/// priority (lower first).
/// </summary>
internal sealed record ResultantLotCandidate(
    string BlockNumber,
    string ResultantLotNumber,
    double CurrentArea,
    double DecimalPart,
    double RoundingDeviation,
    List<string> AdjustableSegments,
    int Priority);
