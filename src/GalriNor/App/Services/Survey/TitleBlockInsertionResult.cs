/*
 * Immutable records that report whether a title block or a scale bar was inserted, with a message.
 */
using System;
using System.Collections.Generic;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Survey;

public sealed record TitleBlockInsertionResult(
    bool Inserted,
    string Message,
    IReadOnlyList<string> MissingAttributeTags,
    string TitleBlockName,
    ScBlockReference? Reference,
    bool ScaleBarInserted,
    int CleanedReferenceCount,
    string? LotNoSourceMotherLot = "")
{
    /// <summary>
    /// Builds a not-inserted result that keeps only the message; every other field is empty, null,
    /// false or zero.
    /// </summary>
    public static TitleBlockInsertionResult Failed(string message)
        => new(false, message, Array.Empty<string>(), string.Empty, null,
            false, 0, null);
}

public sealed record TitleBlockScaleBarResult(bool Inserted, string Message);
