/*
 * Builds a closed polyline outlining an axis-aligned rectangle, either with sharp corners or with
 * each corner rounded by a bulge arc. The SKRect overload orders top and bottom, then forwards to
 * the coordinate overload. In the rounded case each side is shortened by the corner radius, and
 * every corner becomes an arc joining the end of one side to the start of the next.
 */
using System;
using System.Collections.Generic;
using Collections;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace Geometry;

public static class RectanglePolylines
{
    /// <summary>
    /// Clamped radii at or below this value are treated as zero, giving sharp corners.
    /// </summary>
    private const double Eps = 1e-6;

    /// <summary>
    /// Orders Top and Bottom because either may be larger; Left and Right are passed unchanged.
    /// </summary>
    public static ScPolyline CreateRectanglePolyline(
        SKRect rect,
        bool rounded,
        double cornerRadius,
        string layerName,
        string colorName,
        string lineType = "Continuous",
        float lineWeight = -1f) =>
        CreateRectanglePolyline(
            rect.Left,
            rect.Right,
            Math.Min(rect.Top, rect.Bottom),
            Math.Max(rect.Top, rect.Bottom),
            rounded,
            cornerRadius,
            layerName,
            colorName,
            lineType,
            lineWeight);

    public static ScPolyline CreateRectanglePolyline(
        double minX,
        double maxX,
        double minY,
        double maxY,
        bool rounded,
        double cornerRadius,
        string layerName,
        string colorName,
        string lineType = "Continuous",
        float lineWeight = -1f)
    {
        if (minY > maxY)
        {
            (minY, maxY) = (maxY, minY);
        }

        if (!rounded)
        {
            // Four corners with no bulge list, closed through the true flag.
            return new ScPolyline(
                new ArrayReadOnlyList<ScPoint>(new ScPoint[]
                {
                    new(minX, minY, 0),
                    new(minX, maxY, 0),
                    new(maxX, maxY, 0),
                    new(maxX, minY, 0)
                }),
                layerName,
                colorName,
                lineType,
                lineWeight,
                true,
                0f,
                null,
                null);
        }

        double width = maxX - minX;
        double height = maxY - minY;
        // Clamps the radius to between zero and half the shorter side; for width 10, height 4 and
        // radius 5 it becomes 2. A negative radius becomes 0 and falls back to sharp corners.
        double bulgeRadius = Math.Max(0d, Math.Min(cornerRadius, Math.Min(width / 2d, height / 2d)));
        if (bulgeRadius <= Eps)
        {
            return CreateRectanglePolyline(minX, maxX, minY, maxY, false, cornerRadius, layerName, colorName, lineType, lineWeight);
        }

        // Corners ordered (minX,minY), (maxX,minY), (maxX,maxY), (minX,maxY), so side i runs from
        // corner i to corner i+1.
        double[] xArr = new[] { minX, maxX, maxX, minX };
        double[] yArr = new[] { minY, minY, maxY, maxY };
        var vertices = new List<ScPoint>(8);
        var bulges = new List<float>(8);
        // A bulge is the tangent of a quarter of the arc's included angle; a 90° corner gives
        // tan(22.5°) ≈ 0.4142.
        float bulgeFactor = (float)Math.Tan(Math.PI / 8d);
        for (int index = 0; index < 4; index++)
        {
            int next = (index + 1) % 4;
            // Math.Sign moves each end inward along the side by the radius and is 0 on the axis
            // that does not change. For 0..10 by 0..4 with radius 1, side 0 runs from (1,0) to
            // (9,0).
            ScPoint start = new(
                xArr[index] + (bulgeRadius * Math.Sign(xArr[next] - xArr[index])),
                yArr[index] + (bulgeRadius * Math.Sign(yArr[next] - yArr[index])),
                0);
            ScPoint end = new(
                xArr[next] + (bulgeRadius * Math.Sign(xArr[index] - xArr[next])),
                yArr[next] + (bulgeRadius * Math.Sign(yArr[index] - yArr[next])),
                0);
            // The straight side gets bulge 0. The end vertex carries the arc bulge, which makes
            // the segment to the next side's start a rounded corner. The last end closes back to
            // the first vertex, giving 8 vertices in all.
            vertices.Add(start);
            bulges.Add(0f);
            vertices.Add(end);
            bulges.Add(bulgeFactor);
        }

        return new ScPolyline(
            vertices,
            layerName,
            colorName,
            lineType,
            lineWeight,
            true,
            0f,
            null,
            bulges);
    }
}
