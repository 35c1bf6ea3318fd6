/*
 * Immutable snapshot, filled once through required init properties, of where a selected grip
 * started and where the texts, leader pairs and box vertices keyed by entity id started.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Annotation;

public sealed class CoordinateLabelGripState
{
    public required Guid SelectedEntityId { get; init; }
    public required ScPoint SelectedGripStartPoint { get; init; }
    public required IReadOnlyDictionary<Guid, ScPoint> TextStartPositions { get; init; }
    public required IReadOnlyDictionary<Guid, (ScPoint FirstLeader, ScPoint SecondLeader)> LeaderStartPositions { get; init; }
    public required IReadOnlyDictionary<Guid, IReadOnlyList<ScPoint>> BoxStartVertices { get; init; }
}
