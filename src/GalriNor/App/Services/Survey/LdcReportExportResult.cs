/*
 * Holds the outcome of an export: its status, its message, the output path, sheet counts and any
 * adapter messages.
 */
using System.Collections.Generic;

namespace GalriNor.App.Services.Survey
{
    public sealed record LdcReportExportResult(
        bool Success,
        string Message,
        string? OutputPath = null,
        int SheetCount = 0,
        int MotherLotSheetCount = 0,
        int ResultantLotSheetCount = 0,
        IReadOnlyList<string>? AdapterMessages = null)
    {
        /// <summary>
        /// Leaves the path and adapter messages null and every count at zero.
        /// </summary>
        public static LdcReportExportResult Failure(string message)
            => new(false, message);
    }
}
