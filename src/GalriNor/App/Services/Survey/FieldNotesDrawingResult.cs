/*
 * Immutable record reporting success or failure, with a message, page and row counts defaulting to
 * zero, and optional extra messages.
 */
using System.Collections.Generic;

namespace GalriNor.App.Services.Survey;

public sealed record FieldNotesDrawingResult(
    bool Success,
    string Message,
    int PageCount = 0,
    int RowCount = 0,
    IReadOnlyList<string>? Messages = null)
{
    /// <summary>
    /// Builds an unsuccessful result with both counts zero, passing the optional message list
    /// through unchanged.
    /// </summary>
    public static FieldNotesDrawingResult Failure(string message, IReadOnlyList<string>? messages = null)
        => new(false, message, 0, 0, messages);
}
