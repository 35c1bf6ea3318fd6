/*
 * Immutable records carry the results of parcel classification and lot reporting. ClassifiedParcel
 * entries are grouped by layer in ParcelSummary, which also keeps per-layer area totals in sorted
 * dictionaries. LotBalance holds the totals and two differences supplied by its creator.
 * LotReportResult bundles the report text, summary and balance. LotAdjustmentSuggestionResult
 * describes either one suggested area subtraction or a failure message.
 */
using Boundary;
using GalriNor.App.CAD.Entities;
using System;
using System.Collections.Generic;

namespace Boundary
{
    /// <summary>
    /// Classification result for one parcel text entry.
    /// </summary>
    public sealed record ClassifiedParcel(
        string LayerName,
        string LotNumber,
        ScPolyline Polyline,
        double Area,
        IReadOnlyList<string> LineNumbers);

    /// <summary>
    /// Aggregated layer summary for display/reporting.
    /// </summary>
    public sealed record ParcelSummary(
        Dictionary<string, List<ClassifiedParcel>> ParcelsByLayer,
        Dictionary<string, SortedDictionary<string, double>> AreaTotalsByLayer);

    public sealed record LotBalance(
        double TotalBlockLot,
        double TotalRoadLot,
        double TotalAlley,
        double TotalMotherLot,
        double TotalConsolidationBoundary,
        double TotalComponents,
        double MotherLotDifference,
        double ComponentsDifference)
    {
        /// <summary>
        /// The check uses a strict absolute tolerance of 0.001. A difference of -0.002 counts as an
        /// imbalance, while 0.0005 or exactly 0.001 does not.
        /// </summary>
        public bool HasImbalance => Math.Abs(MotherLotDifference) > 0.001 || Math.Abs(ComponentsDifference) > 0.001;
    }
}

namespace GalriNor.App.Services.Survey
{
    public sealed record LotReportResult(
        string ReportText,
        ParcelSummary Summary,
        LotBalance Balance);

    public sealed record LotAdjustmentSuggestionResult(
        bool Succeeded,
        string Message,
        string LayerName,
        string LotNumber,
        string LineNumber,
        double AreaToSubtract)
    {
        public static LotAdjustmentSuggestionResult CreateSuccess(
            string layerName,
            string lotNumber,
            string lineNumber,
            double areaToSubtract,
            string message)
            => new(true, message, layerName, lotNumber, lineNumber, areaToSubtract);

        /// <summary>
        /// A failure carries empty layer, lot and line strings and a zero area, so callers should
        /// check Succeeded before using those fields.
        /// </summary>
        public static LotAdjustmentSuggestionResult CreateFailure(string message)
            => new(false, message, string.Empty, string.Empty, string.Empty, 0);
    }
}
