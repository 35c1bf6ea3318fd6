/*
 * Chooses the point a cursor position should snap to. Object snap is tried first when enabled,
 * then grid snap, and otherwise the raw world point is returned unsnapped. Whichever point is
 * chosen passes through the optional transform before being returned.
 */
using System;
using CadImport;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Snapping;

namespace TiePoints;

public sealed class ObjectSnapResolver
{
    public ObjectSnapResult ResolveObjectSnap(
        ScPoint worldPoint,
        SKPoint screenPoint,
        CadDrawing engine,
        CadInputController inputController,
        bool objectSnapEnabled,
        Func<ScPoint, ScPoint> transform = null)
    {
        ScPoint snappedPoint = worldPoint;

        if (objectSnapEnabled)
        {
            // The screen tolerance is raised to at least 1 pixel, so a setting of 0 still searches
            // 1 pixel. With no input controller, no reference point is passed.
            var osnap = engine.SnapService.FindBestSnap(
                screenPoint,
                worldPoint,
                MathF.Max(engine.OsnapSettings.SnapToleranceScreenPixels, 1f),
                inputController?.SnapReferencePoint);

            // An object hit returns here, so grid snap is only consulted when nothing was found.
            if (osnap.HasValue)
            {
                CadSnapResult osnapValue = osnap.Value;

                return new ObjectSnapResult(
                    transform != null ? transform(osnapValue.Point) : osnapValue.Point,
                    osnapValue.Kind,
                    osnapValue.EntityId,
                    true);
            }
        }

        if (engine.GridSettings.SnapToGridEnabled)
        {
            CadSnapResult gridSnapped = engine.SnapService.SnapToGrid(worldPoint);

            snappedPoint = gridSnapped.Point;

            // Grid snaps carry no entity id.
            return new ObjectSnapResult(
                transform != null ? transform(snappedPoint) : snappedPoint,
                gridSnapped.Kind,
                null,
                true);
        }

        // The false flag marks the point as unsnapped.
        return new ObjectSnapResult(
            transform != null ? transform(snappedPoint) : snappedPoint,
            null,
            null,
            false);
    }
}
