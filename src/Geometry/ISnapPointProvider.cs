/*
 * Exposes a nullable ScPoint as the snap reference point.
 */
namespace Geometry;

using GalriNor.App.CAD.Entities;

public interface ISnapPointProvider
{
    ScPoint? SnapReferencePoint { get; }
}
