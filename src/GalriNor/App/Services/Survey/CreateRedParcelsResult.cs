/*
 * Outcome of red-parcel creation: the source count, the layer used, the scale and the created
 * entities.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Survey;

public sealed record CreateRedParcelsResult(int SourceParcelCount, string SourceLayer, double LineTypeScale, IReadOnlyList<ScEntity> CreatedEntities);
