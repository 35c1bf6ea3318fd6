/*
 * Measures parcel polylines in a drawing, reports how the rounded lot areas on the resultant layer
 * compare with the original-parcel or dedication layer, and moves lot vertices so a chosen lot
 * loses a given area. BuildReportData produces the snapshot that the other public methods take or
 * rebuild: areas grouped by layer and lot, plus each resultant lot's first polygon and its edge
 * labels. NeedsAdjustment, SuggestAdjustment, SuggestForLine and BuildAdjustmentSuggestions read
 * that snapshot to choose a lot edge and an area amount. BuildAdjustmentSuggestions tests each
 * choice by applying it to a separate drawing of cloned polylines and rebuilding the snapshot from
 * it. ApplyAdjustment rebuilds the snapshot from the given drawing, records an undo checkpoint,
 * moves one or both endpoints of the chosen edge, carries the move to matching vertices of other
 * lots, then reruns the precision pass and rewrites lot metadata.
 */
using CadImport;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Parcel;
using GalriNor.App.Services.Parcel;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ParcelImport;

public sealed partial class ParcelAdjustmentService
{
    public const string ResultantAreaNotice = "*** NEED TO HAVE ADJUSTMENT OF RESULTANT AREAS ***";
    /// <summary>
    /// Trial budget for one BuildAdjustmentSuggestions call. It is counted across all lots and
    /// lines together, so once it is used up, later lots get no suggestion.
    /// </summary>
    private const int MaxSuggestionTrials = 800;
    /// <summary>
    /// Distance within which two vertices count as the same point when matching shared corners.
    /// CalculateFixedAreaEndpoint also uses it as its area tolerance.
    /// </summary>
    private const double PointTolerance = 0.001;
    /// <summary>
    /// Gate on the difference between two rounded area totals. Because SumLayerArea adds whole
    /// numbers, a difference of at least 0.5 means the totals differ by one or more.
    /// </summary>
    private const double ReportGateThreshold = 0.5;
    /// <summary>
    /// Endpoint search tolerance at two decimal places; GetNormalizationDecimalTolerance scales it
    /// by a power of ten for other precisions.
    /// </summary>
    private const double ToleranceBase = 0.05;

    private readonly BearingMath _bearingMath = new();
    /// <summary>
    /// Reads and writes the lot metadata record attached to a polyline; GetLotNumber reads it first
    /// and SynchronizeRebalancedLotMetadata rewrites it.
    /// </summary>
    private readonly ParcelEntityConverter _metadataService = new();
    /// <summary>
    /// Three-layer order measured when HasSimpleAdjustRecord is false; the resultant layer comes
    /// first here and in the other order.
    /// </summary>
    private static readonly string[] StandardAreaOrder =
    [
        StringTable.ParcelAreas,
        StringTable.OriginalParcelAreas,
        StringTable.ForPublicDedication
    ];

    /// <summary>
    /// Six-layer order measured when HasSimpleAdjustRecord is true, adding the easement and fee
    /// layers.
    /// </summary>
    private static readonly string[] SimpleAreaOrder =
    [
        StringTable.ParcelAreas,
        StringTable.ParcelAreasEasement,
        StringTable.ParcelAreasFeeSimple,
        StringTable.ParcelAreasFeeSwColony,
        StringTable.OriginalParcelAreas,
        StringTable.ForPublicDedication
    ];

    /// <summary>
    /// Layers whose polylines TryCreateTrialReport copies into a trial drawing.
    /// </summary>
    private static readonly IReadOnlySet<string> AreaLayers = ParcelPrecision.PolylineLayerNames;

