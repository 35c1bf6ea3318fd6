using System.Globalization;
using BaselineProcessing;

namespace GalriNor.App.Resources;

/// <summary>
/// Keys, tokens and texts shared by the GNSS station tools, the simple sketch dialog and the KML
/// export. Keys and tokens hold the values their writers and readers share; display entries hold
/// their own names, since their text is not in the source.
/// </summary>
internal static class AppText
{
    /// <summary>
    /// Picks between a command's localized text and its English text: English under an English or
    /// invariant UI culture, the localized text otherwise.
    /// </summary>
    public static string Get(string localized, string english)
    {
        string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return language is "en" or "iv" ? english : localized;
    }

    // Values and separators that code parses, joins or compares.
    public const string MissingValue = "";
    public const string CsvIdentifierQuote = "\"";
    public const string DotDwg = ".dwg";
    public const string DashSeparator = "-";
    public const string SketchScaleOne = "1";
    public const string ReportDecimals6 = "F6";

    // Coordinate system ids, the same ids CoordinateTransformer gives its systems.
    public const string CoordinateSystemLocalEnu = CoordinateTransformer.LocalGrid;
    public const string CoordinateSystemUtmWgs84Zone51N = CoordinateTransformer.Wgs84Utm51N;
    public const string CoordinateSystemUtmWgs84Zone51S = "WGS84_UTM_51S";
    public const string CoordinateSystemUtmWgs84Zone52N = CoordinateTransformer.Wgs84Utm52N;
    public const string CoordinateSystemUtmWgs84Zone52S = "WGS84_UTM_52S";

    // Station CSV columns; the export headers are made of the names the import looks for.
    public const string WorkbookPointName = "PointName";
    public const string StationName = "StationName";
    public const string KnownLongitude = "KnownLongitude";
    public const string LongitudeLabel = "Longitude";
    public const string CsvLongitudeShort = "Lon";
    public const string KnownLatitude = "KnownLatitude";
    public const string LatitudeLabel = "Latitude";
    public const string Easting = "Easting";
    public const string CsvEasting = nameof(CsvEasting);
    public const string Northing = "Northing";
    public const string CsvNorthing = nameof(CsvNorthing);
    public const string KnownEllipsoidalHeight = "KnownEllipsoidalHeight";
    public const string Elevation = "Elevation";
    public const string OrthometricHeight = "OrthometricHeight";
    public const string ColumnEllipsoidalHeight = "EllipsoidalHeight";
    public const string ColumnH = "H";
    public const string CsvStationGeographicHeader = StationName + "," + LatitudeLabel + "," + LongitudeLabel + "," + ColumnEllipsoidalHeight + ",Role,ControlType,Status";
    public const string CsvStationProjectedHeader = StationName + "," + Easting + "," + Northing + "," + Elevation + ",Role,ControlType,Status";
    public const string CsvEmpty = nameof(CsvEmpty);
    public const string CsvHeaderRequired = nameof(CsvHeaderRequired);
    public const string CsvInvalidRowTemplate = nameof(CsvInvalidRowTemplate) + " {0}";

    // Station sources, types and statuses. The status checks test with Contains, so no token holds
    // another one.
    public const string ManualEntry = nameof(ManualEntry);
    public const string ImportedControl = nameof(ImportedControl);
    public const string UnknownControlSource = "Unknown";
    public const string StationTypeKnown = "Known";
    public const string StationTypeImported = "Imported";
    public const string StationTypeCheckpoint = "Checkpoint";
    public const string WorkflowKnown = "Known";
    public const string WorkflowCheckPoint = "CheckPoint";
    public const string KnownControl = nameof(KnownControl);
    public const string Solved = nameof(Solved);
    public const string NotSolved = "Pending";
    public const string Adjusted = nameof(Adjusted);
    public const string Measured = nameof(Measured);
    public const string PreliminaryCoordinate = "Preliminary";
    public const string SimulatedSampleCoordinate = "Simulated";

