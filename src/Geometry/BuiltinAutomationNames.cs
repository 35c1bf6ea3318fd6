namespace Geometry;

/// <summary>
/// Default values, modes and XData names of the parcel number labelling.
/// </summary>
public static class BuiltinAutomationNames
{
    /// <summary>
    /// This value starts with AlphabeticRepeatedZPrefix followed by 1, so keep the two in step.
    /// </summary>
    public const string AlphabeticFirstRepeatedZ = "Z-1";
    public const string AlphabeticRepeatedZPrefix = "Z-";
    /// <summary>
    /// This is the .NET fixed-point format specifier; with a digit count, "F2" formats 12.5 as
    /// "12.50".
    /// </summary>
    public const string AreaNumberFormatPrefix = "F";
    /// <summary>
    /// This and DefaultParcelLabelMode use the same table entries as the tabular description
    /// dialog's complex and simple procedure values.
    /// </summary>
    public static string ComplexParcelLabelMode => Localization.StringTable.WI();
    public const string DefaultAlphabeticSuffix = "A";
    public const string DefaultAreaPrefix = "";
    public static string DefaultLabelingMode => Localization.StringTable.aNB();
    public static string DefaultParcelLabelMode => Localization.StringTable.Wg();
    public const string DefaultParcelNumber = "1";
    public const string DefaultParcelPrefix = "";
    public const string LinkedParcelKind = "LinkedParcelKind";
    public const string LotNumberKind = "LotNumberKind";
    public const string SeltaNoApplicationName = "SeltaNoApplicationName";
    public static string SingleLabelingMode => Localization.StringTable.aND();
}
