/*
 * Turns a CAD drawing into a plain-text report of resultant lot areas. BuildReport asks
 * ResultantLotCalculator for lot areas grouped by block. It then writes one section per block
 * listing each lot's decimal and rounded area, compares the rounded lot sum with the rounded block
 * lot area, and ends with totals over all blocks. Columns are fixed-width and numbers use the
 * invariant culture, so the text does not change with the machine locale. The result carries both
 * the text and the calculator data.
 */
using CadImport;
using GalriNor.App.Services.Survey;
using System.Globalization;
using System.Text;

namespace App.LotAdjustment;
public sealed class ResultantLotReportBuilder
{
    private readonly ResultantLotCalculator _calculator = new();
    public ResultantLotReportResult BuildReport(CadDrawing drawing)
    {
        ResultantLotData data = _calculator.BuildResultantLots(drawing);
        StringBuilder reportBuilder = new();
        if (data.HasAreaImbalance)
        {
            reportBuilder.AppendLine("NOTE: Sum of all resultant lots do not agree with sum of all block lots for this parcel!");
            reportBuilder.AppendLine();
        }

        reportBuilder.AppendLine("Resultant Lot areas rounded to integers by block.");
        reportBuilder.AppendLine("New Rounded Areas will not add up to block lot rounded area.");
        reportBuilder.AppendLine();
        reportBuilder.AppendLine("Please use difference as fix from LRA stage.");
        reportBuilder.AppendLine();
        reportBuilder.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0,-50}{1,-14}{2,-14}", "Block/Resultant", "Dec Areas", "New Rounded"));
        reportBuilder.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0,-50}{1,-14}{2,-14}", "--------------", "---------", "-----------"));

        double totalDecimalArea = 0;
        double totalRoundedArea = 0;

        // Blocks are visited in the order of their keys as transformed by PadDigitGroups, and lots
        // within a block follow the sort order of their SortedDictionary.
        foreach (KeyValuePair<string, SortedDictionary<string, double>> blockGroup in data.ResultantLotsByBlock.OrderBy(kvp => ResultantLotCalculator.PadDigitGroups(kvp.Key)))
        {
            string blockNumber = blockGroup.Key;
            reportBuilder.AppendLine();
            reportBuilder.AppendLine($"{blockNumber}:");
            reportBuilder.AppendLine(new string('-', blockNumber.Length + 1));

            double blockTotalRounded = 0;
            foreach (KeyValuePair<string, double> resultantLot in blockGroup.Value)
            {
                // Math.Round with no mode rounds halves to even, so 12.5 gives 12 and 13.5 gives
                // 14; ResultantLotSplitter rounds the same way, so both see the same totals.
                double rounded = Math.Round(resultantLot.Value);
                reportBuilder.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0,-50}{1,-14}{2,-14}", resultantLot.Key, resultantLot.Value.ToString("F15", CultureInfo.InvariantCulture), rounded.ToString("F5", CultureInfo.InvariantCulture)));
                blockTotalRounded += rounded;
                totalRoundedArea += rounded;
            }

            // The empty argument is used twice to pad 38 and then 14 spaces, so after the
            // 12-character label the total starts at position 64, under the New Rounded column.
            reportBuilder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Sum of parts{0,-38}{0,-14}{1,-14}", "", blockTotalRounded.ToString("F5", CultureInfo.InvariantCulture)));

            if (data.BlockLotAreas.TryGetValue(blockNumber, out double blockLotTotalDecimal))
            {
                double blockLotTotalRounded = Math.Round(blockLotTotalDecimal);
                // Example: block lot 1000.6 rounds to 1001, and lots 500.4 and 500.2 round to 500
                // each, so the difference is 1 and the CHECK line is written.
                double difference = blockLotTotalRounded - blockTotalRounded;
                reportBuilder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Block {0,-44}{1,-14}{2,-14}", blockNumber, "", blockLotTotalRounded.ToString("F5", CultureInfo.InvariantCulture)));
                // Both operands are whole numbers, so any nonzero difference is at least 1 and the
                // 0.001 threshold only separates zero from nonzero.
                reportBuilder.AppendLine(Math.Abs(difference) > 0.001
                    ? $"{"BLOCK LOT TOTAL DIFFERENCE",-50}{"",-14}{difference:F5} <= CHECK, Fix can be made by adjusting 1 resultant lot to eliminate difference"
                    : $"{"BLOCK LOT TOTAL DIFFERENCE",-50}{"",-14}{difference:F5}");
                // This total gathers rounded block lot areas only for blocks found in
                // BlockLotAreas, while the lots of a block without one still reach
                // totalRoundedArea.
                totalDecimalArea += blockLotTotalRounded;
            }
            else
            {
                reportBuilder.AppendLine($"Block {blockNumber} (WARNING: Block lot area not found)");
            }
        }

        reportBuilder.AppendLine();
        reportBuilder.AppendLine("=== OVERALL SUMMARY ===");
        reportBuilder.AppendLine("=======================");
        reportBuilder.AppendLine($"Total Block Lots Decimal Areas:      {totalDecimalArea.ToString("F5", CultureInfo.InvariantCulture)}");
        reportBuilder.AppendLine($"Total Resultant Lots Rounded Areas:  {totalRoundedArea.ToString("F5", CultureInfo.InvariantCulture)}");
        reportBuilder.AppendLine();
        // A positive value means the rounded block lot areas exceed the rounded resultant lots;
        // the same 0.001 test used per block decides the status.
        double overallDifference = totalDecimalArea - totalRoundedArea;
        string overallStatus = Math.Abs(overallDifference) <= 0.001 ? "GOOD - No imbalance" : "CHECK - Review resultant lots";
        reportBuilder.AppendLine("OVERALL SUMMARY:");
        reportBuilder.AppendLine($"Sum of Block Lot Areas:        {totalDecimalArea.ToString("F5", CultureInfo.InvariantCulture)}");
        reportBuilder.AppendLine($"Sum of Rounded Resultant Lots: {totalRoundedArea.ToString("F5", CultureInfo.InvariantCulture)}");
        reportBuilder.AppendLine($"DIFFERENCE ON ALL:             {overallDifference.ToString("F5", CultureInfo.InvariantCulture)}  {overallStatus}");
        reportBuilder.AppendLine();
        reportBuilder.AppendLine("=== END OF REPORT ===");

        return new ResultantLotReportResult(reportBuilder.ToString(), data);
    }
}
