/*
 * Turns a title-block template into filled attribute references. ReadAttributeDefinitions parses
 * an ASCII DXF file into code/value groups and pulls attribute definitions out of a matching
 * block. BuildTitleBlockAttributes then pairs each definition with a value. Values come from one
 * case-insensitive metadata dictionary that BuildMetadata assembles from sidecar data, custom
 * attribute rows and workflow-node overrides, plus plot settings, the drawing's entities and the
 * current date. ResolveValue maps each normalized tag to a list of keys or to a formatter, and
 * NormaliseScAttributeText then applies coded-value mapping or upper-casing. Most tags that
 * resolve to blank are collected as missing labels rather than failing the build.
 */
using System.Globalization;
using System.Text.Json;
using System.IO;
using System.Text.RegularExpressions;
using Alignment;
using CadImport;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;

namespace TiePoints;

/// <summary>
/// Fills title-block attributes from the drawing's survey metadata.
/// </summary>
public sealed class TitleBlockBuilder
{
    /// <summary>
    /// Character limit per line for the two-line wrapped fields. Text of 45 characters or fewer,
    /// after whitespace is collapsed, stays on one line.
    /// </summary>
    private const int FullVersionNormalTitleBlockLineWidth = 45;

    /// <summary>
    /// Workflow-node names for which ApplyWorkflowNodeProjectConsultantMetadata copies survey-firm
    /// keys from that node over the merged metadata. They are matched case-insensitively after
    /// trimming. This list overlaps with, but is not the same as, the names
    /// IsCompanySurveyorPolishing checks.
    /// </summary>
    private static readonly string[] PreferredWorkflowNodeProjectConsultantKeys =
        {
            StringTable.axR(),
            StringTable.ChU(),
            StringTable.Cvu(),
            StringTable.ayc()
        };
    /// <summary>
    /// Keys copied from the workflow node's survey values when the node is in the list above. Only
    /// non-blank values are copied; they are trimmed and overwrite whatever the metadata held.
    /// </summary>
    private static readonly string[] PreferredWorkflowNodeSurveyFirmKeys =
        {
            StringTable.jC(),
            StringTable.ChX(),
            StringTable.bTb(),
            StringTable.bTC(),
            StringTable.vv()
        };

