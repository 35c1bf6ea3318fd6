namespace App.Validation
{
    /// <summary>
    /// Where the user chose to write a DLSD XML export: the output file and an optional display
    /// that takes the document instead of the file. DisplayPath is what messages name.
    /// </summary>
    public sealed record DlsdExportOptions(string OutputFilePath, IDocumentDisplay? FileWriter)
    {
        public string DisplayPath => FileWriter?.DisplayPath ?? OutputFilePath;
    }
}
