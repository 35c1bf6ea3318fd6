/*
 * Immutable records describing a suggested lot-area adjustment and a lot whose area is a rounding
 * candidate; only the adjustment record has its own text form.
 */
using App.LotAdjustment;
using global::GalriNor.App.CAD.Entities;
using Localization;
using System.Collections.Generic;

namespace App.LotAdjustment
{
    public sealed record AreaAdjustmentSuggestion(int SuggestionNumber, string BlockNumber, string ResultantLotNumber, string LineNumber, double AreaToSubtract, double CurrentArea, double ProposedArea, double ImbalanceBeforeAdjustment, double ImbalanceAfterAdjustment, string Description, int Priority)
    {
        public override string ToString()
        {
            // Interleaves block number, resultant lot number, line number and area to subtract
            // with StringTable fragments; the area uses double's default, culture-dependent
            // formatting.
            return $"{BlockNumber}{StringTable.bEL()}{ResultantLotNumber}{StringTable.CachedText12341()}{LineNumber}{StringTable.bIz()}{AreaToSubtract.ToString()}{StringTable.CachedText12342()}";
        }
    }

    /// <summary>
    /// AdjustableSegments is a mutable list, so a copy made with a with-expression shares the same
    /// list instance.
    /// </summary>
    public sealed record AreaRoundingCandidate(string BlockNumber, string ResultantLotNumber, double CurrentArea, double DecimalPart, double DistanceFromHalf, List<string> AdjustableSegments, int Priority);
}
