/*
 * Computes the enclosed area of supported closed CAD entities and formats it for display. Closed
 * polylines go to the polyline measurer, regions, hatches and wipeouts use the shoelace sum over
 * their boundary points, circles use πr², and any other entity returns false with area 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GalriNor.App.CAD.Entities;

namespace Subdivision;

public static class ClosedShapeArea
{
    public static bool TryGetArea(ScEntity entity, out double area)
    {
        switch (entity)
        {
        case ScPolyline scPolyline when scPolyline.IsClosed && scPolyline.Vertices.Count >= 3:
            // Arc segments (bulges) add or take away the area between their chord and arc.
            area = new CloudSync2.EntityMeasurer().PolygonArea(scPolyline);
            return true;
        case ScRegion scRegion when scRegion.Vertices.Count >= 3:
            // Winding order sets the sign of the shoelace sum, so the absolute value is taken.
            area = Math.Abs(SignedArea(scRegion.Vertices));
            return true;
        case ScHatch scHatch when scHatch.BoundaryVertices.Count >= 3:
            area = Math.Abs(SignedArea(scHatch.BoundaryVertices));
            return true;
        case ScWipeout scWipeout when scWipeout.BoundaryVertices.Count >= 3:
            area = Math.Abs(SignedArea(scWipeout.BoundaryVertices));
            return true;
        case ScCircle scCircle:
            area = System.Math.PI * scCircle.Radius * scCircle.Radius;
            return true;
        default:
            area = 0.0;
            return false;
        }
    }

    public static string FormatArea(double area)
    {
        // The ".0000" pattern gives four decimals and no leading zero, so 0.5 prints as ".5000"
        // with the current culture's decimal separator.
        return area.ToString(".0000", System.Globalization.CultureInfo.CurrentCulture);
    }

    private static double SignedArea(IReadOnlyList<ScPoint> points)
    {
        if (points.Count < 3)
        {
            return 0.0;
        }
        // Coordinates are taken relative to the first point to keep the products small; e.g. the
        // unit square (0,0),(1,0),(1,1),(0,1) sums 0+1+1+0 = 2, halved to 1.
        double preciseX = points[0].PreciseX;
        double preciseY = points[0].PreciseY;
        double num = 0.0;
        for (int i = 0; i < points.Count; i++)
        {
            ScPoint scPoint = points[i];
            ScPoint scPoint2 = points[(i + 1) % points.Count];
            num += (scPoint.PreciseX - preciseX) * (scPoint2.PreciseY - preciseY) - (scPoint2.PreciseX - preciseX) * (scPoint.PreciseY - preciseY);
        }
        return num * 0.5;
    }
}
