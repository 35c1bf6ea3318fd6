/*
 * Immutable request whose fields hold text, kept as strings and not parsed here, so the record
 * itself does no numeric checking.
 */
using System;
using System.Collections.Generic;

namespace GalriNor.App.Models.Survey;

public sealed record BdryEncoderRequest
{
    public string TiePointNorthing { get; init; } = string.Empty;

    public string TiePointEasting { get; init; } = string.Empty;

    public string TiePointDescription { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to true, unlike DrawTieLine, which defaults to false.
    /// </summary>
    public bool UseCoordinates { get; init; } = true;

    public bool DrawTieLine { get; init; }

    public string Area { get; init; } = string.Empty;

    public string ErrorNorthing { get; init; } = string.Empty;

    public string ErrorEasting { get; init; } = string.Empty;

    public string LinearError { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty array, not null, so readers can enumerate Rows without a null check.
    /// </summary>
    public IReadOnlyList<BdryEncoderRowSnapshot> Rows { get; init; } = Array.Empty<BdryEncoderRowSnapshot>();
}
