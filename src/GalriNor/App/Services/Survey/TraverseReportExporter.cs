/*
 * Immutable records hold one traverse report's text and polyline, and the outcome of exporting
 * reports.
 */
using System.Collections.Generic;

namespace GalriNor.App.Services.Survey;

public sealed record TraverseReportDocument(
    string Text,
    string PolylineHandle,
    int VertexCount);

public sealed record TraverseReportExportResult(
    bool Success,
    string Message,
    string? OutputPath = null,
    int ReportCount = 0,
    int PageCount = 0,
    IReadOnlyList<string>? AdapterMessages = null)
{
    /// <summary>
    /// Sets Success to false and leaves OutputPath and AdapterMessages null and both counts zero.
    /// </summary>
    public static TraverseReportExportResult Failure(string message) => new(false, message);
}
