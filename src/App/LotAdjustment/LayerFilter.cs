/*
 * Turns circles and blocks named Block on one drawing layer into numbered survey points.
 * GetLayerEntities picks entities by layer name and the point-source test, and TryGetPoint then
 * gives each location: a circle's center or a block's insertion point. Each point takes the
 * positive number stored in the entity's extended data, or else a running count. The overload that
 * takes a diagnostics list also sorts the points by number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.IO;
using CadImport;
using Collections;
using TiePoints;

namespace App.LotAdjustment;
public sealed class LayerFilter
{
    private readonly XDataReader xDataReader;

    /// <summary>
    /// When no reader is given, a new default XDataReader is built, so the field is never null.
    /// </summary>
    public LayerFilter(XDataReader xDataReader = null)
    {
        this.xDataReader = xDataReader ?? new XDataReader();
    }

    public System.Collections.Generic.IReadOnlyList<DrawingSurveyPoint> ExtractPoints(CadDrawing drawing, string layerName, System.Collections.Generic.IList<string> diagnostics = null)
    {
        System.Collections.Generic.List<DrawingSurveyPoint> points = new System.Collections.Generic.List<DrawingSurveyPoint>();
        int nextNumber = 1;
        foreach (ScEntity entity in GetLayerEntities(drawing, layerName))
        {
            // The counter moves on for every placed point, whether or not it had a stored number.
            // Entities with no data, with 7, and with no data get 1, 7 and 3, and duplicate stored
            // numbers are kept.
            int pointNumber = xDataReader.TryGetPositiveInt(entity, out int storedNumber) ? storedNumber : nextNumber;
            if (!TryGetPoint(entity, out ScPoint location))
            {
                diagnostics?.Add($"Entity {layerName} {entity.Handle} has no supported Center/InsertionPoint. Supported strict types: ScCircle, ScBlockReference(Block).");
                continue;
            }
            // X becomes Easting and Y becomes Northing, in the record's positional order.
            points.Add(new DrawingSurveyPoint(pointNumber, location.PreciseX, location.PreciseY, entity.Handle));
            nextNumber++;
        }
        System.Collections.Generic.List<DrawingSurveyPoint> sortedPoints = new System.Collections.Generic.List<DrawingSurveyPoint>();
        // OrderBy is stable, so points that share a number stay in drawing order.
        sortedPoints.AddRange(points.OrderBy(e => e.PointNumber));
        return new ListReadOnlyWrapper<DrawingSurveyPoint>(sortedPoints);
    }

    /// <summary>
    /// A call with two arguments binds to this overload, not to the one with the optional
    /// diagnostics list, and gets its points in drawing order, unsorted.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<DrawingSurveyPoint> ExtractPoints(CadDrawing drawing, string layerName)
    {
        System.Collections.Generic.List<DrawingSurveyPoint> points = new System.Collections.Generic.List<DrawingSurveyPoint>();
        int nextNumber = 1;
        foreach (ScEntity entity in GetLayerEntities(drawing, layerName))
        {
            int pointNumber = xDataReader.TryGetPositiveInt(entity, out int storedNumber) ? storedNumber : nextNumber;
            if (TryGetPoint(entity, out ScPoint location))
            {
                points.Add(new DrawingSurveyPoint(pointNumber, location.PreciseX, location.PreciseY, entity.Handle));
                nextNumber++;
            }
        }
        return points;
    }

    public static bool IsPointSource(ScEntity entity)
    {
        if (entity is ScCircle)
        {
            return true;
        }
        // The block name match ignores case, so block and BLOCK both count.
        return entity is ScBlockReference blockReference && blockReference.BlockName.Equals("Block", System.StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryGetPoint(ScEntity entity, out ScPoint point)
    {
        if (entity is ScCircle circle)
        {
            point = circle.Center;
            return true;
        }
        if (entity is ScBlockReference blockReference && blockReference.BlockName.Equals("Block", System.StringComparison.OrdinalIgnoreCase))
        {
            point = blockReference.InsertionPoint;
            return true;
        }
        point = default(ScPoint);
        return false;
    }

    private static System.Collections.Generic.IEnumerable<ScEntity> GetLayerEntities(CadDrawing drawing, string layerName)
    {
        return drawing.Entities
            .Where(e => e.LayerName.Equals(layerName, System.StringComparison.OrdinalIgnoreCase))
            .Where(e => IsPointSource(e));
    }

    private static string FormatCoordinate(double value)
    {
        return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }
}
