/*
 * Immutable record carrying one parcel's id, display name, area, vertex count and selection flag.
 */
using GalriNor.App.CAD.Entities;
using System;
using System.Runtime.CompilerServices;

namespace GalriNor.App.ViewModels
{
    public sealed record PartitionParcelOption(
        Guid EntityId,
        string DisplayName,
        double Area,
        int VertexCount,
        bool IsSelected)
    {
    }
}
