namespace GalriNor.App.CAD.Models;

/// <summary>
/// Values stored with a setting-out record.
/// </summary>
public static class CadSetoutValueCodes
{
    public const string CurrentVersion = "1";
}
