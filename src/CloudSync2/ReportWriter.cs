/*
 * Produces the audit's output. BuildReportText renders an AuditReport as a sectioned plain-text
 * document, and WriteReport saves that text next to an indented JSON serialization under a
 * timestamped name, then stores both paths back on the report. Summarize derives the AuditSummary
 * counts that the text prints, by matching the read statuses ReportFileReader assigns and each
 * finding's severity against fixed StringTable values. AppendFileList and DisplayValue keep list
 * and placeholder formatting consistent.
 */
using System.Text;
using System.Text.Json;
using Localization;

namespace CloudSync2;

public sealed class ReportWriter
{
    /// <summary>
    /// Creates the output directory if needed, then writes the text file before the JSON file. The
    /// two paths are assigned only after both writes succeed. If the report type serializes them,
    /// the JSON holds their values from before this call, and a failed write leaves them unchanged.
    /// </summary>
    public void WriteReport(AuditReport report)
    {
        Directory.CreateDirectory(report.AuditOutputDirectory);

        var baseName = Path.GetFileNameWithoutExtension(report.DrawingPath);
        if (string.IsNullOrWhiteSpace(baseName))
        {
            // A drawing path with no file name, such as a blank one, falls back to a fixed base
            // name.
            baseName = StringTable.ug();
        }

        // Appending DateTime.Now.Ticks makes names from separate runs differ, so earlier reports
        // in the same directory are not overwritten; both files share this stem and differ only in
        // extension.
        var fileStem = baseName + StringTable.GetString17804() + DateTime.Now.Ticks;
        var textPath = Path.Combine(report.AuditOutputDirectory, fileStem + StringTable.aIz());
        var jsonPath = Path.Combine(report.AuditOutputDirectory, fileStem + StringTable.bIF());

        File.WriteAllText(textPath, this.BuildReportText(report), Encoding.UTF8);
        File.WriteAllText(jsonPath, JsonSerializer.Serialize(report, JsonOptions), Encoding.UTF8);

        report.TextReportPath = textPath;
        report.JsonReportPath = jsonPath;
    }