    /// <summary>
    /// Builds the snapshot from closed polylines of at least three vertices on the chosen layers.
    /// Areas are absolute shoelace values keyed by layer and then by lot number, both
    /// case-insensitive, so polygons sharing a lot number on one layer are summed: two polygons of
    /// lot 5 measuring 1200.4 and 300.3 give 1500.7.
    /// </summary>
    public AdjustParcelReportData BuildReportData(CadDrawing document, CadNodSidecarData? nodData)
    {
        // The sidecar status decides which layers are measured; the same flag is stored as the
        // snapshot's first value.
        var isSimpleFormat = HasSimpleAdjustRecord(nodData);
        var layerOrder = isSimpleFormat ? SimpleAreaOrder : StandardAreaOrder;
        var areas = new Dictionary<string, Dictionary<string, double>>(StringComparer.OrdinalIgnoreCase);
        var resultantLots = new Dictionary<string, LotData>(StringComparer.OrdinalIgnoreCase);
        var lotLineNumbers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Every listed layer gets an empty entry up front, so layers without polylines still
        // appear, and the ContainsKey test below drops polylines on unlisted layers.
        foreach (var layerName in layerOrder)
        {
            areas[layerName] = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        }

        foreach (var polyline in document.Entities.OfType<ScPolyline>())
        {
            if (!polyline.IsClosed || polyline.Vertices.Count < 3 || !areas.ContainsKey(polyline.LayerName))
            {
                continue;
            }

            var lotNumber = GetLotNumber(polyline);
            var areaSqFt = Math.Abs(_bearingMath.ComputeSignedArea(polyline.Vertices));
            // Zero-area polygons, such as ones with all vertices on a line, are skipped and never
            // become lots.
            if (areaSqFt <= 0)
            {
                continue;
            }

            var layerAreas = areas[polyline.LayerName];
            layerAreas[lotNumber] = layerAreas.TryGetValue(lotNumber, out var existingArea)
                ? existingArea + areaSqFt
                : areaSqFt;

            // Only the resultant layer supplies editable lots and edge labels.
            if (!polyline.LayerName.Equals(StringTable.ParcelAreas, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // When a lot number repeats on the resultant layer, its area is still added above, but
            // only the first polygon is kept as the lot to edit.
            if (resultantLots.ContainsKey(lotNumber))
            {
                continue;
            }

            resultantLots[lotNumber] = new LotData(lotNumber, polyline);
            lotLineNumbers[lotNumber] = BuildDistinctLineNumbers(polyline);
        }

        return new AdjustParcelReportData(isSimpleFormat, areas, resultantLots, lotLineNumbers);
    }

    /// <summary>
    /// Writes the warning title only when the caller asks for it and the rounded resultant and
    /// target totals differ, then the layout chosen by the snapshot's IsComplex flag.
    /// </summary>
    public string BuildReportText(AdjustParcelReportData reportData, bool needsAdjustment)
    {
        var builder = new StringBuilder();
        if (needsAdjustment && ShouldNormalizeResultantShadow(reportData))
        {
            builder.AppendLine(StringTable.AdjWarn_NeedsAdjustmentTitle);
            builder.AppendLine();
        }

        if (reportData.IsComplex)
        {
            AppendComplexReport(builder, reportData);
        }
        else
        {
            AppendStandardReport(builder, reportData);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Picks one edge to change. Candidates whose edge touches exactly one other lot come first,
    /// then the smallest amount, then natural lot order via PadLotNumbers. No trial is run, so the
    /// amount comes straight from the formulas in GetViolatingLots.
    /// </summary>
    public AdjustParcelSuggestionResult SuggestAdjustment(AdjustParcelReportData reportData)
    {
        // Balanced totals produce a failure carrying the no-action message instead of a
        // suggestion.
        if (!NeedsAdjustment(reportData))
        {
            return AdjustParcelSuggestionResult.Failure(StringTable.AdjWarn_NoActionRequired);
        }

        var target = GetViolatingLots(reportData)
            .OrderBy(item => item.AdjacentLotCount == 1 ? 0 : 1)
            .ThenBy(item => item.AreaToSubtract)
            .ThenBy(item => PadLotNumbers(item.LotNumber))
            .FirstOrDefault();

        if (target is not null)
        {
            var lotNumber = target.LotNumber;
            var lineNumber = target.LineNumber;
            var areaSqFt = target.AreaToSubtract;
            // Formats with the current culture for display, unlike SuggestForLine.
            var areaText = areaSqFt.ToString("0.###", CultureInfo.CurrentCulture);

            return AdjustParcelSuggestionResult.Success(
                lotNumber,
                lineNumber,
                areaSqFt,
                StringTable.AdjWarn_SuggestResult(lotNumber, lineNumber, areaText));
        }

        // Reached when no lot edge produced a positive amount.
        return AdjustParcelSuggestionResult.Failure(StringTable.AdjWarn_SuggestNoResult);
    }

    /// <summary>
    /// Compares sums of per-lot rounded areas. Resultant lots of 100.6 and 200.4 round to 101 and
    /// 200; against an original total of 300 the difference is 1, so adjustment is needed. Returns
    /// false when the target layer sums to zero.
    /// </summary>
    public bool NeedsAdjustment(AdjustParcelReportData reportData)
    {
        var resultantArea = SumLayerArea(reportData, StringTable.ParcelAreas);
        var targetArea = SumLayerArea(reportData, GetTargetLayerName(reportData));
        return targetArea > 0 && Math.Abs(resultantArea - targetArea) >= ReportGateThreshold;
    }

    /// <summary>
    /// Searches for working adjustments by trial. For each lot, its candidate edges are tried in
    /// order, each with up to sixteen area amounts. The first trial whose rebuilt resultant total
    /// lands within the gate of the current target total becomes that lot's only suggestion. Trials
    /// run against the separate drawing built by TryCreateTrialReport.
    /// </summary>
    public IReadOnlyList<AdjustmentSuggestion> BuildAdjustmentSuggestions(
        CadDrawing document,
        CadNodSidecarData? nodData,
        AdjustParcelReportData reportData)
    {
        if (!NeedsAdjustment(reportData))
        {
            return Array.Empty<AdjustmentSuggestion>();
        }

        var targetLayerName = GetTargetLayerName(reportData);
        var targetArea = SumLayerArea(reportData, targetLayerName);
        var suggestions = new List<AdjustmentSuggestion>();
        var maxSuggestions = MaxSuggestionTrials;
        // Candidates are grouped by lot in natural order, so the trial budget is spent on
        // lower-numbered lots first.
        var groupedTargets = GetViolatingLots(reportData)
            .GroupBy(item => item.LotNumber, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => PadLotNumbers(group.Key));

        foreach (var group in groupedTargets)
        {
            AdjustmentSuggestion? groupSuggestion = null;
            // Within a lot, edges shared with exactly one other lot are tried first, then shorter
            // edges.
            foreach (var violatingLot in group
                .OrderBy(item => item.AdjacentLotCount == 1 ? 0 : 1)
                .ThenBy(item => MeasureEdgeLength(reportData, item.LotNumber, item.LineNumber)))
            {
                foreach (var trialAreaToSubtract in CreateTrialAreaValues(violatingLot.AreaToSubtract))
                {
                    // Post-decrement: the test reads the old count, so exactly MaxSuggestionTrials
                    // trials run. After that the counter sits below zero, which the checks further
                    // down also catch.
                    if (maxSuggestions-- <= 0)
                    {
                        break;
                    }

                    var trialReport = TryCreateTrialReport(
                        document,
                        nodData,
                        violatingLot.LotNumber,
                        violatingLot.LineNumber,
                        trialAreaToSubtract);

                    // A null report means ApplyAdjustment refused or failed on the trial drawing.
                    if (trialReport is null)
                    {
                        continue;
                    }

                    // trialTargetArea holds the trial's resultant-layer total, which must come
                    // within the gate of the unchanged target total.
                    var trialTargetArea = SumLayerArea(trialReport, StringTable.ParcelAreas);
                    if (Math.Abs(trialTargetArea - targetArea) >= ReportGateThreshold)
                    {
                        continue;
                    }

                    var trialLayerAreas = trialReport.AreasByLayer.TryGetValue(StringTable.ParcelAreas, out var trialAreas)
                        ? trialAreas
                        : new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

                    // The number is replaced after sorting below. The delta is the trial resultant
                    // total minus the target total, which the gate above keeps under 0.5.
                    groupSuggestion = new AdjustmentSuggestion(
                        0,
                        violatingLot.LotNumber,
                        violatingLot.LineNumber,
                        trialAreaToSubtract,
                        $"Lot {violatingLot.LotNumber} line {violatingLot.LineNumber}: trial addition {trialAreaToSubtract.ToString("0.###", CultureInfo.InvariantCulture)} sq ft.",
                        BuildAreaComparison(reportData, trialLayerAreas, trialTargetArea - targetArea),
                        trialTargetArea - targetArea);
                    // Stops at the first passing amount, so each lot yields the smallest tried
                    // amount on its first workable edge.
                    break;
                }

                if (groupSuggestion is not null)
                {
                    break;
                }

                if (maxSuggestions <= 0)
                {
                    break;
                }
            }

            if (groupSuggestion is not null)
            {
                suggestions.Add(groupSuggestion);
            }

            if (maxSuggestions <= 0)
            {
                break;
            }
        }

        // The final list is ordered by amount and then by lot, and numbered from 1 in that order.
        return suggestions
            .OrderBy(item => item.AreaToSubtract)
            .ThenBy(item => PadLotNumbers(item.LotNumber))
            .Select((item, index) => item with { SuggestionNumber = index + 1 })
            .ToList();
    }

    /// <summary>
    /// Yields the computed amount plus 0.0, 0.1 and so on up to 1.5, skipping non-positive results;
    /// 0.37 gives 0.37, 0.47 and so on up to 1.87. The bound sits just above 1.5 because adding 0.1
    /// over and over drifts a little high, which would otherwise drop the last step.
    /// </summary>
    private static IEnumerable<double> CreateTrialAreaValues(double currentAreaToSubtract)
    {
        for (var increment = 0.0; increment <= 1.500000001; increment += 0.1)
        {
            var candidate = currentAreaToSubtract + increment;
            if (candidate > 0)
            {
                yield return candidate;
            }
        }
    }

    /// <summary>
    /// Builds a scratch drawing holding clones of the area-layer polylines, applies the adjustment
    /// to it with a minimal sidecar, and returns the snapshot rebuilt from that drawing, or null
    /// when the adjustment fails.
    /// </summary>
    private AdjustParcelReportData? TryCreateTrialReport(
        CadDrawing document,
        CadNodSidecarData? nodData,
        string lotNumber,
        string lineNumber,
        double areaToSubtract)
    {
        var trialDocument = new CadDrawing();
        foreach (var polyline in document.Entities.OfType<ScPolyline>())
        {
            if (!AreaLayers.Contains(polyline.LayerName))
            {
                continue;
            }

            if (polyline.Clone() is ScPolyline clone)
            {
                trialDocument.AddEntityWithUndo(clone);
            }
        }

        var trialNod = CloneNodMetadata(nodData);
        var trialResult = ApplyAdjustment(
            trialDocument,
            trialNod,
            lotNumber,
            lineNumber,
            areaToSubtract);

        if (!trialResult.Succeeded)
        {
            return null;
        }

        return BuildReportData(trialDocument, trialNod);
    }

    /// <summary>
    /// Creates a new sidecar that carries only two values from the source: the resolved precision
    /// digits, stored under the adjust-record key, and the original-parcel status when one is
    /// present. Keeping the status makes the trial snapshot choose the same layer order as the
    /// source. With a null source only the precision entry is written.
    /// </summary>
    private static CadNodSidecarData CloneNodMetadata(CadNodSidecarData? nodData)
    {
        var metadata = new CadNodSidecarData();
        SidecarStore.StoreValueSet(
            metadata,
            StringTable.CalculatedDataSection,
            new Dictionary<string, string>
            {
                [StringTable.HasAdjustRecord] = GetNormalizationDecimalPlaces(nodData).ToString(CultureInfo.InvariantCulture)
            },
            true);

        if (nodData is not null &&
            SidecarStore.CollectStringValues(nodData, StringTable.AdjustmentSection)
                .TryGetValue(StringTable.OriginalParcelStatus, out var originalParcelStatus) &&
            !string.IsNullOrWhiteSpace(originalParcelStatus))
        {
            SidecarStore.StoreValueSet(
                metadata,
                StringTable.AdjustmentSection,
                new Dictionary<string, string>
                {
                    [StringTable.OriginalParcelStatus] = originalParcelStatus
                },
                true);
        }

        return metadata;
    }

    /// <summary>
    /// Lists candidate edges. When the resultant total exceeds the target, only lots whose area has
    /// a fraction of .5 or more qualify. Each edge of such a lot gets the amount that drops the lot
    /// just below its half: 1234.72 gives 1234.72 - 1234.5 + 0.01 = 0.23, leaving 1234.49, which
    /// rounds to 1234. Otherwise every lot qualifies, and each edge gets an amount computed from
    /// the first lot sharing both of its endpoints.
    /// </summary>
    private List<AdjustmentCandidate> GetViolatingLots(AdjustParcelReportData reportData)
    {
        var resultantArea = SumLayerArea(reportData, StringTable.ParcelAreas);
        var targetArea = SumLayerArea(reportData, GetTargetLayerName(reportData));
        var needsDecrease = resultantArea - targetArea > 0;

        var violatingLots = new List<AdjustmentCandidate>();
        foreach (var resultantLot in reportData.ResultantLots.OrderBy(item => PadLotNumbers(item.Key)))
        {
            if (!reportData.AreasByLayer.TryGetValue(StringTable.ParcelAreas, out var parcelAreas) ||
                !parcelAreas.TryGetValue(resultantLot.Key, out var lotArea))
            {
                continue;
            }

            var decimalPart = lotArea - Math.Floor(lotArea);
            if (needsDecrease && decimalPart < 0.5)
            {
                continue;
            }

            // Lots without edge labels produce no candidates.
            foreach (var lineNumber in reportData.LotLineNumbers.TryGetValue(resultantLot.Key, out var lines)
                ? lines
                : new List<string>())
            {
                var adjacentTargets = ResolveAdjacentNumericLot(reportData, resultantLot.Key, lineNumber);
                double areaToSubtract;

                if (needsDecrease)
                {
                    var floored = Math.Floor(lotArea);
                    areaToSubtract = lotArea - (floored + 0.5) + 0.01;
                }
                else
                {
                    if (adjacentTargets.Count <= 0 ||
                        !parcelAreas.TryGetValue(adjacentTargets[0], out var adjacentArea))
                    {
                        continue;
                    }

                    // The amount is the gap from the adjacent area up to its next half, plus 0.02:
                    // an adjacent 876.31 gives 876 + 0.5 - 876.31 + 0.02 = 0.21. An adjacent
                    // fraction above 0.52 makes the amount negative, and the check below drops the
                    // edge.
                    areaToSubtract = Math.Floor(adjacentArea) + 0.5 - adjacentArea + 0.02;
                }

                if (areaToSubtract > 0)
                {
                    // The adjacent count is kept for ranking. In the decrease case it still counts
                    // neighbours, even though the amount does not use them.
                    violatingLots.Add(new AdjustmentCandidate(
                        resultantLot.Key,
                        lineNumber,
                        areaToSubtract,
                        adjacentTargets.Count));
                }
            }
        }

        return violatingLots;
    }

    /// <summary>
    /// The dedication layer is the target when its rounded total is positive; otherwise the
    /// original-parcel layer is used.
    /// </summary>
    private static string GetTargetLayerName(AdjustParcelReportData reportData)
    {
        if (reportData.AreasByLayer.TryGetValue(StringTable.ForPublicDedication, out var missingRoadAreas) &&
            missingRoadAreas.Values.Sum(static value => Math.Round(value)) > 0)
        {
            return StringTable.ForPublicDedication;
        }

        return StringTable.OriginalParcelAreas;
    }

    /// <summary>
    /// Writes the trial's per-lot exact and rounded resultant areas, their rounded total, the
    /// current target layer's name and rounded total, and the given delta.
    /// </summary>
    private string BuildAreaComparison(
        AdjustParcelReportData reportData,
        Dictionary<string, double> trialAreas,
        double delta)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Layer\tExact area (sq ft)\tArea to subtract");
        builder.AppendLine("----- \t---------------------\t-------------------");
        builder.AppendLine();
        AppendColumnHeader(builder);

        double total = 0;
        foreach (var item in trialAreas.OrderBy(static item => PadLotNumbers(item.Key)))
        {
            builder.AppendLine(string.Format(
                CultureInfo.InvariantCulture,
                "{0} {1} {2}",
                item.Key,
                item.Value.ToString("0.###", CultureInfo.InvariantCulture),
                Math.Round(item.Value).ToString("0.###", CultureInfo.InvariantCulture)));
            total += Math.Round(item.Value);
        }

        // lotNumber holds the target layer's name here, which labels the two lines below.
        var lotNumber = GetTargetLayerName(reportData);
        var targetArea = SumLayerArea(reportData, lotNumber);
        builder.AppendLine();
        builder.AppendLine(StringTable.AdjRpt_ComparisonTitle);
        builder.AppendLine(StringTable.AdjRpt_ComparisonHeader);
        builder.AppendLine($"Sum of rounded target areas: {total.ToString("0.###", CultureInfo.InvariantCulture)}");
        builder.AppendLine($"Actual {lotNumber}: {targetArea.ToString("0.###", CultureInfo.InvariantCulture)}");
        builder.AppendLine($"Delta (this suggestion minus current) {lotNumber}: {delta.ToString("0.###", CultureInfo.InvariantCulture)}");

        return builder.ToString();
    }

    /// <summary>
    /// Computes the amount for one chosen lot and edge with the same formulas as GetViolatingLots.
    /// Cases that function skips silently return a specific failure here: balanced totals, an
    /// unknown lot, a lot already below its half when decreasing, or, when increasing, no adjacent
    /// lot or an adjacent lot at or above its half. Blank lot or line input fails with an empty
    /// message.
    /// </summary>
    public AdjustParcelSuggestionResult SuggestForLine(AdjustParcelReportData reportData, string? lotNumber, string? lineNumber)
    {
        if (string.IsNullOrWhiteSpace(lotNumber) || string.IsNullOrWhiteSpace(lineNumber))
        {
            return AdjustParcelSuggestionResult.Failure(string.Empty);
        }

        var resultantArea = SumLayerArea(reportData, StringTable.ParcelAreas);
        // Same choice as GetTargetLayerName, since SumLayerArea already rounds each value.
        var targetLayerName = SumLayerArea(reportData, StringTable.ForPublicDedication) > 0
            ? StringTable.ForPublicDedication
            : StringTable.OriginalParcelAreas;
        var targetArea = SumLayerArea(reportData, targetLayerName);
        var areaDiff = resultantArea - targetArea;
        if (Math.Abs(areaDiff) < ReportGateThreshold)
        {
            return AdjustParcelSuggestionResult.Failure(StringTable.AdjWarn_LotBalanced);
        }

        if (!reportData.AreasByLayer.TryGetValue(StringTable.ParcelAreas, out var parcelAreas) ||
            !parcelAreas.TryGetValue(lotNumber, out var lotArea))
        {
            return AdjustParcelSuggestionResult.Failure(StringTable.AdjWarn_LotAreaUnavailable(lotNumber));
        }

        double areaToSubtract;
        // A positive difference means the resultant total is too large, so this lot must drop
        // below its half.
        if (areaDiff > 0)
        {
            var decimalPart = lotArea - Math.Floor(lotArea);
            if (decimalPart < 0.5)
            {
                return AdjustParcelSuggestionResult.Failure(StringTable.AdjWarn_LotAtOrBelowBoundary(lotNumber));
            }

            areaToSubtract = lotArea - (Math.Floor(lotArea) + 0.5) + 0.01;
        }
        else
        {
            var adjacentLots = ResolveAdjacentNumericLot(reportData, lotNumber, lineNumber);
            if (adjacentLots.Count == 0 || !parcelAreas.TryGetValue(adjacentLots[0], out var adjacentArea))
            {
                return AdjustParcelSuggestionResult.Failure(StringTable.AdjWarn_AdjacentAreaUnavailable(lineNumber, lotNumber));
            }

            // Adjacent lots already at or above their half are rejected here, before any amount is
            // computed.
            if (adjacentArea - Math.Floor(adjacentArea) >= 0.5)
            {
                return AdjustParcelSuggestionResult.Failure(StringTable.AdjWarn_AdjacentLotNoSurplus(lineNumber));
            }

            areaToSubtract = Math.Floor(adjacentArea) + 0.5 - adjacentArea + 0.02;
        }

        if (areaToSubtract <= 0)
        {
            return AdjustParcelSuggestionResult.Failure(StringTable.AdjWarn_CalcFailed);
        }

        var resultLotNumber = lotNumber;
        var resultLineNumber = lineNumber;
        var resultAreaToSubtract = areaToSubtract;
        // Formats the amount with the invariant culture, so the decimal separator is always a
        // period.
        return AdjustParcelSuggestionResult.Success(
            resultLotNumber,
            resultLineNumber,
            resultAreaToSubtract,
            StringTable.AdjWarn_SuggestResult(resultLotNumber, resultLineNumber, areaToSubtract.ToString("0.###", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Edits the given drawing. Resolves the lot and its 1-based edge label against a fresh
    /// snapshot and requires an amount above zero and below the lot's area. Then changes the edge
    /// so the lot loses about that area, moving matching vertices in other resultant lots along
    /// with it.
    /// </summary>
    public AdjustParcelApplyResult ApplyAdjustment(
        CadDrawing document,
        CadNodSidecarData nodData,
        string lotNumber,
        string lineNumber,
        double areaToSubtract)
    {
        var reportData = BuildReportData(document, nodData);
        if (!reportData.ResultantLots.TryGetValue(lotNumber, out var target))
        {
            return AdjustParcelApplyResult.CreateFailure(StringTable.AdjPrecision_LineNotFound(lotNumber));
        }
        if (!TryResolveLineIndices(target.Polyline, lineNumber, out var startIndex, out var endIndex))
        {
            return AdjustParcelApplyResult.CreateFailure(StringTable.AdjPrecision_LotLineNotFound(lineNumber, lotNumber));
        }

        // The whole lot's area bounds the amount, so a request equal to or above it is rejected
        // before anything moves.
        var polygonArea = Math.Abs(_bearingMath.ComputeSignedArea(target.Polyline.Vertices));
        if (areaToSubtract <= 0 || areaToSubtract >= polygonArea)
        {
            return AdjustParcelApplyResult.CreateFailure(StringTable.AdjPrecision_AreaOutOfBounds);
        }

        var decimalPlaces = GetNormalizationDecimalPlaces(nodData);
        // The checkpoint comes after all validation, so rejected requests record no undo entry.
        document.RecordUndoCheckpoint();
        // Both endpoints move when each is used by at most two resultant lots. Otherwise the more
        // widely shared endpoint stays put and only the other one slides.
        var mutationPlan = BuildLineMutationPlan(target.Polyline, startIndex, endIndex, reportData);
        var mutationResult = mutationPlan.Kind == EndpointKind.BothEndpoints
            ? TryMoveEndpointToReduceArea(
                target.Polyline,
                startIndex,
                endIndex,
                areaToSubtract,
                reportData,
                decimalPlaces)
            : TryPreserveFixedSharedEdgeArea(
                target.Polyline,
                startIndex,
                endIndex,
                areaToSubtract,
                mutationPlan.FixedEndpointIndex,
                reportData);
        if (!mutationResult)
        {
            return AdjustParcelApplyResult.CreateFailure(StringTable.AdjPrecision_OrthogonalFailed);
        }

        // The precision pass runs with largest-lot rebalancing off and saving on; its
        // changed-vertex and polyline counts go into the message.
        var precisionResult = RunPrecisionCheck(document, nodData, false, true);
        // Metadata is rewritten from the snapshot taken before the edit; its lot entries point at
        // the same polyline objects that were just changed.
        SynchronizeRebalancedLotMetadata(reportData);
        document.RefreshSpatialIndex();
        document.MarkDirty();

        var actualArea = Math.Abs(_bearingMath.ComputeSignedArea(target.Polyline.Vertices));
        // In single-endpoint mode this is the 1-based number of the fixed vertex, which is always
        // the start or the end: fixing index 3 reports 4. Zero selects the generic both-endpoints
        // message.
        var lineReference = mutationPlan.Kind == EndpointKind.SingleEndpoint
            ? (mutationPlan.FixedEndpointIndex == startIndex ? startIndex + 1 : endIndex + 1)
            : 0;
        var modificationMethod = lineReference == 0
            ? StringTable.AdjPrecision_LineAdjusted
            : StringTable.AdjPrecision_FixedAreaAdjusted(lineReference);

        var message =
            $"Using {decimalPlaces}-decimal verification: modified lot {lotNumber} line {lineNumber} at {decimalPlaces}-decimal precision. Shared-edge ripple: {precisionResult.ChangedVertexCount} vertices on {precisionResult.ModifiedPolylineCount} polylines. Actual area now {actualArea:0.###} sq ft. {modificationMethod}";

        return AdjustParcelApplyResult.CreateSuccess(
            modificationMethod,
            message,
            decimalPlaces,
            actualArea);
    }

    /// <summary>
    /// Pass-through whose defaults rebalance the largest lots and save, unlike the call in
    /// ApplyAdjustment.
    /// </summary>
    public AdjustParcelPrecisionResult RunPrecisionCheck(CadDrawing document, CadNodSidecarData? nodData, bool rebalanceLargestLots = true, bool saveDocument = true)
    {
        return ParcelPrecision.AdjustParcelPrecision(document, nodData, rebalanceLargestLots, saveDocument);
    }

    /// <summary>
    /// Returns 0 for an unknown lot or an unusable label, which sorts such edges first in
    /// BuildAdjustmentSuggestions.
    /// </summary>
    public double MeasureEdgeLength(AdjustParcelReportData reportData, string lotNumber, string lineNumber)
    {
        if (!reportData.ResultantLots.TryGetValue(lotNumber, out var target))
        {
            return 0;
        }

        if (!TryResolveLineIndices(target.Polyline, lineNumber, out var startIndex, out var endIndex))
        {
            return 0;
        }

        return _bearingMath.DistanceBetween(
            target.Polyline.Vertices[startIndex],
            target.Polyline.Vertices[endIndex]);
    }

    /// <summary>
    /// Rounds each lot before summing, so the result can differ from rounding the exact total: 10.4
    /// + 10.4 gives 20, while 20.8 would round to 21. Math.Round without a mode rounds halves to
    /// even, so 100.5 counts as 100 and 101.5 as 102. Unknown layers sum to 0.
    /// </summary>
    public double SumLayerArea(AdjustParcelReportData reportData, string layerName)
    {
        if (!reportData.AreasByLayer.TryGetValue(layerName, out var layerAreas))
        {
            return 0;
        }

        return layerAreas.Values.Sum(static value => Math.Round(value));
    }

    /// <summary>
    /// Short layout: resultant lots, their combined line, original-parcel lots followed by two
    /// blank lines, dedication lots, then the totals comparison.
    /// </summary>
    private void AppendStandardReport(StringBuilder builder, AdjustParcelReportData reportData)
    {
        builder.AppendLine(StringTable.AdjRpt_SourceTitle);
        builder.AppendLine(StringTable.AdjRpt_AreaHeader);
        builder.AppendLine();
        AppendColumnHeader(builder);
        AppendAreaLine(builder, reportData, StringTable.ParcelAreas);
        AppendCombinedTargetLine(builder, reportData);
        AppendAreaLine(builder, reportData, StringTable.OriginalParcelAreas, 2);
        AppendAreaLine(builder, reportData, StringTable.ForPublicDedication);
        AppendComparison(builder, reportData);
    }

    /// <summary>
    /// Long layout used when IsComplex is set. It adds the easement and fee layers, each followed
    /// by two blank lines.
    /// </summary>
    private void AppendComplexReport(StringBuilder builder, AdjustParcelReportData reportData)
    {
        builder.AppendLine(StringTable.AdjRpt_ComplexTitle);
        builder.AppendLine(StringTable.AdjRpt_AreaHeader);
        builder.AppendLine();
        AppendColumnHeader(builder);
        AppendAreaLine(builder, reportData, StringTable.ParcelAreas);
        AppendCombinedTargetLine(builder, reportData);
        AppendAreaLine(builder, reportData, StringTable.ParcelAreasEasement, 2);
        AppendAreaLine(builder, reportData, StringTable.ParcelAreasFeeSimple, 2);
        AppendAreaLine(builder, reportData, StringTable.ParcelAreasFeeSwColony, 2);
        AppendAreaLine(builder, reportData, StringTable.OriginalParcelAreas, 2);
        AppendAreaLine(builder, reportData, StringTable.ForPublicDedication, 0);
        AppendComparison(builder, reportData);
    }

    /// <summary>
    /// Writes the column titles and their underline row, space-separated like every data row.
    /// </summary>
    private static void AppendColumnHeader(StringBuilder builder)
    {
        builder.AppendLine(string.Format(
            CultureInfo.InvariantCulture,
            "{0} {1} {2}",
            StringTable.AdjRpt_ColumnLot,
            StringTable.AdjRpt_ColumnExactArea,
            StringTable.AdjRpt_ColumnRoundedArea));
        builder.AppendLine(string.Format(
            CultureInfo.InvariantCulture,
            "{0} {1} {2}",
            StringTable.AdjRpt_ColumnLotRule,
            StringTable.AdjRpt_ColumnExactAreaRule,
            StringTable.AdjRpt_ColumnRoundedAreaRule));
    }

    /// <summary>
    /// Adds one line with the exact and rounded totals of all resultant lots, labelled with their
    /// shared prefix. Two blank lines are written in both branches.
    /// </summary>
    private static void AppendCombinedTargetLine(StringBuilder builder, AdjustParcelReportData reportData)
    {
        if (!reportData.AreasByLayer.TryGetValue(StringTable.ParcelAreas, out var layerAreas) || layerAreas.Count == 0)
        {
            builder.AppendLine();
            builder.AppendLine();
            return;
        }

        var totalArea = layerAreas.Values.Sum();
        // The rounded column is the sum of per-lot rounded areas, matching SumLayerArea rather
        // than the rounded exact total.
        var roundedTotalArea = layerAreas.Values.Sum(static item => Math.Round(item));
        builder.AppendLine(string.Format(
            CultureInfo.InvariantCulture,
            "{0} {1} {2}",
            GetCombinedTargetLotPrefix(layerAreas.Keys),
            totalArea.ToString("0.###", CultureInfo.InvariantCulture),
            roundedTotalArea.ToString("0.###", CultureInfo.InvariantCulture)));
        builder.AppendLine();
        builder.AppendLine();
    }

    /// <summary>
    /// Returns the text before the first hyphen when all lots share it, ignoring case: 12-A and
    /// 12-B give 12. Lots 12-A and 13-B, an empty prefix, or no lots at all give the generic
    /// combined label. A lot without a hyphen uses its whole trimmed number as the prefix.
    /// </summary>
    private static string GetCombinedTargetLotPrefix(IEnumerable<string> lotNumbers)
    {
        string? prefix = null;
        foreach (var lotNumber in lotNumbers)
        {
            var lotPrefix = lotNumber.Split('-', 2, StringSplitOptions.None)[0].Trim();
            if (lotPrefix.Length == 0)
            {
                return StringTable.AdjRpt_CombinedLotLabel;
            }

            if (prefix is null)
            {
                prefix = lotPrefix;
                continue;
            }

            if (!prefix.Equals(lotPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return StringTable.AdjRpt_CombinedLotLabel;
            }
        }

        return prefix ?? StringTable.AdjRpt_CombinedLotLabel;
    }

    /// <summary>
    /// Layers absent from the snapshot or without lots write nothing, not even the trailing blank
    /// lines.
    /// </summary>
    private static void AppendAreaLine(StringBuilder builder, AdjustParcelReportData reportData, string layerName, int extraBlankLines = 0)
    {
        if (!reportData.AreasByLayer.TryGetValue(layerName, out var layerAreas) || layerAreas.Count == 0)
        {
            return;
        }

        foreach (var item in layerAreas.OrderBy(static item => PadLotNumbers(item.Key)))
        {
            builder.AppendLine(string.Format(
                CultureInfo.InvariantCulture,
                "{0} {1} {2}",
                item.Key,
                item.Value.ToString("0.###", CultureInfo.InvariantCulture),
                Math.Round(item.Value).ToString("0.###", CultureInfo.InvariantCulture)));
        }

        for (var index = 0; index < extraBlankLines; index++)
        {
            builder.AppendLine();
        }
    }

    /// <summary>
    /// Lists the rounded resultant and original totals. Then it writes either the dedication total
    /// with resultant minus dedication, or resultant minus original, labelled as net.
    /// </summary>
    private void AppendComparison(StringBuilder builder, AdjustParcelReportData reportData)
    {
        var resultantArea = SumLayerArea(reportData, StringTable.ParcelAreas);
        var originalParcelArea = SumLayerArea(reportData, StringTable.OriginalParcelAreas);
        var forPublicDedicationArea = SumLayerArea(reportData, StringTable.ForPublicDedication);

        builder.AppendLine();
        builder.AppendLine(StringTable.AdjRpt_ComparisonTitle);
        builder.AppendLine(StringTable.AdjRpt_ComparisonHeader);

        builder.AppendLine($"{resultantArea.ToString("0.###", CultureInfo.InvariantCulture)} sq ft");
        builder.AppendLine($"{originalParcelArea.ToString("0.###", CultureInfo.InvariantCulture)} sq ft");

        if (forPublicDedicationArea > 0)
        {
            builder.AppendLine($"{forPublicDedicationArea.ToString("0.###", CultureInfo.InvariantCulture)} sq ft");
            builder.AppendLine($"{(resultantArea - forPublicDedicationArea).ToString("0.###", CultureInfo.InvariantCulture)} sq ft net");
        }
        else
        {
            builder.AppendLine($"{(resultantArea - originalParcelArea).ToString("0.###", CultureInfo.InvariantCulture)} sq ft net");
        }
    }

    /// <summary>
    /// True when the rounded resultant total differs at all from the dedication total, or from the
    /// original total when dedication sums to zero. A zero target gives false.
    /// </summary>
    private bool ShouldNormalizeResultantShadow(AdjustParcelReportData reportData)
    {
        var resultantArea = SumLayerArea(reportData, StringTable.ParcelAreas);
        var targetArea = SumLayerArea(reportData, StringTable.ForPublicDedication);
        if (targetArea <= 0)
        {
            targetArea = SumLayerArea(reportData, StringTable.OriginalParcelAreas);
        }

        return targetArea > 0 && Math.Abs(resultantArea - targetArea) > 0;
    }

    /// <summary>
    /// True only when the adjustment section's original-parcel status matches the no-adjustment
    /// value, ignoring case. A null sidecar or a missing status gives false.
    /// </summary>
    private static bool HasSimpleAdjustRecord(CadNodSidecarData? nodData)
    {
        if (nodData is null)
        {
            return false;
        }

        return SidecarStore.CollectStringValues(nodData, StringTable.AdjustmentSection)
            .TryGetValue(StringTable.OriginalParcelStatus, out var status) &&
            status.Equals(StringTable.NoNeedToHaveAdjustment, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Labels each edge by its 1-based endpoint numbers. A closed four-vertex polygon gives 1-2,
    /// 2-3, 3-4 and 4-1, where the last label wraps to the first vertex. TryResolveLineIndices
    /// parses these labels back.
    /// </summary>
    private static List<string> BuildDistinctLineNumbers(ScPolyline polyline)
    {
        var lines = new List<string>();
        var segmentCount = polyline.IsClosed
            ? polyline.Vertices.Count
            : Math.Max(0, polyline.Vertices.Count - 1);

        for (var index = 0; index < segmentCount; index++)
        {
            var nextIndex = (index + 1) % polyline.Vertices.Count;
            lines.Add($"{index + 1}-{nextIndex + 1}");
        }

        return lines;
    }

    /// <summary>
    /// Reads the lot number from the metadata record, then from the lot info read by
    /// LotInfoBuilder. After that it takes the first extended-data string of code 1000 that is a
    /// JSON object with a lot number, or that is not an unnamed, label or lot-prefixed value. When
    /// none is found, the entity handle is appended to a fixed text, so each unnamed polygon keeps
    /// its own key.
    /// </summary>
    private string GetLotNumber(ScEntity entity)
    {
        if (_metadataService.TryGetRecord(entity, out var metadata) && !string.IsNullOrWhiteSpace(metadata.LotNumber))
        {
            return metadata.LotNumber.Trim();
        }

        if (LotInfoBuilder.TryReadLotInfo(entity, out var legacyMetadata) && !string.IsNullOrWhiteSpace(legacyMetadata.LotNumber))
        {
            return legacyMetadata.LotNumber.Trim();
        }

        foreach (var item in entity.XData.Items)
        {
            // Group code 1000 is the extended-data string code in the DXF format.
            if (item.Code != 1000 || string.IsNullOrWhiteSpace(item.StringValue))
            {
                continue;
            }

            var value = item.StringValue.Trim();
            // JSON payloads are tried before the prefix checks; a JSON string without a usable
            // number goes on to those checks.
            if (TryExtractLotNumberFromJson(value, out var extracted))
            {
                return extracted;
            }

            if (value.Equals(StringTable.AdjParse_UnnamedLot, StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith(StringTable.AdjParse_LabelPrefix, StringComparison.Ordinal) ||
                value.StartsWith(StringTable.AdjParse_LotPrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return value;
        }

        return "(No Lot Number)#" + entity.EnsureHandle();
    }

    /// <summary>
    /// Only text starting with a brace is parsed, so plain strings skip the parser. The lotNumber
    /// property wins over L, and malformed JSON returns false instead of throwing.
    /// </summary>
    private static bool TryExtractLotNumberFromJson(string rawValue, out string lotNumber)
    {
        lotNumber = string.Empty;
        if (!rawValue.TrimStart().StartsWith('{'))
        {
            return false;
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(rawValue);
            if (document.RootElement.TryGetProperty("lotNumber", out var lot)
                || document.RootElement.TryGetProperty("L", out lot))
            {
                // A non-string value counts as no lot number; GetString would throw for it.
                lotNumber = lot.ValueKind == System.Text.Json.JsonValueKind.String ? lot.GetString() ?? string.Empty : string.Empty;
            }

            return !string.IsNullOrWhiteSpace(lotNumber);
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Chooses how to move an edge from the number of resultant lots using each endpoint, counting
    /// the lot itself. With counts 2 and 3 the end is fixed; with 3 and 3 the start is fixed, since
    /// ties favour it.
    /// </summary>
    private EndpointChoice BuildLineMutationPlan(
        ScPolyline polyline,
        int startIndex,
        int endIndex,
        AdjustParcelReportData reportData)
    {
        var start = polyline.Vertices[startIndex];
        var end = polyline.Vertices[endIndex];
        var startUseCount = CountLotsUsingPoint(start, reportData);
        var endUseCount = CountLotsUsingPoint(end, reportData);
        if (startUseCount <= 2 && endUseCount <= 2)
        {
            return new EndpointChoice(EndpointKind.BothEndpoints, -1);
        }

        var fixedEndpointIndex = startUseCount >= endUseCount ? startIndex : endIndex;
        return new EndpointChoice(EndpointKind.SingleEndpoint, fixedEndpointIndex);
    }

    /// <summary>
    /// Counts lots, not vertices: a lot with two vertices at the point still adds one.
    /// </summary>
    private static int CountLotsUsingPoint(ScPoint point, AdjustParcelReportData reportData)
    {
        var usageCount = 0;
        foreach (var lot in reportData.ResultantLots.Values)
        {
            if (lot.Polyline.Vertices.Any(vertex => ArePointsEqual(vertex, point, PointTolerance)))
            {
                usageCount++;
            }
        }

        return usageCount;
    }

    /// <summary>
    /// Finds new positions for both edge endpoints and pairs them with the old endpoints so that
    /// the total movement is smallest. Then it moves every resultant-lot vertex within tolerance of
    /// either old endpoint, in the edited lot and in its neighbours.
    /// </summary>
    private bool TryMoveEndpointToReduceArea(
        ScPolyline polyline,
        int startIndex,
        int endIndex,
        double areaToSubtract,
        AdjustParcelReportData reportData,
        int decimalPlaces)
    {
        var start = polyline.Vertices[startIndex];
        var end = polyline.Vertices[endIndex];
        if (!TryFindOrthogonalEndpoints(polyline, startIndex, endIndex, areaToSubtract, decimalPlaces, out var newStart, out var newEnd))
        {
            return false;
        }

        // If the search returned the points in crossed order, the swapped pairing has the smaller
        // total distance and is used instead.
        var startSnapTotal =
            _bearingMath.DistanceBetween(start, newStart) +
            _bearingMath.DistanceBetween(end, newEnd);
        var endSwapTotal =
            _bearingMath.DistanceBetween(start, newEnd) +
            _bearingMath.DistanceBetween(end, newStart);
        var resolvedStart = startSnapTotal <= endSwapTotal ? newStart : newEnd;
        var resolvedEnd = startSnapTotal <= endSwapTotal ? newEnd : newStart;

        foreach (var lot in reportData.ResultantLots.Values)
        {
            var targetPolyline = lot.Polyline;
            for (var index = 0; index < targetPolyline.Vertices.Count; index++)
            {
                var vertex = targetPolyline.Vertices[index];
                // Start is checked first, so a vertex near both endpoints takes the start's new
                // position.
                if (ArePointsEqual(vertex, start, PointTolerance))
                {
                    targetPolyline.SetVertex(index, resolvedStart);
                }
                else if (ArePointsEqual(vertex, end, PointTolerance))
                {
                    targetPolyline.SetVertex(index, resolvedEnd);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Bisects one factor from 0 to 1 that slides the start toward its previous vertex and the end
    /// toward its next vertex along their neighbouring edges, rounding each candidate to the given
    /// decimal places. The strip between the old edge and the candidate edge is measured against
    /// the requested area. The best candidate seen is returned, even if the tolerance is never met
    /// within 100 steps.
    /// </summary>
    private bool TryFindOrthogonalEndpoints(
        ScPolyline polyline,
        int startIndex,
        int endIndex,
        double areaToSubtract,
        int decimalPlaces,
        out ScPoint newStart,
        out ScPoint newEnd)
    {
        newStart = default;
        newEnd = default;

        var vertexCount = polyline.Vertices.Count;
        var prevIndex = (startIndex - 1 + vertexCount) % vertexCount;
        var nextIndex = (endIndex + 1) % vertexCount;
        var start = polyline.Vertices[startIndex];
        var end = polyline.Vertices[endIndex];
        var previous = polyline.Vertices[prevIndex];
        var next = polyline.Vertices[nextIndex];
        var lower = 0.0;
        var upper = 1.0;
        var bestError = double.MaxValue;
        var tolerance = GetNormalizationDecimalTolerance(decimalPlaces);

        for (var iteration = 0; iteration < 100; iteration++)
        {
            var factor = (lower + upper) / 2.0;
            var candidateStart = CalculateRoundedPoint(Lerp(start, previous, factor), decimalPlaces);
            var candidateEnd = CalculateRoundedPoint(Lerp(end, next, factor), decimalPlaces);

            // CalculatePolygonArea returns an absolute value, so the direction of this vertex
            // order does not matter.
            var candidateArea = CalculatePolygonArea([start, end, candidateEnd, candidateStart]);

            var error = Math.Abs(candidateArea - areaToSubtract);
            if (error < bestError)
            {
                bestError = error;
                newStart = candidateStart;
                newEnd = candidateEnd;
            }

            // The tolerance depends on precision: two places give 0.05, three give 0.005.
            if (error < tolerance)
            {
                break;
            }

            // A strip smaller than requested moves the search toward the far vertices, which
            // relies on the strip growing as the factor grows.
            if (candidateArea < areaToSubtract)
            {
                lower = factor;
            }
            else
            {
                upper = factor;
            }
        }

        return bestError < double.MaxValue;
    }

    /// <summary>
    /// Keeps the more widely shared endpoint in place, slides the other endpoint until the lot's
    /// area drops by the amount, and carries the move to other lots. It always reports success;
    /// CalculateFixedAreaEndpoint returns the unmoved point when it has no direction to search.
    /// </summary>
    private bool TryPreserveFixedSharedEdgeArea(
        ScPolyline polyline,
        int startIndex,
        int endIndex,
        double areaToSubtract,
        int fixedEndpointIndex,
        AdjustParcelReportData reportData)
    {
        var movedEndpointIndex = fixedEndpointIndex == startIndex ? endIndex : startIndex;
        var movedEndpoint = polyline.Vertices[movedEndpointIndex];
        var fixedEndpoint = polyline.Vertices[fixedEndpointIndex];
        var newMovedEndpoint = CalculateFixedAreaEndpoint(polyline, movedEndpointIndex, fixedEndpoint, areaToSubtract);
        // The edited polygon is updated here, and ApplyPointMutation skips it and handles only the
        // other lots.
        polyline.SetVertex(movedEndpointIndex, newMovedEndpoint);
        ApplyPointMutation(movedEndpoint, newMovedEndpoint, polyline, reportData);
        return true;
    }

    /// <summary>
    /// Moves the endpoint along the line toward its neighbour that is not the fixed endpoint. It
    /// bisects a signed distance between -100 and 100 units until the whole polygon's area is
    /// within 0.001 of its current area minus the amount. Positive distances move toward the
    /// neighbour, and the search assumes that shrinks the area, since a too-small area pulls the
    /// upper bound back.
    /// </summary>
    private ScPoint CalculateFixedAreaEndpoint(
        ScPolyline polyline,
        int endpointIndex,
        ScPoint fixedEndpoint,
        double areaToSubtract)
    {
        var vertexCount = polyline.Vertices.Count;
        var currentEndpoint = polyline.Vertices[endpointIndex];
        var previous = polyline.Vertices[(endpointIndex - 1 + vertexCount) % vertexCount];
        var next = polyline.Vertices[(endpointIndex + 1) % vertexCount];
        // If the previous vertex is the fixed endpoint, the endpoint slides toward the next vertex
        // instead, so the movement stays on the lot's other edge at that corner.
        var neighbor = ArePointsEqual(previous, fixedEndpoint, PointTolerance) ? next : previous;
        var dx = neighbor.PreciseX - currentEndpoint.PreciseX;
        var dy = neighbor.PreciseY - currentEndpoint.PreciseY;
        var length = Math.Sqrt((dx * dx) + (dy * dy));
        // A neighbour that coincides with the endpoint gives no direction, so the point is
        // returned unchanged.
        if (length < double.Epsilon)
        {
            return currentEndpoint;
        }

        dx /= length;
        dy /= length;

        var originalArea = Math.Abs(_bearingMath.ComputeSignedArea(polyline.Vertices));
        var targetArea = originalArea - areaToSubtract;
        var lower = -100.0;
        var upper = 100.0;
        var bestPoint = currentEndpoint;
        var bestError = double.MaxValue;

        for (var iteration = 0; iteration < 100; iteration++)
        {
            var distance = (lower + upper) / 2.0;
            var candidate = new ScPoint(
                currentEndpoint.PreciseX + (dx * distance),
                currentEndpoint.PreciseY + (dy * distance),
                0);

            // Candidates are measured on a copy of the vertex list, so the polyline itself is not
            // touched during the search.
            var candidateVertices = polyline.Vertices.ToList();
            candidateVertices[endpointIndex] = candidate;
            var candidateArea = Math.Abs(_bearingMath.ComputeSignedArea(candidateVertices));
            var error = Math.Abs(candidateArea - targetArea);
            if (error < bestError)
            {
                bestError = error;
                bestPoint = candidate;
            }

            if (error < PointTolerance)
            {
                break;
            }

            if (candidateArea < targetArea)
            {
                upper = distance;
            }
            else
            {
                lower = distance;
            }
        }

        return bestPoint;
    }

    /// <summary>
    /// For each other resultant lot, snaps onto the new point the first vertex that lies within
    /// tolerance of the old point, or between 0.001 and 0.5 from the new point. Only one vertex per
    /// lot moves. A vertex already within tolerance of the new point is left as it is unless it
    /// also matched the old point.
    /// </summary>
    private static void ApplyPointMutation(
        ScPoint oldPoint,
        ScPoint newPoint,
        ScPolyline changedPolyline,
        AdjustParcelReportData reportData)
    {
        foreach (var lot in reportData.ResultantLots.Values)
        {
            var targetPolyline = lot.Polyline;
            if (ReferenceEquals(targetPolyline, changedPolyline))
            {
                continue;
            }

            for (var index = 0; index < targetPolyline.Vertices.Count; index++)
            {
                var currentVertex = targetPolyline.Vertices[index];
                var distanceToOld = ScPoint.PreciseDistance(currentVertex, oldPoint);
                var distanceToNew = ScPoint.PreciseDistance(currentVertex, newPoint);

                if (distanceToOld <= PointTolerance || (distanceToNew > PointTolerance && distanceToNew < 0.5))
                {
                    targetPolyline.SetVertex(index, newPoint);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Rewrites the metadata record of every resultant lot with its snapshot lot number. An
    /// existing record supplies the survey number, claimant, owner and a deep copy of its metadata.
    /// Failing that, the lot info supplies the claimant, used as both claimant and owner, plus the
    /// four keys set below. Otherwise empty values and an empty object are written. Lots with no
    /// readable number receive the fallback key from GetLotNumber.
    /// </summary>
    private void SynchronizeRebalancedLotMetadata(AdjustParcelReportData reportData)
    {
        foreach (var lot in reportData.ResultantLots.Values)
        {
            var parcelNumber = string.Empty;
            var claimant = string.Empty;
            var owner = string.Empty;
            var lotMetadata = new JsonObject();

            if (_metadataService.TryGetRecord(lot.Polyline, out var metadata))
            {
                parcelNumber = metadata.SurveyNumber;
                claimant = metadata.Claimant;
                owner = metadata.Owner;
                lotMetadata = (metadata.Metadata.DeepClone() as JsonObject) ?? new JsonObject();
            }
            else if (LotInfoBuilder.TryReadLotInfo(lot.Polyline, out var lotData))
            {
                claimant = lotData.Claimant;
                owner = lotData.Claimant;
                lotMetadata["OT"] = "marker";
                lotMetadata["BN"] = lotData.BlockNumber;
                lotMetadata["L#"] = lotData.PriorityNumber;
                lotMetadata["OC"] = lotData.ObjectCount;
            }

            _metadataService.CreateRecord(
                lot.Polyline,
                lot.LotNumber,
                parcelNumber,
                claimant,
                owner,
                lotMetadata);
        }
    }

    /// <summary>
    /// Precision digits for rounding new points are resolved from the sidecar by ParcelPrecision.
    /// </summary>
    private static int GetNormalizationDecimalPlaces(CadNodSidecarData? nodData)
    {
        return ParcelPrecision.ResolvePrecisionDigits(nodData);
    }

    private static ScPoint CalculateRoundedPoint(ScPoint point, int decimalPlaces)
    {
        return ParcelPrecision.RoundPoint(point, decimalPlaces);
    }

    private static double RoundToDecimalPlaces(double value, int decimalPlaces)
    {
        return ParcelPrecision.RoundValue(value, decimalPlaces);
    }

    /// <summary>
    /// Factor 0 returns start and 1 returns end; the result lies in the z = 0 plane.
    /// </summary>
    private static ScPoint Lerp(ScPoint start, ScPoint end, double factor)
    {
        return new ScPoint(
            start.PreciseX + ((end.PreciseX - start.PreciseX) * factor),
            start.PreciseY + ((end.PreciseY - start.PreciseY) * factor),
            0);
    }

    /// <summary>
    /// Shoelace formula accumulated in decimal to limit floating-point error on large coordinates.
    /// The absolute value makes vertex direction irrelevant, and fewer than three points give 0.
    /// </summary>
    private static double CalculatePolygonArea(IReadOnlyList<ScPoint> vertices)
    {
        if (vertices.Count < 3)
        {
            return 0;
        }

        decimal twiceArea = 0m;
        for (var index = 0; index < vertices.Count; index++)
        {
            var current = vertices[index];
            var next = vertices[(index + 1) % vertices.Count];
            twiceArea += (decimal)current.PreciseX * (decimal)next.PreciseY - (decimal)next.PreciseX * (decimal)current.PreciseY;
        }

        return Math.Abs((double)(twiceArea / 2m));
    }

    /// <summary>
    /// 0.05 times ten to the power of 2 minus the clamped digit count: 0 places give 5, 2 give
    /// 0.05, 4 give 0.0005.
    /// </summary>
    private static double GetNormalizationDecimalTolerance(int decimalPlaces)
    {
        return ToleranceBase * Math.Pow(10, 2 - Math.Clamp(decimalPlaces, 0, 12));
    }

    /// <summary>
    /// Parses a label of two hyphen-separated integers into 0-based indices: 3-4 gives 2 and 3, and
    /// 4-1 gives 3 and 0. Both indices must fall inside the vertex list, but the two vertices need
    /// not be neighbours. Callers use the outputs only when true is returned.
    /// </summary>
    private static bool TryResolveLineIndices(ScPolyline polyline, string lineNumber, out int startIndex, out int endIndex)
    {
        startIndex = -1;
        endIndex = -1;
        var parts = lineNumber.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var startVertex) ||
            !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var endVertex))
        {
            return false;
        }

        startIndex = startVertex - 1;
        endIndex = endVertex - 1;
        return startIndex >= 0 &&
               endIndex >= 0 &&
               startIndex < polyline.Vertices.Count &&
               endIndex < polyline.Vertices.Count;
    }

    private static bool ArePointsEqual(ScPoint a, ScPoint b, double tolerance)
    {
        return ScPoint.PreciseDistance(a, b) <= tolerance;
    }

    /// <summary>
    /// Lists other resultant lots that have vertices within tolerance of both edge endpoints, in
    /// snapshot order; callers use the first. A lot touching both points counts even when no single
    /// edge of it joins them.
    /// </summary>
    private static List<string> ResolveAdjacentNumericLot(AdjustParcelReportData reportData, string lotNumber, string lineNumber)
    {
        var adjacentLots = new List<string>();
        if (!reportData.ResultantLots.TryGetValue(lotNumber, out var lot) ||
            !TryResolveLineIndices(lot.Polyline, lineNumber, out var startIndex, out var endIndex))
        {
            return adjacentLots;
        }

        var start = lot.Polyline.Vertices[startIndex];
        var end = lot.Polyline.Vertices[endIndex];
        foreach (var candidate in reportData.ResultantLots.Values)
        {
            if (candidate.LotNumber.Equals(lotNumber, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var hasStart = candidate.Polyline.Vertices.Any(vertex => ArePointsEqual(vertex, start, PointTolerance));
            var hasEnd = candidate.Polyline.Vertices.Any(vertex => ArePointsEqual(vertex, end, PointTolerance));
            if (hasStart && hasEnd)
            {
                adjacentLots.Add(candidate.LotNumber);
            }
        }

        return adjacentLots;
    }

    /// <summary>
    /// Pads every digit run to ten digits and uppercases the text, so text order follows numeric
    /// order: Lot 2 becomes LOT 0000000002 and sorts before LOT 0000000010.
    /// </summary>
    public static string PadLotNumbers(string value)
    {
        return DigitSequenceRegex().Replace(value.Trim(), static match => match.Value.PadLeft(10, '0')).ToUpperInvariant();
    }

    [GeneratedRegex("\\d+")]
    private static partial Regex DigitSequenceRegex();

    /// <summary>
    /// One candidate edge and its area amount. AdjacentLotCount is the number of other lots sharing
    /// both endpoints and is used to rank candidates.
    /// </summary>
    private sealed record AdjustmentCandidate(
        string LotNumber,
        string LineNumber,
        double AreaToSubtract,
        int AdjacentLotCount);

    /// <summary>
    /// FixedEndpointIndex is -1 when both endpoints move.
    /// </summary>
    private sealed record EndpointChoice(EndpointKind Kind, int FixedEndpointIndex);

    private enum EndpointKind
    {
        BothEndpoints,
        SingleEndpoint
    }
}
