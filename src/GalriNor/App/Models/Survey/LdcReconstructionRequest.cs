/*
 * Holds one immutable set of reconstruction settings plus row snapshots, with survey values kept
 * as unparsed text and only the two precisions stored as integers.
 */
using System;
using System.Collections.Generic;

namespace GalriNor.App.Models.Survey;

public sealed record LdcReconstructionRequest
{
    public string TiePointNorthing { get; init; } = string.Empty;
    public string TiePointEasting { get; init; } = string.Empty;
    public string TiePointDescription { get; init; } = string.Empty;
    public bool DrawTieLine { get; init; }
    /// <summary>
    /// Defaults to true, so a request built without setting this asks for reconstruction.
    /// </summary>
    public bool ReconstructLdc { get; init; } = true;
    public string TargetArea { get; init; } = string.Empty;
    public string Area { get; init; } = string.Empty;
    public string ErrorNorthing { get; init; } = string.Empty;
    public string ErrorEasting { get; init; } = string.Empty;
    public string LinearError { get; init; } = string.Empty;
    /// <summary>
    /// Coordinates default to three decimal places and traverse distances to two.
    /// </summary>
    public int CoordinatePrecision { get; init; } = 3;
    public int TraverseDistancePrecision { get; init; } = 2;
    /// <summary>
    /// Starts as an empty array rather than null; record equality compares this list by reference,
    /// not by contents.
    /// </summary>
    public IReadOnlyList<LdcReconstructionRowSnapshot> Rows { get; init; } =
        Array.Empty<LdcReconstructionRowSnapshot>();
}
