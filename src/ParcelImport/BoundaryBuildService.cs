/*
 * Builds a boundary from a seed point and a list of course inputs by passing them, together with
 * the adjust flag, to the BearingMath instance it holds.
 */
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Parcel;

namespace ParcelImport;

public sealed class BoundaryBuildService
{
    private readonly BearingMath _bearingMath = new();

    public BoundaryBuildResult Build(
        ScPoint seed,
        IReadOnlyList<BoundaryCourseInput> inputs,
        bool adjust) =>
        _bearingMath.BuildBoundary(seed, inputs, adjust);
}
