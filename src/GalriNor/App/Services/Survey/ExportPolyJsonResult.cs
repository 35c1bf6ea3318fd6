/*
 * Outcome of a polyline JSON export: success flag, exported count, and either the output path or
 * an error message.
 */
namespace GalriNor.App.Services.Survey;

public sealed record ExportPolyJsonResult(
    bool Success,
    int PolylineCount,
    string? OutputPath,
    string? ErrorMessage)
{
    /// <summary>
    /// Shared failure instance with zero count and no path.
    /// </summary>
    public static ExportPolyJsonResult InvalidPath { get; } = new(false, 0, null, ExportPolyContract.InvalidPathErrorMessage);

    public static ExportPolyJsonResult CreateSuccess(int polylineCount, string outputPath)
    {
        return new ExportPolyJsonResult(true, polylineCount, outputPath, null);
    }
}
