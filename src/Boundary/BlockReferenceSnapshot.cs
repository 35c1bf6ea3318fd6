/*
 * Immutable record that bundles one block reference with lists of block definitions and layers.
 */
using System.Collections.Generic;
using GalriNor.App.CAD.Entities;

namespace Boundary
{
    public sealed record BlockReferenceSnapshot(
        ScBlockReference Reference,
        IReadOnlyList<ScBlockDefinition> Definitions,
        IReadOnlyList<GalriNor.App.CAD.Models.CadLayer> Layers);
}
