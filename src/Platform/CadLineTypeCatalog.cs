namespace Platform;

/// <summary>
/// Line type names of the standard layers.
/// </summary>
public static class CadLineTypeCatalog
{
    public const string Continuous = "Continuous";
}
