/*
 * Holds the result of an LDC calculation: a success flag, a message, the reconstructed rows, the
 * area, the closure errors and the 2D preview segments.
 */
using Boundary;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Services.Survey;

/// <summary>
/// Resultado del calculo LDC.
/// </summary>
public sealed record LdcCalculationResult(
    bool Success,
    string Message,
    IReadOnlyList<LdcReconstructionRowSnapshot> Rows,
    double Area,
    double ErrorNorthing,
    double ErrorEasting,
    double LinearError,
    IReadOnlyList<ISketchSegment> PreviewSegments)
{
    /// <summary>
    /// Keeps the caller's rows but sets every numeric value to zero and returns no preview
    /// segments.
    /// </summary>
    public static LdcCalculationResult Failure(string message, IReadOnlyList<LdcReconstructionRowSnapshot> rows) =>
        new(false, message, rows, 0, 0, 0, 0, []);
}