    // Simple sketch: sidecar section and keys, support files and their properties.
    public const string SimpleSketchSection = "SimpleSketch";
    public const string StatusKey = "Status";
    public const string SurveyClassificationKey = "SurveyClassification";
    public const string SketchSubdithTypeTieKey = "SubdithTypeTie";
    public const string SketchSubdithTypeTieKeySpaced = "Subdith Type Tie";
    public const string SketchLastActionKey = "LastAction";
    public const string AutoCADCommandExpectedKey = "AutoCADCommandExpected";
    public const string KeyGenSkpFile = "GenSkpFile";
    public const string KeyAcGeodeticEngineer = "AcGeodeticEngineer";
    public const string SidecarSurveyNoKey = "Survey No";
    public const string SidecarSurveyNumberKey = "SurveyNumber";
    public const string ReadAreaDashMotherLot = "AreaDashMotherLot";
    public const string AutocadLayoutsRelativePath = "AutocadLayouts.json";
    public const string TitleBlocksArrayProperty = "titleBlocks";
    public const string AppConfigRelativePath = "AppConfig.json";
    public const string AppConfigDefaultRelativePath = "AppConfig.default.json";

    // Simple sketch: paper sizes. Each paper size starts with its prefix, which keys the title
    // blocks by paper.
    public const string PaperDefaultPrefix = "Default";
    public const string PaperShortPrefix = "Short";
    public const string PaperLongPrefix = "Long";
    public const string SketchPaperDefault = PaperDefaultPrefix;
    public const string SketchPaperShort = PaperShortPrefix;
    public const string SketchPaperLong = PaperLongPrefix;

    // Simple sketch: option lists, tool labels and texts.
    public const string PrefixMotherLotNo = nameof(PrefixMotherLotNo);
    public const string AreaMotherLotDashSuffix = nameof(AreaMotherLotDashSuffix);
    public const string RecordedPlanStatus = nameof(RecordedPlanStatus);
    public const string BlankOptionLabel = nameof(BlankOptionLabel);
    public const string OptSubDIVISION = nameof(OptSubDIVISION);
    public const string OptConsolidation = nameof(OptConsolidation);
    public const string OptPublic = nameof(OptPublic);
    public const string OptPrivate = nameof(OptPrivate);
    public const string OptAGENCY = nameof(OptAGENCY);
    public const string OptAgriculture = nameof(OptAgriculture);
    public const string OptAND = nameof(OptAND);
    public const string OptCOMMERCIAL = nameof(OptCOMMERCIAL);
    public const string OptCharitable = nameof(OptCharitable);
    public const string OptCharity = nameof(OptCharity);
    public const string OptIndustrial = nameof(OptIndustrial);
    public const string OptORDINARY = nameof(OptORDINARY);
    public const string OptOther = nameof(OptOther);
    public const string OptOthers = nameof(OptOthers);
    public const string OptROAD = nameof(OptROAD);
    public const string OptRELIGIOUS = nameof(OptRELIGIOUS);
    public const string HfdbSketchingFrmSketchingToolIdA7 = nameof(HfdbSketchingFrmSketchingToolIdA7);
    public const string HfdbSketchingFrmSketchingToolIdA8 = nameof(HfdbSketchingFrmSketchingToolIdA8);
    public const string HfdbSketchingFrmSketchingToolIdA9 = nameof(HfdbSketchingFrmSketchingToolIdA9);
    public const string HfdbSketchingFrmSketchingToolIdA10 = nameof(HfdbSketchingFrmSketchingToolIdA10);
    public const string TextSectionsToolId = nameof(TextSectionsToolId);
    public const string SketchToolLocation = nameof(SketchToolLocation);
    public const string SketchToolGeodeticEngineer = nameof(SketchToolGeodeticEngineer);
    public const string SketchToolTiePoint = nameof(SketchToolTiePoint);
    public const string SketchToolAddArea = nameof(SketchToolAddArea);

    // KML export dialog.
    public const string SaveKml = nameof(SaveKml);
    public const string KmzFileType = nameof(KmzFileType);
    public const string ZipFileType = nameof(ZipFileType);
    public const string KmlFileSelected = nameof(KmlFileSelected);
}
