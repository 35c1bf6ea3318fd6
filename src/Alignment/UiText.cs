using Localization;

namespace Alignment;

/// <summary>
/// Texts of the certification block and of the GNSS dialog's confirmations. Button captions the
/// string table already holds come from there; the other texts are not in the source, so each
/// display entry answers its own name.
/// </summary>
public static class UiText
{
    public static string MiscOk => StringTable.BtnOk();
    public static string MiscTextYes => StringTable.Yes();
    public static string GnssConfirmYes => StringTable.Yes();
    public static string GnssConfirmCancel => StringTable.Cancel();
    public static string ExcelAllFilesFilterDisplayName => StringTable.AllFilesTypeName();

    public const string GnssOverwriteConfirmTitle = nameof(GnssOverwriteConfirmTitle);
    public const string GnssOverwriteConfirmMessage = nameof(GnssOverwriteConfirmMessage);
    public const string GnssClearProject = nameof(GnssClearProject);
    public const string GnssConfirmClearPanel = nameof(GnssConfirmClearPanel);
    public const string GnssExportSetupTitle = nameof(GnssExportSetupTitle);
    public const string GnssStationSetupReviewMessage = nameof(GnssStationSetupReviewMessage);
    public const string GnssStationSetupContinue = nameof(GnssStationSetupContinue);
    public const string GnssStationSetupReviewStations = nameof(GnssStationSetupReviewStations);
    public const string GnssCopyOutputFolder = nameof(GnssCopyOutputFolder);
    public const string GnssMessageCsvFilesSavedInFolder = nameof(GnssMessageCsvFilesSavedInFolder);
    public const string GnssSaveProjectConfirmTitle = nameof(GnssSaveProjectConfirmTitle);
    public const string GnssSaveProjectConfirmMessage = nameof(GnssSaveProjectConfirmMessage);
    public const string OptimizeOrthometricMessageWindowRequired = nameof(OptimizeOrthometricMessageWindowRequired);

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
        public const string ModeSurfaceStateLease = nameof(ModeSurfaceStateLease);
        public const string ModeMineral = nameof(ModeMineral);
        public const string ModeSurface = nameof(ModeSurface);
        public const string ModeTitle = nameof(ModeTitle);
        public const string ModeReport = nameof(ModeReport);
        public const string ModeBoundaryOnly = nameof(ModeBoundaryOnly);
        public const string NoCertificationModeSelected = nameof(NoCertificationModeSelected);
        public const string UsingMineralCoalMode = nameof(UsingMineralCoalMode);
        public const string UsingSurfaceOption2Unknown = nameof(UsingSurfaceOption2Unknown);
        public const string UsingBoundaryOnly = nameof(UsingBoundaryOnly);
        public const string TractTypeExplanationPrefix = nameof(TractTypeExplanationPrefix);
        public const string StateLeaseExplanationSuffix = nameof(StateLeaseExplanationSuffix);
        public const string NotStateLeaseExplanationSuffix = nameof(NotStateLeaseExplanationSuffix);

        // Insertion.
        public const string DeleteCertificationEntities = nameof(DeleteCertificationEntities);
        public const string InsertCertification = nameof(InsertCertification);
        public const string InsertedMessagePrefix = nameof(InsertedMessagePrefix);
        public const string InsertedAtOrigin = nameof(InsertedAtOrigin);
        public const string CoordinateSeparator = ", ";
        public const string ClearedPrefix = nameof(ClearedPrefix);
        public const string ClearedSuffix = nameof(ClearedSuffix);
        public const string CertificationHeading = nameof(CertificationHeading);
        public const string BoundaryTitleHeading = nameof(BoundaryTitleHeading);
        public const string MorePartOfDescriptionSuffix = nameof(MorePartOfDescriptionSuffix);

        // Certification statement.
        public const string HardnessPrefix = nameof(HardnessPrefix);
        public const string HardnessByPrefix = nameof(HardnessByPrefix);
        public const string MineralHardnessPrefix = nameof(MineralHardnessPrefix);
        public const string TitleHardnessPrefix = nameof(TitleHardnessPrefix);
        public const string HardnessOrientationSuffix = ".";
        public const string HardnessListSeparator = ", ";
        public const string AndWithSpaces = nameof(AndWithSpaces);
        public const string SerialAnd = nameof(SerialAnd);
        public const string BoundaryAndTitleBlockPlaceholder = nameof(BoundaryAndTitleBlockPlaceholder);
        public const string BoundaryReportPlaceholder = nameof(BoundaryReportPlaceholder);
        public const string ReportFolderPrefix = nameof(ReportFolderPrefix);
        public const string ReportTitleSuffix = nameof(ReportTitleSuffix);
        public const string MissingReportHardness = nameof(MissingReportHardness);
        public const string MissingValuePrefix = nameof(MissingValuePrefix);
        public const string MissingValueSuffix = ".";

