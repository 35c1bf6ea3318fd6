namespace GalriNor.App.Services.Survey
{
    /// <summary>
    ///     Outcome of creating setout lines from a JSON file.
    /// </summary>
    public sealed record SetoutLinesResult(
        bool Success,
        string Message,
        string JsonFilePath = "",
        int CreatedLineCount = 0,
        int SkippedRowCount = 0)
    {
        /// <summary>
        /// A failure always reports zero created lines but can still carry the skipped row count.
        /// </summary>
        public static SetoutLinesResult CreateFailure(string message, string jsonFilePath = "", int skippedRowCount = 0)
        {
            return new SetoutLinesResult(false, message, jsonFilePath, 0, skippedRowCount);
        }
    }
}
