/*
 * Immutable records carry the outputs of setting-out report work: a generated report text, an
 * export outcome and a field-notes build outcome, with failures built by CreateFailure factories.
 */
using System;
using System.Collections.Generic;

namespace GalriNor.App.Services.Survey;

public sealed record SettingOutReportDocument(
    string Text,
    string PolylineHandle,
    int RecordCount,
    string Mode);

public sealed record SettingOutReportExportResult(
    bool Success,
    string Message,
    string? OutputPath = null,
    string? FieldNotesPath = null,
    int ReportCount = 0,
    int PageCount = 0,
    IReadOnlyList<string>? AdapterMessages = null)
{
    /// <summary>
    /// Leaves both paths and AdapterMessages null and both counts at zero.
    /// </summary>
    public static SettingOutReportExportResult CreateFailure(string message) =>
        new(false, message);
}

public sealed record SettingOutFieldNotesBuildResult(
    bool Success,
    string Message,
    IReadOnlyList<string> FieldNoteLines,
    IReadOnlyList<string>? AdapterMessages = null)
{
    /// <summary>
    /// Passes an empty array rather than null, since FieldNoteLines has no default value.
    /// </summary>
    public static SettingOutFieldNotesBuildResult CreateFailure(string message) =>
        new(false, message, Array.Empty<string>());
}
