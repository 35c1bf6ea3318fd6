/*
 * Compares parcels from a drawing model against text and parsed summaries from reports, and
 * appends the results to a findings list. BuildReportsForSet checks each drawing parcel's lot
 * number and claimant for presence in the drawing text and a report. BuildSetChecks compares
 * per-parcel areas against two reports, then checks layer-area totals that are expected to add up.
 * Areas are rounded to whole numbers with banker's rounding before comparing with a 0.001
 * tolerance. Every check adds one finding whose severity is StringTable.cwY() for agreement,
 * StringTable.CaT() for partial agreement and StringTable.Cas() for disagreement or absence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CloudSync2;
using Localization;

namespace CadImport;

public sealed class ReportBuilder
{
    /// <summary>
    /// Parcels are visited in formatted lot-id order, with layer as a case-insensitive tie-breaker.
    /// Findings therefore come out in a stable order regardless of the drawing's own parcel order.
    /// </summary>
    public void BuildReportsForSet(DrawingModel drawing, string drawingText, string reportText, Dictionary<string, LotSummary> reportParcels, List<Finding> findings, bool useParcelTypes)
    {
        IEnumerable<DrawingParcel> orderedParcels = drawing.Parcels
            .OrderBy(parcel => ParcelNormalizer.FormatParcelId(parcel.LotNumber))
            .ThenBy(parcel => parcel.Layer, StringComparer.OrdinalIgnoreCase);

        foreach (DrawingParcel parcel in orderedParcels)
        {
            CheckParcelReferences(parcel, drawingText, reportText, reportParcels, findings, useParcelTypes);
        }
    }

    /// <summary>
    /// Either report dictionary may be null. SumReportArea then yields null totals, which are
    /// skipped when comparing and formatted by FormatNullableNumber.
    /// </summary>
    public void BuildSetChecks(DrawingModel drawing, Dictionary<string, LotSummary> firstReport, Dictionary<string, LotSummary> secondReport, List<Finding> findings, bool useParcelTypes)
    {
        List<DrawingParcel> parcels = drawing.Parcels;

        // Only parcels on the jG or jF layers get a per-parcel area finding; the other layers take
        // part only in the totals below.
        IEnumerable<DrawingParcel> claimParcels = parcels
            .Where(parcel =>
                string.Equals(parcel.Layer, StringTable.jG(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(parcel.Layer, StringTable.jF(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(parcel => ParcelNormalizer.FormatParcelId(parcel.LotNumber));

        foreach (DrawingParcel parcel in claimParcels)
        {
            CheckParcelArea(parcel, firstReport, secondReport, findings, useParcelTypes);
        }

        // Drawing totals are grouped by parcel Layer, while report totals are grouped by
        // LotSummary.ParcelType, using the same six StringTable values.
        double drawingArea1 = SumDrawingArea(parcels, StringTable.jF());
        double drawingArea2 = SumDrawingArea(parcels, StringTable.jG());
        double drawingArea3 = SumDrawingArea(parcels, StringTable.jq());
        double drawingArea4 = SumDrawingArea(parcels, StringTable.jH());
        double drawingArea5 = SumDrawingArea(parcels, StringTable.jI());
        double drawingArea6 = SumDrawingArea(parcels, StringTable.jJ());

        double? firstReportArea1 = SumReportArea(firstReport, StringTable.jF());
        double? firstReportArea2 = SumReportArea(firstReport, StringTable.jG());
        double? firstReportArea3 = SumReportArea(firstReport, StringTable.jq());
        double? firstReportArea4 = SumReportArea(firstReport, StringTable.jH());
        double? firstReportArea5 = SumReportArea(firstReport, StringTable.jI());
        double? firstReportArea6 = SumReportArea(firstReport, StringTable.jJ());

        double? secondReportArea1 = SumReportArea(secondReport, StringTable.jF());
        double? secondReportArea2 = SumReportArea(secondReport, StringTable.jG());
        double? secondReportArea3 = SumReportArea(secondReport, StringTable.jq());
        double? secondReportArea4 = SumReportArea(secondReport, StringTable.jH());
        double? secondReportArea5 = SumReportArea(secondReport, StringTable.jI());
        double? secondReportArea6 = SumReportArea(secondReport, StringTable.jJ());

        // Without parcel types, the jG total is compared with the jF total. The jq total is also
        // compared with jG, but only when the jq layer has area.
        if (!useParcelTypes)
        {
            AddAreaTotalFinding(
                findings, StringTable.eR(), drawingArea2, drawingArea1,
                StringTable.Dqf(), StringTable.DqG(), StringTable.Dqg(), StringTable.DqH(),
                new[] { StringTable.jF(), StringTable.jG() },
                new[] { firstReportArea1, firstReportArea2 },
                new[] { secondReportArea1, secondReportArea2 });

            // Sums are whole numbers, so this holds only when jq parcels add up to at least 1. An
            // empty or zero jq layer raises no finding.
            if (drawingArea3 > 0.001)
            {
                AddAreaTotalFinding(
                    findings, StringTable.Dqh(), drawingArea3, drawingArea2,
                    StringTable.DqI(), StringTable.Dqi(), StringTable.DqJ(), StringTable.Dqg(),
                    new[] { StringTable.jq(), StringTable.jG() },
                    new[] { firstReportArea3, firstReportArea2 },
                    new[] { secondReportArea3, secondReportArea2 });
            }

            return;
        }

        // With parcel types, the jG total must equal jF + jI + jJ. For example, jF 100, jI 20 and
        // jJ 30 give 150, so a jG total of 150 gives a difference of 0 and passes.
        double combinedTotal = drawingArea1 + drawingArea5 + drawingArea6;
        AddAreaTotalFinding(
            findings, StringTable.eR(), drawingArea2, combinedTotal,
            StringTable.Dqj(), StringTable.DqK(), StringTable.Dqg(), StringTable.Dqk(),
            new[] { StringTable.jG(), StringTable.jF(), StringTable.jI(), StringTable.jJ() },
            new[] { firstReportArea2, firstReportArea1, firstReportArea5, firstReportArea6 },
            new[] { secondReportArea2, secondReportArea1, secondReportArea5, secondReportArea6 });

        // jH + jI + jJ is compared against jq when jq has area, and against jG otherwise. Exactly
        // one of those two comparisons is made.
        double remainderTotal = drawingArea4 + drawingArea5 + drawingArea6;
        if (drawingArea3 > 0.001)
        {
            AddAreaTotalFinding(
                findings, StringTable.DqL(), drawingArea3, drawingArea2,
                StringTable.DqI(), StringTable.Dqi(), StringTable.DqJ(), StringTable.Dqg(),
                new[] { StringTable.jq(), StringTable.jG() },
                new[] { firstReportArea3, firstReportArea2 },
                new[] { secondReportArea3, secondReportArea2 });

            AddAreaTotalFinding(
                findings, StringTable.Dql(), drawingArea3, remainderTotal,
                StringTable.DqM(), StringTable.Dqm(), StringTable.DqJ(), StringTable.DqN(),
                new[] { StringTable.jq(), StringTable.jH(), StringTable.jI(), StringTable.jJ() },
                new[] { firstReportArea3, firstReportArea4, firstReportArea5, firstReportArea6 },
                new[] { secondReportArea3, secondReportArea4, secondReportArea5, secondReportArea6 });
            // Returning here keeps the jG-versus-remainder comparison for drawings without jq area
            // only.
            return;
        }

        AddAreaTotalFinding(
            findings, StringTable.Dqn(), drawingArea2, remainderTotal,
            StringTable.DqO(), StringTable.Dqo(), StringTable.Dqg(), StringTable.DqN(),
            new[] { StringTable.jG(), StringTable.jH(), StringTable.jI(), StringTable.jJ() },
            new[] { firstReportArea2, firstReportArea4, firstReportArea5, firstReportArea6 },
            new[] { secondReportArea2, secondReportArea4, secondReportArea5, secondReportArea6 });
    }

    /// <summary>
    /// Adds up to two presence findings per parcel, one for the lot number and one for the
    /// claimant. Each is skipped when its search terms are empty, so a parcel with no lot number
    /// and no claimant adds nothing.
    /// </summary>
    private static void CheckParcelReferences(DrawingParcel parcel, string drawingText, string reportText, Dictionary<string, LotSummary> reportParcels, List<Finding> findings, bool useParcelTypes)
    {
        string parcelLabel = ParcelNormalizer.BuildLotAddress(parcel.Layer, parcel.LotNumber, parcel.BlockNumber);
        LotSummary? reportParcel = ParcelReportReader.FindParcel(reportParcels, parcel, useParcelTypes);

        List<string> lotTerms = BuildLotTerms(parcel.Layer, parcel.LotNumber);
        if (lotTerms.Count > 0)
        {
            bool inDrawing = ParcelNormalizer.ContainsAnyTerm(drawingText, lotTerms);
            bool inReport = ReportMentionsLot(reportParcel, reportText, lotTerms);
            // The report counts as mentioning the lot either through a matched summary or through
            // the raw report text, as decided in ReportMentionsLot.
            AddPresenceFinding(findings, StringTable.to(), parcelLabel, parcel.Layer, parcel.Handle, StringTable.DqP(), parcel.LotNumber, inDrawing, inReport);
        }

        List<string> claimantTerms = BuildClaimantTerms(parcel.Claimant);
        if (claimantTerms.Count > 0)
        {
            bool inDrawing = ParcelNormalizer.ContainsAnyTerm(drawingText, claimantTerms);
            bool inReport = ReportMentionsClaimant(reportParcel, reportText, claimantTerms);
            AddPresenceFinding(findings, StringTable.jC(), parcelLabel, parcel.Layer, parcel.Handle, StringTable.jC(), parcel.Claimant, inDrawing, inReport);
        }
    }

    /// <summary>
    /// Found in both places gives cwY. Found in neither gives Cas. Found in only one gives CaT. The
    /// two status columns record which side was missing.
    /// </summary>
    private static void AddPresenceFinding(List<Finding> findings, string category, string parcelLabel, string layer, string handle, string subject, string expectedValue, bool inDrawing, bool inReport)
    {
        string severity;
        string message;

        if (inDrawing && inReport)
        {
            severity = StringTable.cwY();
            message = subject + StringTable.Dqp();
        }
        else if (!inDrawing && !inReport)
        {
            severity = StringTable.Cas();
            message = subject + StringTable.DqQ();
        }
        else
        {
            severity = StringTable.CaT();
            message = subject + StringTable.Dqq();
        }

        findings.Add(new Finding
        {
            Severity = severity,
            Category = category,
            Parcel = parcelLabel,
            Layer = layer,
            Handle = handle,
            Message = message,
            ExpectedValue = expectedValue ?? string.Empty,
            DrawingStatus = inDrawing ? StringTable.DqR() : StringTable.GetString17778(),
            ReportStatus = inReport ? StringTable.DqR() : StringTable.GetString17778(),
            Recommendation = severity == StringTable.cwY() ? StringTable.GetString17895() : StringTable.Dqr()
        });
    }

    /// <summary>
    /// The same parcel is looked up in both reports. Report area counts as present when either
    /// report has a declared or computed area.
    /// </summary>
    private static void CheckParcelArea(DrawingParcel parcel, Dictionary<string, LotSummary> firstReport, Dictionary<string, LotSummary> secondReport, List<Finding> findings, bool useParcelTypes)
    {
        string parcelLabel = ParcelNormalizer.BuildLotAddress(parcel.Layer, parcel.LotNumber, parcel.BlockNumber);
        LotSummary? firstParcel = ParcelReportReader.FindParcel(firstReport, parcel, useParcelTypes);
        LotSummary? secondParcel = ParcelReportReader.FindParcel(secondReport, parcel, useParcelTypes);

        bool hasDrawingArea = parcel.Area.HasValue;
        bool hasReportArea = HasReportArea(firstParcel) || HasReportArea(secondParcel);

        // The drawing status shows both the rounded area and the unrounded invariant value, so a
        // rounding-driven mismatch can be seen in the finding.
        string drawingStatus = hasDrawingArea
            ? StringTable.DqS() + ParcelNormalizer.FormatRoundedNumber(parcel.Area!.Value) + StringTable.Dqs() + ParcelNormalizer.FormatInvariantNumber(parcel.Area.Value)
            : StringTable.GetString17778();

        string reportStatus = hasReportArea
            ? StringTable.DqT() + DescribeReportArea(firstParcel) + StringTable.GetString17893() + DescribeReportArea(secondParcel)
            : StringTable.GetString17778();

        string severity;
        string message;

        // Missing on both sides gives Cas. Missing on one side gives CaT. Only when both sides
        // have area is a numeric comparison made.
        if (!hasDrawingArea && !hasReportArea)
        {
            severity = StringTable.Cas();
            message = StringTable.Dqt();
        }
        else if (!hasDrawingArea || !hasReportArea)
        {
            severity = StringTable.CaT();
            message = StringTable.DqU();
        }
        else
        {
            // Banker's rounding sends halves to the even neighbour: 12.5 becomes 12 and 13.5
            // becomes 14. A report stating 13 for a drawing area of 12.5 therefore does not match.
            double roundedArea = Math.Round(parcel.Area!.Value, 0, MidpointRounding.ToEven);
            // A report without area is treated as agreeing, so one matching report is enough when
            // the other has no figure.
            bool firstMatches = !HasReportArea(firstParcel) || ReportAreaMatches(firstParcel, roundedArea);
            bool secondMatches = !HasReportArea(secondParcel) || ReportAreaMatches(secondParcel, roundedArea);

            severity = firstMatches && secondMatches ? StringTable.cwY() : StringTable.Cas();
            message = severity == StringTable.cwY() ? StringTable.DqV() : StringTable.Dqu();
        }

        findings.Add(new Finding
        {
            Severity = severity,
            Category = StringTable.hT(),
            Parcel = parcelLabel,
            Layer = parcel.Layer,
            Handle = parcel.Handle,
            Message = message,
            ExpectedValue = ParcelNormalizer.FormatRoundedNumber(parcel.Area.GetValueOrDefault()),
            DrawingStatus = drawingStatus,
            ReportStatus = reportStatus,
            Recommendation = severity == StringTable.cwY() ? StringTable.GetString17895() : StringTable.Dqv()
        });
    }

    /// <summary>
    /// Compares an actual drawing total with an expected drawing total and, separately, checks both
    /// reports' area lists. The finding is cwY only when the drawing totals agree and both reports
    /// agree. Agreeing drawing totals with a disagreeing report give CaT and the match message with
    /// StringTable.Dqw() appended. Disagreeing drawing totals give Cas regardless of the reports.
    /// </summary>
    private static void AddAreaTotalFinding(List<Finding> findings, string scope, double actualArea, double expectedArea, string matchMessage, string mismatchMessage, string actualLabel, string expectedLabel, string[] labels, double?[] firstReportAreas, double?[] secondReportAreas)
    {
        // Signed difference, so the reported figure shows which side is larger. Both inputs are
        // sums of whole numbers, so the tolerance effectively means exact equality.
        double difference = actualArea - expectedArea;
        bool withinTolerance = Math.Abs(difference) <= 0.001;
        // The first report value is the single total layer and the remaining values are the
        // layers that add up to it, as every caller passes them.
        bool reportsMatch = ReportTotalsMatch(firstReportAreas, actualArea)
            && ReportTotalsMatch(secondReportAreas, actualArea);

        Finding finding = new Finding();
        finding.Severity = withinTolerance
            ? (reportsMatch ? StringTable.cwY() : StringTable.CaT())
            : StringTable.Cas();
        finding.Category = StringTable.DqW();
        finding.Parcel = scope;
        finding.Message = withinTolerance
            ? (reportsMatch ? matchMessage : matchMessage + StringTable.Dqw())
            : mismatchMessage;
        finding.ExpectedValue = actualLabel + StringTable.bIz() + ParcelNormalizer.FormatRoundedNumber(actualArea)
            + StringTable.CWp() + expectedLabel + StringTable.bIz() + ParcelNormalizer.FormatRoundedNumber(expectedArea)
            + StringTable.CnE() + ParcelNormalizer.FormatRoundedNumber(difference);
        finding.DrawingStatus = actualLabel + StringTable.bIz() + ParcelNormalizer.FormatRoundedNumber(actualArea)
            + StringTable.CWp() + expectedLabel + StringTable.bIz() + ParcelNormalizer.FormatRoundedNumber(expectedArea);
        finding.ReportStatus = FormatReportAreas(labels, firstReportAreas, secondReportAreas);
        finding.Recommendation = withinTolerance && reportsMatch ? StringTable.GetString17895() : StringTable.DqX();
        findings.Add(finding);
    }

    /// <summary>
    /// Builds the texts searched for a lot. A blank lot gives no terms, which suppresses the lot
    /// presence finding. Duplicates and blanks are removed by DistinctNonBlankTerms.
    /// </summary>
    private static List<string> BuildLotTerms(string layer, string lotNumber)
    {
        List<string> terms = new List<string>();
        string lot = (lotNumber ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(lot))
        {
            return terms;
        }

        // The bare lot is searched only if it is longer than one character or contains a letter. A
        // single digit such as 7 is searched only with a layer prefix.
        if (lot.Length > 1 || lot.Any(char.IsLetter))
        {
            terms.Add(lot);
        }

        // jH and jI layers get two prefixed forms each, jJ gets one, and every other layer gets
        // the bta prefix.
        if (string.Equals(layer, StringTable.jH(), StringComparison.OrdinalIgnoreCase))
        {
            terms.Add(StringTable.ChL() + lot);
            terms.Add(StringTable.Dqx() + lot);
        }
        else if (string.Equals(layer, StringTable.jI(), StringComparison.OrdinalIgnoreCase))
        {
            terms.Add(StringTable.ChI() + lot);
            terms.Add(StringTable.DqY() + lot);
        }
        else if (string.Equals(layer, StringTable.jJ(), StringComparison.OrdinalIgnoreCase))
        {
            terms.Add(StringTable.Dqy() + lot);
        }
        else
        {
            terms.Add(StringTable.bta() + lot);
        }

        return ParcelNormalizer.DistinctNonBlankTerms(terms);
    }

    private static List<string> BuildClaimantTerms(string claimant)
    {
        claimant = (claimant ?? string.Empty).Trim();

        // A claimant equal to StringTable.BBk() is treated like a blank one and yields no terms.
        if (!string.IsNullOrWhiteSpace(claimant) && claimant != StringTable.BBk())
        {
            return ParcelNormalizer.DistinctNonBlankTerms(new[] { claimant });
        }

        return new List<string>();
    }

    /// <summary>
    /// Any matched report summary with a non-blank lot number counts as a mention, without
    /// searching the report text.
    /// </summary>
    private static bool ReportMentionsLot(LotSummary? reportParcel, string reportText, IEnumerable<string> terms)
    {
        return (reportParcel != null && !string.IsNullOrWhiteSpace(reportParcel.LotNumber))
            || ParcelNormalizer.ContainsAnyTerm(reportText, terms);
    }

    /// <summary>
    /// Each claimant in the matched summary is normalized with NormalizeAddressLine before
    /// searching. If none contains a term, the whole report text is searched as a fallback.
    /// </summary>
    private static bool ReportMentionsClaimant(LotSummary? reportParcel, string reportText, IEnumerable<string> terms)
    {
        if (reportParcel != null && reportParcel.Claimants.Count > 0)
        {
            foreach (string claimant in reportParcel.Claimants)
            {
                if (ParcelNormalizer.ContainsAnyTerm(ParcelNormalizer.NormalizeAddressLine(claimant), terms))
                {
                    return true;
                }
            }
        }

        return ParcelNormalizer.ContainsAnyTerm(reportText, terms);
    }

    /// <summary>
    /// Each parcel is rounded before summing, so the total can differ from rounding the raw sum.
    /// For example, 10.5 and 11.5 round to 10 and 12, giving 22, while their raw sum is also 22.
    /// Parcels without an area are skipped.
    /// </summary>
    private static double SumDrawingArea(IEnumerable<DrawingParcel> parcels, string layer)
    {
        return parcels
            .Where(parcel => string.Equals(parcel.Layer, layer, StringComparison.OrdinalIgnoreCase) && parcel.Area.HasValue)
            .Sum(parcel => Math.Round(parcel.Area!.Value, 0, MidpointRounding.ToEven));
    }

    /// <summary>
    /// Returns null both for a null dictionary and when no summary has the type. Callers can
    /// therefore tell a missing layer apart from a layer whose areas sum to 0.
    /// </summary>
    private static double? SumReportArea(Dictionary<string, LotSummary> reportParcels, string parcelType)
    {
        if (reportParcels == null)
        {
            return null;
        }

        List<LotSummary> matching = reportParcels.Values
            .Where(parcel => string.Equals(parcel.ParcelType, parcelType, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (matching.Count != 0)
        {
            return matching.Sum(GetRoundedArea);
        }

        return null;
    }

    private static double GetRoundedArea(LotSummary parcel)
    {
        double? declaredArea = parcel.DeclaredArea;
        // The declared area is preferred over the computed one. A summary with neither contributes
        // 0 to the type's total.
        return Math.Round(declaredArea.HasValue ? declaredArea.GetValueOrDefault() : parcel.ComputedArea.GetValueOrDefault(), 0, MidpointRounding.ToEven);
    }

    private static bool AreasMatch(double?[] reportedAreas, double[] expectedAreas)
    {
        int count = Math.Min(reportedAreas.Length, expectedAreas.Length);

        for (int index = 0; index < count; index++)
        {
            if (reportedAreas[index].HasValue && Math.Abs(reportedAreas[index]!.Value - expectedAreas[index]) > 0.001)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Null entries are ignored. An empty array, or one with only nulls, matches any total. For
    /// reported [150, 100, 20, 30] against 150, both the first entry and the sum of the rest give
    /// 150. For [null, 100, null, 30], the parts sum to 130 and the check fails.
    /// </summary>
    private static bool ReportTotalsMatch(double?[] reportedAreas, double totalArea)
    {
        if (reportedAreas.Length == 0)
        {
            return true;
        }

        double?[] parts = reportedAreas.Skip(1).ToArray();
        bool totalMatches = !reportedAreas[0].HasValue || Math.Abs(reportedAreas[0]!.Value - totalArea) <= 0.001;
        bool partsMatch = !parts.Any(area => area.HasValue) || Math.Abs(parts.Sum(area => area.GetValueOrDefault()) - totalArea) <= 0.001;
        return totalMatches && partsMatch;
    }

    private static string FormatReportAreas(string[] labels, double?[] firstReportAreas, double?[] secondReportAreas)
    {
        return StringTable.DqT() + FormatLabeledAreas(labels, firstReportAreas) + StringTable.GetString17893() + FormatLabeledAreas(labels, secondReportAreas);
    }

    /// <summary>
    /// Only the first min(labels, areas) pairs are shown; extra entries in either array are left
    /// out.
    /// </summary>
    private static string FormatLabeledAreas(string[] labels, double?[] areas)
    {
        int count = Math.Min(labels.Length, areas.Length);

        return string.Join(
            StringTable.CWp(),
            Enumerable.Range(0, count).Select(index => labels[index] + StringTable.bDQ() + ParcelNormalizer.FormatNullableNumber(areas[index])));
    }

    /// <summary>
    /// The declared area is shown rounded and the computed area unrounded. A missing summary and a
    /// summary without either area produce the same not-found text.
    /// </summary>
    private static string DescribeReportArea(LotSummary? parcel)
    {
        if (parcel == null)
        {
            return StringTable.GetString17778();
        }

        List<string> parts = new List<string>();

        if (parcel.DeclaredArea.HasValue)
        {
            parts.Add(StringTable.DqZ() + ParcelNormalizer.FormatRoundedNumber(parcel.DeclaredArea.Value));
        }

        if (parcel.ComputedArea.HasValue)
        {
            parts.Add(StringTable.Dqz() + ParcelNormalizer.FormatInvariantNumber(parcel.ComputedArea.Value));
        }

        if (parts.Count <= 0)
        {
            return StringTable.GetString17778();
        }

        return string.Join(StringTable.CWp(), parts);
    }

    private static bool HasReportArea(LotSummary? parcel)
    {
        return parcel != null && (parcel.DeclaredArea.HasValue || parcel.ComputedArea.HasValue);
    }

    /// <summary>
    /// Each area present is rounded and must match on its own, so a summary whose declared and
    /// computed areas round differently can never match. A null summary never matches, but callers
    /// check HasReportArea first.
    /// </summary>
    private static bool ReportAreaMatches(LotSummary? parcel, double roundedArea)
    {
        if (parcel == null)
        {
            return false;
        }

        bool declaredMatches = !parcel.DeclaredArea.HasValue
            || Math.Abs(Math.Round(parcel.DeclaredArea.Value, 0, MidpointRounding.ToEven) - roundedArea) <= 0.001;
        bool computedMatches = !parcel.ComputedArea.HasValue
            || Math.Abs(Math.Round(parcel.ComputedArea.Value, 0, MidpointRounding.ToEven) - roundedArea) <= 0.001;

        return declaredMatches && computedMatches;
    }
}
