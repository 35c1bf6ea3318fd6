namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Texts of the CAD commands that are not in StringTable. The text itself is not in the source: each display entry answers its own name.
/// </summary>
internal static class TinCommandLog
{
    public const string GenerateMeshPrompt = nameof(GenerateMeshPrompt);
    public const string GenerateMeshSelectPointsPrompt = nameof(GenerateMeshSelectPointsPrompt);
    public const string GenerateMeshSelectModeHint = nameof(GenerateMeshSelectModeHint);
    public const string GenerateMeshSelectNoneCancelled = nameof(GenerateMeshSelectNoneCancelled);
    public const string GenerateMeshSelectConfirmHint = nameof(GenerateMeshSelectConfirmHint);
    public const string ImportPointsPrompt = nameof(ImportPointsPrompt);
    public const string ImportPointsExample = nameof(ImportPointsExample);
    public const string ImportPointsSeedFile = nameof(ImportPointsSeedFile);
    public const string ImportPointsPathRequired = nameof(ImportPointsPathRequired);
    public const string ClassificationFileNotFound = nameof(ClassificationFileNotFound);
    public const string ImportPointsFormat = "PNEZD";
    public const string ImportPointsOptions = nameof(ImportPointsOptions);
    public const string Import = nameof(Import);
    public const string ImportPointsEntityDescription = nameof(ImportPointsEntityDescription);
}
