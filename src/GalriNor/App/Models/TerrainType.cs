/*
 * Lists the terrain classes. Plain is value 0 and so the default.
 */
namespace GalriNor.App.Models;

public enum TerrainType
{
    Plain,
    RollingHills,
    Mountainous,
    Hilly,
    Flat,
    Undulating,
    Level,
    Sloping,
    Compound,
    Mixed
}
