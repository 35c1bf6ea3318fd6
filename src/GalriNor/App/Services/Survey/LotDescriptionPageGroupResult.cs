/*
 * Immutable record pairing a list of block definitions with a list of entities.
 */
using System.Collections.Generic;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Survey
{
    public sealed record LotDescriptionPageGroupResult(
        IReadOnlyList<ScBlockDefinition> Definitions,
        IReadOnlyList<ScEntity> Entities);
}
