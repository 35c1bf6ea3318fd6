/*
 * Carries an export outcome as a success flag, a message, the traverse rows and a JSON file path.
 */
using System.Collections.Generic;
using App.LotAdjustment;

namespace GalriNor.App.Services.Survey
{
    public sealed record SettingAlongBoundaryExportResult(
        bool Success,
        string Message,
        IReadOnlyList<TraverseRow> Rows,
        string JsonFilePath);
}
