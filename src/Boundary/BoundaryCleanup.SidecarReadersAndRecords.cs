/*
 * Reads and writes cleanup values in a CAD sidecar, and declares the small result records and
 * line-grouping helper for this part of BoundaryCleanup. A text value is found by searching a
 * fixed list of sidecar sections in order, then the parcel-number dictionary. It is then turned
 * into a double with a caller-supplied fallback. WriteStats does the reverse: it formats the
 * cleanup counts with invariant culture and stores them as one value set in the ConfigReadDia
 * section. That format is one the first parse attempt in ParseOrDefault accepts on any machine.
 */
using System.Globalization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.AutoCad;
using GalriNor.App.Services.AutoCad.BoundaryPrep;
using GalriNor.App.Services.AutoCad.ExecutionFramework;
using GalriNor.App.Services.AutoCad.Nod;
using GalriNor.App.Services.AutoCad.WorkflowMenus;
using GalriNor.App.Services.Commands;
namespace Boundary
{
    public sealed partial class BoundaryCleanup
    {
        /// <summary>
        /// Matches case-insensitively: "uf" gives the full command key, "UL" or "ur" gives the lite
        /// key, and any other prefix, including an empty one, gives the OS key; a null prefix
        /// throws because Equals is called on it.
        /// </summary>
        private static string SelectSidecarKey(string cadPrefix)
        {
            if (cadPrefix.Equals("UF", StringComparison.OrdinalIgnoreCase))
            {
                return AutoCadExecutionCommandNames.NodFullCommand;
            }
            if (cadPrefix.Equals("UL", StringComparison.OrdinalIgnoreCase) ||
                cadPrefix.Equals("UR", StringComparison.OrdinalIgnoreCase))
            {
                return AutoCadExecutionCommandNames.NodLiteCommand;
            }
            return AutoCadExecutionCommandNames.NodOsCommand;
        }
        /// <summary>
        /// ReadString returns an empty string for a missing or blank key, and that fails all three
        /// parse attempts, so a missing key yields fallbackNumber; a stored "2.5" yields 2.5.
        /// </summary>
        private static double ReadDouble(
            GalriNor.App.CAD.Models.CadNodSidecarData sidecar,
            string inputKey,
            double fallbackNumber)
        {
            return ParseOrDefault(
                ReadString(sidecar, inputKey),
                fallbackNumber);
        }
        /// <summary>
        /// A missing key returns the fallback without parsing, and a present but unparsable value
        /// also returns it; whether key lookup ignores case depends on the comparer of the
        /// dictionary passed in.
        /// </summary>
        private static double ReadDouble(
            IReadOnlyDictionary<string, string> values,
            string inputKey,
            double fallbackNumber)
        {
            return values.TryGetValue(inputKey, out var value)
                ? ParseOrDefault(value, fallbackNumber)
                : fallbackNumber;
        }
        /// <summary>
        /// NumberStyles.Float allows surrounding whitespace, a leading sign and an exponent, so "
        /// -1e3 " parses as -1000; a null value fails every attempt and returns fallbackNumber.
        /// </summary>
        private static double ParseOrDefault(string value, double fallbackNumber)
        {
            // Tries invariant culture first, without group separators, so a stored "1234.5" always
            // reads the same on every machine; if that fails the current culture is tried, which
            // lets a value typed as "1234,5" on a comma-decimal system still parse; last, invariant
            // culture with group separators, so a stored "1,234.5" still reads as 1234.5.
            return double.TryParse(
                    value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var number)
                   || double.TryParse(
                       value,
                       NumberStyles.Float | NumberStyles.AllowThousands,
                       CultureInfo.CurrentCulture,
                       out number)
                   || double.TryParse(
                       value,
                       NumberStyles.Float | NumberStyles.AllowThousands,
                       CultureInfo.InvariantCulture,
                       out number)
                ? number
                : fallbackNumber;
        }
        private static string ReadString(
            GalriNor.App.CAD.Models.CadNodSidecarData sidecar,
            string key)
        {
            // Sections are searched in this fixed order and the first non-blank match wins, so a
            // key stored in the Nod section hides the same key in any later section.
            foreach (var sectionName in new[]
                     {
                         AutoCadSidecarSectionNames.Nod,
                         AutoCadSidecarSectionNames.UfOption,
                         AutoCadSidecarSectionNames.UlOption,
                         AutoCadSidecarSectionNames.OneFoPtPreDialogInput,
                         AutoCadSidecarSectionNames.NextPtPreDialogInput,
                         AutoCadSidecarSectionNames.AcadPtRemarksState,
                         AutoCadSidecarSectionNames.MultipleFontPrep,
                         AutoCadSidecarSectionNames.StarPmPrep,
                         AutoCadSidecarSectionNames.ReplaceText,
                         AutoCadSidecarSectionNames.MonumentConfig
                     })
            {
                // Whitespace-only values are skipped rather than returned, so the search goes on
                // to the next section; a found value is returned trimmed.
                if (Subdivision.SidecarStore.CollectStringValues(sidecar, sectionName)
                        .TryGetValue(key, out var value)
                    && !string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
            // The parcel-number dictionary is consulted only when no section had a non-blank
            // value; unlike the sections, a blank value here is returned as an empty string
            // instead of being skipped.
            if (sidecar.Dictionaries.TryGetValue(AutoCadSidecarDictionaryNames.ParcelNumber, out var dictionary)
                && dictionary.TryGetValue(key, out var dictionaryValue))
            {
                // Invariant culture keeps a stored numeric object formatted with a '.' decimal
                // point, which ParseOrDefault's first attempt reads back exactly.
                return Convert.ToString(dictionaryValue, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            }
            // An empty string stands for "not found"; ReadDouble turns it into its fallback.
            return string.Empty;
        }
        /// <summary>
        /// All counts are written with invariant culture, so they read back the same through
        /// ParseOrDefault on any system; the flag is stored as lowercase "true" or "false".
        /// </summary>
        private static void WriteStats(
            GalriNor.App.CAD.Models.CadNodSidecarData sidecar,
            MultipleSheetCleanupStats summary,
            bool boundarySurveyInTowerMultiple)
        {
            Subdivision.SidecarStore.StoreValueSet(
                sidecar,
                AutoCadSidecarSectionNames.ConfigReadDia,
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    [AutoCadSidecarInputKeys.ParcelNoFromSummaryOrPid] =
                        boundarySurveyInTowerMultiple
                            ? AutoCadNodNumberFormatting.SummaryPaging
                            : AutoCadSidecarSectionNames.ConfigReadDia,
                    [AutoCadSidecarInputKeys.NumMess] = AutoCadSidecarHelpers.DefaultCopies.ToString(CultureInfo.InvariantCulture),
                    [AutoCadSidecarInputKeys.MsgTxSc] = boundarySurveyInTowerMultiple.ToString(CultureInfo.InvariantCulture).ToLowerInvariant(),
                    [AutoCadSidecarInputKeys.TextStylesUpdated] = summary.TextStylesUpdated.ToString(CultureInfo.InvariantCulture),
                    [AutoCadSidecarInputKeys.BlocksSynchronized] = summary.BlocksSynchronized.ToString(CultureInfo.InvariantCulture),
                    [AutoCadSidecarInputKeys.AttributesSynchronized] = summary.AttributesSynchronized.ToString(CultureInfo.InvariantCulture),
                    [AutoCadSidecarInputKeys.UpdatedTextEntities] = summary.UpdatedTextEntities.ToString(CultureInfo.InvariantCulture),
                    [AutoCadSidecarInputKeys.UpdatedAdjoiningParcelLines] = summary.UpdatedAdjoiningParcelLines.ToString(CultureInfo.InvariantCulture),
                    [AutoCadSidecarInputKeys.CreatedAdjoiningParcelLines] = summary.CreatedAdjoiningParcelLines.ToString(CultureInfo.InvariantCulture),
                    [AutoCadSidecarInputKeys.SheetMatchLinesCreated] = summary.SheetMatchLinesCreated.ToString(CultureInfo.InvariantCulture),
                    [AutoCadSidecarInputKeys.IntersectingSplitBdryDeleted] = summary.IntersectingSplitBdryDeleted.ToString(CultureInfo.InvariantCulture),
                    [AutoCadSidecarInputKeys.WipeoutsCreated] = summary.WipeoutsCreated.ToString(CultureInfo.InvariantCulture),
                    [AutoCadSidecarInputKeys.CornerMonumentsCreated] = summary.CornerMonumentsCreated.ToString(CultureInfo.InvariantCulture),
                    [AutoCadSidecarInputKeys.CornerLabelsUpdated] = summary.CornerLabelsUpdated.ToString(CultureInfo.InvariantCulture),
                    [AutoCadSidecarInputKeys.SplitBoundaryDeletedEntities] = summary.SplitBoundaryDeletedEntities.ToString(CultureInfo.InvariantCulture),
                    [AutoCadSidecarInputKeys.SplitBdryOffsetEntitiesDeleted] = summary.SplitBdryOffsetEntitiesDeleted.ToString(CultureInfo.InvariantCulture),
                    [AutoCadSidecarInputKeys.SectionGuideDeletedEntities] = summary.SectionGuideDeletedEntities.ToString(CultureInfo.InvariantCulture),
                    [AutoCadSidecarInputKeys.SectionGuideTrimmedEntities] = summary.SectionGuideTrimmedEntities.ToString(CultureInfo.InvariantCulture),
                    [AutoCadSidecarInputKeys.ClusterLabelsAdded] = summary.ClusterLabelsAdded.ToString(CultureInfo.InvariantCulture),
                    [AutoCadSidecarInputKeys.ClusterEntitiesDeleted] = summary.ClusterEntitiesDeleted.ToString(CultureInfo.InvariantCulture),
                    [AutoCadSidecarInputKeys.ClusterLayersDeleted] = summary.ClusterLayersDeleted.ToString(CultureInfo.InvariantCulture),
                    [AutoCadSidecarInputKeys.LastReceived] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                },
                true);
        }
        /// <summary>
        /// Each BoundaryCleanup instance creates and keeps its own TextAnnotationTools.
        /// </summary>
        private readonly Geometry.TextAnnotationTools textAnnotationTools = new();
        public BoundaryCleanup() { }
        /// <summary>
        /// Groups three counts from adjoining-line generation: adjoining lines, sheet match lines
        /// and deleted split-boundary entities.
        /// </summary>
        private sealed record AdjoiningGenerationResult(
            int AdjoiningLines,
            int SheetMatchLines,
            int DeletedSplitBdry);
        /// <summary>
        /// Lookups ignore case, so "pid" and "PID" both count as members; a duplicate constant in
        /// this initializer would be collapsed without error.
        /// </summary>
        private static readonly HashSet<string> PidLikeReferenceNames = new(StringComparer.OrdinalIgnoreCase)
        {
            AutoCadSidecarInputKeys.Pid,
            AutoCadSidecarInputKeys.ParcelNoFromSummaryPid,
            AutoCadSidecarInputKeys.DraftNo,
            AutoCadSidecarInputKeys.DraftParcelId,
            AutoCadSidecarInputKeys.PlanParcelId,
            AutoCadSidecarInputKeys.DraftParcelCobId,
            AutoCadSidecarInputKeys.PlanParcelCobId,
            AutoCadSidecarInputKeys.Pic,
        };
        /// <summary>
        /// Holds a direction vector, its normal and a template line, plus running totals.
        /// DistanceSum and Count are settable and start at zero, so a caller can add to them one
        /// line at a time.
        /// </summary>
        private sealed class LineGroup
        {
            public LineGroup(
                double dirX,
                double dirY,
                double normalX,
                double normalY,
                ScLine template)
            {
                DirX = dirX;
                DirY = dirY;
                NormalX = normalX;
                NormalY = normalY;
                Template = template;
            }

            public double DirX { get; }
            public double DirY { get; }
            public double NormalX { get; }
            public double NormalY { get; }
            public ScLine Template { get; }
            public double DistanceSum { get; set; }
            public int Count { get; set; }

            /// <summary>
            /// The property cannot be reassigned, but the list starts empty and entries can be
            /// added to it.
            /// </summary>
            public List<(double Start, double End)> Intervals { get; } = [];
        }
        /// <summary>
        /// Pairs a line with its length and the start and end values of its interval.
        /// </summary>
        private sealed record LineInterval(
            ScLine Line,
            double Length,
            double IntervalStart,
            double IntervalEnd);
        /// <summary>
        /// Counts of blocks processed and attributes synchronized by one attribute sync.
        /// </summary>
        private sealed record AttributeSyncResult(int BlocksProcessed, int AttributesSynchronized);
        /// <summary>
        /// Counts of corner monuments and corner labels created by one corner cleanup.
        /// </summary>
        private sealed record CornerCleanupResult(int CornerMonumentsCreated, int CornerLabelsCreated);
        private sealed partial record SplitBoundaryCleanupResult(
            int ProcessedEntities,
            int DeletedEntities,
            int AdjoiningParcelNoDeleted,
            int SplitBdryOffsetEntitiesDeleted);
    }
}
