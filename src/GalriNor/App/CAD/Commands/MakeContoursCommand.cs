/*
 * Turns a surface into contour polylines, caches the contours on that surface and adds them to the
 * drawing as one undoable batch. Start runs the whole command in one call: it picks a surface,
 * generates contours with options from the service, stamps and replaces the surface, converts each
 * contour into a tagged polyline, then reports and completes.
 */
using System;
using System.Linq;
using CadImport;
using Collections;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.CAD.Commands;

public sealed class MakeContoursCommand : TinCommandBase
{
    private readonly ContourGenerationService contourService = new();

    public MakeContoursCommand(CadDrawing engine, CommandHistory commandLine) : base(engine, commandLine, "Make Contours", CadToolKind.Ortho)
    {
    }

    public override void Start()
    {
        CommandLine.Record("Make Contours.");
        // A null surface ends the command as canceled, and the drawing is left unchanged.
        var surface = CreateSurface();
        if (surface == null)
        {
            CommandLine.Record("Make Contours canceled.");
            IsComplete = true;
            return;
        }

        var options = contourService.CreateOptions(surface.Surface);
        surface.Surface.ContourCache = contourService.GenerateContours(surface.Surface, options);
        surface.Surface.UpdatedAt = DateTimeOffset.UtcNow;
        surface.ReplaceSurface(surface.Surface);

        // Contours with fewer than two points cannot form a segment, so they are dropped here,
        // though the cache still holds them.
        var contours = surface.Surface.ContourCache
            .Where(static contour => contour.Points.Count >= 2)
            .Select(contour =>
            {
                var polyline = new ScPolyline(
                    contour.Points.Select(static point => point.ToScPoint()),
                    contour.LayerName,
                    "#8B6B35",
                    "#EEF4D6",
                    contour.IsMajor ? 30 : 13,
                    false,
                    0,
                    null,
                    null);
                // The elevation is written with the invariant culture, so 12.5 stays "12.5" in any
                // locale.
                polyline.SetXData(new CadXData
                {
                    ApplicationName = "SC_TIN_DATAMIG_3D",
                    Items =
                    [
                        CadXDataItem.FromString("SurfaceName:" + surface.Surface.Name),
                        CadXDataItem.FromString("Elevation:" + contour.Elevation.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                        CadXDataItem.FromString("ContourType:" + (contour.IsMajor ? "Major" : "Minor"))
                    ]
                });
                return (ScEntity)polyline;
            }).ToList();

        // The add is skipped when nothing survived the filter, so an empty batch is never passed.
        if (contours.Count > 0)
        {
            Engine.AddEntitiesWithUndo(contours, "Contours");
        }

        // The count comes after filtering, so it can be lower than the number of cached contours.
        CommandLine.Record($"Generated {contours.Count} contour polylines for {surface.Surface.Name}.");
        IsComplete = true;
    }
}
