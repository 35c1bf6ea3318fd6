/*
 * Wraps an entity-counter exporter so callers can export a drawing report with its sidecar data
 * through either of two exporter members.
 */
using GalriNor.App.CAD.Models;

namespace App.Validation
{
    /// <summary>Façade that forwards report exports to the underlying exporter.</summary>
    public sealed class ReportExporter
    {
        private readonly global::Boundary.EntityCounter exporter;

        public ReportExporter(global::Boundary.EntityCounter exporter = null)
        {
            // When no instance is passed, a new default one is created, which lets callers supply
            // their own.
            this.exporter = exporter ?? new global::Boundary.EntityCounter();
        }

        public GalriNor.App.Services.Survey.LdcReportExportResult ExportReport(global::CadImport.CadDrawing drawing, GalriNor.App.CAD.Models.CadNodSidecarData sidecar, string outputPath)
        {
            return exporter.A(drawing, sidecar, outputPath);
        }

        public GalriNor.App.Services.Survey.LdcReportExportResult ExportReportWithSidecar(global::CadImport.CadDrawing drawing, GalriNor.App.CAD.Models.CadNodSidecarData sidecar, string outputPath)
        {
            // This passes the same arguments as ExportReport but calls a different member of the
            // exporter.
            return exporter.ExportLdcReport(drawing, sidecar, outputPath);
        }
    }
}
