/*
 * Holds the outcome of a GNSS/CAD workspace action, whose item count and primary path default to
 * zero and empty, plus the display toggles for Control diagram generation.
 */
using GalriNor.App.Models;

namespace GalriNor.App.Services.Gnss
{
    /// <summary>
    /// GNSS / CAD ワークスペース操作結果
    /// </summary>
    public sealed record GnssCadWorkspaceActionResult(
        bool Succeeded,
        string Message,
        int ItemCount = 0,
        string PrimaryPath = "")
    {
    }

    /// <summary>
    /// Control 図面生成のオプション
    /// </summary>
    public sealed class GnssControlDiagramOptions
    {
        /// <summary>
        /// All three toggles start enabled, so a fresh options instance shows lengths, RMS and
        /// solution until a caller turns them off.
        /// </summary>
        public bool ShowLengths { get; set; } = true;
        public bool ShowRms { get; set; } = true;
        public bool ShowSolution { get; set; } = true;
    }
}
