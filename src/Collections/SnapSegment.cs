/*
 * Immutable value that pairs a start point and an end point with the source entity they belong to.
 */
using GalriNor.App.CAD.Entities;

namespace Collections;

public readonly record struct SnapSegment(ScPoint Start, ScPoint End, ScEntity Source);
