/*
 * Holds the outcome of a draw: a success flag, a message and the entities produced.
 */
using GalriNor.App.CAD.Entities;
using System;
using System.Collections.Generic;

namespace GalriNor.App.Services.Survey;

public sealed record BdryEncoderDrawResult(
    bool Success,
    string Message,
    IReadOnlyList<ScEntity> Entities)
{
    /// <summary>
    /// Failures carry an empty entity list instead of null, so callers can iterate Entities without
    /// a null check.
    /// </summary>
    public static BdryEncoderDrawResult Failure(string message)
    {
        return new BdryEncoderDrawResult(false, message, Array.Empty<ScEntity>());
    }
}
