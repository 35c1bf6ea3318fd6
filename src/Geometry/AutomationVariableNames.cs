namespace Geometry;

/// <summary>
/// Names of the values that the parcel number labelling reads from its dialog and its scale settings.
/// </summary>
public static class AutomationVariableNames
{
    public const string Alley = "Alley";
    public const string AlphabeticSuffix = "AlphabeticSuffix";
    public const string AreaDecimalPlaces = "AreaDecimalPlaces";
    public const string AreaPrefix = "AreaPrefix";
    public const string AreaSuffix = "AreaSuffix";
    public const string AreaTextHeight = "AreaTextHeight";
    public const string AutoLotLabel = "AutoLotLabel";
    public const string BaseScale = "BaseScale";
    public const string BlockLot = "BlockLot";
    public const string ConcatenateSurvey = "ConcatenateSurvey";
    public const string ConsolidationBoundary = "ConsolidationBoundary";
    public const string CustomTextHeight = "CustomTextHeight";
    public const string FromDefinition = "FromDefinition";
    public const string Increment = "Increment";
    public const string IsAlphabetic = "IsAlphabetic";
    public const string IsDoubleRow = "IsDoubleRow";
    public const string IsNumeric = "IsNumeric";
    public const string IsPerpendicular = "IsPerpendicular";
    public const string LabelingMode = "LabelingMode";
    public const string MotherLot = "MotherLot";
    public const string NumericSuffix = "NumericSuffix";
    public const string ParcelLabelMode = "ParcelLabelMode";
    public const string ParcelNumber = "ParcelNumber";
    public const string ParcelPrefix = "ParcelPrefix";
    public const string ParcelTextHeight = "ParcelTextHeight";
    public const string PrefixLot = "PrefixLot";
    public const string PrefixPar = "PrefixPar";
    public const string PrefixParcel = "PrefixParcel";
    public const string PrefixPath = "PrefixPath";
    public const string PrefixRow = "PrefixRow";
    public const string ResultantLot = "ResultantLot";
    public const string RoadLot = "RoadLot";
    public const string RotationDegrees = "RotationDegrees";
    public const string ShowArea = "ShowArea";
    public const string StartNumber = "StartNumber";
    public const string SurveyNumber = "SurveyNumber";
    public const string UpperCase = "UpperCase";
    public const string UseAreaPrefix = "UseAreaPrefix";
    public const string UseAreaSuffix = "UseAreaSuffix";
    public const string UseComplexPrefix = "UseComplexPrefix";
    public const string UseCustomTextHeight = "UseCustomTextHeight";
}
