/*
 * Describes one CAD entity as a survey lot. The source entity, type and layer must be set at
 * creation, while lot number, claimant, lot type, area, vertices and closed flag are optional; a
 * null Area means no area is recorded.
 */
using GalriNor.App.CAD.Entities;

namespace TiePoints;

public sealed class SurveyLotRecord
{
    public required GalriNor.App.CAD.Entities.ScEntity Entity { get; init; }

    public required string EntityType { get; init; }

    public required string LayerName { get; init; }

    public string LotNumber { get; init; } = string.Empty;

    public string ClaimantName { get; init; } = string.Empty;

    public string LotType { get; init; } = string.Empty;

    public double? Area { get; init; }

    public IReadOnlyList<GalriNor.App.CAD.Entities.ScPoint> Points { get; init; } = Array.Empty<GalriNor.App.CAD.Entities.ScPoint>();

    public bool IsClosedPolygon { get; init; }
}
