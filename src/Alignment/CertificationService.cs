/*
 * Turns the values parsed from a drawing's NOD sidecar, plus lot JSON records found on disk or
 * embedded in that sidecar, into MText entities on the Certification layer of a CadDrawing.
 * InsertCertification can first clear that layer. It then adds the layer and inserts what
 * BuildCertificationEntities produces, using the document's undo-recording add and remove calls.
 * The wording of the block depends on a PlanCertificationMode, which ResolveCertificationMode can
 * choose from the plan type, the tract type and whether the survey and boundary lot files
 * disagree. For mode c, survey and boundary records are compared lot by lot and line by line, and
 * each difference is worded into the block. CheckCertification runs the same comparison but only
 * reports the result.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using CadImport;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.Services.Project;
using GalriNor.App.Services.Survey;

namespace Alignment;

/// <summary>
/// Builds and inserts the drafted CERTIFICATION block into a parsed CAD document.
/// </summary>
public sealed class CertificationService
{
    /// <summary>
    /// Every entity built here goes on this layer. InsertCertification treats any entity whose
    /// layer name matches it, ignoring case, as an earlier certification to remove.
    /// </summary>
    public const string DrawingLayerName = "Certification";

    /// <summary>
    /// Default for the NodKeys.TextHeight value. With the default line spacing factor of 2.0 it
    /// gives a line step of 1000 × 2.0 / 1000 = 2.0 drawing units.
    /// </summary>
    private const double CertificationLabelTextHeight = 1000.0;
    private const double CertificationLabelTextWidth = 2.0;
    private const string BoundaryTechDescriptionsKey = "BoundaryTechDescriptions";
    private const string TitleTechDescriptionsKey = "TitleTechDescriptions";

    /// <summary>
    /// Shared by every JSON read here, including the sidecar round trip. Property names match
    /// regardless of case, and doubles go through FlexibleDoubleJsonConverter, so quoted and
    /// comma-grouped numbers are accepted.
    /// </summary>
    private static readonly JsonSerializerOptions RecordDeserializeOptions = CreateRecordDeserializeOptions();

    /// <summary>
    /// Turns a CadNodSidecarData into the key/value dictionary that every lookup here reads. Each
    /// public method builds that dictionary again rather than reusing an earlier one.
    /// </summary>
    private readonly SidecarDictionaryBuilder _sidecarParser;

    public CertificationService(SidecarDictionaryBuilder? sidecarParser = null)
    {
        // A null argument falls back to a new SidecarDictionaryBuilder, so callers only pass a
        // parser when they want a different one.
        _sidecarParser = sidecarParser ?? new SidecarDictionaryBuilder();
    }

    public CertificationInsertionResult InsertCertification(
        CadDrawing document,
        CadNodSidecarData nodData,
        PlanCertificationMode mode,
        ScPoint origin,
        string? drawingDataDirectory = null,
        bool clearCertificationLayerFirst = true)
    {
        // The single directory, even when null, is wrapped in a one-item list. Null and blank
        // entries are skipped later when candidate paths are built, which leaves only the current
        // and base directories.
        return InsertCertification(
            document,
            nodData,
            mode,
            origin,
            [drawingDataDirectory],
            clearCertificationLayerFirst);
    }

    /// <summary>
    /// Full insertion. It rejects mode None without touching the document, builds the entities,
    /// optionally removes the previous certification, adds the layer, inserts the entities and
    /// reports counts and warnings.
    /// </summary>
    public CertificationInsertionResult InsertCertification(
        CadDrawing document,
        CadNodSidecarData nodData,
        PlanCertificationMode mode,
        ScPoint origin,
        IEnumerable<string> drawingDataDirectories,
        bool clearCertificationLayerFirst = true)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(nodData);

        if (mode == PlanCertificationMode.None)
        {
            // Fails without touching the document. The result reports the given origin, zero
            // entities and no warnings.
            return new CertificationInsertionResult(false, UiText.Certification.NoCertificationModeSelected, mode, origin, 0, Array.Empty<string>());
        }

        // Entities and warnings are built before anything is removed. Clearing and inserting then
        // go through separate undo-recording calls, each with its own UiText caption.
        var buildResult = BuildCertificationEntities(nodData, mode, origin, drawingDataDirectories);
        var clearedCount = 0;
        if (clearCertificationLayerFirst)
        {
            // The matches are copied with ToList, so the removal works on a fixed snapshot rather
            // than on a live query over document.Entities.
            var existing = document.Entities
                .Where(entity => string.Equals(entity.LayerName, DrawingLayerName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (existing.Count > 0)
            {
                // clearedCount takes the count returned by the removal call, and that count is
                // what the message below reports.
                clearedCount = document.RemoveEntitiesWithUndo(existing, UiText.Certification.DeleteCertificationEntities);
            }
        }

        // The layer is added on every call, whether or not it was cleared or already present. Its
        // colour and linetype come from UiText.Cad.
        document.Layers.Add(new CadLayer(DrawingLayerName, UiText.Cad.CertificationLayerColor, UiText.Cad.DefaultLinetype, -1f));
        var inserted = document.AddEntitiesWithUndo(buildResult.Entities, UiText.Certification.InsertCertification);

        // Origin coordinates are formatted with the invariant culture, so the decimal point in the
        // message does not change with the user's locale.
        var insertionMessage = $"{UiText.Certification.InsertedMessagePrefix}{ModeDescription(mode)}{UiText.Certification.InsertedAtOrigin}{origin.PreciseX.ToString(UiText.Common.PreciseNumberFormat, CultureInfo.InvariantCulture)}{UiText.Certification.CoordinateSeparator}{origin.PreciseY.ToString(UiText.Common.PreciseNumberFormat, CultureInfo.InvariantCulture)}{UiText.Common.SentenceEnd}";
        // The cleared count is appended only when something was removed, so a first insertion
        // reads without it.
        if (clearedCount > 0)
        {
            insertionMessage += $"{UiText.Certification.ClearedPrefix}{clearedCount}{UiText.Certification.ClearedSuffix}";
        }

        // The Count of the collection returned by AddEntitiesWithUndo becomes EntitiesAdded. The
        // warnings are already de-duplicated by the build.
        return new CertificationInsertionResult(true, insertionMessage, mode, origin, inserted.Count, buildResult.Warnings);
    }

    public CertificationEntityBuildResult BuildCertificationEntities(CadNodSidecarData nodData, PlanCertificationMode mode, ScPoint origin, string? drawingDataDirectory = null)
    {
        return BuildCertificationEntities(nodData, mode, origin, [drawingDataDirectory]);
    }

    /// <summary>
    /// Layout is relative to origin and scaled by lineStep. With the defaults, lineStep is 2.0 and
    /// the heading is centred on origin with height 2.3 and width 80. The body block starts 40
    /// units left of origin and 8 units below it.
    /// </summary>
    public CertificationEntityBuildResult BuildCertificationEntities(CadNodSidecarData nodData, PlanCertificationMode mode, ScPoint origin, IEnumerable<string> drawingDataDirectories)
    {
        var values = _sidecarParser.Build(nodData);
        var warnings = new List<string>();
        var textHeight = GetDouble(values, NodKeys.TextHeight, CertificationLabelTextHeight);
        var lineSpacingFactor = GetDouble(values, NodKeys.LineSpacingFactor, 2.0);
        // Clamped at 0.001, so a zero or negative text height or spacing factor still gives a
        // positive step. An unparseable factor falls back to 2.0, and CreateText clamps the sizes
        // again through Single.
        var lineStep = Math.Max(0.001, textHeight * lineSpacingFactor / 1000.0);
        var isBoundaryTitleMode = mode == PlanCertificationMode.D;
        var headingText = mode == PlanCertificationMode.D
            ? UiText.Certification.BoundaryTitleHeading
            : UiText.Certification.CertificationHeading;
        // Both text bodies are computed before any entity exists. Each may add warnings, and the
        // Distinct at the end keeps them in first-seen order.
        var hardnessBlock = BuildHardnessBlock(mode, nodData, values, drawingDataDirectories, warnings);
        var certificationBody = BuildCertificationLine(mode, values, warnings);
        var entities = new List<ScEntity>();

        // The heading is 15 percent taller than the body text and is centred on origin itself.
        var labelText = CreateText(origin, headingText, lineStep * 1.15, lineStep * 40.0);
        labelText.SetAttachmentPoint(TextAttachmentPoint.MiddleCenter);
        ApplyJustification(labelText, TextHorizontalJustification.Center);
        entities.Add(labelText);

        // The block starts 20 line steps left of origin (half of its 40-step width) and 4 steps
        // down, so the left-justified block spans a width centred under the heading.
        var blockOrigin = new ScPoint(origin.PreciseX - lineStep * 20.0, origin.PreciseY - 4.0 * lineStep, 0.0);
        var blockText = CreateText(blockOrigin, hardnessBlock, lineStep, lineStep * 40.0);
        ApplyJustification(blockText, TextHorizontalJustification.Left);
        entities.Add(blockText);

        // The measured block height decides where the next line goes; the Max keeps at least one
        // line step when GetBounds reports less. Example: lineStep 2 and block height 10 give
        // currentY = origin.Y − 8 − 10 − 12 = origin.Y − 30.
        var labelHeight = Math.Max(lineStep, (double)blockText.GetBounds().Height);
        var spacing = 6.0 * lineStep;
        var currentY = blockOrigin.PreciseY - labelHeight - spacing;

        // Mode D places two centred labels, at 10 and 40 line steps right of the block's left
        // edge, each 20 steps wide. Every other mode places the single certification line centred
        // at 25 steps, with a 40-step width.
        if (isBoundaryTitleMode)
        {
            // Titles are upper-cased. A missing key adds a warning and contributes an empty
            // string, and Trim removes the stray space when one part is empty.
            var boundaryTitle = GetValue(values, NodKeys.BoundaryTitleText, warnings).ToUpperInvariant();
            var boundaryNumber = GetValue(values, NodKeys.BoundaryText, warnings);
            var titleTitle = GetValue(values, NodKeys.NodTitleText, warnings).ToUpperInvariant();

            AppendEntityText(entities, string.Concat(boundaryTitle, UiText.Common.Space, boundaryNumber).Trim(), new ScPoint(blockOrigin.PreciseX + 10.0 * lineStep, currentY, 0.0), lineStep, lineStep * 20.0);
            AppendEntityText(entities, string.Concat(titleTitle, UiText.Certification.MorePartOfDescriptionSuffix).Trim(), new ScPoint(blockOrigin.PreciseX + 40.0 * lineStep, currentY, 0.0), lineStep, lineStep * 20.0);
        }
        else
        {
            AppendEntityText(entities, certificationBody, new ScPoint(blockOrigin.PreciseX + 25.0 * lineStep, currentY, 0.0), lineStep, lineStep * 40.0);
        }

        // Repeated warnings, such as the same missing key requested by several builders, are
        // removed ignoring case.
        return new CertificationEntityBuildResult(entities, warnings.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>
    /// Picks the mode from sidecar values and lot data, and sets explanation on every path. A
    /// mineral plan type wins first. A surface plan type gives c when the survey and boundary lots
    /// differ, otherwise a when the tract type is a state-lease type, otherwise b. Any other plan
    /// type, including a blank one, gives A.
    /// </summary>
    public PlanCertificationMode ResolveCertificationMode(CadNodSidecarData nodData, string? boundaryTitleDirectory, out string explanation)
    {
        var values = _sidecarParser.Build(nodData);
        explanation = string.Empty;

        // Legacy spellings are mapped to the current surface and mineral names before comparing. A
        // missing plan type becomes an empty string and falls through to A.
        var planType = NormalizePlanType(GetValue(values, NodKeys.PlanType, string.Empty));
        if (planType.Equals(UiText.Common.PlanTypeMineral, StringComparison.OrdinalIgnoreCase))
        {
            explanation = UiText.Certification.UsingMineralCoalMode;
            return PlanCertificationMode.B;
        }

        if (planType.Equals(UiText.Common.PlanTypeSurface, StringComparison.OrdinalIgnoreCase))
        {
            // The lot files are looked for in boundaryTitleDirectory plus the current and base
            // directories. The sidecar's embedded lot data is used when no file is found.
            var surveyDataAvailable = TryGetSurveyDataAvailability(nodData, values, boundaryTitleDirectory, out var lotTitleCount, out var surveyAvailabilityMessage);
            if (surveyDataAvailable)
            {
                // lotTitleCount counts field differences, not lots, and any difference at all
                // selects c.
                if (lotTitleCount > 0)
                {
                    explanation = AppendExplanation(explanation, surveyAvailabilityMessage);
                    return PlanCertificationMode.c;
                }

                // Data that is present but matching adds the no-differences note, and the tract
                // check still follows.
                explanation = AppendExplanation(explanation, surveyAvailabilityMessage);
            }
            else if (!string.IsNullOrWhiteSpace(surveyAvailabilityMessage))
            {
                explanation = AppendExplanation(explanation, surveyAvailabilityMessage);
            }

            // TractType is read first, and Tract is used only when TractType is blank. The value
            // is reduced to its leading letters before it is compared.
            var tractType = NormalizeTractType(GetValue(values, NodKeys.TractType, GetValue(values, NodKeys.Tract, string.Empty)));
            if (IsStateLease(tractType))
            {
                explanation = AppendExplanation(explanation, UiText.Certification.TractTypeExplanationPrefix + tractType + UiText.Certification.StateLeaseExplanationSuffix);
                return PlanCertificationMode.a;
            }

            // A blank tract type gets its own explanation, but both branches return b.
            explanation = string.IsNullOrWhiteSpace(tractType)
                ? AppendExplanation(explanation, UiText.Certification.UsingSurfaceOption2Unknown)
                : AppendExplanation(explanation, UiText.Certification.TractTypeExplanationPrefix + tractType + UiText.Certification.NotStateLeaseExplanationSuffix);

            return PlanCertificationMode.b;
        }

        explanation = UiText.Certification.UsingBoundaryOnly;
        return PlanCertificationMode.A;
    }

    public CertificationCheckResult CheckCertification(CadNodSidecarData nodData, string? drawingDataDirectory = null)
        => CheckCertification(nodData, [drawingDataDirectory]);

    /// <summary>
    /// Loads both lot lists with their load diagnostics. When either list is empty, the result
    /// carries a short message plus a detailed one listing every place searched, and MismatchCount
    /// stays 0 even though IsMatch is false.
    /// </summary>
    public CertificationCheckResult CheckCertification(CadNodSidecarData nodData, IEnumerable<string> drawingDataDirectories)
    {
        ArgumentNullException.ThrowIfNull(nodData);

        var values = _sidecarParser.Build(nodData);
        var surveyDataLoad = LoadSurveyDataListResult(NodKeys.SurveyDataJsonFile, drawingDataDirectories, nodData);
        var boundaryDataLoad = LoadSurveyDataListResult(NodKeys.SurveyDataBoundaryJsonFile, drawingDataDirectories, nodData);
        var surveyData = surveyDataLoad.Records;
        var boundaryData = boundaryDataLoad.Records;

        if (surveyData.Count == 0 || boundaryData.Count == 0)
        {
            var message = BuildMissingSurveyDataMessage(surveyDataLoad, boundaryDataLoad);
            return new CertificationCheckResult(false, ShortSurveyDataMessage(surveyDataLoad, boundaryDataLoad), message, 0);
        }

        // Differences are counted per field, so one line with both a wrong bearing and a wrong
        // distance counts as 2.
        var mismatches = CompareHardnessRecords(surveyData, boundaryData, values);
        if (mismatches.Count == 0)
        {
            return new CertificationCheckResult(true, "Report data matches surveyor and boundary hardness.", "No certification update is needed.", 0);
        }

        var summary = FormatMismatchSummary(mismatches);
        // An s is appended after UiText.Certification.FieldWord unless the count is exactly 1.
        var details = $"Report lot data differs in {mismatches.Count}{UiText.Certification.FieldWord}{(mismatches.Count == 1 ? string.Empty : "s")}{UiText.Certification.MismatchDetailsSeparator}{summary}";
        return new CertificationCheckResult(false, UiText.Certification.ReportDataDiffers, details, mismatches.Count);
    }

    /// <summary>
    /// Maps each mode to its display text for messages. Any value without its own arm, such as A or
    /// None, falls to the boundary-only text.
    /// </summary>
    public string ModeDescription(PlanCertificationMode mode)
        => mode switch
        {
            PlanCertificationMode.a => UiText.Certification.ModeSurfaceStateLease,
            PlanCertificationMode.B => UiText.Certification.ModeMineral,
            PlanCertificationMode.b => UiText.Certification.ModeSurface,
            PlanCertificationMode.C => UiText.Certification.ModeTitle,
            PlanCertificationMode.c => UiText.Certification.ModeReport,
            PlanCertificationMode.D => StringTable.CachedString6489(),
            _ => UiText.Certification.ModeBoundaryOnly
        };

    /// <summary>
    /// The surveyor is required, with a warning when missing, for modes a, B, b and C; the engineer
    /// is required for a, B and b. In other modes the names are read silently and may be empty.
    /// Mode a is built from the report reference, c delegates to the lot comparison, D reads a
    /// stored block with a placeholder fallback, and any other mode gives an empty block.
    /// </summary>
    private string BuildHardnessBlock(
        PlanCertificationMode mode,
        CadNodSidecarData nodData,
        IReadOnlyDictionary<string, string> values,
        IEnumerable<string> drawingDataDirectories,
        List<string> warnings)
    {
        var surveyorEngineer = mode is PlanCertificationMode.a or PlanCertificationMode.B or PlanCertificationMode.b or PlanCertificationMode.C
            ? GetValue(values, NodKeys.Surveyor, warnings)
            : GetValue(values, NodKeys.Surveyor, string.Empty);
        var engineer = mode is PlanCertificationMode.a or PlanCertificationMode.B or PlanCertificationMode.b
            ? GetValue(values, NodKeys.Engineer, warnings)
            : GetValue(values, NodKeys.Engineer, string.Empty);

        return mode switch
        {
            PlanCertificationMode.a => UiText.Certification.HardnessPrefix + GetReportValue(values, drawingDataDirectories, nodData) + UiText.Certification.HardnessOrientationSuffix,
            PlanCertificationMode.B => $"{UiText.Certification.MineralHardnessPrefix}{surveyorEngineer}{UiText.Certification.HardnessListSeparator}{engineer}{UiText.Common.SentenceEnd}",
            PlanCertificationMode.b => $"{UiText.Certification.HardnessPrefix}{GetValue(values, NodKeys.TractType, warnings)}{UiText.Certification.HardnessByPrefix}{surveyorEngineer}{UiText.Certification.HardnessListSeparator}{engineer}{UiText.Common.SentenceEnd}",
            PlanCertificationMode.C => $"{UiText.Certification.TitleHardnessPrefix}{surveyorEngineer}{UiText.Certification.HardnessListSeparator}{engineer}{UiText.Common.SentenceEnd}",
            PlanCertificationMode.c => BuildReportHardnessLine(nodData, values, drawingDataDirectories, surveyorEngineer, warnings),
            PlanCertificationMode.D => GetValue(values, NodKeys.BoundaryTitleBlock, UiText.Certification.BoundaryAndTitleBlockPlaceholder),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Builds the line below the block. In mode c it is the upper-cased title plus
    /// ReportTitleSuffix. In D it is empty, because D draws its own labels. Otherwise it is the
    /// surveyor company followed by the boundary tech. Missing keys add warnings and leave empty
    /// parts, which Trim tidies.
    /// </summary>
    private string BuildCertificationLine(PlanCertificationMode mode, IReadOnlyDictionary<string, string> values, List<string> warnings)
    {
        if (mode == PlanCertificationMode.c)
        {
            return (GetValue(values, NodKeys.NodTitleText, warnings).ToUpperInvariant() + UiText.Certification.ReportTitleSuffix).Trim();
        }

        if (mode == PlanCertificationMode.D)
        {
            return string.Empty;
        }

        return (GetValue(values, NodKeys.SurveyorCompany, warnings).ToUpperInvariant() + UiText.Common.Space + GetValue(values, NodKeys.BoundaryTech, warnings)).Trim();
    }

    /// <summary>
    /// Returns the plain "see report" sentence when either lot list is empty (adding a warning) or
    /// when the lists agree; only real differences produce the detailed wording. hasSingleLot is
    /// taken from the survey list before the emptiness check.
    /// </summary>
    private string BuildReportHardnessLine(
        CadNodSidecarData nodData,
        IReadOnlyDictionary<string, string> fallbackValues,
        IEnumerable<string> drawingDataDirectories,
        string surveyorEngineer,
        List<string> warnings)
    {
        var reportValue = GetReportValue(fallbackValues, drawingDataDirectories, nodData);
        var surveyData = LoadSurveyDataList(NodKeys.SurveyDataJsonFile, drawingDataDirectories, nodData);
        var boundaryData = LoadSurveyDataList(NodKeys.SurveyDataBoundaryJsonFile, drawingDataDirectories, nodData);
        var hasSingleLot = HasSingleLot(surveyData);
        if (surveyData.Count == 0 || boundaryData.Count == 0)
        {
            warnings.Add(UiText.Certification.MissingReportHardness);
            return FormatReportHardnessText(surveyorEngineer, reportValue);
        }

        var diffs = CompareHardnessRecords(surveyData, boundaryData, fallbackValues);
        if (diffs.Count <= 0)
        {
            return FormatReportHardnessText(surveyorEngineer, reportValue);
        }

        return ApplyReportHardnessGroups(diffs, surveyorEngineer, reportValue, fallbackValues, drawingDataDirectories, nodData, hasSingleLot);
    }

    private string GetReportValue(
        IReadOnlyDictionary<string, string> fallbackValues,
        string? fallbackDrawingDataDirectory,
        CadNodSidecarData? nodData = null)
    {
        return GetReportValue(fallbackValues, [fallbackDrawingDataDirectory], nodData);
    }

    /// <summary>
    /// Prefers title numbers gathered from the boundary lot file. One distinct number gives "PG
    /// 12", several give "PGS " plus the numbers joined by FormatSurveyNumberList, and none falls
    /// back to the sidecar's report text.
    /// </summary>
    private string GetReportValue(
        IReadOnlyDictionary<string, string> fallbackValues,
        IEnumerable<string> drawingDataDirectories,
        CadNodSidecarData? nodData = null)
    {
        var reportTitleNumbers = ResolveReportTitleNumbers(drawingDataDirectories, nodData);
        if (reportTitleNumbers.Count == 1)
        {
            return "PG " + reportTitleNumbers[0];
        }

        if (reportTitleNumbers.Count > 1)
        {
            return $"PGS {FormatSurveyNumberList(reportTitleNumbers)}";
        }

        return GetBoundaryReportText(fallbackValues);
    }

    /// <summary>
    /// Fallback order: ReportDocument as "PG &lt;value&gt;", then the work folder behind
    /// ReportFolderPrefix, then a placeholder. Blank values count as missing.
    /// </summary>
    private static string GetBoundaryReportText(IReadOnlyDictionary<string, string> fallbackValues)
    {
        var reportDocument = GetValue(fallbackValues, NodKeys.ReportDocument, string.Empty);
        if (!string.IsNullOrWhiteSpace(reportDocument))
        {
            return "PG " + reportDocument;
        }

        var workFolder = GetValue(fallbackValues, NodKeys.WorkFolder, string.Empty);
        if (!string.IsNullOrWhiteSpace(workFolder))
        {
            return $"{UiText.Certification.ReportFolderPrefix}{workFolder}";
        }

        return UiText.Certification.BoundaryReportPlaceholder;
    }

    private Dictionary<string, string> BuildBoundaryTechMap(IReadOnlyDictionary<string, string> fallbackValues, string? drawingDataDirectory, CadNodSidecarData? nodData = null)
        => BuildBoundaryTechMap(fallbackValues, [drawingDataDirectory], nodData);

    /// <summary>
    /// Maps each trimmed lot number in the boundary lot file to its own report reference, using the
    /// same PG/PGS rule as GetReportValue. The sidecar report text is used when a lot lists no
    /// title numbers. Blank lot numbers are skipped, a repeated lot keeps its last row, and keys
    /// match ignoring case.
    /// </summary>
    private Dictionary<string, string> BuildBoundaryTechMap(
        IReadOnlyDictionary<string, string> fallbackValues,
        IEnumerable<string> drawingDataDirectories,
        CadNodSidecarData? nodData = null)
    {
        var fallbackTech = GetBoundaryReportText(fallbackValues);
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in LoadReportSeltaNoData(drawingDataDirectories, nodData))
        {
            var lotNumber = (row.LotNumber ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(lotNumber))
            {
                continue;
            }

            var surveyTitleNumbers = ParseSurveyTitleNumberList(row.OctNo);
            map[lotNumber] = surveyTitleNumbers.Count == 1
                ? "PG " + surveyTitleNumbers[0]
                : surveyTitleNumbers.Count > 1
                    ? "PGS " + FormatSurveyNumberList(surveyTitleNumbers)
                    : fallbackTech;
        }

        return map;
    }

    private List<string> ResolveReportTitleNumbers(
        string? drawingDataDirectory,
        CadNodSidecarData? nodData = null)
    {
        return ResolveReportTitleNumbers([drawingDataDirectory], nodData);
    }

    /// <summary>
    /// Title numbers from all rows are split, trimmed and de-duplicated ignoring case in first-seen
    /// order. Rows "12,15" and "15;20" give 12, 15, 20.
    /// </summary>
    private List<string> ResolveReportTitleNumbers(
        IEnumerable<string> drawingDataDirectories,
        CadNodSidecarData? nodData = null)
    {
        return LoadReportSeltaNoData(drawingDataDirectories, nodData)
            .SelectMany(row => ParseSurveyTitleNumberList(row.OctNo))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private List<LotRecord> LoadReportSeltaNoData(
        string? drawingDataDirectory,
        CadNodSidecarData? nodData = null)
    {
        return LoadReportSeltaNoData([drawingDataDirectory], nodData);
    }

    /// <summary>
    /// Reads the boundary lot file again, this time only for LotNumber and OctNo, and falls back to
    /// the sidecar's boundary entry.
    /// </summary>
    private List<LotRecord> LoadReportSeltaNoData(
        IEnumerable<string> drawingDataDirectories,
        CadNodSidecarData? nodData = null)
    {
        return LoadDataList<LotRecord>(NodKeys.SurveyDataBoundaryJsonFile, drawingDataDirectories, nodData, NodKeys.SurveyDataBoundary).Records;
    }

    private List<CertificationSurveyData> LoadSurveyDataList(
        string fileName,
        string? drawingDataDirectory,
        CadNodSidecarData? nodData = null)
    {
        return LoadSurveyDataListResult(fileName, [drawingDataDirectory], nodData).Records;
    }

    private List<CertificationSurveyData> LoadSurveyDataList(
        string fileName,
        IEnumerable<string> drawingDataDirectories,
        CadNodSidecarData? nodData = null)
    {
        return LoadSurveyDataListResult(fileName, drawingDataDirectories, nodData).Records;
    }

    /// <summary>
    /// Wraps the generic loader's result together with the file name, so messages can say which of
    /// the two files failed. The sidecar key is derived from that file name.
    /// </summary>
    private SurveyDataListLoadResult LoadSurveyDataListResult(
        string fileName,
        IEnumerable<string> drawingDataDirectories,
        CadNodSidecarData? nodData = null)
    {
        var loaded = LoadDataList<CertificationSurveyData>(fileName, drawingDataDirectories, nodData, GetSidecarDataKey(fileName));
        return new SurveyDataListLoadResult(
            fileName,
            loaded.Records,
            loaded.SourcePath,
            loaded.AttemptedPaths,
            loaded.ErrorMessage,
            loaded.LoadedFromNod);
    }

    /// <summary>
    /// Sidecar values can have any runtime shape, so they are serialized back to JSON and
    /// deserialized as List&lt;T&gt; with the shared options. A missing key, a null value or any
    /// exception gives an empty list, which the caller treats as nothing found.
    /// </summary>
    private static List<T> LoadSurveyRecordsFromNodSidecar<T>(CadNodSidecarData nodData, string sidecarDataKey)
    {
        if (string.IsNullOrWhiteSpace(sidecarDataKey) || !nodData.SeltaNoData.TryGetValue(sidecarDataKey, out var value) || value is null)
        {
            return [];
        }

        try
        {
            var json = JsonSerializer.Serialize<object>(value, RecordDeserializeOptions);
            return JsonSerializer.Deserialize<List<T>>(json, RecordDeserializeOptions) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Only the two known lot file names have a sidecar entry; any other name gives an empty key,
    /// which turns off the sidecar fallback. Only the file-name part is compared, so a path with
    /// directories still matches.
    /// </summary>
    private static string GetSidecarDataKey(string fileName)
    {
        if (Path.GetFileName(fileName).Equals(NodKeys.SurveyDataJsonFile, StringComparison.OrdinalIgnoreCase))
        {
            return NodKeys.SurveyData;
        }

        if (Path.GetFileName(fileName).Equals(NodKeys.SurveyDataBoundaryJsonFile, StringComparison.OrdinalIgnoreCase))
        {
            return NodKeys.SurveyDataBoundary;
        }

        return string.Empty;
    }

    /// <summary>
    /// Tries candidate paths in order and stops at the first readable file. A good parse returns
    /// its records, and a JSON error returns an empty list with a worded error. Either way no later
    /// candidate and no sidecar entry is consulted. The sidecar is tried only when no candidate is
    /// readable, and it counts only if it yields at least one record.
    /// </summary>
    private static JsonListLoadResult<T> LoadDataList<T>(
        string fileName,
        IEnumerable<string> drawingDataDirectories,
        CadNodSidecarData? nodData,
        string sidecarDataKey)
    {
        var candidatePaths = BuildDataDirectoryCandidates(fileName, drawingDataDirectories);
        foreach (var candidatePath in candidatePaths)
        {
            // Absent or unreadable files are skipped silently, and their reasons do not reach the
            // result.
            if (!TryReadReadableFile(candidatePath, out var json, out var error))
            {
                continue;
            }

            try
            {
                // A JSON literal null deserializes to null and becomes an empty list here.
                return new JsonListLoadResult<T>(
                    JsonSerializer.Deserialize<List<T>>(json, RecordDeserializeOptions) ?? [],
                    candidatePath,
                    candidatePaths,
                    string.Empty,
                    false);
            }
            catch (JsonException ex)
            {
                return new JsonListLoadResult<T>(
                    [],
                    candidatePath,
                    candidatePaths,
                    FormatSurveyDataReadError(fileName, candidatePath, ex),
                    false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                return new JsonListLoadResult<T>(
                    [],
                    candidatePath,
                    candidatePaths,
                    $"{UiText.Certification.CouldNotReadPrefix}{fileName}{UiText.Certification.AtPathSeparator}{candidatePath}{UiText.Common.ColonSeparator}{ex.Message}",
                    false);
            }
        }

        // SourcePath becomes "NodSidecar." plus the key, so messages can show where the records
        // came from.
        if (nodData is not null && !string.IsNullOrWhiteSpace(sidecarDataKey))
        {
            var records = LoadSurveyRecordsFromNodSidecar<T>(nodData, sidecarDataKey);
            if (records.Count > 0)
            {
                return new JsonListLoadResult<T>(
                    records,
                    "NodSidecar." + sidecarDataKey,
                    candidatePaths,
                    string.Empty,
                    true);
            }
        }

        // Nothing was found anywhere, so the result has empty records, an empty source and no
        // error. Callers tell this apart from a failed read by ErrorMessage being blank.
        return new JsonListLoadResult<T>([], string.Empty, candidatePaths, string.Empty, false);
    }

    /// <summary>
    /// Returns true with the whole file text when the file exists. An IO, access or path-format
    /// failure returns false with the message in error. When the file does not exist, the answer
    /// and the text come from AndroidSafProjectFileService.TryResolveName.
    /// </summary>
    private static bool TryReadReadableFile(string path, out string json, out string? error)
    {
        json = string.Empty;
        error = null;

        try
        {
            if (File.Exists(path))
            {
                json = File.ReadAllText(path);
                return true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            error = ex.Message;
            return false;
        }

        return AndroidSafProjectFileService.TryResolveName(path, out json);
    }

    private static JsonSerializerOptions CreateRecordDeserializeOptions()
        => new()
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            Converters = { new FlexibleDoubleJsonConverter() }
        };

    /// <summary>
    /// Caller directories come first, then the process current directory, then the application base
    /// directory, so a file in a caller directory wins. Each directory is expanded to a full path,
    /// with a normalized project-path variant added.
    /// </summary>
    private static List<string> BuildDataDirectoryCandidates(string fileName, IEnumerable<string> drawingDataDirectories)
    {
        var candidates = new List<string>();
        foreach (var directory in drawingDataDirectories.Concat(
            [
                Environment.CurrentDirectory,
                AppContext.BaseDirectory
            ]))
        {
            AddDataDirectoryCandidates(candidates, directory);
        }

        // Each directory yields one file path, and a second case-insensitive Distinct removes
        // repeats left after combining.
        return candidates
            .Select(directory => Path.Combine(directory, fileName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A value that looks like a file path is replaced by its parent directory. For example,
    /// C:\proj\plan.dwg, which has an extension, becomes C:\proj, while C:\proj\data is kept as a
    /// directory.
    /// </summary>
    private static void AddDataDirectoryCandidates(List<string> candidates, string rawDirectory)
    {
        if (string.IsNullOrWhiteSpace(rawDirectory))
        {
            return;
        }

        var directory = rawDirectory.Trim();
        if (!LooksLikeDirectoryPath(directory))
        {
            var parent = Path.GetDirectoryName(directory);
            if (!string.IsNullOrWhiteSpace(parent))
            {
                directory = parent;
            }
        }

        AddCandidateDirectory(candidates, directory);
        // Both the directory as given and the form returned by
        // AndroidProjectStorageService.NormalizeProjectPath are tried; a blank result is ignored.
        AddCandidateDirectory(candidates, AndroidProjectStorageService.NormalizeProjectPath(directory));
    }

    /// <summary>
    /// Paths that GetFullPath rejects are dropped quietly. Repeats are compared ignoring case after
    /// expansion, so relative and absolute spellings of one directory collapse into one entry.
    /// </summary>
    private static void AddCandidateDirectory(List<string> candidates, string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }

        try
        {
            directory = Path.GetFullPath(directory);
        }
        catch
        {
            return;
        }

        if (!candidates.Any(existing => existing.Equals(directory, StringComparison.OrdinalIgnoreCase)))
        {
            candidates.Add(directory);
        }
    }

    /// <summary>
    /// A trailing separator or an existing directory counts as a directory. Otherwise the lack of
    /// an extension decides, so a folder named "data.v2" that does not exist is taken as a file.
    /// </summary>
    private static bool LooksLikeDirectoryPath(string path)
    {
        if (path.EndsWith(Path.DirectorySeparatorChar) || path.EndsWith(Path.AltDirectorySeparatorChar))
        {
            return true;
        }

        if (Directory.Exists(path))
        {
            return true;
        }

        return string.IsNullOrWhiteSpace(Path.GetExtension(path));
    }

    /// <summary>
    /// Lists each load error, or a generic line when neither load reported one. Then come a blank
    /// line, the "Places checked:" heading and every attempted path from both loads, each once. A
    /// note is added for each list that came from the sidecar, which can happen when only the other
    /// list is empty.
    /// </summary>
    private static string BuildMissingSurveyDataMessage(
        SurveyDataListLoadResult surveyDataLoad,
        SurveyDataListLoadResult boundaryDataLoad)
    {
        var details = new List<string>();
        if (!string.IsNullOrWhiteSpace(surveyDataLoad.ErrorMessage))
        {
            details.Add(surveyDataLoad.ErrorMessage);
        }

        if (!string.IsNullOrWhiteSpace(boundaryDataLoad.ErrorMessage))
        {
            details.Add(boundaryDataLoad.ErrorMessage);
        }

        if (details.Count == 0)
        {
            details.Add("The report lot data could not be loaded.");
        }

        details.Add(string.Empty);
        details.Add("Places checked:");
        foreach (var candidatePath in surveyDataLoad.AttemptedPaths.Concat(boundaryDataLoad.AttemptedPaths).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            details.Add(candidatePath);
        }

        if (surveyDataLoad.LoadedFromNod)
        {
            details.Add($"Loaded {surveyDataLoad.FileName} from embedded NodSidecar: {surveyDataLoad.SourcePath}");
        }

        if (boundaryDataLoad.LoadedFromNod)
        {
            details.Add($"Loaded {boundaryDataLoad.FileName} from embedded NodSidecar: {boundaryDataLoad.SourcePath}");
        }

        return string.Join(Environment.NewLine, details);
    }

    /// <summary>
    /// Picks one short line. When the combined error text contains either JSON marker from UiText,
    /// one of two wordings is chosen by whether NodKeys.NodFile appears in it. Other read errors
    /// get the "could not read" line, and empty lists without errors get the generic unavailable
    /// text.
    /// </summary>
    private static string ShortSurveyDataMessage(
        SurveyDataListLoadResult surveyDataLoad,
        SurveyDataListLoadResult boundaryDataLoad)
    {
        var details = surveyDataLoad.ErrorMessage + UiText.Common.Space + boundaryDataLoad.ErrorMessage;
        if (details.Contains(UiText.Certification.InvalidJsonValue, StringComparison.OrdinalIgnoreCase)
            || details.Contains(UiText.Certification.JsonValueMarker, StringComparison.OrdinalIgnoreCase))
        {
            if (!details.Contains(NodKeys.NodFile, StringComparison.OrdinalIgnoreCase))
            {
                return "Missing report lot data files were not found and no embedded NodSidecar lot data was available.";
            }

            return "Missing survey lot JSON files and no usable lot data was embedded in the loaded NOD file.";
        }

        if (surveyDataLoad.HasReadError || boundaryDataLoad.HasReadError)
        {
            return "CERTIFICATION could not read one or more lot JSON files.";
        }

        return UiText.Certification.HardnessSurveyDataUnavailable;
    }

    /// <summary>
    /// Names the failing key when the exception carries a JSON path, or when one can be pulled from
    /// its message; otherwise the generic invalid-value wording is used. For example, the path
    /// $.lines[2].distance gives the key distance.
    /// </summary>
    private static string FormatSurveyDataReadError(string fileName, string sourcePath, JsonException exception)
    {
        var jsonPath = !string.IsNullOrWhiteSpace(exception.Path)
            ? exception.Path
            : ParseJsonExceptionPath(exception.Message);
        var failedKey = GetJsonPathKey(jsonPath);
        var keyText = string.IsNullOrWhiteSpace(failedKey)
            ? UiText.Certification.InvalidJsonValue
            : UiText.Certification.JsonKeyPrefix + failedKey + UiText.Certification.JsonKeySuffix;
        var pathText = string.IsNullOrWhiteSpace(jsonPath)
            ? string.Empty
            : UiText.Certification.JsonPathPrefix + jsonPath + UiText.Common.SentenceEnd;

        return $"{keyText}{UiText.Certification.FromFileSeparator}{fileName}{UiText.Certification.AtPathSeparator}{sourcePath}{UiText.Common.ColonSeparator}{exception.Message}{pathText}";
    }

    /// <summary>
    /// Returns the trimmed text between the "LineNumber:" marker and the next "|", or up to the end
    /// of the message. For example, "... | LineNumber: 3 | ..." gives "3", and a message without
    /// the marker gives an empty string.
    /// </summary>
    private static string ParseJsonExceptionPath(string message)
    {
        const string marker = "LineNumber:";
        var index = message.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return string.Empty;
        }

        var start = index + marker.Length;
        var end = message.IndexOf('|', start);
        return end < 0 ? message[start..].Trim() : message[start..end].Trim();
    }

    /// <summary>
    /// Takes the last dotted segment and cuts off any index. "$.lines[2].distance" gives
    /// "distance", "$.lines[2]" gives "lines", and "$[0]" gives an empty string once "$" is
    /// trimmed.
    /// </summary>
    private static string GetJsonPathKey(string? jsonPath)
    {
        if (string.IsNullOrWhiteSpace(jsonPath))
        {
            return string.Empty;
        }

        var lastSeparator = jsonPath.LastIndexOf('.');
        var segment = lastSeparator >= 0 && lastSeparator + 1 < jsonPath.Length
            ? jsonPath[(lastSeparator + 1)..]
            : jsonPath;
        var arrayIndex = segment.IndexOf('[');
        if (arrayIndex >= 0)
        {
            segment = segment[..arrayIndex];
        }

        return segment.Trim('$', '.', ' ');
    }

    /// <summary>
    /// Commas, semicolons and line breaks all act as separators, and blanks and case-insensitive
    /// repeats are dropped. For example, "12, 15;12\n" gives 12 and 15.
    /// </summary>
    private static List<string> ParseSurveyTitleNumberList(string? rawTitleNumbers)
    {
        if (string.IsNullOrWhiteSpace(rawTitleNumbers))
        {
            return [];
        }

        return rawTitleNumbers
            .Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
            .Select(number => number.Trim())
            .Where(number => !string.IsNullOrWhiteSpace(number))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Boundary records are keyed by trimmed lot number ignoring case, and the first record wins
    /// for a repeated number. Boundary lots that are absent from the survey list are not reported.
    /// </summary>
    private List<CertificationDifference> CompareHardnessRecords(
        IReadOnlyList<CertificationSurveyData> surveyData,
        IReadOnlyList<CertificationSurveyData> boundaryData,
        IReadOnlyDictionary<string, string> fallbackValues)
    {
        var boundaryRecords = boundaryData
            .Where(record => record is not null)
            .GroupBy(record => (record.LotNumber ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var mismatches = new List<CertificationDifference>();
        foreach (var surveyRecord in surveyData.Where(record => record is not null))
        {
            var lotNumber = (surveyRecord.LotNumber ?? string.Empty).Trim();
            if (!boundaryRecords.TryGetValue(lotNumber, out var boundaryRecord))
            {
                // A survey lot with no boundary match is skipped. The one exception is a blank
                // survey lot number while the boundary list holds exactly one record, in which
                // case the two are compared.
                if (string.IsNullOrEmpty(lotNumber) && boundaryData.Count == 1)
                {
                    mismatches.AddRange(CompareHardnessRecord(surveyRecord, boundaryData[0], fallbackValues));
                }

                continue;
            }

            mismatches.AddRange(CompareHardnessRecord(surveyRecord, boundaryRecord, fallbackValues));
        }

        return mismatches;
    }

    /// <summary>
    /// Compares the areas, then the line pairs by position up to the shorter line list, so extra
    /// lines on either side are not reported. The survey side is stored as the correct value and
    /// the boundary side as the incorrect one.
    /// </summary>
    private static List<CertificationDifference> CompareHardnessRecord(
        CertificationSurveyData surveyRecord,
        CertificationSurveyData boundaryRecord,
        IReadOnlyDictionary<string, string> fallbackValues)
    {
        var diffs = new List<CertificationDifference>();
        // DistancePrecision is clamped to 0–10 and truncated by the int cast. A missing value
        // gives F2, so 12.5 prints as "12.50", and 3.7 gives F3.
        var precision = (int)Math.Clamp(GetDouble(fallbackValues, NodKeys.DistancePrecision, 2.0), 0.0, 10.0);
        var lotNumber = (surveyRecord.LotNumber ?? string.Empty).Trim();

        // Areas are compared as exact doubles, so 12.5 and 12.5000001 count as different even
        // though both print alike at two decimals.
        if (surveyRecord.Area != boundaryRecord.Area)
        {
            diffs.Add(new CertificationDifference(
                lotNumber,
                DifferenceKind.Area2,
                string.Empty,
                surveyRecord.Area.ToString("F" + precision, CultureInfo.InvariantCulture),
                boundaryRecord.Area.ToString("F" + precision, CultureInfo.InvariantCulture)));
        }

        var lineCount = Math.Min(surveyRecord.Lines.Count, boundaryRecord.Lines.Count);
        for (var index = 0; index < lineCount; index++)
        {
            var surveyLine = surveyRecord.Lines[index];
            var boundaryLine = boundaryRecord.Lines[index];
            // The line id is built from the survey line's endpoints, such as "A - B". Area
            // differences carry an empty id instead.
            var lineId = surveyLine.From + " - " + surveyLine.To;
            // Bearings are compared as whole formatted strings with ordinal, case-sensitive
            // equality, so "n" and "N" differ.
            var surveyHardness = FormatReportHardness(surveyLine.NS, surveyLine.Degrees, surveyLine.Minutes, surveyLine.EW);
            var boundaryHardness = FormatReportHardness(boundaryLine.NS, boundaryLine.Degrees, boundaryLine.Minutes, boundaryLine.EW);

            if (!surveyHardness.Equals(boundaryHardness, StringComparison.Ordinal))
            {
                diffs.Add(new CertificationDifference(lotNumber, DifferenceKind.Bearing, lineId, surveyHardness, boundaryHardness));
            }

            if (surveyLine.Distance != boundaryLine.Distance)
            {
                diffs.Add(new CertificationDifference(
                    lotNumber,
                    DifferenceKind.Distance2,
                    lineId,
                    surveyLine.Distance.ToString("F" + precision, CultureInfo.InvariantCulture),
                    boundaryLine.Distance.ToString("F" + precision, CultureInfo.InvariantCulture)));
            }

            // Adjoining names match after trimming and ignoring case. Differences are shown
            // title-cased, so "SMITH FARM" appears as "Smith Farm".
            if (!string.Equals(surveyLine.Adjoining?.Trim(), boundaryLine.Adjoining?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                diffs.Add(new CertificationDifference(
                    lotNumber,
                    DifferenceKind.Adjoining2,
                    lineId,
                    ToTitleCaseSafe(surveyLine.Adjoining ?? string.Empty),
                    ToTitleCaseSafe(boundaryLine.Adjoining ?? string.Empty)));
            }
        }

        return diffs;
    }

    /// <summary>
    /// Returns false when either lot list is empty. Otherwise it returns true, with lotTitleCount
    /// set to the number of field differences and an explanation that states that count.
    /// </summary>
    private bool TryGetSurveyDataAvailability(CadNodSidecarData nodData, IReadOnlyDictionary<string, string> values, string? boundaryTitleDirectory, out int lotTitleCount, out string explanation)
    {
        lotTitleCount = 0;
        var surveyData = LoadSurveyDataList(NodKeys.SurveyDataJsonFile, boundaryTitleDirectory, nodData);
        var boundaryData = LoadSurveyDataList(NodKeys.SurveyDataBoundaryJsonFile, boundaryTitleDirectory, nodData);
        if (surveyData.Count == 0 || boundaryData.Count == 0)
        {
            explanation = UiText.Certification.MissingSurveyDataJson;
            return false;
        }

        lotTitleCount = CompareHardnessRecords(surveyData, boundaryData, values).Count;
        explanation = lotTitleCount != 0
            ? $"{UiText.Certification.SurveyDifferencesFoundPrefix}{lotTitleCount}{UiText.Certification.FieldWord}{(lotTitleCount == 1 ? string.Empty : "s")}{UiText.Common.SentenceEnd}"
            : "No survey/boundary hardness differences were found.";
        return true;
    }

    /// <summary>
    /// Words the mode c differences. Groups run per lot in case-insensitive order, with blank lots
    /// under a placeholder. Within a lot, area changes come first, then line changes ordered by
    /// line id, with bearing before distance; adjoining changes go into a separate part. Only the
    /// first emitted part opens with the report prefix and surveyor. Lot numbers are written into
    /// changes only when the survey has more than one lot.
    /// </summary>
    private string ApplyReportHardnessGroups(
        IReadOnlyList<CertificationDifference> diffs,
        string surveyor,
        string reportValue,
        IReadOnlyDictionary<string, string> fallbackValues,
        IEnumerable<string> drawingDataDirectories,
        CadNodSidecarData? nodData,
        bool hasSingleLot)
    {
        if (diffs.Count == 0)
        {
            return FormatReportHardnessText(surveyor, reportValue);
        }

        // boundaryTitleText is the fallback tech reference for any lot without an entry of its own
        // in the boundary lot map.
        var boundaryTitleText = GetBoundaryReportText(fallbackValues);
        var techByLot = BuildBoundaryTechMap(fallbackValues, drawingDataDirectories, nodData);
        var parts = new List<string>();
        // Tracks the first part across all lots rather than per lot, so the changes of a second
        // lot continue text that the first lot opened.
        var hasLeadingPart = false;
        foreach (var group in diffs
            .GroupBy(diff => string.IsNullOrWhiteSpace(diff.LotNumber) ? UiText.Certification.UnknownLotPlaceholder : diff.LotNumber.Trim())
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
        {
            var lotNumber = group.Key;
            var lotTech = GetLotTech(lotNumber, techByLot, boundaryTitleText);
            var includeLotNumber = !hasSingleLot;
            var changes = new List<string>();
            var adjoiningChanges = new List<string>();

            foreach (var diff in group.Where(diff => diff.Type == DifferenceKind.Area2))
            {
                changes.Add(includeLotNumber
                    ? $"{UiText.Certification.AreaChangeLotPrefix}{lotNumber}{UiText.Certification.AreaChangeLotSeparator}{diff.CorrectValue}{UiText.Certification.AreaIncorrectSeparator}{diff.IncorrectValue}{UiText.Certification.AreaChangeSuffix}"
                    : $"{UiText.Certification.AreaChangePrefix}{diff.CorrectValue}{UiText.Certification.AreaIncorrectSeparator}{diff.IncorrectValue}{UiText.Certification.AreaChangeSuffix}");
            }

            // Non-area differences are grouped by line id. Two survey lines with the same From and
            // To share a group.
            foreach (var lineGroup in group
                .Where(diff => diff.Type != DifferenceKind.Area2)
                .GroupBy(diff => diff.LineId)
                .OrderBy(lineGroup => lineGroup.Key, StringComparer.OrdinalIgnoreCase))
            {
                var lineChanges = new List<string>();
                foreach (var diff in lineGroup.OrderBy(diff => GetDifferenceOrder(diff.Type)))
                {
                    switch (diff.Type)
                    {
                        case DifferenceKind.Bearing:
                            lineChanges.Add(UiText.Certification.HardnessCorrectValuePrefix + diff.CorrectValue + UiText.Certification.HardnessIncorrectValueSeparator + diff.IncorrectValue);
                            break;
                        case DifferenceKind.Distance2:
                            lineChanges.Add($"{UiText.Certification.HardnessDistancePrefix}{diff.CorrectValue}{UiText.Certification.HardnessDistanceSeparator}{diff.IncorrectValue}{UiText.Certification.HardnessDistanceSuffix}");
                            break;
                        case DifferenceKind.Adjoining2:
                            // Adjoining changes are kept out of the line's own change list, so
                            // they can be stated in a separate sentence.
                            adjoiningChanges.Add(includeLotNumber
                                ? $"{UiText.Certification.LinePrefix}{lineGroup.Key}{UiText.Certification.LineLotSeparator}{lotNumber}{UiText.Certification.AdjoiningCorrectSeparator}{diff.CorrectValue}{UiText.Certification.AdjoiningIncorrectSeparator}{diff.IncorrectValue}{UiText.Certification.AdjoiningSuffix}"
                                : $"{UiText.Certification.LinePrefix}{lineGroup.Key}{UiText.Certification.AdjoiningCorrectSeparator}{diff.CorrectValue}{UiText.Certification.AdjoiningIncorrectSeparator}{diff.IncorrectValue}{UiText.Certification.AdjoiningSuffix}");
                            break;
                    }
                }

                if (lineChanges.Count > 0)
                {
                    changes.Add(includeLotNumber
                        ? $"{UiText.Certification.LinePrefix}{lineGroup.Key}{UiText.Certification.LineLotSeparator}{lotNumber}{UiText.Certification.LineChangesSeparator}{JoinWithAnd(lineChanges)}"
                        : UiText.Certification.LinePrefix + lineGroup.Key + UiText.Certification.LineChangesSeparator + JoinWithAnd(lineChanges));
                }
            }

            if (changes.Count > 0)
            {
                // All of the lot's area and line changes are combined into one phrase with the
                // list joiner.
                var changeText = FormatSurveyNumberList(changes);
                var hasAdjoining = adjoiningChanges.Count > 0;
                if (!hasLeadingPart)
                {
                    // With a single lot that also has adjoining changes, the tech reference is
                    // left off here, because the adjoining part that follows ends with it.
                    parts.Add(!(hasSingleLot && hasAdjoining)
                        ? $"{UiText.Certification.ReportHardnessPrefix}{surveyor}{UiText.Certification.ReportHardnessChangeSeparator}{changeText}{UiText.Certification.ReportHardnessTechSeparator}{lotTech}{UiText.Certification.HardnessOrientationSuffix}"
                        : $"{UiText.Certification.ReportHardnessPrefix}{surveyor}{UiText.Certification.ReportHardnessChangeSeparator}{changeText}{UiText.Common.SentenceEnd}");
                    hasLeadingPart = true;
                }
                else
                {
                    // Later parts are capitalized continuations that do not repeat the report
                    // prefix or the surveyor.
                    parts.Add(hasSingleLot && hasAdjoining
                        ? CapitalizeFirst(changeText) + UiText.Common.SentenceEnd
                        : CapitalizeFirst(changeText) + UiText.Certification.ReportHardnessTechSeparator + lotTech + UiText.Certification.HardnessOrientationSuffix);
                }
            }

            // Adjoining changes form their own part after the lot's other changes. When a lot has
            // only adjoining changes, this part can be the leading one.
            if (adjoiningChanges.Count > 0)
            {
                var adjoiningText = FormatSurveyNumberList(adjoiningChanges);
                if (!hasLeadingPart)
                {
                    parts.Add($"{UiText.Certification.AdjoiningChangesPrefix}{adjoiningText}{UiText.Certification.ReportHardnessTechSeparator}{lotTech}{UiText.Certification.HardnessOrientationSuffix}");
                    hasLeadingPart = true;
                }
                else
                {
                    parts.Add($"{UiText.Certification.AdjoiningChangesContinuation}{adjoiningText}{UiText.Certification.ReportHardnessTechSeparator}{lotTech}{UiText.Certification.HardnessOrientationSuffix}");
                }
            }
        }

        // parts is empty only when no difference produced any text; the plain report sentence is
        // used instead.
        if (parts.Count != 0)
        {
            return string.Join(UiText.Certification.MissingReportPartsSeparator, parts);
        }

        return FormatReportHardnessText(surveyor, reportValue);
    }

    /// <summary>
    /// Counts distinct non-blank lot numbers ignoring case; with none, one record or fewer counts
    /// as a single lot. Lots "1" and " 1" are single, two records that are both blank are not, and
    /// an empty list is single.
    /// </summary>
    private static bool HasSingleLot(IReadOnlyList<CertificationSurveyData> surveyData)
    {
        if (surveyData.Count == 0)
        {
            return true;
        }

        var lotNumbers = surveyData
            .Select(record => (record.LotNumber ?? string.Empty).Trim())
            .Where(lotNumber => !string.IsNullOrWhiteSpace(lotNumber))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (lotNumbers.Count <= 0)
        {
            return surveyData.Count <= 1;
        }

        return lotNumbers.Count == 1;
    }

    /// <summary>
    /// The no-differences sentence: the prefix, the surveyor, the "see" separator, the report
    /// reference and the orientation suffix.
    /// </summary>
    private static string FormatReportHardnessText(string surveyor, string reportValue)
        => $"{UiText.Certification.ReportHardnessPrefix}{surveyor}{UiText.Certification.ReportHardnessSeeSeparator}{reportValue}{UiText.Certification.HardnessOrientationSuffix}";

    /// <summary>
    /// A blank lot, a lot missing from the map or a blank map entry all fall back to the shared
    /// report text.
    /// </summary>
    private static string GetLotTech(string lotNumber, IReadOnlyDictionary<string, string> techByLot, string fallback)
    {
        if (string.IsNullOrWhiteSpace(lotNumber) || !techByLot.TryGetValue(lotNumber.Trim(), out var tech) || string.IsNullOrWhiteSpace(tech))
        {
            return fallback;
        }

        return tech;
    }

    /// <summary>
    /// Builds the bearing text that is both compared and displayed for each line, from NS, degrees,
    /// minutes and EW joined with UiText separators and a sentence end.
    /// </summary>
    private static string FormatReportHardness(string ns, string degreesText, string minutesText, string ew)
        => $"{ns}{UiText.Common.WordSeparator}{degreesText}{UiText.Certification.DegreeSuffix}{minutesText}{UiText.Certification.MinuteSuffix}{ew}{UiText.Common.SentenceEnd}";

    /// <summary>
    /// Two items are joined with AndWithSpaces. Three or more use HardnessListSeparator between all
    /// but the last item and SerialAnd before it, so a, b, c becomes "a" separator "b" SerialAnd
    /// "c".
    /// </summary>
    private static string JoinWithAnd(IReadOnlyList<string> parts)
    {
        return parts.Count switch
        {
            0 => string.Empty,
            1 => parts[0],
            2 => string.Join(UiText.Certification.AndWithSpaces, parts),
            _ => string.Join(UiText.Certification.HardnessListSeparator, parts.Take(parts.Count - 1)) + UiText.Certification.SerialAnd + parts[^1]
        };
    }

    /// <summary>
    /// Uses the same joining rule as JoinWithAnd and also serves change lists and adjoining lists,
    /// not only survey numbers.
    /// </summary>
    private static string FormatSurveyNumberList(IReadOnlyList<string> surveyNumbers)
    {
        return surveyNumbers switch
        {
            { Count: 0 } => string.Empty,
            { Count: 1 } => surveyNumbers[0],
            { Count: 2 } => string.Join(UiText.Certification.AndWithSpaces, surveyNumbers),
            _ => string.Join(UiText.Certification.HardnessListSeparator, surveyNumbers.Take(surveyNumbers.Count - 1)) + UiText.Certification.SerialAnd + surveyNumbers[^1]
        };
    }

    /// <summary>
    /// Sort key that puts bearing before distance before adjoining within a line; area and any
    /// other kind sort last.
    /// </summary>
    private static int GetDifferenceOrder(DifferenceKind type)
        => type switch
        {
            DifferenceKind.Bearing => 1,
            DifferenceKind.Distance2 => 2,
            DifferenceKind.Adjoining2 => 3,
            _ => 4
        };

    /// <summary>
    /// Groups differences by lot and line, with placeholders for blanks, in case-insensitive order,
    /// and writes one sentence per group; all sentences are joined by spaces. Area differences have
    /// an empty line id, so they land in the no-line group, which prints area lines only.
    /// </summary>
    private static string FormatMismatchSummary(IReadOnlyList<CertificationDifference> mismatches)
    {
        var lines = new List<string>();
        var groups = mismatches
            .GroupBy(diff => (
                string.IsNullOrWhiteSpace(diff.LotNumber) ? UiText.Certification.UnknownLotPlaceholder : diff.LotNumber.Trim(),
                string.IsNullOrWhiteSpace(diff.LineId) ? UiText.Certification.NoLinePlaceholder : diff.LineId.Trim()))
            .OrderBy(group => group.Key.Item1, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.Key.Item2, StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (var group in groups)
        {
            var lotNumber = group.Key.Item1;
            var lineId = group.Key.Item2;
            if (lineId == UiText.Certification.NoLinePlaceholder)
            {
                foreach (var diff in group)
                {
                    if (diff.Type == DifferenceKind.Area2)
                    {
                        lines.Add($"{UiText.Certification.SummaryLotPrefix}{lotNumber}{UiText.Certification.SummaryAreaSeparator}{diff.CorrectValue}{UiText.Certification.SummaryAreaIncorrectSeparator}{diff.IncorrectValue}{UiText.Certification.AreaChangeSuffix}");
                    }
                }

                continue;
            }

            var changes = new List<string>();
            foreach (var diff in group.OrderBy(diff => GetDifferenceOrder(diff.Type)))
            {
                switch (diff.Type)
                {
                    case DifferenceKind.Bearing:
                        changes.Add($"{UiText.Certification.SummaryBearingPrefix}{diff.CorrectValue}{UiText.Certification.SummaryBearingSeparator}{diff.IncorrectValue}{UiText.Certification.SummaryBearingSuffix}");
                        break;
                    case DifferenceKind.Distance2:
                        changes.Add($"{UiText.Certification.SummaryDistancePrefix}{diff.CorrectValue}{UiText.Certification.SummaryDistanceSeparator}{diff.IncorrectValue}{UiText.Certification.SummaryDistanceSuffix}");
                        break;
                    case DifferenceKind.Adjoining2:
                        changes.Add($"{UiText.Certification.SummaryAdjoiningPrefix}{diff.CorrectValue}{UiText.Certification.SummaryAdjoiningSeparator}{diff.IncorrectValue}{UiText.Certification.SummaryAdjoiningSuffix}");
                        break;
                }
            }

            if (changes.Count > 0)
            {
                // A line's changes are joined with HardnessListSeparator after the lot number and
                // line id.
                lines.Add($"{UiText.Certification.SummaryLotPrefix}{lotNumber}{UiText.Certification.SummaryLineSeparator}{lineId}{UiText.Common.ColonSeparator}{string.Join(UiText.Certification.HardnessListSeparator, changes)}");
            }
        }

        return string.Join(UiText.Common.Space, lines);
    }

    /// <summary>
    /// Lower-cases the text first because ToTitleCase leaves all-capital words unchanged; "SMITH
    /// FARM" becomes "Smith Farm" under the current culture.
    /// </summary>
    private static string ToTitleCaseSafe(string value)
    {
        return string.IsNullOrEmpty(value) ? value : CultureInfo.CurrentCulture.TextInfo.ToTitleCase(value.ToLower(CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Leaves blank text and text that already starts with a capital untouched. Otherwise only the
    /// first character is upper-cased, so "area changed" becomes "Area changed".
    /// </summary>
    private static string CapitalizeFirst(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || char.IsUpper(value[0]))
        {
            return value;
        }

        return char.ToUpper(value[0], CultureInfo.CurrentCulture) + value[1..];
    }

    /// <summary>
    /// Joins the two parts with WordSeparator and skips a blank addition. An empty explanation
    /// takes the addition as it is, or an empty string for null.
    /// </summary>
    private static string AppendExplanation(string explanation, string addition)
    {
        if (string.IsNullOrWhiteSpace(explanation))
        {
            return addition ?? string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(addition))
        {
            return explanation + UiText.Common.WordSeparator + addition;
        }

        return explanation;
    }

    /// <summary>
    /// Keeps the leading run of letters, upper-cased, so "xy-12" gives "XY". A value that starts
    /// with a non-letter uses the letters of its first token instead: "1a b" gives "A", while
    /// "12-xy" gives an empty string because its first token is "12".
    /// </summary>
    private static string NormalizeTractType(string value)
    {
        var trimmed = value.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return string.Empty;
        }

        var corner = new string(trimmed.TakeWhile(char.IsLetter).ToArray());
        if (!string.IsNullOrWhiteSpace(corner))
        {
            return corner.ToUpperInvariant();
        }

        var firstToken = trimmed.Split(['-', ' ', ',', '/', '\\'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        return new string(firstToken.Where(char.IsLetter).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// Compares against the three state-lease spellings from UiText.Common, ignoring case. Callers
    /// pass the letter-only form from NormalizeTractType.
    /// </summary>
    private static bool IsStateLease(string tractType)
        => tractType.Equals(UiText.Common.StateLeaseAbbrType, StringComparison.OrdinalIgnoreCase)
            || tractType.Equals(UiText.Common.StateLeaseType, StringComparison.OrdinalIgnoreCase)
            || tractType.Equals(UiText.Common.StateLeaseLegacyType, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps the legacy surface and mineral spellings to the current names. Other values pass
    /// through trimmed, with their case unchanged; later comparisons ignore case.
    /// </summary>
    private static string NormalizePlanType(string value)
    {
        var normalized = value.Trim();
        if (normalized.Equals(UiText.Common.PlanTypeSurfaceLegacy, StringComparison.OrdinalIgnoreCase))
        {
            return UiText.Common.PlanTypeSurface;
        }

        if (normalized.Equals(UiText.Common.PlanTypeMineralLegacy, StringComparison.OrdinalIgnoreCase))
        {
            return UiText.Common.PlanTypeMineral;
        }

        return normalized;
    }

    /// <summary>
    /// Same lookup as the fallback overload, but a missing or blank value adds a warning naming the
    /// key, and an empty string is returned.
    /// </summary>
    private static string GetValue(IReadOnlyDictionary<string, string> parsedValues, string key, List<string> warnings)
    {
        var value = GetValue(parsedValues, key, string.Empty);
        if (string.IsNullOrWhiteSpace(value))
        {
            warnings.Add(UiText.Certification.MissingValuePrefix + key + UiText.Certification.MissingValueSuffix);
        }

        return value;
    }

    /// <summary>
    /// Present, non-blank values are returned trimmed. A missing or whitespace-only value returns
    /// the fallback.
    /// </summary>
    private static string GetValue(IReadOnlyDictionary<string, string> parsedValues, string key, string fallback)
    {
        return parsedValues.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : fallback;
    }

    /// <summary>
    /// Tries the invariant culture first, then the current culture with thousands separators. So
    /// "1000.5" always parses, and a form such as "1.000,5" also works where the current culture
    /// writes numbers that way. A missing value fails both parses and returns the fallback.
    /// </summary>
    private static double GetDouble(IReadOnlyDictionary<string, string> parsedValues, string key, double fallback)
    {
        var raw = GetValue(parsedValues, key, string.Empty);
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && !double.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value))
        {
            return fallback;
        }

        return value;
    }

    private static ScMText CreateText(ScPoint position, string contents, double lineStep, double width)
    {
        // Every text entity goes on the certification layer with the certification colour. Height
        // and width pass through Single, which clamps them.
        return new ScMText(position, contents, Single(lineStep), Single(width), DrawingLayerName, UiText.Cad.CertificationTextColor, UiText.Cad.DefaultLinetype, -1f, null);
    }

    private static void AppendEntityText(List<ScEntity> entities, string contents, ScPoint position, double lineStep, double width)
    {
        // Body labels are centred on their position through both the attachment point and the
        // paragraph alignment.
        var entity = CreateText(position, contents, lineStep, width);
        entity.SetAttachmentPoint(TextAttachmentPoint.MiddleCenter);
        ApplyJustification(entity, TextHorizontalJustification.Center);
        entities.Add(entity);
    }

    /// <summary>
    /// Sets one paragraph format per line, each with the requested alignment and a 1.5 line spacing
    /// factor. Lines are counted by "\n" after two UiText markers are normalized, so "A\nB" gets
    /// paragraphs 0 and 1.
    /// </summary>
    private static void ApplyJustification(ScMText text, TextHorizontalJustification alignment)
    {
        var sanitizedRaw = text.TextString.Replace(UiText.Common.PaddedNumberSeparator, UiText.Common.Space, StringComparison.OrdinalIgnoreCase).Replace(UiText.Common.GraphemeJoiner, string.Empty);
        var lineCount = Math.Max(1, sanitizedRaw.Split('\n', StringSplitOptions.None).Length);
        for (var index = 0; index < lineCount; index++)
        {
            text.SetParagraphFormat(index, new CadMTextParagraphFormat
            {
                Alignment = alignment,
                LineSpacingFactor = 1.5f
            });
        }
    }

    /// <summary>
    /// Converts to float for the MText constructor, clamped to 0.001–1,000,000, so 0 becomes 0.001
    /// and 5e6 becomes 1,000,000.
    /// </summary>
    private static float Single(double value)
    {
        return (float)Math.Clamp(value, 0.001, 1_000_000.0);
    }

    /// <summary>
    /// Parses quoted numbers for the JSON converter. Plain forms such as "12.5" or "-3e2" parse
    /// with the invariant culture. NaN and infinities fail.
    /// </summary>
    private static bool TryParseNumber(string raw, out double value)
    {
        value = 0.0;
        var trimmed = raw.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return false;
        }

        // A value that contains a comma must pass the thousands-grouping check before the UiText
        // group separator is removed. "12,34" is rejected there instead of being read as a
        // decimal.
        if (trimmed.Contains(',', StringComparison.Ordinal))
        {
            if (!LooksLikeNumericToken(trimmed))
            {
                return false;
            }

            trimmed = trimmed.Replace(UiText.Common.NumberGroupSeparator, string.Empty, StringComparison.Ordinal);
        }

        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && double.IsFinite(value);
    }

    /// <summary>
    /// Accepts an optional sign, an optional integer exponent and at most one decimal point
    /// followed only by digits. The integer part needs at least two comma groups: a first group of
    /// 1–3 digits, then groups of exactly 3. "-1,000.25e3" passes; "1000" fails for having no comma
    /// and "12,34" for a short group.
    /// </summary>
    private static bool LooksLikeNumericToken(string raw)
    {
        var trimmed = raw.Trim();
        if (trimmed.StartsWith('+') || trimmed.StartsWith('-'))
        {
            trimmed = trimmed[1..];
        }

        var exponentIndex = trimmed.IndexOfAny(['e', 'E']);
        var exponentSuffix = string.Empty;
        if (exponentIndex >= 0)
        {
            exponentSuffix = trimmed[(exponentIndex + 1)..];
            trimmed = trimmed[..exponentIndex];
            if (string.IsNullOrWhiteSpace(exponentSuffix) || !int.TryParse(exponentSuffix, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _))
            {
                return false;
            }
        }

        var parts = trimmed.Split('.');
        if (parts.Length > 2)
        {
            return false;
        }

        var intPart = parts[0];
        var decimalPart = parts.Length == 2 ? parts[1] : string.Empty;
        if (string.IsNullOrWhiteSpace(intPart) || (!string.IsNullOrEmpty(decimalPart) && !decimalPart.All(char.IsDigit)))
        {
            return false;
        }

        var integerGroups = intPart.Split(',');
        if (integerGroups.Length < 2 || integerGroups[0].Length < 1 || integerGroups[0].Length > 3 || !integerGroups[0].All(char.IsDigit))
        {
            return false;
        }

        return integerGroups.Skip(1).All(group => group.Length == 3 && group.All(char.IsDigit));
    }

    /// <summary>
    /// Kinds of field difference. Area2 is recorded per lot with an empty line id, and the other
    /// kinds are recorded per line.
    /// </summary>
    private enum DifferenceKind
    {
        Area2,
        Bearing,
        Distance2,
        Adjoining2
    }

    /// <summary>
    /// One field difference. CorrectValue holds the survey side and IncorrectValue the boundary
    /// side, both already formatted for display.
    /// </summary>
    private sealed record CertificationDifference(string LotNumber, DifferenceKind Type, string LineId, string CorrectValue, string IncorrectValue);

    /// <summary>
    /// Outcome of one lot-list search. SourcePath is empty when nothing was found, ErrorMessage is
    /// set only for a failed read or parse, and AttemptedPaths lists every candidate path even when
    /// the search stopped early.
    /// </summary>
    private sealed record JsonListLoadResult<T>(List<T> Records, string SourcePath, IReadOnlyList<string> AttemptedPaths, string ErrorMessage, bool LoadedFromNod);

    private sealed record SurveyDataListLoadResult(string FileName, List<CertificationSurveyData> Records, string SourcePath, IReadOnlyList<string> AttemptedPaths, string ErrorMessage, bool LoadedFromNod)
    {
        /// <summary>
        /// A blank ErrorMessage means the load either succeeded or found nothing;
        /// ShortSurveyDataMessage relies on this.
        /// </summary>
        public bool HasReadError => !string.IsNullOrWhiteSpace(ErrorMessage);
    }

    /// <summary>
    /// Shape of one lot record in both lot JSON files. Property names match ignoring case, and
    /// Lines is an empty list when the property is absent.
    /// </summary>
    public sealed class CertificationSurveyData
    {
        public string LotNumber { get; set; }
        public double Area { get; set; }
        public List<SurveyLine> Lines { get; set; } = [];
    }

    /// <summary>
    /// One boundary line. The bearing parts stay strings, so they are compared exactly as written,
    /// while Distance goes through the flexible double converter.
    /// </summary>
    public sealed class SurveyLine
    {
        public string From { get; set; }
        public string To { get; set; }
        public string NS { get; set; }
        public string Degrees { get; set; }
        public string Minutes { get; set; }
        public string EW { get; set; }
        public double Distance { get; set; }
        public string Adjoining { get; set; }
    }

    /// <summary>
    /// Row of the boundary lot file, read only for title numbers. OctNo can hold several numbers
    /// separated by commas, semicolons or line breaks.
    /// </summary>
    public sealed class LotRecord
    {
        public string LotNumber { get; set; }
        public string OctNo { get; set; }
    }

    /// <summary>
    /// Reads doubles from JSON numbers or strings. An unparseable string, a null or boolean token,
    /// or a non-finite result becomes a JsonException, which LoadDataList reports as a read error
    /// naming the key.
    /// </summary>
    private sealed class FlexibleDoubleJsonConverter : JsonConverter<double>
    {
        public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            double value;

            switch (reader.TokenType)
            {
                // Quoted numbers go through TryParseNumber. Text that fails becomes an error
                // message that quotes the raw value.
                case JsonTokenType.String:
                {
                    var raw = reader.GetString() ?? string.Empty;
                    if (!TryParseNumber(raw, out value))
                    {
                        throw new JsonException(UiText.Certification.NumericValuePrefix + raw + UiText.Certification.NumericValueUnparsedSuffix);
                    }

                    break;
                }

                case JsonTokenType.Number:
                    value = reader.GetDouble();
                    break;

                default:
                    throw new JsonException($"{UiText.Certification.UnexpectedTokenPrefix}{reader.TokenType}{UiText.Certification.UnexpectedTokenSuffix}");
            }

            // Rejects a non-finite result from either path.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new JsonException($"{UiText.Certification.NumericValuePrefix}{value}{UiText.Certification.NumericValueNotFiniteSuffix}");
            }

            return value;
        }

        /// <summary>
        /// Used when sidecar values are serialized before being read back; doubles are written as
        /// plain JSON numbers.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
            => writer.WriteNumberValue(value);
    }
}
