using GalriNor.App.CAD.Entities;

namespace CadImport;

/// <summary>
/// An entity picked by a fence, with the pick point and the index of the fence segment that hit it.
/// </summary>
public sealed record FenceSegmentPick(
    ScEntity Entity,
    ScPoint PickPoint,
    int FenceSegmentIndex);
