namespace GalriNor.App.ViewModels;

/// <summary>
/// Status, readiness and summary texts of the GNSS network view model.
/// </summary>
internal static class GnssNetworkUiText
{
    /// <summary>
    /// Values come from nameof, so renaming a constant changes the key text. The literal members
    /// below are punctuation or formats used as they stand.
    /// </summary>
    public const string RunningCalculation = nameof(RunningCalculation);
    public const string CalculationCompleted = nameof(CalculationCompleted);
    public const string LastRunFailed = nameof(LastRunFailed);
    public const string NotCalculatedYet = nameof(NotCalculatedYet);

    public const string BaselineReadinessNoReadyBaseline = nameof(BaselineReadinessNoReadyBaseline);
    public const string BaselineReadinessBaseObservation = nameof(BaselineReadinessBaseObservation);
    public const string BaselineReadinessRoverObservation = nameof(BaselineReadinessRoverObservation);
    public const string BaselineReadinessNavigation = nameof(BaselineReadinessNavigation);
    public const string BaselineReadinessReady = nameof(BaselineReadinessReady);
    public const string BaselineReadinessNotReadyPrefix = nameof(BaselineReadinessNotReadyPrefix);
    /// <summary>
    /// A literal full stop that closes the not-ready text, unlike the prefix, which is a name.
    /// </summary>
    public const string BaselineReadinessNotReadySuffix = ".";

    public const string MockProcessingSampleResult = nameof(MockProcessingSampleResult);
    public const string NoNavigationFilesSelected = nameof(NoNavigationFilesSelected);
    public const string ExactNavigationFileRequired = nameof(ExactNavigationFileRequired);

    public const string SelectBaselineBaseMessage = nameof(SelectBaselineBaseMessage);
    public const string SelectSuccessfulBaselineMessage = nameof(SelectSuccessfulBaselineMessage);
    /// <summary>
    /// Literal separator placed between a metric name and its value.
    /// </summary>
    public const string ReportSummaryMetricPrefix = ": ";
    public const string ReportSummaryRoverFallback = nameof(ReportSummaryRoverFallback);
    /// <summary>
    /// Literal arrow joining two points of the summary.
    /// </summary>
    public const string ReportSummaryToMiddle = " -> ";
    public const string ReportSummaryBaselinePrefix = nameof(ReportSummaryBaselinePrefix);
    public const string ReportSummaryGenerateFilesPrefix = nameof(ReportSummaryGenerateFilesPrefix);
    public const string ReportSummaryGenerateFilesMiddle = nameof(ReportSummaryGenerateFilesMiddle);
    public const string ReportUnavailable = "-";
    /// <summary>
    /// One decimal place; for example, a ratio of 3.46 shows as "3.5".
    /// </summary>
    public const string RatioFormat = "0.0";
    public const string ResultsDefaultMessage = nameof(ResultsDefaultMessage);
    public const string GnssProcessingFailedDefault = nameof(GnssProcessingFailedDefault);

    public const string WorkflowStartProjectOrImport = nameof(WorkflowStartProjectOrImport);
    public const string WorkflowAddRinexFiles = nameof(WorkflowAddRinexFiles);
    public const string WorkflowCreateStations = nameof(WorkflowCreateStations);
    public const string WorkflowBuildBaselines = nameof(WorkflowBuildBaselines);
    public const string WorkflowReviewStationsAndBaselines = nameof(WorkflowReviewStationsAndBaselines);
    public const string WorkflowRunProcessing = nameof(WorkflowRunProcessing);
    public const string WorkflowCreateReport = nameof(WorkflowCreateReport);
    public const string WorkflowReady = nameof(WorkflowReady);

    public const string ProjectStepTitle = nameof(ProjectStepTitle);
}

/// <summary>
/// Separators and number formats the GNSS network texts share.
/// </summary>
internal static class GnssNetworkTextFormats
{
    public const string CommaSeparator = ", ";
    public const string Dash = "-";
    /// <summary>
    /// Seven decimal places; for example, 14.12345678 formats as "14.1234568".
    /// </summary>
    public const string DecimalCoordinate7Format = "0.0000000";
    /// <summary>
    /// Three decimal places; for example, 1.23456 formats as "1.235".
    /// </summary>
    public const string DecimalMeter3Format = "0.000";
}
