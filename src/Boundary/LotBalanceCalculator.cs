/*
 * Turns a drawing into a text report of polygon areas per layer plus a balance check.
 * LotReportBuilder.Build first has SurveyBuilder produce a ParcelSummary of per-lot areas. It then
 * passes that same summary to AreaMetricsBuilder, which reduces it to rounded layer totals and two
 * differences. The report text is written from both, and the summary, the totals and the text are
 * returned together.
 */
using System.Globalization;
using System.Text;
using CadImport;
using GalriNor.App.Services.Survey;

namespace Boundary;

/// <summary>
/// Reduces a survey to layer totals, each the sum of its lots' rounded areas. It compares the
/// consolidation_boundary total with both the mother_lot total and the sum of the block_and_lot,
/// road_name and alley totals, and returns both differences.
/// </summary>
public sealed class AreaMetricsBuilder
{
    public LotBalance BuildMetrics(ParcelSummary statistics)
    {
        // The indices pick block_and_lot, road_name, alley, mother_lot and consolidation_boundary
        // from SurveyBuilder.LayerNames, so reordering that array changes what is compared.
        var blockLot = SurveyBuilder.LayerNames[3];
        var roadLot = SurveyBuilder.LayerNames[4];
        var alley = SurveyBuilder.LayerNames[5];
        var motherLot = SurveyBuilder.LayerNames[1];
        var consolidation = SurveyBuilder.LayerNames[2];

        var blockTotal = SurveyBuilder.GetLayerTotal(statistics, blockLot);
        var roadTotal = SurveyBuilder.GetLayerTotal(statistics, roadLot);
        var alleyTotal = SurveyBuilder.GetLayerTotal(statistics, alley);
        var motherLotTotal = SurveyBuilder.GetLayerTotal(statistics, motherLot);
        var consolidationTotal = SurveyBuilder.GetLayerTotal(statistics, consolidation);
        // Example: block 500, road 120 and alley 30 give components of 650; with a consolidation
        // total of 660, ComponentsDifference is 10.
        var componentsTotal = blockTotal + roadTotal + alleyTotal;

        return new LotBalance(
            blockTotal,
            roadTotal,
            alleyTotal,
            motherLotTotal,
            consolidationTotal,
            componentsTotal,
            consolidationTotal - motherLotTotal,
            consolidationTotal - componentsTotal);
    }
}

/// <summary>
/// Writes the report in a fixed order: an optional imbalance warning, per-layer lot rows, the
/// global layer rows, then the grand totals and both difference lines.
/// </summary>
public sealed class LotReportBuilder
{
    private readonly SurveyBuilder _statisticsService;
    private readonly AreaMetricsBuilder _balanceCalculator;

    /// <summary>
    /// A null argument is replaced by a new default instance, so callers can inject only the
    /// dependency they want to substitute.
    /// </summary>
    public LotReportBuilder(SurveyBuilder? statisticsService = null, AreaMetricsBuilder? balanceCalculator = null)
    {
        _statisticsService = statisticsService ?? new SurveyBuilder();
        _balanceCalculator = balanceCalculator ?? new AreaMetricsBuilder();
    }

