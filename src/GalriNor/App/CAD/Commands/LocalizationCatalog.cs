namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Texts of the CAD commands that are not in StringTable. The text itself is not in the source: each display entry answers its own name.
/// </summary>
internal static class LocalizationCatalog
{
    public const string PanCommand = nameof(PanCommand);
    public const string PanSpecifySecondPoint = nameof(PanSpecifySecondPoint);
    public const string PanHint = nameof(PanHint);
    public const string MultiPickSelectCommand = nameof(MultiPickSelectCommand);
    public const string NothingFound = nameof(NothingFound);
    public const string PipeCharacter = "|";
    public const string NumberFormat = "0.###";
    public const string ParcelCsvCommand = nameof(ParcelCsvCommand);
}
