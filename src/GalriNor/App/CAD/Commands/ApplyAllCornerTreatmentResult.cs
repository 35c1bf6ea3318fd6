/*
 * Holds two counts from a corner treatment pass: candidate pairs and applied.
 */
namespace GalriNor.App.CAD.Commands;

public sealed record ApplyAllCornerTreatmentResult(int CandidatePairs, int AppliedCount);
