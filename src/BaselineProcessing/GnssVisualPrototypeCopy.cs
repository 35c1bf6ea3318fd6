namespace BaselineProcessing;

/// <summary>
/// Station names, statuses and texts of the sample GNSS projects that GnssSampleFactory builds.
/// </summary>
public static class GnssVisualPrototypeCopy
{
    // Station names. Baselines look stations up by exact name.
    public const string Base1 = "BASE_01";
    public const string Base2 = "BASE_02";
    public const string UnknownA = "UNK_A";
    public const string UnknownB = "UNK_B";
    public const string Cp1 = "CP_01";

    // Station types and coordinate statuses.
    public const string KnownCor = "Known COR";
    public const string Known = "Known";
    public const string CoordinateStatusKnown = "Known";
    public const string CoordinateStatusUnknown = "Unknown";
    public const string FreePoint = "Free Point";
    public const string CheckPoint = "Check Point";
    public const string Rover = "Rover";
    public const string MovingPoints = "Moving Points";
    public const string BuildingPoint = "Building Point";
    public const string NotRun = "Not Run";

    // Receivers and antennas.
    public const string LeicaGr25 = "Leica GR25";
    public const string LeicaGr20 = "Leica GR20";
    public const string LeicaGr18 = "Leica GR18";
    public const string AntennaTrmInvHeight = "TRM INV HEIGHT";
    public const string AntennaTrmZ0 = "TRM Z0";
    public const string GnssPlaceholder = "GNSS Placeholder";
    public const string GeoidModelEvg2012 = "EVG2012";

    // Sessions and scenarios.
    public const string Session1 = "Session 1";
    public const string Session2 = "Session 2";
    public const string Session3 = "Session 3";
    public const string Session4 = "Session 4";
    public const string Session5 = "Session 5";
    public const string BetweenControls = "Between Controls";
    public const string ScenarioStarNetwork = "Star Network";
    public const string ScenarioTwoKnownControls = "Two Known Controls";
    public const string ScenarioLeapfrog = "Leapfrog";
    public const string ScenarioMixedControlNetwork = "Mixed Control Network";
    public const string ScenarioMixedControlNetworkShort = "Mixed Control";
    public const string WorkflowTwoKnownControlsLabel = "Dinagat Zone 1 Control Grid";
    public const string WorkflowMixedLabel = "Dinagat Zone 1 Mixed Grid";

    // Solution types; a baseline's solution type and the status counted on the dashboard are the
    // same string.
    public const string Fixed = GnssSolutionStatus.Fixed;
    public const string Float = GnssSolutionStatus.Float;
    public const string Failed = "Failed";
    public const string FixedSolutionStatus = Fixed;
    public const string FloatSolutionStatus = Float;
    public const string FailedSolutionStatus = Failed;
    public const string SimulatedBaselineLogPrefix = nameof(SimulatedBaselineLogPrefix);
    public const string SimulatedBaselineLogSuffix = nameof(SimulatedBaselineLogSuffix);
    public const string SimulatedFailedResultMessage = nameof(SimulatedFailedResultMessage);

    // Overlap statuses.
    public const string KnownControl = "Known Control";
    public const string ValidKnown = "Valid for known control";
    public const string ValidUnknown = "Valid for unknown control";
    public const string TooShort = "Too Short";

    // Dashboard card details.
    public const string ControlsAnchor = nameof(ControlsAnchor);
    public const string UnknownAndCheckPoint = nameof(UnknownAndCheckPoint);
    public const string BuildingControlPoints = nameof(BuildingControlPoints);
    public const string BackupAfter718Days = nameof(BackupAfter718Days);
    public const string BaselinesDetail = nameof(BaselinesDetail);
    public const string HighConfidenceBaseline = nameof(HighConfidenceBaseline);
    public const string LowerConfidenceObservation = nameof(LowerConfidenceObservation);
    public const string RedoOrReclassify = nameof(RedoOrReclassify);
    public const string PrototypeMetricFromQcSummaries = nameof(PrototypeMetricFromQcSummaries);
    public const string DashboardEmptyValue = "-";

    // Tooltip pieces and number formats.
    public const string TooltipSummarySeparator = " | ";
    public const string TooltipBaselineSeparator = " | ";
    public const string TooltipBaselineDashRms = " | RMS ";
    public const string CoordinatesPrefix = " | E,N: ";
    public const string CommaSeparator = ", ";
    public const string DecimalTwoFormat = "0.00";
    public const string DecimalThreeFormat = "0.000";
    public const string UnitMeter = "m";
}
