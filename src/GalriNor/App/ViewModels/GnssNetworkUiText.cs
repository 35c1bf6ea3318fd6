namespace GalriNor.App.ViewModels;

/// <summary>
/// Status, readiness and summary texts of the GNSS network view model.
/// </summary>
internal static class GnssNetworkUiText
{
    public const string RunningCalculation = "Calculating...";
    public const string CalculationCompleted = "Calculation completed.";
    public const string LastRunFailed = "The last calculation failed.";
    public const string NotCalculatedYet = "Not calculated yet.";

    public const string BaselineReadinessNoReadyBaseline = "No baseline is ready for processing.";
    public const string BaselineReadinessBaseObservation = "base observation file";
    public const string BaselineReadinessRoverObservation = "rover observation file";
    public const string BaselineReadinessNavigation = "known base coordinates";
    public const string BaselineReadinessReady = "Ready to process.";
    public const string BaselineReadinessNotReadyPrefix = "Missing: ";
    public const string BaselineReadinessNotReadySuffix = ".";

    public const string MockProcessingSampleResult = "Sample result from deterministic mock processing.";
    public const string NoNavigationFilesSelected = "No navigation files selected.";
    public const string ExactNavigationFileRequired = "A navigation file for the observation period is required.";

    public const string SelectBaselineBaseMessage = "Select a baseline to show its base station.";
    public const string SelectSuccessfulBaselineMessage = "Select a successfully processed baseline.";
    public const string ReportSummaryMetricPrefix = ": ";
    public const string ReportSummaryRoverFallback = "Rover";
    public const string ReportSummaryToMiddle = " -> ";
    public const string ReportSummaryBaselinePrefix = " | Solution: ";
    public const string ReportSummaryGenerateFilesPrefix = "Log: ";
    public const string ReportSummaryGenerateFilesMiddle = " | Position output: ";
    public const string ReportUnavailable = "-";
    public const string RatioFormat = "0.0";
    public const string ResultsDefaultMessage = "No processing result yet.";
    public const string GnssProcessingFailedDefault = "GNSS processing failed.";

    public const string WorkflowStartProjectOrImport = "Start a project or import field data.";
    public const string WorkflowAddRinexFiles = "Add RINEX observation files.";
    public const string WorkflowCreateStations = "Create stations from the observation files.";
    public const string WorkflowBuildBaselines = "Build baselines.";
    public const string WorkflowReviewStationsAndBaselines = "Review stations and enable at least one baseline.";
    public const string WorkflowRunProcessing = "Run baseline processing.";
    public const string WorkflowCreateReport = "Create the report.";
    public const string WorkflowReady = "The workflow is complete.";

    public const string ProjectStepTitle = "Project";
}

/// <summary>
/// Separators and number formats the GNSS network texts share.
/// </summary>
internal static class GnssNetworkTextFormats
{
    public const string CommaSeparator = ", ";
    public const string Dash = "-";
    public const string DecimalCoordinate7Format = "0.0000000";
    public const string DecimalMeter3Format = "0.000";
}
