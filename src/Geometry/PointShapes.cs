/*
 * Approximates a circle and an ellipse as lists of points spaced at equal angle steps. The start
 * angle is not repeated at the end, so callers must close the shape themselves. A segment count of
 * 0 returns an empty list.
 */
using GalriNor.App.CAD.Entities;

namespace Geometry;

internal static class PointShapes
{
    public static IReadOnlyList<ScPoint> CirclePoints(ScPoint center, float radius, int segments = 96)
    {
        var points = new List<ScPoint>(segments);
        // Four segments with radius 1 around (0,0) give roughly (1,0), (0,1), (-1,0) and (0,-1).
        // The values are only approximate because of float cos/sin.
        for (int i = 0; i < segments; i++) { float angle = 2f * MathF.PI * i / segments; points.Add(new ScPoint(center.X + MathF.Cos(angle) * radius, center.Y + MathF.Sin(angle) * radius)); }
        return points;
    }
    public static IReadOnlyList<ScPoint> EllipsePoints(ScPoint center, float radiusX, float radiusY, float rotationDegrees, int segments = 96)
    {
        var points = new List<ScPoint>(segments);
        // The rotation is converted from degrees to radians and applied about the centre after the
        // axes are scaled. A rotation of 90 swaps the roles of radiusX and radiusY.
        float rotation = rotationDegrees * (float)Math.PI / 180f; float cos = MathF.Cos(rotation); float sin = MathF.Sin(rotation);
        for (int i = 0; i < segments; i++) { float angle = 2f * (float)Math.PI * i / segments; float x = MathF.Cos(angle) * radiusX; float y = MathF.Sin(angle) * radiusY; points.Add(new ScPoint(center.X + x * cos - y * sin, center.Y + x * sin + y * cos)); }
        return points;
    }
}
