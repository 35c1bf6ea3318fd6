/*
 * Stores a grid cell as three integer axes and steps from it to any of six fixed neighbouring
 * offsets.
 */
namespace GalriNor.App.Models;

public readonly record struct CubeCoordinate(int AxisQ, int AxisR, int AxisS)
{
    private static readonly CubeCoordinate[] Directions =
    {
        new(1, -1, 0),
        new(1, 0, -1),
        new(0, 1, -1),
        new(-1, 1, 0),
        new(-1, 0, 1),
        new(0, -1, 1)
    };

    /// <summary>
    /// Derives the third axis so the three sum to zero, e.g. q=2, r=-1 gives s=-1.
    /// </summary>
    public static CubeCoordinate FromAxial(int q, int r)
    {
        return new CubeCoordinate(q, r, -q - r);
    }

    public CubeCoordinate Neighbor(int direction)
    {
        // Abs then modulo maps any index into 0..5, e.g. 7 and -1 both select the second offset.
        CubeCoordinate step = Directions[Math.Abs(direction) % Directions.Length];
        return new CubeCoordinate(AxisQ + step.AxisQ, AxisR + step.AxisR, AxisS + step.AxisS);
    }
}