        // Report data check.
        public const string ReportDataDiffers = nameof(ReportDataDiffers);
        public const string FieldWord = nameof(FieldWord);
        public const string MismatchDetailsSeparator = ": ";
        public const string SurveyDifferencesFoundPrefix = nameof(SurveyDifferencesFoundPrefix);
        public const string MissingSurveyDataJson = nameof(MissingSurveyDataJson);
        public const string HardnessSurveyDataUnavailable = nameof(HardnessSurveyDataUnavailable);
        public const string CouldNotReadPrefix = nameof(CouldNotReadPrefix);
        public const string AtPathSeparator = nameof(AtPathSeparator);
        public const string FromFileSeparator = nameof(FromFileSeparator);
        public const string InvalidJsonValue = "Invalid JSON value";
        public const string JsonValueMarker = "JSON value";
        public const string JsonKeyPrefix = nameof(JsonKeyPrefix);
        public const string JsonKeySuffix = "'";
        public const string JsonPathPrefix = nameof(JsonPathPrefix);
        public const string NumericValuePrefix = nameof(NumericValuePrefix);
        public const string NumericValueUnparsedSuffix = nameof(NumericValueUnparsedSuffix);
        public const string NumericValueNotFiniteSuffix = nameof(NumericValueNotFiniteSuffix);
        public const string UnexpectedTokenPrefix = nameof(UnexpectedTokenPrefix);
        public const string UnexpectedTokenSuffix = nameof(UnexpectedTokenSuffix);

        // Difference report.
        public const string UnknownLotPlaceholder = nameof(UnknownLotPlaceholder);
        public const string NoLinePlaceholder = nameof(NoLinePlaceholder);
        public const string AreaChangeLotPrefix = nameof(AreaChangeLotPrefix);
        public const string AreaChangeLotSeparator = nameof(AreaChangeLotSeparator);
        public const string AreaChangePrefix = nameof(AreaChangePrefix);
        public const string AreaIncorrectSeparator = nameof(AreaIncorrectSeparator);
        public const string AreaChangeSuffix = ")";
        public const string HardnessCorrectValuePrefix = nameof(HardnessCorrectValuePrefix);
        public const string HardnessIncorrectValueSeparator = nameof(HardnessIncorrectValueSeparator);
        public const string HardnessDistancePrefix = nameof(HardnessDistancePrefix);
        public const string HardnessDistanceSeparator = nameof(HardnessDistanceSeparator);
        public const string HardnessDistanceSuffix = ")";
        public const string LinePrefix = nameof(LinePrefix);
        public const string LineLotSeparator = nameof(LineLotSeparator);
        public const string LineChangesSeparator = ": ";
        public const string AdjoiningCorrectSeparator = nameof(AdjoiningCorrectSeparator);
        public const string AdjoiningIncorrectSeparator = nameof(AdjoiningIncorrectSeparator);
        public const string AdjoiningSuffix = ")";
        public const string AdjoiningChangesPrefix = nameof(AdjoiningChangesPrefix);
        public const string AdjoiningChangesContinuation = nameof(AdjoiningChangesContinuation);
        public const string ReportHardnessPrefix = nameof(ReportHardnessPrefix);
        public const string ReportHardnessChangeSeparator = ", ";
        public const string ReportHardnessTechSeparator = nameof(ReportHardnessTechSeparator);
        public const string ReportHardnessSeeSeparator = nameof(ReportHardnessSeeSeparator);
        public const string MissingReportPartsSeparator = " ";
        public const string DegreeSuffix = "°";
        public const string MinuteSuffix = "' ";
        public const string SummaryLotPrefix = nameof(SummaryLotPrefix);
        public const string SummaryLineSeparator = nameof(SummaryLineSeparator);
        public const string SummaryAreaSeparator = nameof(SummaryAreaSeparator);
        public const string SummaryAreaIncorrectSeparator = nameof(SummaryAreaIncorrectSeparator);
        public const string SummaryBearingPrefix = nameof(SummaryBearingPrefix);
        public const string SummaryBearingSeparator = nameof(SummaryBearingSeparator);
        public const string SummaryBearingSuffix = ")";
        public const string SummaryDistancePrefix = nameof(SummaryDistancePrefix);
        public const string SummaryDistanceSeparator = nameof(SummaryDistanceSeparator);
        public const string SummaryDistanceSuffix = ")";
        public const string SummaryAdjoiningPrefix = nameof(SummaryAdjoiningPrefix);
        public const string SummaryAdjoiningSeparator = nameof(SummaryAdjoiningSeparator);
        public const string SummaryAdjoiningSuffix = ")";
    }
}
