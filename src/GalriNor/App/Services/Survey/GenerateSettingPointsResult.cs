/*
 * Result of generating setting points, holding a success flag, a message, circle, exported and
 * skipped counts, and an optional JSON path.
 */
namespace GalriNor.App.Services.Survey
{
    public sealed record GenerateSettingPointsResult(
        bool Success,
        string Message,
        int CreatedCircleCount = 0,
        int ExportedPointCount = 0,
        int SkippedOrRemovedCount = 0,
        string? JsonFilePath = null)
    {
        /// <summary>
        /// Failures always carry zero counts and no file path.
        /// </summary>
        public static GenerateSettingPointsResult Failure(string message)
        {
            return new GenerateSettingPointsResult(false, message, 0, 0, 0, null);
        }
    }
}
