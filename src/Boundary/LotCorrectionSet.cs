/*
 * Holds bearing and distance corrections keyed first by lot number and then by row index, and
 * hands them out one row at a time. FindCorrection is the only lookup, and each successful match
 * increments AppliedCorrections, so the counter is shared mutable state that also counts repeated
 * lookups of the same row.
 */
using System;
using System.Collections.Generic;

namespace Boundary
{
    /// <summary>
    /// Obsolete with error set to true, so code outside this type that references it fails to
    /// compile.
    /// </summary>
    [Obsolete("Lot Description uses LdcConformanceContext through LdcConformanceAnnotationService.", error: true)]
    public sealed class LotCorrectionSet
    {
        public LotCorrectionSet(
            bool enabled,
            IReadOnlyDictionary<string, Dictionary<int, BearingDistance>> corrections,
            IReadOnlyList<string> warnings,
            int loadedCorrections)
        {
            Enabled = enabled;
            Corrections = corrections;
            Warnings = warnings;
            LoadedCorrections = loadedCorrections;
        }

        public bool Enabled { get; }
        public IReadOnlyDictionary<string, Dictionary<int, BearingDistance>> Corrections { get; }
        public IReadOnlyList<string> Warnings { get; }
        public int LoadedCorrections { get; }
        public int AppliedCorrections { get; private set; }
        /// <summary>
        /// One shared instance with Enabled false, so its lookups always return null and never
        /// change the counter.
        /// </summary>
        public static LotCorrectionSet Disabled { get; } = new(
            false,
            new Dictionary<string, Dictionary<int, BearingDistance>>(StringComparer.OrdinalIgnoreCase),
            Array.Empty<string>(),
            0);

        public BearingDistance? FindCorrection(PolylineAnnotation row, int rowIndex)
        {
            // Lookups are skipped for lots with a null or blank number.
            if (!Enabled || string.IsNullOrWhiteSpace(row.LotNumber))
            {
                return null;
            }

            if (Corrections.TryGetValue(row.LotNumber, out var byRow)
                && byRow.TryGetValue(rowIndex, out var correction))
            {
                // Counted only when both the lot key and the row index match.
                AppliedCorrections++;
                return correction;
            }

            return null;
        }
    }
}
