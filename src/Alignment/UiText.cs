using Localization;

namespace Alignment;

/// <summary>
/// Texts of the certification block and of the GNSS dialog's confirmations. Button captions the
/// string table already holds come from there.
/// </summary>
public static class UiText
{
    public static string MiscOk => StringTable.BtnOk();
    public static string MiscTextYes => StringTable.Yes();
    public static string GnssConfirmYes => StringTable.Yes();
    public static string GnssConfirmCancel => StringTable.Cancel();
    public static string ExcelAllFilesFilterDisplayName => StringTable.AllFilesTypeName();

    public const string GnssOverwriteConfirmTitle = "Overwrite file";
    public const string GnssOverwriteConfirmMessage = "The file already exists. Overwrite it?";
    public const string GnssClearProject = "Clear the GNSS project?";
    public const string GnssConfirmClearPanel = "Clear panel";
    public const string GnssExportSetupTitle = "Export setup";
    public const string GnssStationSetupReviewMessage = "Some stations are not set up for export.";
    public const string GnssStationSetupContinue = "Continue";
    public const string GnssStationSetupReviewStations = "Review stations";
    public const string GnssCopyOutputFolder = "Copy output folder";
    public const string GnssMessageCsvFilesSavedInFolder = "CSV files saved in the output folder.";
    public const string GnssSaveProjectConfirmTitle = "Save project";
    public const string GnssSaveProjectConfirmMessage = "Save the GNSS project before closing?";
    public const string OptimizeOrthometricMessageWindowRequired = "A main window is required to show this message.";

    /// <summary>
    /// Punctuation, number formats and the plan and tract type values read from drawing data.
    /// </summary>
    public static class Common
    {
        public const string Space = " ";
        public const string WordSeparator = " ";
        public const string SentenceEnd = ".";
        public const string ColonSeparator = ": ";
        public const string PreciseNumberFormat = "0.###";
        public const string NumberGroupSeparator = ",";
        public const string PaddedNumberSeparator = "\\P";
        public const string GraphemeJoiner = "\u200D";
        public const string PlanTypeSurface = "Surface";
        public const string PlanTypeMineral = "Mineral";
        public const string PlanTypeSurfaceLegacy = "Surface Plan";
        public const string PlanTypeMineralLegacy = "Mineral Plan";
        public const string StateLeaseType = "State Lease";
        public const string StateLeaseAbbrType = "SL";
        public const string StateLeaseLegacyType = "StateLease";
    }

    /// <summary>
    /// Layer colour, text colour and linetype of the certification entities.
    /// </summary>
    public static class Cad
    {
        public const string CertificationLayerColor = "White";
        public const string CertificationTextColor = "ByLayer";
        public const string DefaultLinetype = "Continuous";
    }

    /// <summary>
    /// Pieces of the certification text and of its check and insert messages.
    /// </summary>
    public static class Certification
    {
        // Modes.
        public const string ModeSurfaceStateLease = "surface (state lease)";
        public const string ModeMineral = "mineral";
        public const string ModeSurface = "surface";
        public const string ModeTitle = "title";
        public const string ModeReport = "report";
        public const string ModeBoundaryOnly = "boundary only";
        public const string NoCertificationModeSelected = "No certification mode is selected.";
        public const string UsingMineralCoalMode = "Using the mineral certification for a mineral plan.";
        public const string UsingSurfaceOption2Unknown = "Tract type is unknown; using the surface certification.";
        public const string UsingBoundaryOnly = "Using the boundary-only certification.";
        public const string TractTypeExplanationPrefix = "Tract type ";
        public const string StateLeaseExplanationSuffix = " is a state lease.";
        public const string NotStateLeaseExplanationSuffix = " is not a state lease.";

        // Insertion.
        public const string DeleteCertificationEntities = "Delete certification";
        public const string InsertCertification = "Insert certification";
        public const string InsertedMessagePrefix = "Inserted ";
        public const string InsertedAtOrigin = " certification at ";
        public const string CoordinateSeparator = ", ";
        public const string ClearedPrefix = " Replaced ";
        public const string ClearedSuffix = " existing certification entities.";
        public const string CertificationHeading = "CERTIFICATION";
        public const string BoundaryTitleHeading = "BOUNDARY AND TITLE";
        public const string MorePartOfDescriptionSuffix = " (more particularly described)";

