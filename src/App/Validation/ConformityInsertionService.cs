/*
 * Turns the drawing's generated resultant-lot polylines into a conformity-certification block. It
 * gathers one claimant per lot from parcel records, lot info, XData or sidecar metadata, removes
 * duplicates and sorts them by lot number. It then lays out three parts around the beacon point: a
 * left-aligned certification paragraph, a letter-spaced "SURVEYOR" label, and a row of signature
 * lines with claimant names. All sizes come from one base text height read from the sidecar. Build
 * only returns the entities. BuildEntities calls Build, then adds the layer and the entities to
 * the drawing with undo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Alignment;
using CadImport;
using ParcelImport;
using Subdivision;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Parcel;
using GalriNor.App.Services;
using GalriNor.App.Services.Drawing;
using GalriNor.App.Services.Survey;

namespace App.Validation;

/// <summary>
/// Inserts conformity-certification MText objects into the active drawing model space.
/// </summary>
public sealed class ConformityInsertionService
{
    /// <summary>
    /// Certification Text block name.
    /// </summary>
    public const string CertificationLabel = "ResultantLot";

    /// <summary>
    /// Certification text layer name.
    /// </summary>
    public const string CertificationTitle = "ConformityCertification";

    /// <summary>
    /// File name of the certification data JSON.
    /// </summary>
    public const string CertificationFileName = "ConformityCertification.json";

    /// <summary>
    /// Metadata key holding the fallback certification text.
    /// </summary>
    public const string CertificationDataTextKey = "ConformityCertificationText";

    /// <summary>
    /// Fixed certification paragraph inserted below the exposed beacon.
    /// </summary>
    public const string CertificationStatement = "It is hereby certified that the subdivision scheme appearing hereon on plan is in accordance to our wishes and desires and that the apportionment therein is with our concurrence and conformity.";

    private const double BaseCertificationParagraphHeight = 1000;
    private const double CertificationLineSpacingFactor = 2;
    /// <summary>
    /// Finds the optional certification JSON file; defaults to the shared locator when none is
    /// injected.
    /// </summary>
    private readonly SupportFileLocator applicationPaths;
    /// <summary>
    /// Reads parcel records attached to polylines; this is the first source tried for claimants and
    /// lot numbers.
    /// </summary>
    private readonly ParcelEntityConverter parcelEntityService;

    /// <summary>
    /// Initializes a new instance of the <see cref="ConformityInsertionService"/> class.
    /// </summary>
    public ConformityInsertionService(
        SupportFileLocator? applicationPaths = null,
        ParcelEntityConverter? parcelEntityService = null)
    {
        this.applicationPaths = applicationPaths ?? SupportFileLocator.Shared;
        this.parcelEntityService = parcelEntityService ?? new ParcelEntityConverter();
    }

    /// <summary>
    /// Builds and marks conformity-certification entities without saving.
    /// </summary>
    public ConformityCertificationInsertionResult BuildEntities(CadDrawing drawing, CadNodSidecarData sidecar, ScPoint beaconPoint)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(sidecar);

        // Build checks the arguments again and returns an empty claimant list when no usable lot
        // exists, so in that case the drawing is left untouched here.
        var build = Build(drawing, sidecar, beaconPoint);
        if (build.Claimants.Count == 0)
        {
            return new ConformityCertificationInsertionResult(false, "No resultant-lot rows with claimant data were found.", 0, 0, Array.Empty<string>());
        }

        // Registers a layer named CertificationTitle, which every entity from Build references,
        // before those entities are added.
        drawing.Layers.Add(new CadLayer(CertificationTitle, DrawingLandXmlState.LayerColor, DrawingLandXmlState.CertificationLineType, -1f));
        // The returned collection's count, not build.Entities.Count, is reported as the inserted
        // entity count.
        var inserted = drawing.AddEntitiesWithUndo(build.Entities, "ResultantLot conformity certification insertion.");

        const bool saved = true;
        return new ConformityCertificationInsertionResult(
            saved,
            $"Inserted conformity certification for {build.Claimants.Count} claimant{(build.Claimants.Count == 1 ? string.Empty : "s")}.",
            build.Claimants.Count,
            inserted.Count,
            build.Warnings);
    }

    /// <summary>
    /// Builds conformity-certification CAD entities without naming a drawing layout.
    /// </summary>
    public ConformityCertificationEntityBuildResult Build(CadDrawing drawing, CadNodSidecarData sidecar, ScPoint beaconPoint)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(sidecar);

        // Two separate sidecar collections are read: this one supplies PaperWidth and DrawingScale
        // for sizing, while the CertificationTitle one supplies claimant and paragraph fallbacks.
        var drawingState = SidecarStore.CollectStringValues(sidecar, CertificationDataTextKey);
        var metadata = SidecarStore.CollectStringValues(sidecar, CertificationTitle);
        var claimants = ReadClaimants(drawing, metadata);
        var warnings = new List<string>();
        if (claimants.Count == 0)
        {
            return new ConformityCertificationEntityBuildResult(Array.Empty<ScEntity>(), Array.Empty<ConformityClaimantBlock>(), Array.Empty<string>());
        }

        // With no PaperWidth or DrawingScale, the base height is 1000 × 2 / 1000 = 2, giving
        // paragraph lines of 1.9, a signatory height of 2.3 and a line gap of 1.9.
        var baseHeight = GetBaseTextHeight(drawingState);
        var paragraphLineHeight = baseHeight * 0.95;
        var signatoryTextHeight = baseHeight * 1.15;
        var lineGap = baseHeight * 0.95;
        var paragraphText = FormatTextForLineBreaks(ResolveCertificationParagraph(metadata, warnings));
        // The paragraph width is sized from the claimant names, so the paragraph spans roughly the
        // signature row beneath it.
        var firstCellWidth = GetMaxClaimantTextWidth(claimants, baseHeight);
        // Centres the paragraph on the beacon and puts its top-left corner below the label; with
        // base height 2 the top sits 2.3 × 1.9 = 4.37 below the beacon.
        var firstPoint = new ScPoint(beaconPoint.PreciseX - (firstCellWidth * 0.5), beaconPoint.PreciseY - (signatoryTextHeight * 1.9), 0d);
        var entities = new List<ScEntity>();
        var paragraphText2 = new ScMText(firstPoint, paragraphText, Clamp(paragraphLineHeight), Clamp(firstCellWidth), CertificationTitle, DrawingLandXmlState.LayerColor, DrawingLandXmlState.CertificationLineType, -1f, drawing.TextStyles.CurrentStyle);
        // TopLeft attachment makes firstPoint the paragraph's top edge, which the lineY
        // calculation below depends on.
        paragraphText2.SetAttachmentPoint(TextAttachmentPoint.TopLeft);
        ApplyJustification(paragraphText2, TextHorizontalJustification.Left);
        entities.Add(paragraphText2);
        var signatoryLabel = new ScDText(
            beaconPoint,
            UpperCaseWithSpacing("Surveyor"),
            Clamp(signatoryTextHeight),
            CertificationTitle,
            DrawingLandXmlState.LayerColor,
            DrawingLandXmlState.CertificationLineType,
            -1f,
            drawing.TextStyles.CurrentStyle);
        signatoryLabel.SetJustification(TextHorizontalJustification.Center, TextVerticalJustification.Middle);
        signatoryLabel.SetRotationDegrees(0f);
        entities.Add(signatoryLabel);

        // The paragraph is treated as at least one line tall, so an empty or unmeasured MText
        // still pushes the signature row down.
        var firstCellMinimumBottom = Math.Max(GetContentBottom(paragraphText2, paragraphText, firstCellWidth, paragraphLineHeight), paragraphLineHeight);
        // With base height 2 and a paragraph height of 9.12, the signature lines sit 9.12 + 3.6
        // below the paragraph top, and the names sit a further 1.9 below.
        var lineY = firstPoint.PreciseY - firstCellMinimumBottom - (baseHeight * 1.8);
        var claimantTextY = lineY - lineGap;
        AddClaimantBlocks(entities, drawing, claimants, beaconPoint.PreciseX, lineY, claimantTextY, baseHeight);
        // Duplicate warnings are dropped without regard to case, so a repeated file-read failure
        // is reported only once.
        return new ConformityCertificationEntityBuildResult(entities, claimants, warnings.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>
    /// Keeps the first polyline seen for each claimant, comparing names after trimming and ignoring
    /// case. Placeholder or blank names are skipped. Sorting by lot number, then lot text, then the
    /// lot's X and Y centre, then name keeps the order stable when lot numbers tie or are missing.
    /// </summary>
    private List<ConformityClaimantBlock> ReadClaimants(CadDrawing drawing, IReadOnlyDictionary<string, string> metadata)
    {
        var blocks = new List<ConformityClaimantBlock>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var polyline in drawing.Entities.OfType<ScPolyline>().Where(x => x.LayerName.Equals(ResultantLotGeometryService.GeneratedLotLayer, StringComparison.OrdinalIgnoreCase)))
        {
            var claimant = ResolveClaimant(polyline, metadata).Trim();
            if (string.IsNullOrWhiteSpace(claimant) || claimant == DrawingLandXmlState.HookDataMissing)
            {
                continue;
            }

            if (!seen.Add(claimant))
            {
                continue;
            }

            var lotNumber = ResolveLotNumber(polyline);
            blocks.Add(new ConformityClaimantBlock(claimant, GetCenter(polyline), lotNumber));
        }

        return blocks
            .OrderBy(x => ParseFirstNumber(x.LotNumber))
            .ThenBy(x => x.LotNumber ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Center.PreciseX)
            .ThenBy(x => x.Center.PreciseY)
            .ThenBy(x => x.Claimant, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Tries sources in a fixed order and stops at the first usable one: parcel record, then lot
    /// info, then XData, then three sidecar metadata keys. The placeholder
    /// DrawingLandXmlState.HookDataMissing is returned last, and ReadClaimants drops it. A metadata
    /// fallback gives the same name to every lot, so after deduplication only the first such lot
    /// stays.
    /// </summary>
    private string ResolveClaimant(ScEntity entity, IReadOnlyDictionary<string, string> metadata)
    {
        if (parcelEntityService.TryGetRecord(entity, out var parcel)
            && !string.IsNullOrWhiteSpace(parcel.Claimant)
            && !parcel.Claimant.Equals(DrawingLandXmlState.FeatureAttributeMissing, StringComparison.OrdinalIgnoreCase))
        {
            return parcel.Claimant.Trim();
        }

        if (LotInfoBuilder.TryReadLotInfo(entity, out var lotRecord)
            && !string.IsNullOrWhiteSpace(lotRecord.Claimant)
            && !lotRecord.Claimant.Equals(DrawingLandXmlState.FeatureAttributeMissing, StringComparison.OrdinalIgnoreCase))
        {
            return lotRecord.Claimant.Trim();
        }

        // The first XData string is always skipped, even if it would pass IsCandidateValue;
        // ResolveLotNumber reads that position instead.
        var xdataClaimant = ReadStringXData(entity)
            .Skip(1)
            .FirstOrDefault(IsCandidateValue)
                ?? string.Empty;
        return FirstNonBlank(xdataClaimant, GetStatic(metadata, DrawingLandXmlState.ClaimantMetadataKey), GetStatic(metadata, DrawingLandXmlState.ClaimantKey), GetStatic(metadata, DrawingLandXmlState.Kx), DrawingLandXmlState.HookDataMissing);
    }

    /// <summary>
    /// Uses the same source order as ResolveClaimant, but for XData it takes the first candidate
    /// string without skipping. It returns an empty string when nothing matches, and
    /// ParseFirstNumber then sorts that lot last.
    /// </summary>
    private string ResolveLotNumber(ScEntity entity)
    {
        if (parcelEntityService.TryGetRecord(entity, out var parcel) && !string.IsNullOrWhiteSpace(parcel.LotNumber))
        {
            return parcel.LotNumber.Trim();
        }

        if (LotInfoBuilder.TryReadLotInfo(entity, out var lotRecord) && !string.IsNullOrWhiteSpace(lotRecord.LotNumber))
        {
            return lotRecord.LotNumber.Trim();
        }

        return ReadStringXData(entity).FirstOrDefault(IsCandidateValue) ?? string.Empty;
    }

    /// <summary>
    /// Rejects an exact LotClaim match (ignoring case), values starting with Generated
    /// (case-sensitive), and values starting with CurveValue (ignoring case).
    /// </summary>
    private static bool IsCandidateValue(string value)
        => !value.Equals(DrawingLandXmlState.LotClaim, StringComparison.OrdinalIgnoreCase)
            && !value.StartsWith(DrawingLandXmlState.Generated, StringComparison.Ordinal)
            && !value.StartsWith(DrawingLandXmlState.CurveValue, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Falls back in order: the JSON file's ConformityCertificationText property, then the sidecar
    /// metadata text, then CertificationStatement. A missing file, a non-object root or blank text
    /// falls through silently. Only an exception adds a warning.
    /// </summary>
    private string ResolveCertificationParagraph(IReadOnlyDictionary<string, string> metadata, List<string> warnings)
    {
        try
        {
            var path = applicationPaths.ResolveWithFallback(CertificationFileName, false);
            if (File.Exists(path))
            {
                using var stream = File.OpenRead(path);
                using var document = JsonDocument.Parse(stream);
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("ConformityCertificationText", out var textElement))
                {
                    var text = textElement.GetString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return text;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            warnings.Add("Failed to read certificationdata.json from the Data Shortcuts folder: " + ex.Message);
        }

        var metadataText = GetStatic(metadata, CertificationDataTextKey);
        if (!string.IsNullOrWhiteSpace(metadataText))
        {
            return metadataText;
        }

        return CertificationStatement;
    }

    /// <summary>
    /// Lays the signature lines out left to right, in claimant order, centred as a group on the
    /// beacon X. Example with base height 2 and two 10-character names: each line is 18.4 wide and
    /// the spacing is 6, so the total is 42.8. The lines are centred at beacon X − 12.2 and beacon
    /// X + 12.2.
    /// </summary>
    private static void AddClaimantBlocks(List<ScEntity> entities, CadDrawing drawing, IReadOnlyList<ConformityClaimantBlock> claimants, double centerX, double lineY, double claimantTextY, double baseHeight)
    {
        var spacing = baseHeight * 3;
        var lineWidths = claimants.Select(claimant => EstimateClaimantLineWidth(claimant.Claimant, baseHeight)).ToList();
        // Gaps are counted only between lines, and Math.Max keeps an empty list from giving a
        // negative total.
        var totalLineWidth = lineWidths.Sum() + (spacing * Math.Max(claimants.Count - 1, 0));
        var currentX = centerX - (totalLineWidth * 0.5);
        for (var index = 0; index < claimants.Count; index++)
        {
            var claimant = claimants[index];
            var lineWidth = lineWidths[index];
            var lineCenterX = currentX + (lineWidth * 0.5);
            var halfLineLength = lineWidth * 0.5;
            entities.Add(new ScLine(new ScPoint(lineCenterX - halfLineLength, lineY, 0d), new ScPoint(lineCenterX + halfLineLength, lineY, 0d), CertificationTitle, DrawingLandXmlState.CertificationColor, DrawingLandXmlState.CertificationLineType, -1f));
            // Each name is drawn upper-cased and centred on its own line's midpoint, so its width
            // never shifts the line.
            var text = new ScDText(new ScPoint(lineCenterX, claimantTextY, 0d), claimant.Claimant.ToUpperInvariant(), Clamp(baseHeight), CertificationTitle, DrawingLandXmlState.CertificationColor, DrawingLandXmlState.CertificationLineType, -1f, drawing.TextStyles.CurrentStyle);
            text.SetJustification(TextHorizontalJustification.Center, TextVerticalJustification.Middle);
            text.SetRotationDegrees(0f);
            entities.Add(text);
            currentX += lineWidth + spacing;
        }
    }

    /// <summary>
    /// Returns the centre of the bounding box, not the area centroid; a polyline without vertices
    /// yields the origin. The result is used only as a sort tie-breaker.
    /// </summary>
    private static ScPoint GetCenter(ScPolyline polyline)
    {
        if (polyline.Vertices.Count == 0)
        {
            return new ScPoint(0d, 0d, 0d);
        }

        var minX = polyline.Vertices.Min(x => x.PreciseX);
        var maxX = polyline.Vertices.Max(x => x.PreciseX);
        var minY = polyline.Vertices.Min(x => x.PreciseY);
        var maxY = polyline.Vertices.Max(x => x.PreciseY);
        return new ScPoint((minX + maxX) * 0.5, (minY + maxY) * 0.5, 0d);
    }

    /// <summary>
    /// Joins every digit in the string, not just the first run: "12A" gives 12 and "3-4" gives 34.
    /// Blank input, or input with no digits, gives double.MaxValue, which sorts last.
    /// </summary>
    private static double ParseFirstNumber(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return double.MaxValue;
        }

        var digits = new string(value.Where(char.IsDigit).ToArray());
        return double.TryParse(digits, NumberStyles.Any, CultureInfo.InvariantCulture, out var result) ? result : double.MaxValue;
    }

    /// <summary>
    /// One claimant gets the name width plus 16 base heights. Several get n widest names plus 5
    /// base heights per gap. Either way the result is at least 52 base heights: with base 2 and
    /// three 10-character names, 3 × 14.4 + 2 × 10 = 63.2, raised to 104.
    /// </summary>
    private static double GetMaxClaimantTextWidth(IReadOnlyList<ConformityClaimantBlock> claimants, double baseHeight)
    {
        var maxTextWidth = claimants.Count == 0 ? 0 : claimants.Max(claimant => EstimateTextWidth(claimant.Claimant, baseHeight));
        var totalWidth = claimants.Count <= 1
            ? maxTextWidth + (baseHeight * 16)
            : (claimants.Count * maxTextWidth) + ((claimants.Count - 1) * baseHeight * 5);
        return Math.Max(baseHeight * 52, totalWidth);
    }

    /// <summary>
    /// A line is at least 9 base heights wide, or the estimated name width plus one base height of
    /// margin on each side: 10 characters at base 2 give max(18, 14.4 + 4) = 18.4.
    /// </summary>
    private static double EstimateClaimantLineWidth(string text, double baseHeight)
    {
        return Math.Max(baseHeight * 9, EstimateTextWidth(text, baseHeight) + (baseHeight * 2));
    }

    /// <summary>
    /// Estimates width as 0.72 base heights per trimmed character, with a floor of 4 base heights
    /// for short or blank names.
    /// </summary>
    private static double EstimateTextWidth(string text, double baseHeight)
    {
        var normalized = string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim();
        return Math.Max(baseHeight * 4, normalized.Length * baseHeight * 0.72);
    }

    /// <summary>
    /// Uses the measured MText bounds when they are positive. Otherwise it estimates rows from the
    /// explicit '\n' breaks and from wrapping. Example: width 104 and spacing 1.9 allow about 88.3
    /// characters per row, so 220 characters make 3 rows and 3 × 1.9 × 1.6 = 9.12.
    /// </summary>
    private static double GetContentBottom(ScMText entity, string text, double width, double lineSpacing)
    {
        double mTextHeight = entity.GetBounds().Height;
        if (mTextHeight > 0)
        {
            return mTextHeight;
        }

        // Reverses the marker substitution done by FormatTextForLineBreaks, so the estimate counts
        // the same text as ApplyJustification.
        var normalized = text
            .Replace(DrawingLandXmlState.DiameterSymbol, DrawingLandXmlState.OfficialBeacon, StringComparison.OrdinalIgnoreCase)
            .Replace(DrawingLandXmlState.Generated, string.Empty, StringComparison.Ordinal)
            .Replace(DrawingLandXmlState.FormattingMarker, string.Empty, StringComparison.Ordinal);
        var explicitBreaks = normalized.Count(x => x == '\n');
        var approximateCharacters = Math.Max(18d, width / Math.Max(lineSpacing * 0.62, 0.01));
        var wrappedRows = Math.Ceiling(Math.Max(normalized.Length, 1) / approximateCharacters);
        var rows = Math.Max(explicitBreaks + 1, wrappedRows);
        return rows * lineSpacing * 1.6;
    }

    /// <summary>
    /// Blank text becomes CertificationStatement, and three break markers are all replaced with
    /// DrawingLandXmlState.DiameterSymbol.
    /// </summary>
    private static string FormatTextForLineBreaks(string text)
    {
        return (string.IsNullOrWhiteSpace(text) ? CertificationStatement : text.Trim())
            .Replace(DrawingLandXmlState.LiteralLineBreak, DrawingLandXmlState.DiameterSymbol, StringComparison.Ordinal)
            .Replace(DrawingLandXmlState.OfficialBeacon, DrawingLandXmlState.DiameterSymbol, StringComparison.Ordinal)
            .Replace(DrawingLandXmlState.FormattedLineBreak, DrawingLandXmlState.DiameterSymbol, StringComparison.Ordinal);
    }

    private static string UpperCaseWithSpacing(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        // Puts a single space between letters: "Surveyor" becomes "S U R V E Y O R".
        return string.Join<char>(" ", value.Trim().ToUpper(CultureInfo.InvariantCulture).ToCharArray());
    }

    /// <summary>
    /// The base height is paper width × scale / 1000, floored at 0.001 so that zero, negative or
    /// unparsable-to-zero inputs cannot give a zero height.
    /// </summary>
    private static double GetBaseTextHeight(IReadOnlyDictionary<string, string> metadata)
    {
        var paperWidth = ParseDouble(GetStatic(metadata, "PaperWidth"), 1000d);
        var drawingScale = ParseDouble(GetStatic(metadata, "DrawingScale"), 2d);
        return Math.Max(paperWidth * drawingScale / 1000d, 0.001);
    }

    /// <summary>
    /// Gives each '\n'-separated paragraph the same alignment and a 1.5 line-spacing factor; text
    /// without breaks still gets one paragraph format.
    /// </summary>
    private static void ApplyJustification(ScMText entity, TextHorizontalJustification justification)
    {
        var text = entity.TextString.Replace(DrawingLandXmlState.DiameterSymbol, DrawingLandXmlState.OfficialBeacon, StringComparison.OrdinalIgnoreCase)
            .Replace(DrawingLandXmlState.FormattedLineBreak, string.Empty);
        var paragraphCount = Math.Max(1, text.Split('\n').Length);
        for (var index = 0; index < paragraphCount; index++)
        {
            entity.SetParagraphFormat(index, new CadMTextParagraphFormat
            {
                Alignment = justification,
                LineSpacingFactor = 1.5f
            });
        }
    }

    private static List<string> ReadStringXData(ScEntity entity)
        => entity.XData.Items.Where(x => x.Code == 1000 && !string.IsNullOrWhiteSpace(x.StringValue)).Select(x => x.StringValue.Trim()).ToList();

    /// <summary>
    /// Returns the first value that is not blank, trimmed, or an empty string when all are blank.
    /// </summary>
    private static string FirstNonBlank(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        return string.Empty;
    }

    private static string GetStatic(IReadOnlyDictionary<string, string> metadata, string key)
        => metadata.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;

    /// <summary>
    /// Values that cannot be parsed return the default, so a bad sidecar entry behaves like a
    /// missing one.
    /// </summary>
    private static double ParseDouble(string value, double defaultValue)
        => double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : defaultValue;

    /// <summary>
    /// Keeps text heights and widths within 0.001 to 1,000,000 before converting them to float,
    /// since every entity constructor here takes float sizes.
    /// </summary>
    private static float Clamp(double value) => (float)Math.Clamp(value, 0.001d, 1000000d);
}

/// <summary>
/// Claimant/label block used by the conformity certification service.
/// </summary>
public sealed record ConformityClaimantBlock(string Claimant, ScPoint Center, string LotNumber);
