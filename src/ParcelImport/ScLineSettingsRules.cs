namespace ParcelImport;

/// <summary>
/// Default line type of the layers ParcelLotEditor creates.
/// </summary>
public static class ScLineSettingsRules
{
    public const string DefaultLineType = "Continuous";
}
