/*
 * Computes entity areas and totals them per layer. CreateSummary fills an ActualAreas from five
 * layer totals. Each total sums EntityArea over the entities whose layer name matches, ignoring
 * case. Only closed polylines and circles count, and any other entity adds 0, so an empty layer
 * totals 0.
 */
using System.Linq;
using CadImport;
using Localization;
using ScCircle = GalriNor.App.CAD.Entities.ScCircle;
using ScEntity = GalriNor.App.CAD.Entities.ScEntity;
using ScPoint = GalriNor.App.CAD.Entities.ScPoint;
using ScPolyline = GalriNor.App.CAD.Entities.ScPolyline;

namespace Subdivision;

public sealed class AreaCalculator
{
    public ActualAreas CreateSummary(CadDrawing document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return new ActualAreas(
            SumAreaOnLayer(document, StringTable.jI()),
            SumAreaOnLayer(document, StringTable.jJ()),
            SumAreaOnLayer(document, StringTable.CachedString12927()),
            SumAreaOnLayer(document, StringTable.CachedString12928()),
            SumAreaOnLayer(document, StringTable.CachedString12929()));
    }

    public double SumAreaOnLayer(CadDrawing document, string layerName)
    {
        double total = 0d;
        IEnumerable<ScEntity> entities = document.Entities;
        foreach (ScEntity entity in entities.Where(
                     entity => entity.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase)))
        {
            total += EntityArea(entity);
        }

        return total;
    }

    public static double EntityArea(ScEntity entity)
    {
        return entity switch
        {
            ScPolyline { IsClosed: true } polyline => Math.Abs(PolylineArea(polyline)),
            ScCircle circle => Math.PI * circle.Radius * circle.Radius,
            _ => 0d
        };
    }

    /// <summary>
    /// Returns a signed area made of the shoelace sum plus one arc segment per bulged edge. The
    /// sign follows the vertex order, so EntityArea takes the absolute value.
    /// </summary>
    public static double PolylineArea(ScPolyline polyline)
    {
        IReadOnlyList<ScPoint> vertices = polyline.Vertices;
        if (!polyline.IsClosed || vertices.Count < 3)
        {
            return 0d;
        }

        double area = 0d;
        for (int i = 0; i < vertices.Count; i++)
        {
            ScPoint current = vertices[i];
            ScPoint next = vertices[(i + 1) % vertices.Count];
            area += (current.PreciseX * next.PreciseY - next.PreciseX * current.PreciseY) / 2d;

            // Bulge i shapes the edge from vertex i to the next vertex, and a missing entry means
            // that edge is straight. Near-zero bulges are skipped, which also keeps the radius
            // division away from zero.
            double bulge = i < polyline.Bulges.Count ? polyline.Bulges[i] : 0d;
            if (Math.Abs(bulge) > 1e-9)
            {
                double chord = ScPoint.PreciseDistance(current, next);
                // Bulge is the tangent of a quarter of the arc angle. For example, a bulge of 1 on
                // a chord of 2 gives an angle of pi, a radius of 2*2/4 = 1 and a segment of
                // 0.5*1*1*(pi - 0) = pi/2, a half disc.
                double includedAngle = 4d * Math.Atan(bulge);
                double radius = chord * (1d + bulge * bulge) / (4d * Math.Abs(bulge));
                area += 0.5 * radius * radius * (includedAngle - Math.Sin(includedAngle));
            }
        }

        return area;
    }
}
