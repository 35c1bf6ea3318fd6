using System.Collections.Generic;

namespace GalriNor.App.Services.Survey;

/// <summary>
/// Execution result of automatic technical description table generation.
/// </summary>
public sealed record TechnicalDescriptionTableResult(
    bool Success,
    string Message,
    int PolylineCount,
    int EntityCount,
    int MissingLotInfoCount,
    TdTableSettings? TableSettings = null,
    IReadOnlyList<string>? ConformanceMessages = null,
    int CorrectedRowCount = 0,
    int BlockReferenceCount = 0,
    bool UpdatedExistingTable = false,
    bool ConformanceEnabled = false)
{
    /// <summary>
    /// Creates a failure result while preserving diagnostic counts.
    /// </summary>
    public static TechnicalDescriptionTableResult Failure(string message, int polylineCount, int missingLotInfoCount)
        => new(
            false,
            message,
            polylineCount,
            0,
            missingLotInfoCount);
}
