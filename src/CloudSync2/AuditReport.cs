namespace CloudSync2
{
    /// <summary>
    /// Result of auditing a drawing against the survey report files beside it: where it was read
    /// from and written to, what was found, and the counts ReportWriter prints.
    /// </summary>
    public sealed class AuditReport
    {
        public string GeneratedAt { get; set; } = string.Empty;
        public string DrawingPath { get; set; } = string.Empty;
        public string ReportDirectory { get; set; } = string.Empty;
        public string AuditOutputDirectory { get; set; } = string.Empty;
        public string TextReportPath { get; set; } = string.Empty;
        public string JsonReportPath { get; set; } = string.Empty;
        public int DrawingEntityCount { get; set; }
        public int DrawingTextItemCount { get; set; }
        public int ParcelCount { get; set; }
        public AuditSummary Summary { get; set; } = new();
        public BoundaryAudit? BoundaryAudit { get; set; }
        public List<SourceFile> ReportFiles { get; set; } = new();
        public List<Finding> Findings { get; set; } = new();
    }

    /// <summary>
    /// Counts of the parcels, the report files by read status and the findings by severity.
    /// </summary>
    public sealed class AuditSummary
    {
        public int ParcelCount { get; set; }
        public int ReadableReportFiles { get; set; }
        public int SkippedReportFiles { get; set; }
        public int FailedReportFiles { get; set; }
        public int FailCount { get; set; }
        public int WarningCount { get; set; }
        public int PassCount { get; set; }
        public int InfoCount { get; set; }
    }

    /// <summary>
    /// Boundary segments counted in the drawing and in each kind of source file, with the files
    /// each count came from.
    /// </summary>
    public sealed class BoundaryAudit
    {
        public int DrawingBoundarySegmentCount { get; set; }
        public int TdTableSegmentCount { get; set; }
        public int LotDescriptionSegmentCount { get; set; }
        public int LdcSegmentCount { get; set; }
        public int DlsdSegmentCount { get; set; }
        public List<string> DrawingSources { get; set; } = new();
        public List<string> TdTableFiles { get; set; } = new();
        public List<string> LotDescriptionFiles { get; set; } = new();
        public List<string> LdcFiles { get; set; } = new();
        public List<string> DlsdFiles { get; set; } = new();
    }
}