    /// <summary>
    /// Sections appear in a fixed order: metadata, counts, read files, boundary sources, findings.
    /// Boundary counts and boundary sources appear only when BoundaryAudit is set, and the file
    /// section only when there is at least one file. The findings header is always written, even
    /// with no findings.
    /// </summary>
    public string BuildReportText(AuditReport report)
    {
        var builder = new StringBuilder();
        builder.AppendLine(StringTable.GetString17805());
        builder.AppendLine(StringTable.CbK() + report.GeneratedAt);
        builder.AppendLine(StringTable.bcv() + report.DrawingPath);
        builder.AppendLine(StringTable.bcW() + report.ReportDirectory);
        builder.AppendLine(StringTable.GetString17806() + report.AuditOutputDirectory);
        builder.AppendLine();
        builder.AppendLine(StringTable.eR());
        builder.AppendLine(StringTable.GetString17807() + report.DrawingEntityCount);
        builder.AppendLine(StringTable.GetString17808() + report.DrawingTextItemCount);
        builder.AppendLine(StringTable.GetString17809() + report.Summary.ParcelCount);
        builder.AppendLine(StringTable.GetString17810() + report.Summary.ReadableReportFiles);
        builder.AppendLine(StringTable.GetString17811() + report.Summary.SkippedReportFiles);
        builder.AppendLine(StringTable.GetString17812() + report.Summary.FailedReportFiles);
        // Boundary segment counts sit between the file counts and the severity counts.
        if (report.BoundaryAudit is not null)
        {
            builder.AppendLine(StringTable.GetString17813() + report.BoundaryAudit.DrawingBoundarySegmentCount);
            builder.AppendLine(StringTable.GetString17814() + report.BoundaryAudit.TdTableSegmentCount);
            builder.AppendLine(StringTable.GetString17815() + report.BoundaryAudit.LotDescriptionSegmentCount);
            builder.AppendLine(StringTable.GetString17816() + report.BoundaryAudit.LdcSegmentCount);
            builder.AppendLine(StringTable.GetString17817() + report.BoundaryAudit.DlsdSegmentCount);
        }
        builder.AppendLine(StringTable.GetString17818() + report.Summary.FailCount);
        builder.AppendLine(StringTable.GetString17819() + report.Summary.WarningCount);
        builder.AppendLine(StringTable.GetString17820() + report.Summary.PassCount);
        builder.AppendLine(StringTable.GetString17821() + report.Summary.InfoCount);
        builder.AppendLine();

        if (report.ReportFiles.Count > 0)
        {
            builder.AppendLine(StringTable.GetString17822());
            // Files are listed by path ignoring case, regardless of the order the reader produced;
            // findings below keep their list order.
            foreach (var entry in report.ReportFiles.OrderBy(static e => e.Path, StringComparer.OrdinalIgnoreCase))
            {
                builder.AppendLine(StringTable.CLO() + entry.Path);
                builder.AppendLine(StringTable.GetString17823() + entry.FileType);
                builder.AppendLine(StringTable.GetString17824() + entry.ReadStatus);

                if (!string.IsNullOrWhiteSpace(entry.Notes))
                {
                    builder.AppendLine(StringTable.GetString17825() + entry.Notes);
                }
            }

            builder.AppendLine();
        }

        if (report.BoundaryAudit is not null)
        {
            builder.AppendLine(StringTable.GetString17826());
            AppendFileList(builder, StringTable.GetString17827(), report.BoundaryAudit.DrawingSources);
            AppendFileList(builder, StringTable.GetString17828(), report.BoundaryAudit.TdTableFiles);
            AppendFileList(builder, StringTable.aPS(), report.BoundaryAudit.LotDescriptionFiles);
            AppendFileList(builder, StringTable.CXU(), report.BoundaryAudit.LdcFiles);
            AppendFileList(builder, StringTable.GetString17829(), report.BoundaryAudit.DlsdFiles);
            builder.AppendLine();
        }

        builder.AppendLine(StringTable.GetString17830());
        foreach (var finding in report.Findings)
        {
            // The heading line always shows all five fields; DisplayValue puts a placeholder in
            // any blank one so the layout stays fixed.
            builder.AppendLine(StringTable.GetString17831() + DisplayValue(finding.Severity) + StringTable.btH() + DisplayValue(finding.Category) + StringTable.GetString17832() + DisplayValue(finding.Parcel) + StringTable.bfO() + DisplayValue(finding.Layer) + StringTable.bfo() + DisplayValue(finding.Handle));
            builder.AppendLine(StringTable.GetString17833() + DisplayValue(finding.Message));
            if (!string.IsNullOrWhiteSpace(finding.DrawingSource))
            {
                builder.AppendLine(StringTable.GetString17834() + finding.DrawingSource);
            }
            if (!string.IsNullOrWhiteSpace(finding.ExpectedValue))
            {
                builder.AppendLine(StringTable.GetString17835() + finding.ExpectedValue);
            }
            // The status line appears when either status is present, with the missing side shown
            // as the placeholder.
            if (!string.IsNullOrWhiteSpace(finding.DrawingStatus) || !string.IsNullOrWhiteSpace(finding.ReportStatus))
            {
                builder.AppendLine(StringTable.GetString17836() + DisplayValue(finding.DrawingStatus) + StringTable.Cnd() + DisplayValue(finding.ReportStatus));
            }
            if (!string.IsNullOrWhiteSpace(finding.Recommendation))
            {
                builder.AppendLine(StringTable.GetString17837() + finding.Recommendation);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Counts compare ignoring case, and a file or finding whose value matches none of the
    /// constants is counted nowhere. For example, files with statuses BDO, CWe, cwA and CWe give
    /// readable 1, skipped 2 and failed 1. ReadDirectory marks both ignored and unsupported files
    /// CWe, so both count as skipped, and its CaT findings count as warnings.
    /// </summary>
    public static AuditSummary Summarize(List<Finding> findings, int parcelCount, List<SourceFile> files) =>
        new()
        {
            ParcelCount = parcelCount,
            ReadableReportFiles = files.Count(static f => string.Equals(f.ReadStatus, StringTable.BDO(), StringComparison.OrdinalIgnoreCase)),
            SkippedReportFiles = files.Count(static f => string.Equals(f.ReadStatus, StringTable.CWe(), StringComparison.OrdinalIgnoreCase)),
            FailedReportFiles = files.Count(static f => string.Equals(f.ReadStatus, StringTable.cwA(), StringComparison.OrdinalIgnoreCase)),
            FailCount = findings.Count(static f => string.Equals(f.Severity, StringTable.Cas(), StringComparison.OrdinalIgnoreCase)),
            WarningCount = findings.Count(static f => string.Equals(f.Severity, StringTable.CaT(), StringComparison.OrdinalIgnoreCase)),
            PassCount = findings.Count(static f => string.Equals(f.Severity, StringTable.cwY(), StringComparison.OrdinalIgnoreCase)),
            InfoCount = findings.Count(static f => string.Equals(f.Severity, StringTable.Cat(), StringComparison.OrdinalIgnoreCase))
        };

    /// <summary>
    /// An empty list prints only the label and a fixed suffix on one line; otherwise a label line
    /// is followed by one prefixed line per file, in list order.
    /// </summary>
    private static void AppendFileList(StringBuilder builder, string label, List<string> files)
    {
        if (files.Count == 0)
        {
            builder.AppendLine(StringTable.CLO() + label + StringTable.GetString17838());
            return;
        }

        builder.AppendLine(StringTable.CLO() + label + StringTable.Bbe());
        foreach (var file in files)
        {
            builder.AppendLine(StringTable.bOI() + file);
        }
    }

    /// <summary>
    /// Null, empty or whitespace-only input becomes the BBk placeholder; anything else is trimmed,
    /// so "  A1 " prints as "A1".
    /// </summary>
    private static string DisplayValue(string? value) =>
        string.IsNullOrWhiteSpace(value) ? StringTable.BBk() : value.Trim();

    /// <summary>
    /// Every WriteReport call uses these options; indentation makes the JSON readable alongside the
    /// text report.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
}
