namespace App.Validation
{
    /// <summary>
    /// Where a DLSD XML export goes: the output file, the drawing it comes from, and an optional
    /// display that takes the document instead of the file. DisplayPath is what messages name.
    /// </summary>
    public sealed record DlsdExportInput(string OutputFilePath, string DocumentName, IDocumentDisplay? FileWriter)
    {
        public string DisplayPath => FileWriter?.DisplayPath ?? OutputFilePath;
    }
}

namespace GalriNor.App.Services.Survey
{
    /// <summary>
    /// Outcome of a DLSD XML export: the output path and counts on success, the reason on failure.
    /// </summary>
    public sealed record DlsdXmlExportResult(
        bool Success,
        string Message,
        string? OutputPath,
        int ParcelCount,
        int TraverseCount,
        IReadOnlyList<string>? Warnings)
    {
        public static DlsdXmlExportResult Failure(string message) => new(false, message, null, 0, 0, null);
    }
}
