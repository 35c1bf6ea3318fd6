/*
 * Tracks how an import went by gathering counters and text messages as callers report results,
 * then turns them into a single summary string and a single recommendation. Callers set the
 * counters and flags directly or through the Add methods. The three collections are held in fields
 * and handed out as the same live instances, so whatever callers add shows up in BuildSummary and
 * GetRecommendation. Nothing here resets the state, so one instance serves one import.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CadImport
{
    public sealed class ImportReport
    {
        /// <summary>
        /// Keys are compared without regard to case, so entity type names that differ only in case
        /// share one count.
        /// </summary>
        private readonly Dictionary<string, int> _unsupportedEntityTypes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _messages = new List<string>();
        private readonly List<string> _errorDetails = new List<string>();

        public bool ContainsBlockSection { get; set; }
        public int EntitiesImported { get; set; }
        public int EntitiesSkipped { get; set; }
        public int BlocksImported { get; set; }
        public int BlocksSkipped { get; set; }
        public int InsertsImported { get; set; }
        public int InsertsSkipped { get; set; }
        public int AttributeDefinitionsImported { get; set; }
        public int AttributeReferencesImported { get; set; }
        public int InvalidGeometrySkipped { get; set; }
        /// <summary>
        /// Returns the field itself rather than a copy, so callers add or increment counts here
        /// directly.
        /// </summary>
        public Dictionary<string, int> UnsupportedEntityTypes => _unsupportedEntityTypes;
        public List<string> Messages => _messages;
        public List<string> ErrorDetails => _errorDetails;

        public void AddMessage(string message)
        {
            _messages.Add(message);
        }

        /// <summary>
        /// Raises only InvalidGeometrySkipped, not EntitiesSkipped, and records the message in
        /// Messages only.
        /// </summary>
        public void AddSkippedGeometry(string entityType, int entityIndex, string reason)
        {
            InvalidGeometrySkipped++;
            var msg = $"{Localization.StringTable.ddm()}{entityType}{Localization.StringTable.ddN()}{entityIndex}{Localization.StringTable.bIz()}{reason}{Localization.StringTable.aRH()}";
            _messages.Add(msg);
        }

        /// <summary>
        /// Needs a non-null exception, because ex.GetType() runs first. The short text goes into
        /// Messages. ErrorDetails gets that text plus the full exception string, and the summary's
        /// error section counts those entries.
        /// </summary>
        public void AddErrorMessage(string entityType, int entityIndex, Exception ex)
        {
            var msg = $"{Localization.StringTable.ddn()}{entityType}{Localization.StringTable.ddN()}{entityIndex}{Localization.StringTable.bIz()}{ex.GetType().Name}{Localization.StringTable.bIz()}{ex.Message}{Localization.StringTable.aRH()}";
            _messages.Add(msg);
            _errorDetails.Add($"{msg}{Environment.NewLine}{ex}");
        }

        /// <summary>
        /// Always prints the imported counts. Each other section appears only when its counters are
        /// nonzero, in this order: attributes, skips, then unsupported types, invalid geometry and
        /// errors.
        /// </summary>
        public string BuildSummary()
        {
            // If any one skip counter is positive, all three are printed. For example, 0, 2 and 0
            // still shows all three values.
            var skipDetail = EntitiesSkipped > 0 || BlocksSkipped > 0 || InsertsSkipped > 0
                ? $"{Localization.StringTable.dci()}{EntitiesSkipped}{Localization.StringTable.dcw()}{BlocksSkipped}{Localization.StringTable.ddO()}{InsertsSkipped}{Localization.StringTable.ddo()}"
                : string.Empty;

            var attrDetail = AttributeDefinitionsImported > 0 || AttributeReferencesImported > 0
                ? $"{Localization.StringTable.iR()}{AttributeDefinitionsImported}{Localization.StringTable.ddP()}{AttributeReferencesImported}{Localization.StringTable.ddp()}"
                : string.Empty;

            // Sorting the keys without case makes the output the same whatever order the types
            // were counted in. Each entry is a type name, a separator and its count.
            var unsupportedDetail = UnsupportedEntityTypes.Count > 0
                ? Localization.StringTable.ddQ() + string.Join(Localization.StringTable.iR(), UnsupportedEntityTypes.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).Select(kv => kv.Key + Localization.StringTable.bIz() + kv.Value)) + Localization.StringTable.aRH()
                : string.Empty;

            var invalidDetail = InvalidGeometrySkipped > 0
                ? $"{Localization.StringTable.ddq()}{InvalidGeometrySkipped}{Localization.StringTable.aRH()}"
                : string.Empty;

            var errorDetail = ErrorDetails.Count > 0
                ? $"{Localization.StringTable.ddR()}{ErrorDetails.Count}{Localization.StringTable.aRH()}"
                : string.Empty;

            return $"{Localization.StringTable.bZc()}{EntitiesImported}{Localization.StringTable.dcw()}{BlocksImported}{Localization.StringTable.ddO()}{InsertsImported}{Localization.StringTable.ddo()}{attrDetail}{skipDetail}{Localization.StringTable.aRH()}{unsupportedDetail}{invalidDetail}{errorDetail}";
        }

        /// <summary>
        /// The checks run in priority order and the first match wins. For example, BlocksImported 3
        /// with InsertsSkipped 1 returns the first message even when unsupported types are also
        /// recorded.
        /// </summary>
        public string GetRecommendation()
        {
            if (BlocksImported > 0 && InsertsSkipped > 0)
            {
                return Localization.StringTable.ddr();
            }

            if (ContainsBlockSection)
            {
                return Localization.StringTable.ddS();
            }

            if (UnsupportedEntityTypes.Count > 0)
            {
                // Lists the type names only, without their counts, sorted the same way as in the
                // summary.
                var list = string.Join(Localization.StringTable.iR(), UnsupportedEntityTypes.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase));
                return Localization.StringTable.dds() + list + Localization.StringTable.aRH();
            }

            return Localization.StringTable.ddT();
        }
    }
}
