namespace GalriNor.App.Services.Report;

/// <summary>
/// File and folder names used when report, project-export and support files are placed.
/// </summary>
public static class SettingsService
{
    public const string DefaultReportFileStem = "Report";
    public const string DefaultProjectFolderName = "SeltaNo";
    public const string ReportFileStampFormat = "yyyyMMdd_HHmmss";
    public const string ReportFileSubfolderName = "Reports";
    public const string ReportOutputFileSuffix = "_Report.txt";
    public const string ProjectExportFileSuffix = "_ProjectExport.txt";
    public const string SupportFileName = "NodJsonImport.json";
    public const string UntitledDrawingName = "Untitled";
}