    public LotReportResult Build(CadDrawing document)
    {
        // The balance is built from this same survey, so the lot rows and the totals always
        // describe one pass over the drawing.
        var statistics = _statisticsService.BuildSurvey(document);
        var balance = _balanceCalculator.BuildMetrics(statistics);
        var output = new StringBuilder();

        // The warning line is decided by LotBalance.HasImbalance, while the
        // "Balanced"/"IMBALANCED!" labels further down come from GetBalanceMessage.
        if (balance.HasImbalance)
        {
            output.AppendLine("DOCUMENT IS INBALANCE!");
            output.AppendLine();
        }

        output.AppendLine("Total per Layer:");
        output.AppendLine("================");
        output.AppendLine();
        output.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} = {1} = {2}", "Lot", "Area", "Rounded Area"));
        output.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} = {1} = {2}", "mother_lot", "local_area_boundary", "consolidation_boundary"));
        // Each group prints its header and name, then the lot rows of the layer passed as
        // motherLotLayer: block_and_lot (prefixed "LOT "), road_name and alley in turn.
        AppendLayerGroup(output, "Mother Lot Layer: \"MOTHER_LOT\"", "mother_lot", statistics, SurveyBuilder.LayerNames[3], name => $"LOT {name}");
        AppendLayerGroup(output, "Mother Lot Layer: \"LOCAL_AREA_BOUNDARY\"", "local_area_boundary", statistics, SurveyBuilder.LayerNames[4], name => name);
        AppendLayerGroup(output, "Mother Lot Layer: \"CONSOLIDATION_BOUNDARY\"", "consolidation_boundary", statistics, SurveyBuilder.LayerNames[5], name => name);
        output.AppendLine("Global Layer (consolidation_boundary)");
        output.AppendLine("=====================================");
        // Neither call adds a trailing blank line, so rows from mother_lot and
        // consolidation_boundary run together.
        AppendLayerRows(output, statistics, SurveyBuilder.LayerNames[1], name => name);
        AppendLayerRows(output, statistics, SurveyBuilder.LayerNames[2], name => name);
        output.AppendLine();

        output.AppendLine("Grand Total:");
        output.AppendLine("============");
        // Totals are sums of rounded areas, so these normally print with ".00".
        output.AppendLine(string.Format(CultureInfo.InvariantCulture, "Total Block/Lot: {0}", balance.TotalBlockLot.ToString("0.00", CultureInfo.InvariantCulture)));
        output.AppendLine(string.Format(CultureInfo.InvariantCulture, "Total Road/Lot:  {0}", balance.TotalRoadLot.ToString("0.00", CultureInfo.InvariantCulture)));
        output.AppendLine(string.Format(CultureInfo.InvariantCulture, "Total Alley:     {0}", balance.TotalAlley.ToString("0.00", CultureInfo.InvariantCulture)));
        output.AppendLine(string.Format(CultureInfo.InvariantCulture, "Total Mother Lot: {0}", balance.TotalMotherLot.ToString("0.00", CultureInfo.InvariantCulture)));
        output.AppendLine(string.Format(CultureInfo.InvariantCulture, "Total Consoildation Boundary: {0}", balance.TotalConsolidationBoundary.ToString("0.00", CultureInfo.InvariantCulture)));
        output.AppendLine();
        output.AppendLine("Imbalance:");
        output.AppendLine(string.Format(CultureInfo.InvariantCulture, "Grand Total - Mother Lot: {0} - {1} = {2} {3}",
            balance.TotalConsolidationBoundary.ToString("0.00", CultureInfo.InvariantCulture),
            balance.TotalMotherLot.ToString("0.00", CultureInfo.InvariantCulture),
            balance.MotherLotDifference.ToString("0.00", CultureInfo.InvariantCulture),
            GetBalanceMessage(balance.MotherLotDifference)));
        output.AppendLine();
        output.AppendLine("Components Imbalance Check:");
        output.AppendLine(string.Format(CultureInfo.InvariantCulture, "Consolidation Boundary - Components: {0} - {1} = {2} {3}",
            balance.TotalConsolidationBoundary.ToString("0.00", CultureInfo.InvariantCulture),
            balance.TotalComponents.ToString("0.00", CultureInfo.InvariantCulture),
            balance.ComponentsDifference.ToString("0.00", CultureInfo.InvariantCulture),
            GetBalanceMessage(balance.ComponentsDifference)));
        output.AppendLine();
        output.AppendLine("================");

        return new LotReportResult(output.ToString(), statistics, balance);
    }

    /// <summary>
    /// A blank line follows the group only when it printed at least one row, so an empty layer
    /// leaves its header directly above the next one.
    /// </summary>
    private static void AppendLayerGroup(
        StringBuilder output,
        string header,
        string layerName,
        ParcelSummary statistics,
        string motherLotLayer,
        Func<string, string> label)
    {
        output.AppendLine(header);
        output.AppendLine(layerName);

        if (AppendLayerRows(output, statistics, motherLotLayer, label) > 0)
        {
            output.AppendLine();
        }
    }

    /// <summary>
    /// Returns the number of rows written, 0 when the layer key is absent or has no lots. Rows
    /// follow the dictionary's sort order. Example: 123.456 prints as "LOT 7 = 123.46 = 123.00".
    /// </summary>
    private static int AppendLayerRows(StringBuilder output, ParcelSummary statistics, string layerName, Func<string, string> formatLabel)
    {
        if (!statistics.AreaTotalsByLayer.TryGetValue(layerName, out var totals) || totals.Count == 0)
        {
            return 0;
        }

        foreach (var item in totals)
        {
            output.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} = {1} = {2}",
                formatLabel(item.Key),
                item.Value.ToString("0.00", CultureInfo.InvariantCulture),
                Math.Round(item.Value).ToString("0.00", CultureInfo.InvariantCulture)));
        }

        return totals.Count;
    }

    /// <summary>
    /// The tolerance is inclusive: 0.001 counts as balanced, 0.002 does not. The differences come
    /// from sums of whole numbers, so in practice only exactly zero is balanced.
    /// </summary>
    private static string GetBalanceMessage(double difference)
    {
        return Math.Abs(difference) <= 0.001
            ? "Balanced"
            : "IMBALANCED!";
    }
}