        // Certification statement.
        public const string HardnessPrefix = "I certify that this survey of ";
        public const string HardnessByPrefix = " was made by ";
        public const string MineralHardnessPrefix = "I certify that this mineral survey was made by ";
        public const string TitleHardnessPrefix = "I certify that this title survey was made by ";
        public const string HardnessOrientationSuffix = ".";
        public const string HardnessListSeparator = ", ";
        public const string AndWithSpaces = " and ";
        public const string SerialAnd = " and ";
        public const string BoundaryAndTitleBlockPlaceholder = "[boundary and title block]";
        public const string BoundaryReportPlaceholder = "[boundary report]";
        public const string ReportFolderPrefix = "Report folder: ";
        public const string ReportTitleSuffix = " REPORT";
        public const string MissingReportHardness = "The report certification text is missing.";
        public const string MissingValuePrefix = "Missing value for ";
        public const string MissingValueSuffix = ".";

        // Report data check.
        public const string ReportDataDiffers = "Report lot data differs from the survey.";
        public const string FieldWord = " field";
        public const string MismatchDetailsSeparator = ": ";
        public const string SurveyDifferencesFoundPrefix = "Survey/boundary differences found in ";
        public const string MissingSurveyDataJson = "The survey lot data file is missing.";
        public const string HardnessSurveyDataUnavailable = "Survey lot data is unavailable.";
        public const string CouldNotReadPrefix = "Could not read ";
        public const string AtPathSeparator = " at ";
        public const string FromFileSeparator = " in ";
        public const string InvalidJsonValue = "Invalid JSON value";
        public const string JsonValueMarker = "JSON value";
        public const string JsonKeyPrefix = "Invalid value for key '";
        public const string JsonKeySuffix = "'";
        public const string JsonPathPrefix = " Path: ";
        public const string NumericValuePrefix = "Numeric value '";
        public const string NumericValueUnparsedSuffix = "' could not be parsed.";
        public const string NumericValueNotFiniteSuffix = "' is not finite.";
        public const string UnexpectedTokenPrefix = "Unexpected token ";
        public const string UnexpectedTokenSuffix = " for a numeric value.";

        // Difference report.
        public const string UnknownLotPlaceholder = "(unknown lot)";
        public const string NoLinePlaceholder = "(no line)";
        public const string AreaChangeLotPrefix = "the area of lot ";
        public const string AreaChangeLotSeparator = " is ";
        public const string AreaChangePrefix = "the area is ";
        public const string AreaIncorrectSeparator = " (not ";
        public const string AreaChangeSuffix = ")";
        public const string HardnessCorrectValuePrefix = "the bearing is ";
        public const string HardnessIncorrectValueSeparator = " (not ";
        public const string HardnessDistancePrefix = "the distance is ";
        public const string HardnessDistanceSeparator = " (not ";
        public const string HardnessDistanceSuffix = ")";
        public const string LinePrefix = "line ";
        public const string LineLotSeparator = " of lot ";
        public const string LineChangesSeparator = ": ";
        public const string AdjoiningCorrectSeparator = ": the adjoining owner is ";
        public const string AdjoiningIncorrectSeparator = " (not ";
        public const string AdjoiningSuffix = ")";
        public const string AdjoiningChangesPrefix = "Adjoining owners changed: ";
        public const string AdjoiningChangesContinuation = "Also, ";
        public const string ReportHardnessPrefix = "As surveyed by ";
        public const string ReportHardnessChangeSeparator = ", ";
        public const string ReportHardnessTechSeparator = "; see ";
        public const string ReportHardnessSeeSeparator = "; see ";
        public const string MissingReportPartsSeparator = " ";
        public const string DegreeSuffix = "°";
        public const string MinuteSuffix = "' ";
        public const string SummaryLotPrefix = "Lot ";
        public const string SummaryLineSeparator = ", line ";
        public const string SummaryAreaSeparator = ": area ";
        public const string SummaryAreaIncorrectSeparator = " (was ";
        public const string SummaryBearingPrefix = "bearing ";
        public const string SummaryBearingSeparator = " (was ";
        public const string SummaryBearingSuffix = ")";
        public const string SummaryDistancePrefix = "distance ";
        public const string SummaryDistanceSeparator = " (was ";
        public const string SummaryDistanceSuffix = ")";
        public const string SummaryAdjoiningPrefix = "adjoining ";
        public const string SummaryAdjoiningSeparator = " (was ";
        public const string SummaryAdjoiningSuffix = ")";
    }
}
