/*
 * Bundles the corner treatment choices into an immutable record. Derived flags test the mode, so
 * callers need not compare enum values themselves.
 */
namespace GalriNor.App.Models;

/// <summary>Parameters for corner treatments.</summary>
public sealed record CornerTreatmentOptions(
    CornerTreatmentMode Mode,
    CornerTreatmentParameterMode ParameterMode,
    double FilletRadius,
    double ParameterValue,
    bool ApplyToAll)
{
    /// <summary>
    /// At most one of these three mode flags can be true, since each tests Mode against a different
    /// value.
    /// </summary>
    public bool IsLinesMode => Mode == CornerTreatmentMode.Lines;

    public bool IsArcMode => Mode == CornerTreatmentMode.Arc;

    public bool IsChamferMode => Mode == CornerTreatmentMode.Chamfer;

    /// <summary>
    /// This is true only for the Segments parameter mode.
    /// </summary>
    public bool UseSegments => ParameterMode ==
        CornerTreatmentParameterMode.Segments;

    /// <summary>
    /// This returns ParameterValue unchanged, so a value of 2.5 reads as 2.5 in both.
    /// </summary>
    public double ChamferDistance => ParameterValue;
}
