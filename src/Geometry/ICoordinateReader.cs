/*
 * Reads an x/y point with the try pattern, reporting success as a bool.
 */
namespace Geometry;

public interface ICoordinateReader
{
    bool TryReadPoint(out double x, out double y);
}
