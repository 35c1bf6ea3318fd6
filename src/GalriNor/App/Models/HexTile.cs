/*
 * Mutable data holder for a tile's cube coordinate, terrain, elevation, optional Avalonia owner
 * color and yields.
 */
using Avalonia.Media;

namespace GalriNor.App.Models;

public sealed class HexTile
{
    public CubeCoordinate Coordinate { get; set; }
    public TerrainType Terrain { get; set; }
    public double Elevation { get; set; }
    public Color? OwnerColor { get; set; }
    /// <summary>
    /// Starts as a new TileYields, so Yields is non-null unless a caller assigns null.
    /// </summary>
    public TileYields Yields { get; set; } = new();
}
