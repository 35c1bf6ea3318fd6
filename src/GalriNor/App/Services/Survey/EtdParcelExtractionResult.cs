/*
 * Positional record grouping the resultant lots, road lots, alleys, temporary lines and adjoining
 * entities taken from a parcel.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Survey;
public sealed record EtdParcelExtractionResult(
    IReadOnlyList<ScPolyline> ResultantLots,
    IReadOnlyList<ScPolyline> RoadLots,
    IReadOnlyList<ScPolyline> Alleys,
    IReadOnlyList<ScEntity> TempLines,
    IReadOnlyList<ScEntity> AdjoiningEntities);
