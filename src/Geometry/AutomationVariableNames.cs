namespace Geometry;

/// <summary>
/// Names of the values that the parcel number labelling reads from its dialog and its scale settings.
/// </summary>
public static class AutomationVariableNames
{
    /// <summary>
    /// Names from StringTable are properties read on each access, so they cannot serve as switch
    /// cases or attribute arguments. The literal names are const.
    /// </summary>
    public static string Alley => Localization.StringTable.dHV();
    public static string AlphabeticSuffix => Localization.StringTable.dHO();
    /// <summary>
    /// Each const name holds its own identifier as its text.
    /// </summary>
    public const string AreaDecimalPlaces = "AreaDecimalPlaces";
    public static string AreaPrefix => Localization.StringTable.dHx();
    public static string AreaSuffix => Localization.StringTable.dHY();
    public const string AreaTextHeight = "AreaTextHeight";
    public static string AutoLotLabel => Localization.StringTable.dHy();
    public const string BaseScale = "BaseScale";
    public static string BlockLot => Localization.StringTable.dHU();
    public static string ConcatenateSurvey => Localization.StringTable.dHQ();
    public static string ConsolidationBoundary => Localization.StringTable.dHt();
    public static string CustomTextHeight => Localization.StringTable.dhd();
    public static string FromDefinition => Localization.StringTable.dHR();
    public static string Increment => Localization.StringTable.dHP();
    public static string IsAlphabetic => Localization.StringTable.dHr();
    public static string IsDoubleRow => Localization.StringTable.dHz();
    public static string IsNumeric => Localization.StringTable.dHS();
    public static string IsPerpendicular => Localization.StringTable.dHZ();
    public static string LabelingMode => Localization.StringTable.dhA();
    public static string MotherLot => Localization.StringTable.dHs();
    public static string NumericSuffix => Localization.StringTable.dHn();
    public static string ParcelLabelMode => Localization.StringTable.dHM();
    public static string ParcelNumber => Localization.StringTable.dHm();
    public static string ParcelPrefix => Localization.StringTable.dHo();
    public const string ParcelTextHeight = "ParcelTextHeight";
    public const string PrefixLot = "PrefixLot";
    public const string PrefixPar = "PrefixPar";
    public const string PrefixParcel = "PrefixParcel";
    public const string PrefixPath = "PrefixPath";
    public const string PrefixRow = "PrefixRow";
    public static string ResultantLot => Localization.StringTable.dHT();
    public static string RoadLot => Localization.StringTable.dHu();
    public static string RotationDegrees => Localization.StringTable.dHq();
    public static string ShowArea => Localization.StringTable.dHW();
    public static string StartNumber => Localization.StringTable.dHN();
    public static string SurveyNumber => Localization.StringTable.dHp();
    public static string UpperCase => Localization.StringTable.dHv();
    public static string UseAreaPrefix => Localization.StringTable.dHw();
    public static string UseAreaSuffix => Localization.StringTable.dHX();
    public static string UseComplexPrefix => Localization.StringTable.dhc();
    public static string UseCustomTextHeight => Localization.StringTable.dhD();
}
