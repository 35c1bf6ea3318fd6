using System.Globalization;
using CadImport;
using GalriNor.App.CAD.Services;

namespace CloudSync2;

/// <summary>
/// Audits the open drawing against the survey report files in its folder and writes the text and
/// JSON report beside them.
/// </summary>
public sealed class AuditReportBuilder
{
    private const string AuditFolderName = "Audit";

    public AuditReport BuildAndWriteReport(CadOpenDocument document)
    {
        var findings = new List<Finding>();
        // An unsaved drawing falls back to its bridge source; with neither there is no report
        // folder and only the drawing itself is audited.
        string drawingPath = !string.IsNullOrWhiteSpace(document.FilePath) ? document.FilePath : document.BridgeSourceFilePath ?? string.Empty;
        string reportDirectory = string.IsNullOrWhiteSpace(drawingPath) ? string.Empty : Path.GetDirectoryName(Path.GetFullPath(drawingPath)) ?? string.Empty;

        List<SourceFile> files = string.IsNullOrWhiteSpace(reportDirectory) || !Directory.Exists(reportDirectory)
            ? new List<SourceFile>()
            : new ReportFileReader().ReadDirectory(reportDirectory, findings);
        DrawingModel drawing = new DrawingAnalyzer().AnalyzeDrawing(document.Engine, findings);

        var report = new AuditReport
        {
            GeneratedAt = DateTime.Now.ToString("O", CultureInfo.InvariantCulture),
            DrawingPath = drawingPath,
            ReportDirectory = reportDirectory,
            AuditOutputDirectory = Path.Combine(string.IsNullOrWhiteSpace(reportDirectory) ? Path.GetTempPath() : reportDirectory, AuditFolderName),
            DrawingEntityCount = drawing.EntityCount,
            DrawingTextItemCount = drawing.TextItems.Count,
            ParcelCount = drawing.Parcels.Count,
            ReportFiles = files,
            Findings = findings,
            Summary = ReportWriter.Summarize(findings, drawing.Parcels.Count, files)
        };
        new ReportWriter().WriteReport(report);
        return report;
    }
}