    /// <summary>
    /// Every match is stripped from a value before NormalizeNumericText tries to read it as a
    /// number. The regex is built once and shared, and matches case-insensitively and
    /// culture-invariantly.
    /// </summary>
    private static readonly Regex EmbeddedDecimalStringPattern = new(StringTable.Czt(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// A block counts as having the full-version limit when any plain text entity in its definition
    /// matches this pattern; see HasFullVersionNormalTitleBlockLimit.
    /// </summary>
    private static readonly Regex ProjectReferencePattern = new(StringTable.CzU(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Tags whose heights feed ApproximateInitialTitleAttributeHeight. Entries are compared with
    /// ordinal equality against Normalize output, so they only match if stored as upper-case
    /// letters and digits.
    /// </summary>
    private static readonly string[] LegacyInitialTitlePlotSettingsTags =
        {
            StringTable.CzD(), StringTable.CzE(), StringTable.bXt(), StringTable.bvj(), StringTable.CzH(),
            StringTable.CzI(), StringTable.CyU(), StringTable.bVl(), StringTable.CZt()
        };

    /// <summary>
    /// Normalized tags whose final text NormaliseScAttributeText upper-cases with the invariant
    /// culture. Coded tags are the exception: they go through MapCodedValue instead.
    /// </summary>
    private static readonly string[] UppercaseTags =
        {
            StringTable.Cyt(), StringTable.CyU(), StringTable.Cyu(), StringTable.bXO(), StringTable.CyV(),
            StringTable.bXp(), StringTable.Cyv(), StringTable.CyW(), StringTable.bXo(), StringTable.Cyw(),
            StringTable.CyX(), StringTable.Cyx(), StringTable.CyY(), StringTable.CzD(), StringTable.CzE(),
            StringTable.bXy(), StringTable.CZL(), StringTable.Cyr(), StringTable.auk(), StringTable.auX(),
            StringTable.Cyz(), StringTable.CZA(), StringTable.bXt(), StringTable.bXV(), StringTable.bXu(),
            StringTable.CZa(), StringTable.CZC(), StringTable.bXw(), StringTable.bvj(), StringTable.bXr(),
            StringTable.CZG(), StringTable.CZH(), StringTable.bXS(), StringTable.bXs(), StringTable.CZI(),
            StringTable.CzH(), StringTable.CzI(), StringTable.bXX(), StringTable.CZd(), StringTable.CZE(),
            StringTable.CjQ(), StringTable.CZK(), StringTable.bXY(), StringTable.CZD(), StringTable.CZt()
        };

    /// <summary>
    /// Normalized tags handled by ResolveValue's own rules. For these, the raw tag is never looked
    /// up directly in the metadata. Any other tag not already settled as an owner or claimant first
    /// tries a direct lookup by its raw, un-normalized text, which lets custom attribute rows keyed
    /// by the block tag fill it.
    /// </summary>
    private static readonly string[] KnownTags =
        {
            StringTable.Cyt(), StringTable.CyU(), StringTable.bXn(), StringTable.Cyu(), StringTable.bXO(),
            StringTable.CyV(), StringTable.bXp(), StringTable.Cyv(), StringTable.CyW(), StringTable.bsP(),
            StringTable.bLe(), StringTable.bXo(), StringTable.Cyw(), StringTable.CyX(), StringTable.Cyx(),
            StringTable.CyY(), StringTable.Cyy(), StringTable.CyZ(), StringTable.auX(), StringTable.Cyz(),
            StringTable.CZA(), StringTable.bVl(), StringTable.bXt(), StringTable.bXV(), StringTable.bXu(),
            StringTable.CZa(), StringTable.CZB(), StringTable.bXw(), StringTable.CZb(), StringTable.CZC(),
            StringTable.CZc(), StringTable.CZd(), StringTable.CZE(), StringTable.avC(), StringTable.CjQ(),
            StringTable.CyS(), StringTable.bXr(), StringTable.bXS(), StringTable.CZe(), StringTable.CZF(),
            StringTable.bXs(), StringTable.CZf(), StringTable.CZG(), StringTable.CZg(), StringTable.bLF(),
            StringTable.CZH(), StringTable.CZh(), StringTable.CZI(), StringTable.CZi(), StringTable.CZJ(),
            StringTable.CZj(), StringTable.bXY(), StringTable.CZK(), StringTable.CZk(), StringTable.bXy(),
            StringTable.CZL(), StringTable.CZl(), StringTable.auk(), StringTable.CZM(), StringTable.CZm(),
            StringTable.CZN(), StringTable.CZo(), StringTable.CZP(), StringTable.CZp(), StringTable.CZQ(),
            StringTable.CZq(), StringTable.CZR(), StringTable.CZr(), StringTable.CZS(), StringTable.CZs(),
            StringTable.CZT(), StringTable.CZt(), StringTable.CZU(), StringTable.CZD(), StringTable.bXX(),
            StringTable.CZn(), StringTable.CZO()
        };

    /// <summary>
    /// One DXF group: the integer group code, the raw untrimmed value line, and the position
    /// recorded by ParseAsciiDxfGroups.
    /// </summary>
    private readonly record struct GroupCodeEntry(int Code, string Value, int LineNumber);

    /// <summary>
    /// Resolved owner and claimant names. Each secondary field is blank when it repeats its primary
    /// (see IsSame).
    /// </summary>
    private sealed record OwnerClaimantPair(string Owner1, string Owner2, string Claimant1, string Claimant2);

    /// <summary>
    /// Passed through to SignatoryStore.WriteSidecarValues each time metadata is built; may be
    /// null.
    /// </summary>
    private readonly string? _extractionPath;

    private readonly SupportFileLocator _appPaths;

    /// <summary>
    /// Both arguments are optional. Without a locator, the shared SupportFileLocator is used to
    /// find the consultant branding files.
    /// </summary>
    public TitleBlockBuilder(string? extractionPath = null, SupportFileLocator? appPaths = null)
    {
        _extractionPath = extractionPath;
        _appPaths = appPaths ?? SupportFileLocator.Shared;
    }

    /// <summary>
    /// Produces one attribute reference per attribute definition, in definition order. Every
    /// display property is copied from the definition except the value, the height of one tag, and
    /// the justification and width of another. The metadata and owner/claimant pair are built once
    /// up front and shared by every tag. Tags that resolve to nothing appear in the missing list in
    /// their original un-normalized spelling, deduplicated case-insensitively with the first
    /// spelling kept.
    /// </summary>
    public TitleBlockAttributeBuildResult BuildTitleBlockAttributes(
        ScBlockDefinition definition,
        CadNodSidecarData? cadNod,
        SurveyPlottingSettings plotting,
        CadDrawing? engine = null,
        DateTime? today = null,
        string? preferredWorkflowNodeName = null)
    {
        // Owner and claimant values are derived once from the merged metadata, so every tag sees
        // the same de-duplicated pair.
        Dictionary<string, string> metadata = BuildMetadata(cadNod, preferredWorkflowNodeName);
        OwnerClaimantPair ownerClaimant = BuildOwnerClaimantValues(metadata);

        // A caller-supplied date makes the year tag deterministic. Otherwise the local clock is
        // read once, so every tag sees the same moment.
        DateTime effectiveToday = today ?? DateTime.Now;
        List<ScBlockAttributeReference> attributes = new List<ScBlockAttributeReference>();
        List<string> missingLabels = new List<string>();
        // Both values depend only on the block definition, so they are computed once before the
        // loop rather than per attribute.
        bool hasFullVersionNormalTitleBlockLimit = HasFullVersionNormalTitleBlockLimit(definition.Entities);
        float initialTitleAttributeHeight = ApproximateInitialTitleAttributeHeight(definition.AttributeDefinitions);

        foreach (ScBlockAttributeDefinition attribute in definition.AttributeDefinitions)
        {
            // The prompt is passed too, because ResolveTagName tells a couple of generic tags
            // apart by their prompt text.
            string value = ResolveValue(
                attribute.Tag,
                attribute.Prompt,
                metadata,
                ownerClaimant,
                plotting,
                engine,
                effectiveToday,
                missingLabels,
                preferredWorkflowNodeName,
                hasFullVersionNormalTitleBlockLimit);
            ScPoint position = attribute.Position;
            // This tag takes the largest height among itself and the legacy plot-settings tags, so
            // it never renders smaller than any of them.
            float height = Normalize(attribute.Tag) == StringTable.Cyr()
                ? initialTitleAttributeHeight
                : attribute.Height;
            TextHorizontalJustification horizontalJustification = attribute.HorizontalJustification;
            TextVerticalJustification verticalJustification = attribute.VerticalJustification;
            TextAttachmentPoint attachmentPoint = attribute.AttachmentPoint;
            double? width = attribute.TextWidth;
            // A non-blank value for this tag is the branding text from
            // ResolveBrandedConsultantText, so it is re-anchored top-left. An explicit text width
            // is kept; otherwise one is derived as 31 times the text height, e.g. height 2.5 gives
            // width 77.5. A blank value leaves the definition's layout untouched.
            if (Normalize(attribute.Tag) == StringTable.CyS() && !string.IsNullOrWhiteSpace(value))
            {
                horizontalJustification = TextHorizontalJustification.Left;
                verticalJustification = TextVerticalJustification.Top;
                attachmentPoint = TextAttachmentPoint.TopLeft;
                width ??= attribute.Height * 31d;
            }

            attributes.Add(
                new ScBlockAttributeReference(
                    attribute.Tag,
                    value,
                    position,
                    height,
                    attribute.RotationDegrees,
                    attribute.LayerName,
                    attribute.ColorName,
                    attribute.LineTypeName,
                    attribute.LineWeight,
                    attribute.StyleName,
                    attribute.IsVisible,
                    horizontalJustification,
                    verticalJustification,
                    attachmentPoint,
                    attribute.IsUpsideDown,
                    attribute.IsBackwards,
                    attribute.WidthFactor,
                    width,
                    attribute.FontName,
                    attribute.FontStyle));
        }

        return new TitleBlockAttributeBuildResult(
            attributes,
            missingLabels.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>
    /// Reads a title-block drawing saved as ASCII DXF and returns the attribute definitions found
    /// inside matching blocks, in file order. The file is read whole, and ParseAsciiDxfGroups drops
    /// group pairs whose code line is not an integer. A block is entered at a code-0 group followed
    /// directly by a code-2 group with the expected names. Within it, each code-0 entity of the
    /// attribute type is read up to the next code-0 group.
    /// </summary>
    public IReadOnlyList<ScBlockAttributeDefinition> ReadAttributeDefinitions(string titleBlockPath)
    {
        // Group values keep their raw spacing; the matching and reading helpers trim them.
        List<GroupCodeEntry> groups = ParseAsciiDxfGroups(File.ReadAllLines(titleBlockPath));
        List<ScBlockAttributeDefinition> definitions = new List<ScBlockAttributeDefinition>();

        // Stops one short of the end so the lookahead at index + 1 stays in range.
        for (int index = 0; index < groups.Count - 1; index++)
        {
            if (!MatchesCodeValue(groups[index], 0, StringTable.CachedString12868())
                || !MatchesCodeValue(groups[index + 1], 2, StringTable.Cys()))
            {
                continue;
            }

            // If the end marker is absent, the block runs to the last group.
            int blockEnd = FindBlockEnd(groups, index + 2);
            int entityIndex = index + 2;
            while (entityIndex < blockEnd)
            {
                if (!MatchesCodeValue(groups[entityIndex], 0, StringTable.CyT()))
                {
                    entityIndex++;
                    continue;
                }

                int attributeEnd = FindEntityEnd(groups, entityIndex + 1);
                ScBlockAttributeDefinition? attribute = CreateAttributeDefinition(groups, entityIndex + 1, attributeEnd);
                if (attribute != null)
                {
                    definitions.Add(attribute);
                }

                // Resume at the next code-0 group, which may itself be another attribute entity,
                // so no groups are skipped or read twice.
                entityIndex = attributeEnd;
            }

            // Jump to the end marker; the loop's increment then steps past it, so scanning resumes
            // after this block.
            index = blockEnd;
        }

        return definitions;
    }

    /// <summary>
    /// Resolves one attribute's text in three stages. Owner/claimant tags come first. Tags outside
    /// KnownTags then get a direct metadata lookup by the raw tag. Last comes a per-tag rule chain
    /// that mostly picks the first non-blank of several metadata keys in priority order, with
    /// unknown tags falling back to a lookup by the normalized tag. Any blank result adds the raw
    /// tag to missingLabels, except for the secondary owner and claimant tags, where a blank is
    /// expected when there is only one party.
    /// </summary>
    private string ResolveValue(
        string tag,
        string prompt,
        IReadOnlyDictionary<string, string> metadata,
        OwnerClaimantPair ownerClaimant,
        SurveyPlottingSettings plotting,
        CadDrawing? engine,
        DateTime today,
        List<string> missingLabels,
        string? preferredWorkflowNodeName,
        bool hasFullVersionNormalTitleBlockLimit)
    {
        // Every comparison below uses this normalized form, not the raw tag.
        string normalizedTag = ResolveTagName(tag, prompt);

        // Owner and claimant tags are settled here, before any metadata lookup, so the
        // de-duplicated pair from BuildOwnerClaimantValues wins over a same-named metadata entry.
        if (TryResolveOwnerClaimantValue(normalizedTag, ownerClaimant, out string ownerClaimantValue, out bool isSecondaryValue))
        {
            if (string.IsNullOrWhiteSpace(ownerClaimantValue))
            {
                if (!isSecondaryValue)
                {
                    missingLabels.Add(tag);
                }

                return string.Empty;
            }

            return NormaliseScAttributeText(normalizedTag, ownerClaimantValue);
        }

        // GetValue uses the raw tag. The dictionary is case-insensitive, so casing differences
        // still match, but underscores and numeric suffixes do not.
        string directValue = KnownTags.Contains(normalizedTag) ? string.Empty : GetValue(metadata, tag);
        if (!string.IsNullOrWhiteSpace(directValue))
        {
            return NormaliseScAttributeText(normalizedTag, directValue);
        }

        string value;
        // Each branch below either lists metadata keys in priority order for FirstNonEmpty or
        // calls a formatter. The checks run top to bottom and stop at the first hit, so a tag
        // matches at most one branch.
        if (normalizedTag == StringTable.Cyt())
        {
            value = FirstNonEmpty(metadata, StringTable.bpG(), StringTable.BrW(), StringTable.BEH(), StringTable.MP());
        }
        else if (normalizedTag == StringTable.auX())
        {
            value = FirstNonEmpty(metadata, StringTable.cp(), StringTable.CvF(), StringTable.BrV(), StringTable.CvU());
        }
        else if (normalizedTag == StringTable.bXw())
        {
            value = FirstNonEmpty(metadata, StringTable.BXM());
        }
        else if (normalizedTag == StringTable.bVl())
        {
            value = ResolveConsultantName(metadata, preferredWorkflowNodeName);
        }
        else if (normalizedTag == StringTable.CyU())
        {
            value = ResolveSurveyorName(metadata, preferredWorkflowNodeName);
        }
        else if (normalizedTag == StringTable.bXt() || normalizedTag == StringTable.CZD())
        {
            // Uses the already de-duplicated primary owner rather than re-reading the metadata.
            value = ownerClaimant.Owner1;
        }
        else if (normalizedTag == StringTable.bXX())
        {
            value = FirstNonEmpty(metadata, StringTable.bxB());
        }
        else if (normalizedTag == StringTable.CZd() || normalizedTag == StringTable.bXr())
        {
            value = FirstNonEmpty(metadata, StringTable.WA(), StringTable.vz(), StringTable.CZu());
        }
        else if (normalizedTag == StringTable.Cyu() || normalizedTag == StringTable.bXY())
        {
            value = FirstNonEmpty(metadata, StringTable.WB(), StringTable.buH(), StringTable.CVq(), StringTable.aPx());
        }
        else if (normalizedTag == StringTable.CZE() || normalizedTag == StringTable.bXS())
        {
            value = FirstNonEmpty(metadata, StringTable.WC(), StringTable.Wb());
        }
        else if (normalizedTag == StringTable.bXy())
        {
            value = FirstNonEmpty(metadata, StringTable.WD(), StringTable.Wc());
        }
        else if (normalizedTag == StringTable.avC())
        {
            // The number is cleaned and reformatted. The suffix is added only for the
            // company-surveyor workflow nodes, and only when the block has no project-reference
            // text.
            value = NormalizeNumericText(
                FirstNonEmpty(metadata, StringTable.vw(), StringTable.hT(), StringTable.ChY()),
                IsCompanySurveyorPolishing(preferredWorkflowNodeName) && !hasFullVersionNormalTitleBlockLimit);
        }
        else if (normalizedTag == StringTable.CjQ() || normalizedTag == StringTable.CZn())
        {
            value = FirstNonEmpty(metadata, StringTable.BXL(), StringTable.qO());
        }
        else if (normalizedTag == StringTable.bXO())
        {
            value = FirstNonEmpty(metadata, StringTable.Brs(), StringTable.aqz());
        }
        else if (normalizedTag == StringTable.CZO())
        {
            value = FirstNonEmpty(metadata, StringTable.vp(), StringTable.BFZ());
        }
        else if (normalizedTag == StringTable.bXn())
        {
            // Only the year of the supplied date is used, formatted with the invariant culture so
            // the digits never depend on locale.
            value = today.Year.ToString(CultureInfo.InvariantCulture);
        }
        else if (normalizedTag == StringTable.bXV() || normalizedTag == StringTable.CZL())
        {
            value = FirstNonEmpty(metadata, StringTable.buo(), StringTable.buP(), StringTable.bup(), StringTable.CZV());
        }
        else if (normalizedTag == StringTable.CyV())
        {
            value = FirstNonEmpty(metadata, StringTable.CIl(), StringTable.CZv());
        }
        else if (normalizedTag == StringTable.bXu())
        {
            value = FirstNonEmpty(metadata, StringTable.bxd(), StringTable.CKE());
        }
        else if (normalizedTag == StringTable.bXp())
        {
            value = FirstNonEmpty(metadata, StringTable.bxD(), StringTable.CZW());
        }
        else if (normalizedTag == StringTable.CZa())
        {
            value = FirstNonEmpty(metadata, StringTable.CKF(), StringTable.aUH());
        }
        else if (normalizedTag == StringTable.CZF())
        {
            value = FirstNonEmpty(metadata, StringTable.BXT(), StringTable.BfJ());
        }
        else if (normalizedTag == StringTable.CZl())
        {
            // Prefixed reference text; see BuildReferenceText for the two-level fallback.
            value = BuildReferenceText(metadata);
        }
        else if (normalizedTag == StringTable.CZo())
        {
            value = StringTable.n();
        }
        else if (normalizedTag == StringTable.CZP())
        {
            // The six plot-scale tags differ only in the multiplier passed to FormatPlotScale; see
            // there for the arithmetic.
            value = FormatPlotScale(plotting.PlotScale, 1);
        }
        else if (normalizedTag == StringTable.CZp())
        {
            value = FormatPlotScale(plotting.PlotScale, 2);
        }
        else if (normalizedTag == StringTable.CZQ())
        {
            value = FormatPlotScale(plotting.PlotScale, 3);
        }
        else if (normalizedTag == StringTable.CZq())
        {
            value = FormatPlotScale(plotting.PlotScale, 4);
        }
        else if (normalizedTag == StringTable.CZR())
        {
            value = FormatPlotScale(plotting.PlotScale, 5);
        }
        else if (normalizedTag == StringTable.CZr())
        {
            value = FormatPlotScale(plotting.PlotScale, 10);
        }
        else if (normalizedTag == StringTable.CyS())
        {
            // Empty when no branding entry matches the consultant, in which case the tag is
            // reported missing.
            value = ResolveBrandedConsultantText(metadata);
        }
        else if (normalizedTag == StringTable.auk())
        {
            value = FirstNonEmpty(metadata, StringTable.FF());
        }
        else if (normalizedTag == StringTable.CZf())
        {
            value = FirstNonEmpty(metadata, StringTable.CZw(), StringTable.Bxc());
        }
        else if (normalizedTag == StringTable.CZb())
        {
            value = FirstNonEmpty(metadata, StringTable.bos(), StringTable.CZX());
        }
        else if (normalizedTag == StringTable.CZG())
        {
            value = FirstNonEmpty(metadata, StringTable.FH());
        }
        else if (normalizedTag == StringTable.Cyv())
        {
            value = FirstNonEmpty(metadata, StringTable.FI());
        }
        else if (normalizedTag == StringTable.CZm())
        {
            // Long text is split into at most two lines of 45 characters; see WrapToTwoLines.
            value = WrapToTwoLines(FirstNonEmpty(metadata, StringTable.boT()));
        }
        else if (normalizedTag == StringTable.CyW())
        {
            value = FirstNonEmpty(metadata, StringTable.FK());
        }
        else if (normalizedTag == StringTable.CZM())
        {
            value = WrapToTwoLines(FirstNonEmpty(metadata, StringTable.Fk()));
        }
        else if (normalizedTag == StringTable.CZK())
        {
            value = FirstNonEmpty(metadata, StringTable.Fl());
        }
        else if (normalizedTag == StringTable.CZH())
        {
            value = FirstNonEmpty(metadata, StringTable.Fm());
        }
        else if (normalizedTag == StringTable.CZg())
        {
            value = FirstNonEmpty(metadata, StringTable.CZx());
        }
        else if (normalizedTag == StringTable.bLF())
        {
            // Both coordinate tags read the effective centre from PlotScaleCalculator and format
            // it with FormatCoordinate; this one takes Y and the next takes X.
            value = FormatCoordinate(PlotScaleCalculator.GetEffectiveCenter(plotting).PreciseY, metadata);
        }
        else if (normalizedTag == StringTable.bLe())
        {
            value = FormatCoordinate(PlotScaleCalculator.GetEffectiveCenter(plotting).PreciseX, metadata);
        }
        else if (normalizedTag == StringTable.bXo())
        {
            value = FirstNonEmpty(metadata, StringTable.Bct());
        }
        else if (normalizedTag == StringTable.bXs())
        {
            value = FirstNonEmpty(metadata, StringTable.BXk());
        }
        else if (normalizedTag == StringTable.CZS())
        {
            // These three tags are left blank, and so reported missing, when IsAliasedConsultant
            // matches.
            value = IsAliasedConsultant(metadata) ? string.Empty : FirstNonEmpty(metadata, StringTable.CKK());
        }
        else if (normalizedTag == StringTable.CZs())
        {
            value = IsAliasedConsultant(metadata) ? string.Empty : FirstNonEmpty(metadata, StringTable.CKL());
        }
        else if (normalizedTag == StringTable.CZT())
        {
            value = IsAliasedConsultant(metadata) ? string.Empty : FirstNonEmpty(metadata, StringTable.CKM());
        }
        else if (normalizedTag == StringTable.CZh())
        {
            // Two name parts are joined with StringTable.iR(). A blank part is dropped rather than
            // leaving a dangling separator, and if both parts are blank the tag is reported
            // missing.
            value = JoinNonEmpty(
                StringTable.iR(),
                FirstNonEmpty(metadata, StringTable.Cjr(), StringTable.vu(), StringTable.CYE()),
                FirstNonEmpty(metadata, StringTable.CjS(), StringTable.aAf()));
        }
        else if (normalizedTag == StringTable.CZt())
        {
            value = FirstNonEmpty(metadata, StringTable.vt());
        }
        else if (normalizedTag == StringTable.CZI())
        {
            value = FirstNonEmpty(metadata, StringTable.BfK());
        }
        else if (normalizedTag == StringTable.CZC())
        {
            value = FirstNonEmpty(metadata, StringTable.BfL(), StringTable.CZY());
        }
        else if (normalizedTag == StringTable.Cyz())
        {
            value = FirstNonEmpty(metadata, StringTable.Brp());
        }
        else if (normalizedTag == StringTable.Cyw())
        {
            value = FirstNonEmpty(metadata, StringTable.BfI(), StringTable.CZy());
        }
        else if (normalizedTag == StringTable.CyX())
        {
            value = FirstNonEmpty(metadata, StringTable.BfJ());
        }
        else if (normalizedTag == StringTable.CZA())
        {
            value = FirstNonEmpty(metadata, StringTable.BXS());
        }
        else if (normalizedTag == StringTable.Cyx())
        {
            value = FirstNonEmpty(metadata, StringTable.BXs(), StringTable.CZZ());
        }
        else if (normalizedTag == StringTable.CyY())
        {
            value = FirstNonEmpty(metadata, StringTable.BXT());
        }
        else if (normalizedTag == StringTable.CZN())
        {
            // Both counts come from the live drawing, not the metadata. With no drawing they are
            // "0", which is non-blank and so never reported missing.
            value = CountSurveyArcs(engine).ToString(CultureInfo.InvariantCulture);
        }
        else if (normalizedTag == StringTable.CZe())
        {
            value = CountSurveyArcVertices(engine).ToString(CultureInfo.InvariantCulture);
        }
        else if (normalizedTag == StringTable.CZi())
        {
            value = FirstNonEmpty(metadata, StringTable.Bxb(), StringTable.CZz(), StringTable.CzA());
        }
        else if (normalizedTag == StringTable.CZJ())
        {
            value = FirstNonEmpty(metadata, StringTable.BxC(), StringTable.Cza());
        }
        else if (normalizedTag == StringTable.CZU())
        {
            value = FirstNonEmpty(metadata, StringTable.Bxc(), StringTable.CzB(), StringTable.CZw());
        }
        else if (normalizedTag == StringTable.CZB())
        {
            value = FirstNonEmpty(metadata, StringTable.BxD());
        }
        else if (normalizedTag == StringTable.Cyy())
        {
            value = FirstNonEmpty(metadata, StringTable.Bxd());
        }
        else if (normalizedTag == StringTable.CZj())
        {
            value = FirstNonEmpty(metadata, StringTable.BxE());
        }
        else if (normalizedTag == StringTable.CyZ() || normalizedTag == StringTable.CZk())
        {
            value = FirstNonEmpty(metadata, StringTable.Czb(), StringTable.CzC());
        }
        else if (normalizedTag == StringTable.bsP())
        {
            value = FirstNonEmpty(metadata, StringTable.bcN());
        }
        else if (normalizedTag == StringTable.CZc())
        {
            value = FirstNonEmpty(metadata, StringTable.Czc());
        }
        else
        {
            // Fallback for tags with no rule: the normalized tag itself is looked up as a metadata
            // key.
            value = GetValue(metadata, normalizedTag);
        }

        // Whitespace-only results also count as missing. The raw tag is recorded, not the
        // normalized one.
        if (string.IsNullOrWhiteSpace(value))
        {
            missingLabels.Add(tag);
            return string.Empty;
        }

        return NormaliseScAttributeText(normalizedTag, value);
    }

    /// <summary>
    /// Primary and secondary owner and claimant are each the first non-blank value among their
    /// keys. Several keys appear in both the owner and the claimant lists, so one metadata value
    /// can fill both roles. A secondary that equals its primary, ignoring case and surrounding
    /// spaces, is blanked so the same name is not printed twice.
    /// </summary>
    private static OwnerClaimantPair BuildOwnerClaimantValues(IReadOnlyDictionary<string, string> metadata)
    {
        string primaryOwner = FirstNonEmpty(
            metadata,
            StringTable.Chx(),
            StringTable.CzD(),
            StringTable.bTC(),
            StringTable.vv(),
            StringTable.bTb(),
            StringTable.Cju());
        string secondaryOwner = FirstNonEmpty(
            metadata,
            StringTable.Czd(),
            StringTable.CzE(),
            StringTable.Cze(),
            StringTable.CzF(),
            StringTable.Czf(),
            StringTable.CzG(),
            StringTable.Czg());

        if (IsSame(primaryOwner, secondaryOwner))
        {
            secondaryOwner = string.Empty;
        }

        string primaryClaimant = FirstNonEmpty(
            metadata,
            StringTable.ChX(),
            StringTable.CzH(),
            StringTable.jC(),
            StringTable.bTb(),
            StringTable.vv(),
            StringTable.bTC(),
            StringTable.Cju());
        string secondaryClaimant = FirstNonEmpty(
            metadata,
            StringTable.Czh(),
            StringTable.CzI(),
            StringTable.Czi(),
            StringTable.CzG(),
            StringTable.Czf(),
            StringTable.CzF(),
            StringTable.Czg());

        if (IsSame(primaryClaimant, secondaryClaimant))
        {
            secondaryClaimant = string.Empty;
        }

        return new OwnerClaimantPair(primaryOwner, secondaryOwner, primaryClaimant, secondaryClaimant);
    }

    /// <summary>
    /// Returns true for the four owner/claimant tags, handing back the matching field and whether
    /// it is a secondary slot. Two different tags both map to the primary claimant. Any other tag
    /// returns false with an empty value.
    /// </summary>
    private static bool TryResolveOwnerClaimantValue(
        string tag,
        OwnerClaimantPair ownerClaimant,
        out string value,
        out bool isSecondaryValue)
    {
        isSecondaryValue = false;
        value = string.Empty;

        if (tag == StringTable.CzD())
        {
            value = ownerClaimant.Owner1;
            return true;
        }

        if (tag == StringTable.CzE())
        {
            value = ownerClaimant.Owner2;
            isSecondaryValue = true;
            return true;
        }

        if (tag == StringTable.bvj() || tag == StringTable.CzH())
        {
            value = ownerClaimant.Claimant1;
            return true;
        }

        if (tag == StringTable.CzI())
        {
            value = ownerClaimant.Claimant2;
            isSecondaryValue = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Case-insensitive comparison after trimming that never treats blanks as equal. For example, "
    /// Smith " and "SMITH" match, but two empty strings do not.
    /// </summary>
    private static bool IsSame(string left, string right)
    {
        string leftText = left.Trim();
        string rightText = right.Trim();
        return leftText.Length > 0 && rightText.Length > 0 && leftText.Equals(rightText, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the case-insensitive lookup used by every tag. Values from the preferred workflow
    /// node are merged first, then each fixed key in orderedKeys. MergeMissing only fills keys that
    /// are absent or blank, so earlier sources win. Custom attribute rows then overwrite
    /// unconditionally. The dictionary is next handed to SignatoryStore and SidecarStore, and the
    /// workflow-node survey-firm overrides are applied last.
    /// </summary>
    private Dictionary<string, string> BuildMetadata(CadNodSidecarData? cadNod, string? preferredWorkflowNodeName)
    {
        Dictionary<string, string> metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(preferredWorkflowNodeName))
        {
            // Trimmed so a padded node name still finds its values.
            MergeMissing(metadata, SidecarStore.CollectStringValues(cadNod, preferredWorkflowNodeName.Trim()));
        }

        string[] orderedKeys =
            {
                StringTable.Cve(),
                StringTable.aXk(),
                StringTable.pl(),
                StringTable.aYc(),
                StringTable.axp(),
                StringTable.axR(),
                StringTable.ChU(),
                StringTable.Cvu(),
                StringTable.avQ(),
                StringTable.boQ(),
                StringTable.CDQ(),
                StringTable.CgU(),
                StringTable.bXM(),
                StringTable.axi(),
                StringTable.bOb(),
                StringTable.axb()
            };

        foreach (string orderedKey in orderedKeys)
        {
            MergeMissing(metadata, SidecarStore.CollectStringValues(cadNod, orderedKey));
        }

        // Direct assignment: a custom row replaces any sidecar value for the same tag, even with
        // an empty value. Rows with a blank tag are ignored.
        foreach (SeltaNoCustomAttributeRow row in SidecarStore.LoadCustomAttributeRows(cadNod))
        {
            if (!string.IsNullOrWhiteSpace(row.AttributeTag))
            {
                metadata[row.AttributeTag] = row.Value ?? string.Empty;
            }
        }

        SignatoryStore.WriteSidecarValues(cadNod, metadata, true, _extractionPath);
        SidecarStore.CopyAllValuesInto(cadNod, metadata);
        // Runs last, so no earlier step overwrites its assignments.
        ApplyWorkflowNodeProjectConsultantMetadata(cadNod, preferredWorkflowNodeName, metadata);
        return metadata;
    }

    /// <summary>
    /// Only acts when the preferred node is one of PreferredWorkflowNodeProjectConsultantKeys. A
    /// null or unmatched name leaves the metadata unchanged.
    /// </summary>
    private static void ApplyWorkflowNodeProjectConsultantMetadata(
        CadNodSidecarData? cadNod,
        string? preferredWorkflowNodeName,
        Dictionary<string, string> metadata)
    {
        string workflowNodeName = preferredWorkflowNodeName?.Trim() ?? string.Empty;
        if (!PreferredWorkflowNodeProjectConsultantKeys.Contains(workflowNodeName, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        Dictionary<string, string> nodeMetadata = SidecarStore.CollectSurveyValues(cadNod, workflowNodeName);
        foreach (string key in PreferredWorkflowNodeSurveyFirmKeys)
        {
            // Blank node values never overwrite existing metadata.
            if (nodeMetadata.TryGetValue(key, out string? rawValue) && !string.IsNullOrWhiteSpace(rawValue))
            {
                metadata[key] = rawValue.Trim();
            }
        }
    }

    /// <summary>
    /// Looks up branding text for the consultant, after mapping the name through
    /// ResolveConsultantAlias. It then fills three placeholders: one with the first non-blank of
    /// three keys, and two with upper-cased metadata values. A placeholder whose key is blank is
    /// replaced by an empty string. The result is cleaned piece by piece in
    /// FinalizeSurveyorInformationText. Returns empty when no branding entry is found.
    /// </summary>
    private string ResolveBrandedConsultantText(IReadOnlyDictionary<string, string> metadata)
    {
        string incoming = ResolveConsultantAlias(FirstNonEmpty(metadata, StringTable.BXp(), StringTable.vr(), StringTable.CzJ()));
        string firminfo = LookupConsultantBranding(incoming);
        if (string.IsNullOrWhiteSpace(firminfo))
        {
            return string.Empty;
        }

        return FinalizeSurveyorInformationText(
            firminfo
                .Replace(StringTable.Czj(), FirstNonEmpty(metadata, StringTable.Chy(), StringTable.bph(), StringTable.vt()), StringComparison.Ordinal)
                .Replace(StringTable.CzK(), FirstNonEmpty(metadata, StringTable.Brp()).ToUpperInvariant(), StringComparison.Ordinal)
                .Replace(StringTable.Czk(), FirstNonEmpty(metadata, StringTable.BfJ()).ToUpperInvariant(), StringComparison.Ordinal));
    }

    /// <summary>
    /// Searches two support files in order, each resolved through the locator. It returns one
    /// property of the first consultant entry whose other, name-matching property equals firmname
    /// case-insensitively. The JSON root must be an object holding an array under the expected
    /// property; any other shape yields no match. Absent files are skipped. If reading or parsing a
    /// file throws, including when a matched value is not a JSON string, that file is abandoned and
    /// the next one tried. No match anywhere returns an empty string.
    /// </summary>
    private string LookupConsultantBranding(string firmname)
    {
        foreach (string fileName in new[] { StringTable.CzL(), StringTable.Czl() })
        {
            string pathName = _appPaths.ResolveWithFallback(fileName, false);
            if (File.Exists(pathName))
            {
                try
                {
                    using FileStream stream = File.OpenRead(pathName);
                    using JsonDocument document = JsonDocument.Parse(stream);
                    if (TryGetPropertyIgnoreCase(document.RootElement, StringTable.CyS(), out JsonElement consultants)
                        && consultants.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement consultant in consultants.EnumerateArray())
                        {
                            if (GetJsonString(consultant, StringTable.CzM()).Equals(firmname, StringComparison.OrdinalIgnoreCase))
                            {
                                return GetJsonString(consultant, StringTable.auP());
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Maps two specific names to replacements by exact, case-sensitive comparison after trimming.
    /// Any other name comes back trimmed.
    /// </summary>
    private static string ResolveConsultantAlias(string name)
    {
        string trimmedName = name.Trim();
        if (trimmedName == StringTable.BWC())
        {
            return StringTable.bqd();
        }

        if (trimmedName == StringTable.BWc())
        {
            return StringTable.ug();
        }

        return trimmedName;
    }

    /// <summary>
    /// Normalizes carriage returns and one StringTable sequence, then splits on StringTable.bji()
    /// and collapses whitespace inside each piece. Pieces left empty, for instance by a blank
    /// placeholder value, are dropped, and the rest are rejoined with the same separator.
    /// </summary>
    private static string FinalizeSurveyorInformationText(string value)
    {
        string[] lines = value.Replace(StringTable.bTe(), StringTable.bjk(), StringComparison.Ordinal).Replace('\r', '\n').Split(new[] { StringTable.bji() }, StringSplitOptions.None);
        return string.Join(StringTable.bji(), lines.Select(static line => CollapseWhitespace(line)).Where(static text => text.Length > 0));
    }

    /// <summary>
    /// Copies source entries only where the destination lacks the key or holds a blank value, so
    /// whichever source is merged first keeps priority. Null source values become empty strings.
    /// </summary>
    private static void MergeMissing(Dictionary<string, string> destination, IReadOnlyDictionary<string, string> source)
    {
        foreach (KeyValuePair<string, string> pair in source)
        {
            if (!destination.ContainsKey(pair.Key) || string.IsNullOrWhiteSpace(destination[pair.Key]))
            {
                destination[pair.Key] = pair.Value ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// Tries keys in the order given and returns the trimmed value of the first one that is not
    /// blank. Returns empty when none match or no keys are passed.
    /// </summary>
    private static string FirstNonEmpty(IReadOnlyDictionary<string, string> metadata, params string[] keys)
    {
        foreach (string key in keys)
        {
            string value = GetValue(metadata, key);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Absent keys and null values both give an empty string, and found values are trimmed. Case
    /// sensitivity follows the dictionary's comparer, which is case-insensitive for metadata from
    /// BuildMetadata.
    /// </summary>
    private static string GetValue(IReadOnlyDictionary<string, string> metadata, string key)
    {
        return metadata.TryGetValue(key, out string? value) ? value?.Trim() ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Prefers the first reference key with one prefix, falling back to a second key with a
    /// different prefix. The prefix is added only when a value exists, so a blank result still
    /// counts as missing.
    /// </summary>
    private static string BuildReferenceText(IReadOnlyDictionary<string, string> metadata)
    {
        string primaryReference = FirstNonEmpty(metadata, StringTable.BXS());
        if (!string.IsNullOrWhiteSpace(primaryReference))
        {
            return StringTable.bpX() + primaryReference;
        }

        string secondaryReference = FirstNonEmpty(metadata, StringTable.Brp());
        if (!string.IsNullOrWhiteSpace(secondaryReference))
        {
            return StringTable.bpW() + secondaryReference;
        }

        return string.Empty;
    }

    /// <summary>
    /// Picks the consultant text by priority. First, for company-surveyor nodes with a project
    /// consultant: that value, with StringTable.bta() prepended unless already present. Next,
    /// givenName, plus familyName when present, after the same prefix. Then the fallback key, then
    /// the prefixed project consultant, and finally familyName alone, which may be empty. Branches
    /// that use the project consultant or the fallback strip a trailing suffix read from the key
    /// ResolveSurveyorName uses for companyName.
    /// </summary>
    private static string ResolveConsultantName(IReadOnlyDictionary<string, string> metadata, string? preferredWorkflowNodeName)
    {
        string projectConsultant = FirstNonEmpty(metadata, StringTable.Chy(), StringTable.ChZ(), StringTable.bph());
        if (IsCompanySurveyorPolishing(preferredWorkflowNodeName) && !string.IsNullOrWhiteSpace(projectConsultant))
        {
            return StripTrailingChildSuffix(
                projectConsultant.StartsWith(StringTable.bta(), StringComparison.OrdinalIgnoreCase) ? projectConsultant.Trim() : StringTable.bta() + projectConsultant.Trim(),
                FirstNonEmpty(metadata, StringTable.wE()));
        }

        string givenName = FirstNonEmpty(metadata, StringTable.vt());
        string familyName = FirstNonEmpty(metadata, StringTable.vu());
        if (!string.IsNullOrWhiteSpace(givenName))
        {
            if (!string.IsNullOrWhiteSpace(familyName))
            {
                return StringTable.bta() + givenName.Trim() + StringTable.iR() + familyName.Trim();
            }

            return StringTable.bta() + givenName.Trim();
        }

        string fallbackName = FirstNonEmpty(metadata, StringTable.bph());
        if (!string.IsNullOrWhiteSpace(fallbackName))
        {
            return StripTrailingChildSuffix(fallbackName, FirstNonEmpty(metadata, StringTable.wE()));
        }

        if (!string.IsNullOrWhiteSpace(projectConsultant))
        {
            return StripTrailingChildSuffix(
                projectConsultant.StartsWith(StringTable.bta(), StringComparison.OrdinalIgnoreCase) ? projectConsultant.Trim() : StringTable.bta() + projectConsultant.Trim(),
                FirstNonEmpty(metadata, StringTable.wE()));
        }

        return familyName;
    }

    /// <summary>
    /// Removes suffix from the end of text when it appears there preceded by StringTable.iR(),
    /// matching case-insensitively, and trims what is left. Blank text, a blank suffix or no match
    /// returns the text trimmed but otherwise unchanged. The suffix must follow that separator
    /// exactly, so a suffix glued onto the last word is kept.
    /// </summary>
    private static string StripTrailingChildSuffix(string text, string suffix)
    {
        string trimmedText = text.Trim();
        string trimmedSuffix = suffix.Trim();
        if (trimmedText.Length == 0 || trimmedSuffix.Length == 0)
        {
            return trimmedText;
        }

        string trailingSuffix = StringTable.iR() + trimmedSuffix;
        if (!trimmedText.EndsWith(trailingSuffix, StringComparison.OrdinalIgnoreCase))
        {
            return trimmedText;
        }

        string trimmedSurveyor = trimmedText;
        int startIndex = trailingSuffix.Length;
        return trimmedSurveyor.Substring(0, trimmedSurveyor.Length - startIndex).TrimEnd();
    }

    /// <summary>
    /// Priority order: companyName, but only for company-surveyor nodes or when no node is given.
    /// Then the first non-blank firm key, then associateName, else empty. For any other named node,
    /// the company name is skipped even when present.
    /// </summary>
    private static string ResolveSurveyorName(IReadOnlyDictionary<string, string> metadata, string? preferredWorkflowNodeName)
    {
        string companyName = FirstNonEmpty(metadata, StringTable.wE());
        if (IsCompanySurveyorPolishing(preferredWorkflowNodeName) || string.IsNullOrWhiteSpace(preferredWorkflowNodeName))
        {
            if (!string.IsNullOrWhiteSpace(companyName))
            {
                return companyName;
            }
        }

        string firmName = FirstNonEmpty(metadata, StringTable.CjS(), StringTable.aAf());
        if (!string.IsNullOrWhiteSpace(firmName))
        {
            return firmName;
        }

        string associateName = FirstNonEmpty(metadata, StringTable.vu());
        if (!string.IsNullOrWhiteSpace(associateName))
        {
            return associateName;
        }

        return string.Empty;
    }

    /// <summary>
    /// Null gives false. The four names are compared case-insensitively but untrimmed, and callers
    /// pass the name as received, so a padded name does not match here even though BuildMetadata
    /// trims it.
    /// </summary>
    private static bool IsCompanySurveyorPolishing(string? name)
    {
        return name != null && (name.Equals(StringTable.axp(), StringComparison.OrdinalIgnoreCase) || name.Equals(StringTable.axR(), StringComparison.OrdinalIgnoreCase) || name.Equals(StringTable.ChU(), StringComparison.OrdinalIgnoreCase) || name.Equals(StringTable.Cvu(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Strips pattern matches, reformats the remaining number through
    /// ReduceUnnecessaryDecimalPlaceZeros and optionally appends a fixed suffix. Blank input stays
    /// empty with no suffix. Text that is not a number after stripping is returned as is, still
    /// with the suffix when requested.
    /// </summary>
    private static string NormalizeNumericText(string value, bool appendSuffix)
    {
        string candidate = value.Trim();
        if (candidate.Length == 0)
        {
            return string.Empty;
        }

        string numeric = ReduceUnnecessaryDecimalPlaceZeros(EmbeddedDecimalStringPattern.Replace(candidate, string.Empty).Trim());
        if (!appendSuffix)
        {
            return numeric;
        }

        return numeric + StringTable.bQk();
    }

    /// <summary>
    /// Parses with the current culture first, without thousands separators, then with the invariant
    /// culture allowing them. The number is rewritten invariantly, which drops trailing zeros:
    /// "12.50" becomes "12.5" and "3.0" becomes "3" where the current culture uses a dot. Under a
    /// culture whose decimal mark is a comma, "12,50" parses first and comes out as "12.5".
    /// Unparseable text is returned untouched.
    /// </summary>
    private static string ReduceUnnecessaryDecimalPlaceZeros(string value)
    {
        if (!double.TryParse(value, NumberStyles.Float | NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowExponent, CultureInfo.CurrentCulture, out double parsed)
            && !double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out parsed))
        {
            return value;
        }

        return parsed.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// True when any plain ScText entity in the block definition has non-blank text matching
    /// ProjectReferencePattern; other entity types are not inspected.
    /// </summary>
    private static bool HasFullVersionNormalTitleBlockLimit(IReadOnlyList<ScEntity> entities)
    {
        foreach (ScEntity entity in entities)
        {
            if (entity is ScText text
                && !string.IsNullOrWhiteSpace(text.TextString)
                && ProjectReferencePattern.IsMatch(text.TextString))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the largest height among the StringTable.Cyr() tag and the legacy plot-settings
    /// tags, or 0 when none are present. For example, heights of 2.0 for the Cyr tag and 3.5 for a
    /// legacy tag give 3.5, which BuildTitleBlockAttributes then uses for the Cyr attribute.
    /// </summary>
    private static float ApproximateInitialTitleAttributeHeight(IReadOnlyList<ScBlockAttributeDefinition> definitions)
    {
        float workflowReportHeight = 0f;
        float plotSettingsHeight = 0f;
        foreach (ScBlockAttributeDefinition definition in definitions)
        {
            string normalizedTag = Normalize(definition.Tag);
            if (normalizedTag == StringTable.Cyr())
            {
                workflowReportHeight = Math.Max(workflowReportHeight, definition.Height);
            }
            else if (LegacyInitialTitlePlotSettingsTags.Contains(normalizedTag))
            {
                plotSettingsHeight = Math.Max(plotSettingsHeight, definition.Height);
            }
        }

        return Math.Max(workflowReportHeight, plotSettingsHeight);
    }

    /// <summary>
    /// Returns multiplier × scale / 100, except that multiplier 10 uses scale / 10. The result is
    /// rounded to an integer with Math.Round's default to-even midpoint rule. With scale 500,
    /// multipliers 1, 2, 5 and 10 give 5, 10, 25 and 50. With scale 250, multiplier 1 gives 2.5,
    /// which rounds to 2.
    /// </summary>
    private static string FormatPlotScale(double scale, int multiplier)
    {
        return ((int)Math.Round(multiplier == 10 ? scale / 10d : multiplier * scale / 100d)).ToString(CultureInfo.InvariantCulture);
    }

    private static string FormatCoordinate(double coordinate, IReadOnlyDictionary<string, string> metadata)
    {
        // The output uses the current culture, so the decimal separator follows the user's locale.
        return coordinate.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// True when the consultant key holds the same alias value that ResolveConsultantAlias remaps,
    /// compared case-insensitively after trimming.
    /// </summary>
    private static bool IsAliasedConsultant(IReadOnlyDictionary<string, string> metadata)
    {
        return FirstNonEmpty(metadata, StringTable.BXp()).Equals(StringTable.BWC(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts closed polylines on the layer named by StringTable.jF(), compared case-insensitively.
    /// Open polylines and other entities are ignored, and a null drawing gives 0.
    /// </summary>
    private static int CountSurveyArcs(CadDrawing? engine)
    {
        if (engine == null)
        {
            return 0;
        }

        return engine.Entities.OfType<ScPolyline>().Count(static polyline => polyline.IsClosed && polyline.LayerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Same filter as CountSurveyArcs but sums vertex counts instead: closed polylines of 4 and 6
    /// vertices give 10.
    /// </summary>
    private static int CountSurveyArcVertices(CadDrawing? engine)
    {
        if (engine == null)
        {
            return 0;
        }

        return engine.Entities.OfType<ScPolyline>().Where(static polyline => polyline.IsClosed && polyline.LayerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase)).Sum(static polyline => polyline.Vertices.Count);
    }

    /// <summary>
    /// Final pass for every resolved value. The value is trimmed, then coded tags go through
    /// MapCodedValue, and tags in UppercaseTags are upper-cased invariantly. Everything else is
    /// returned as entered.
    /// </summary>
    private static string NormaliseScAttributeText(string tag, string value)
    {
        string candidate = value.Trim();
        if (IsCodedTag(tag))
        {
            return MapCodedValue(candidate);
        }

        if (!UppercaseTags.Contains(tag))
        {
            return candidate;
        }

        return candidate.ToUpperInvariant();
    }

    /// <summary>
    /// The three tags whose values are codes translated by MapCodedValue. NormaliseScAttributeText
    /// checks this before UppercaseTags.
    /// </summary>
    private static bool IsCodedTag(string tag)
    {
        return tag == StringTable.CjQ() || tag == StringTable.CzN() || tag == StringTable.CZn();
    }

    /// <summary>
    /// Compares the upper-cased value against five fixed codes and returns the matching
    /// replacement. Unmatched values come back upper-cased, and blank input gives an empty string.
    /// </summary>
    private static string MapCodedValue(string value)
    {
        string trimmedValue = value.Trim();
        if (trimmedValue.Length == 0)
        {
            return string.Empty;
        }

        string upperValue = trimmedValue.ToUpperInvariant();
        if (upperValue == StringTable.Czn())
        {
            return StringTable.BBr();
        }

        if (upperValue == StringTable.CzO())
        {
            return StringTable.CzQ();
        }

        if (upperValue == StringTable.Czo())
        {
            return StringTable.Czq();
        }

        if (upperValue == StringTable.CzP())
        {
            return StringTable.CzR();
        }

        if (upperValue == StringTable.Czp())
        {
            return StringTable.BBw();
        }

        return trimmedValue.ToUpperInvariant();
    }

    /// <summary>
    /// Collapses whitespace first, so length is measured on single-spaced text. Text of 45
    /// characters or fewer is returned on one line. Longer text is split into at most two lines
    /// joined by Environment.NewLine, and WrapSurveyReportText truncates the second line if it
    /// still does not fit.
    /// </summary>
    private static string WrapToTwoLines(string value)
    {
        string text = CollapseWhitespace(value);
        if (text.Length == 0 || text.Length <= FullVersionNormalTitleBlockLineWidth)
        {
            return text;
        }

        return string.Join(Environment.NewLine, WrapSurveyReportText(text, FullVersionNormalTitleBlockLineWidth, 2));
    }

    /// <summary>
    /// Greedy wrap: each line takes up to maxLineLength characters, breaking at the last space
    /// within that width after the first character, or mid-word when there is none. The final
    /// permitted line is truncated with TruncateWithMarker instead of wrapping. Take a
    /// 100-character text, width 45, with spaces at 30 and 44. The first line is the first 44
    /// characters. The remaining 55, after trimming the leading space, exceed 45 and become up to
    /// 42 characters plus StringTable.IR().
    /// </summary>
    private static List<string> WrapSurveyReportText(string reportText, int maxLineLength, int maxLines)
    {
        List<string> lines = new List<string>();
        string paragraphText = reportText;
        while (!string.IsNullOrEmpty(paragraphText) && lines.Count < maxLines)
        {
            bool isLastLine = lines.Count == maxLines - 1;
            if (paragraphText.Length <= maxLineLength)
            {
                lines.Add(paragraphText);
                break;
            }

            if (isLastLine)
            {
                lines.Add(TruncateWithMarker(paragraphText, maxLineLength));
                break;
            }

            int breakIndex = FindLegacyParagraphWrapIndex(paragraphText, maxLineLength);
            lines.Add(paragraphText.Substring(0, breakIndex).TrimEnd());
            string remainder = paragraphText;
            int startIndex = breakIndex;
            paragraphText = remainder.Substring(startIndex, remainder.Length - startIndex).TrimStart();
        }

        return lines;
    }

    /// <summary>
    /// Searches backwards over indices 0 to searchLength - 1 for a space. A space only at index 0,
    /// or no space at all, yields searchLength, a hard cut at the width. Returns 0 only for empty
    /// text or a non-positive width.
    /// </summary>
    private static int FindLegacyParagraphWrapIndex(string paragraphText, int maxTextLength)
    {
        int searchLength = Math.Min(maxTextLength, paragraphText.Length);
        if (searchLength <= 0)
        {
            return 0;
        }

        int whitespaceIndex = paragraphText.LastIndexOf(' ', searchLength - 1, searchLength);
        return whitespaceIndex > 0 ? whitespaceIndex : searchLength;
    }

    /// <summary>
    /// Cuts to maxLength - 3 characters, trims trailing spaces and appends StringTable.IR(). Widths
    /// of 3 or less get a plain cut with no marker, and text that already fits is returned
    /// unchanged.
    /// </summary>
    private static string TruncateWithMarker(string text, int maxLength)
    {
        if (text.Length <= maxLength)
        {
            return text;
        }

        if (maxLength <= 3)
        {
            return text.Substring(0, maxLength);
        }

        return text.Substring(0, maxLength - 3).TrimEnd() + StringTable.IR();
    }

    /// <summary>
    /// Replaces two StringTable strings with StringTable.bDQ(), splits on spaces while dropping
    /// empty pieces, and rejoins with StringTable.bDQ(). Runs of spaces therefore become one
    /// separator, and leading or trailing spaces vanish. Null or blank input returns an empty
    /// string.
    /// </summary>
    private static string CollapseWhitespace(string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            return string.Join(
                StringTable.bDQ(),
                text
                    .Replace(StringTable.bMp(), StringTable.bDQ(), StringComparison.Ordinal)
                    .Replace(StringTable.bjk(), StringTable.bDQ(), StringComparison.Ordinal)
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        return string.Empty;
    }

    /// <summary>
    /// Trims each non-blank value and joins them in order. Null or blank values are skipped
    /// entirely, so separators are never doubled.
    /// </summary>
    private static string JoinNonEmpty(string separator, params string[] values)
    {
        return string.Join(separator, values.Where(static value => !string.IsNullOrWhiteSpace(value)).Select(static value => value.Trim()));
    }

    /// <summary>
    /// Trims, drops a trailing underscore-plus-digits suffix, then keeps only letters and digits,
    /// upper-cased invariantly. "Owner_Name_2" becomes "OWNERNAME". "Area_2b" becomes "AREA2B"
    /// because its suffix is not all digits. "Sheet_" becomes "SHEET" because nothing follows its
    /// last underscore. "_12" becomes an empty string.
    /// </summary>
    private static string Normalize(string tag)
    {
        string trimmedTag = tag.Trim();
        int separatorIndex = trimmedTag.LastIndexOf('_');
        if (separatorIndex >= 0 && separatorIndex < trimmedTag.Length - 1)
        {
            string suffix = trimmedTag;
            int startIndex = separatorIndex + 1;
            if (suffix.Substring(startIndex, suffix.Length - startIndex).All(char.IsDigit))
            {
                trimmedTag = trimmedTag.Substring(0, separatorIndex);
            }
        }

        return new string(trimmedTag.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }

    /// <summary>
    /// Two generic tags are told apart by their normalized prompt. A prompt containing one marker
    /// maps to the surveyor tag, and one containing the consultant tag's text maps to that tag,
    /// checked in that order. Other tags, or prompts with neither, return the normalized tag.
    /// </summary>
    private static string ResolveTagName(string tag, string prompt)
    {
        string normalizedTag = Normalize(tag);
        if (normalizedTag == StringTable.Czr() || normalizedTag == StringTable.CzS())
        {
            string normalizedPrompt = Normalize(prompt);
            if (normalizedPrompt.Contains(StringTable.Czs(), StringComparison.OrdinalIgnoreCase))
            {
                return StringTable.CyU();
            }

            if (normalizedPrompt.Contains(StringTable.bVl(), StringComparison.OrdinalIgnoreCase))
            {
                return StringTable.bVl();
            }
        }

        return normalizedTag;
    }

    /// <summary>
    /// Returns the first property, in document order, whose name equals propertyName ignoring case.
    /// Non-object elements never match and yield a default element.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement element, string propertyName, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Empty when the property is absent or JSON null. GetString throws for other non-string kinds,
    /// and the catch in LookupConsultantBranding handles that.
    /// </summary>
    private static string GetJsonString(JsonElement element, string propertyName)
    {
        if (!TryGetPropertyIgnoreCase(element, propertyName, out JsonElement value))
        {
            return string.Empty;
        }

        return value.GetString() ?? string.Empty;
    }

    /// <summary>
    /// Pairs lines as code then value, stepping two at a time, and ignores a trailing unpaired
    /// line. A pair whose code line is not an integer is dropped without realigning, so the
    /// following pairs keep their positions.
    /// </summary>
    private static List<GroupCodeEntry> ParseAsciiDxfGroups(IReadOnlyList<string> lines)
    {
        List<GroupCodeEntry> groups = new List<GroupCodeEntry>();
        for (int index = 0; index < lines.Count - 1; index += 2)
        {
            if (int.TryParse(lines[index].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
            {
                groups.Add(new GroupCodeEntry(code, lines[index + 1], index + 1));
            }
        }

        return groups;
    }

    /// <summary>
    /// Index of the first code-0 group at or after start whose value is the block end marker, or
    /// groups.Count when there is none.
    /// </summary>
    private static int FindBlockEnd(IReadOnlyList<GroupCodeEntry> groups, int start)
    {
        for (int i = start; i < groups.Count; i++)
        {
            if (MatchesCodeValue(groups[i], 0, StringTable.CzT()))
            {
                return i;
            }
        }

        return groups.Count;
    }

    /// <summary>
    /// Index of the next code-0 group, which in DXF starts the following entity, or groups.Count if
    /// the list ends first.
    /// </summary>
    private static int FindEntityEnd(IReadOnlyList<GroupCodeEntry> groups, int start)
    {
        for (int i = start; i < groups.Count; i++)
        {
            if (groups[i].Code == 0)
            {
                return i;
            }
        }

        return groups.Count;
    }

    /// <summary>
    /// The code must match exactly; the value is trimmed and compared ignoring case.
    /// </summary>
    private static bool MatchesCodeValue(GroupCodeEntry group, int code, string value)
    {
        return group.Code == code && group.Value.Trim().Equals(value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Scans the half-open range from start to end for any group with the given code.
    /// </summary>
    private static bool ContainsAnyCode(IReadOnlyList<GroupCodeEntry> groups, int start, int end, int code)
    {
        for (int i = start; i < end; i++)
        {
            if (groups[i].Code == code)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The first occurrence of the code within the half-open range wins, trimmed, with the fallback
    /// used when the code is absent. A value that is present but empty returns empty, not the
    /// fallback.
    /// </summary>
    private static string GetGroupValue(IReadOnlyList<GroupCodeEntry> groups, int start, int end, int code, string fallback = "")
    {
        for (int i = start; i < end; i++)
        {
            if (groups[i].Code == code)
            {
                return groups[i].Value.Trim();
            }
        }

        return fallback;
    }

    /// <summary>
    /// Returns the first occurrence of the code that parses as a finite invariant-culture number.
    /// Occurrences that are non-numeric, NaN or infinite are skipped, and the fallback is used when
    /// none qualify.
    /// </summary>
    private static double GetGroupDouble(IReadOnlyList<GroupCodeEntry> groups, int start, int end, int code, double fallback = 0d)
    {
        for (int i = start; i < end; i++)
        {
            if (groups[i].Code == code
                && double.TryParse(groups[i].Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                && double.IsFinite(parsed))
            {
                return parsed;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Narrowed from the double reader, so precision beyond float is lost.
    /// </summary>
    private static float GetGroupSingle(IReadOnlyList<GroupCodeEntry> groups, int start, int end, int code, float fallback = 0f)
    {
        return (float) GetGroupDouble(groups, start, end, code, fallback);
    }

    /// <summary>
    /// Builds an attribute definition from one entity's DXF groups, using the standard codes: 2
    /// tag, 3 prompt, 1 default text, 8 layer, 7 text style, 40 height, 41 width factor, 50
    /// rotation, 70 and 71 flags, and 72 horizontal justification. Returns null when the tag is
    /// blank, and ReadAttributeDefinitions skips it. Arguments not read from the file are fixed
    /// values.
    /// </summary>
    private static ScBlockAttributeDefinition? CreateAttributeDefinition(IReadOnlyList<GroupCodeEntry> groups, int start, int end)
    {
        string tag = GetGroupValue(groups, start, end, 2, StringTable.Bqh());
        if (string.IsNullOrWhiteSpace(tag))
        {
            return null;
        }

        TextHorizontalJustification horizontal = DxfExporter.HorizontalJustificationFromCode((int) GetGroupSingle(groups, start, end, 72));
        // Attribute definitions carry vertical justification in code 74, so 73 is read only when
        // no 74 group is present.
        int verticalCode = ContainsAnyCode(groups, start, end, 74) ? 74 : 73;
        TextVerticalJustification vertical = DxfExporter.VerticalJustificationFromCode((int) GetGroupSingle(groups, start, end, verticalCode));
        // The second alignment point (codes 11/21) is used only when both coordinates exist and
        // the justification is not left-baseline. Otherwise the insertion point (codes 10/20) is
        // used. Z is always 0.
        ScPoint position = ContainsAnyCode(groups, start, end, 11) && ContainsAnyCode(groups, start, end, 21) && (horizontal != TextHorizontalJustification.Left || vertical != TextVerticalJustification.Baseline)
            ? new ScPoint(GetGroupDouble(groups, start, end, 11), GetGroupDouble(groups, start, end, 21), 0d)
            : new ScPoint(GetGroupDouble(groups, start, end, 10), GetGroupDouble(groups, start, end, 20), 0d);
        // In DXF, bit 2 of code 71 marks backwards text and bit 4 upside-down text. Bit 1 of code
        // 70 marks an invisible attribute, so visibility is its inverse. Bits 2, 4 and 8 pass
        // straight through as the next three flags.
        int doubleByteFlags = (int) GetGroupSingle(groups, start, end, 71);
        int textFlags = (int) GetGroupSingle(groups, start, end, 70);

        // Height defaults to 12 and is floored at 0.001, so zero or negative values never reach
        // the output. Rotation is wrapped into 0 to 360, the width factor defaults to 1, and
        // ScText.ToAttachmentPoint derives the attachment point from the two justifications.
        return new ScBlockAttributeDefinition(
            tag,
            GetGroupValue(groups, start, end, 3, StringTable.Bqh()),
            GetGroupValue(groups, start, end, 1, StringTable.Bqh()),
            position,
            MathF.Max(GetGroupSingle(groups, start, end, 40, 12f), 0.001f),
            NormalizeAngle(GetGroupSingle(groups, start, end, 50)),
            GetGroupValue(groups, start, end, 8, StringTable.n()),
            StringTable.bHx(),
            StringTable.bHv(),
            -1f,
            GetGroupValue(groups, start, end, 7, StringTable.WS()),
            (textFlags & 1) == 0,
            (textFlags & 2) == 2,
            (textFlags & 4) == 4,
            (textFlags & 8) == 8,
            horizontal,
            vertical,
            ScText.ToAttachmentPoint(horizontal, vertical),
            (doubleByteFlags & 4) == 4,
            (doubleByteFlags & 2) == 2,
            GetGroupSingle(groups, start, end, 41, 1f),
            null,
            StringTable.aOp(),
            StringTable.biJ());
    }

    /// <summary>
    /// Wraps an angle into the range [0, 360): 725 gives 5 and -30 gives 330. A float remainder
    /// keeps the sign of the dividend, hence the correction for negatives.
    /// </summary>
    private static float NormalizeAngle(float angle)
    {
        float normalized = angle % 360f;
        return normalized < 0f ? normalized + 360f : normalized;
    }
}
