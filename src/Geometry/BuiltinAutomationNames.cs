namespace Geometry;

/// <summary>
/// Default values, modes and XData names of the parcel number labelling.
/// </summary>
public static class BuiltinAutomationNames
{
    public const string AlphabeticFirstRepeatedZ = "Z-1";
    public const string AlphabeticRepeatedZPrefix = "Z-";
    public const string AreaNumberFormatPrefix = "F";
    public const string ComplexParcelLabelMode = "Complex";
    public const string DefaultAlphabeticSuffix = "A";
    public const string DefaultAreaPrefix = "";
    public const string DefaultLabelingMode = "Continuous";
    public const string DefaultParcelLabelMode = "Simple";
    public const string DefaultParcelNumber = "1";
    public const string DefaultParcelPrefix = "";
    public const string LinkedParcelKind = "LinkedParcelKind";
    public const string LotNumberKind = "LotNumberKind";
    public const string SeltaNoApplicationName = "SeltaNoApplicationName";
    public const string SingleLabelingMode = "Single";
}
