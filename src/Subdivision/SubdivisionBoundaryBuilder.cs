/*
 * Turns a point picked inside a closed region into a tagged boundary polyline. CreateBoundary
 * traces the partition around the seed point and returns an error result for a failed or
 * degenerate trace. Otherwise it makes sure the target layer exists, builds the polyline, attaches
 * extended data and adds the polyline to the drawing through the undo path. The traced area is
 * passed back in the result and shown in its message.
 */
using CadImport;
using Localization;
using ParcelImport;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;
using ScPoint = GalriNor.App.CAD.Entities.ScPoint;
using ScPolyline = GalriNor.App.CAD.Entities.ScPolyline;

namespace Subdivision;

public sealed class SubdivisionBoundaryBuilder
{
    private readonly PartitionTracer partitionTracer = new();

    public SubdivisionBoundaryCreationResult CreateBoundary(
        CadDrawing document,
        ScPoint seedPoint,
        string layerName,
        string polylineName)
    {
        ArgumentNullException.ThrowIfNull(document);
        GalriNor.App.Services.Parcel.PartitionTraceResult traceResult =
            partitionTracer.TracePartitionAt(document, seedPoint, false);
        // A boundary needs at least three points and a positive area. Otherwise the drawing is
        // left unchanged and the message names the polyline.
        if (!traceResult.Success ||
            traceResult.Boundary.Count < 3 ||
            traceResult.Area <= 0)
        {
            return new SubdivisionBoundaryCreationResult(
                false,
                StringTable.CachedString12932() + polylineName + StringTable.aRH(),
                0d);
        }

        // Runs before the polyline is built, so the layer already exists when the entity is added.
        EnsureLayer(document, layerName);

        ScPolyline boundaryPolyline = new(
            traceResult.Boundary,
            layerName,
            StringTable.bHx(),
            StringTable.bHv(),
            -1f,
            true,
            2f,
            null,
            null);

        // Stores a tag, the polyline name, the layer and the traced area as extended data under
        // one application name on the entity.
        boundaryPolyline.SetXData(new CadXData
        {
            ApplicationName = StringTable.bLc(),
            Items =
            [
                CadXDataItem.FromString(StringTable.aYk()),
                CadXDataItem.FromString(polylineName),
                CadXDataItem.FromString(layerName),
                CadXDataItem.FromDouble(traceResult.Area)
            ]
        });

        // Added through the undo path, so the creation can be reversed like any other edit.
        document.AddEntityWithUndo(boundaryPolyline);
        return new SubdivisionBoundaryCreationResult(
            true,
            polylineName + StringTable.CachedString12933() +
            traceResult.Area.ToString() + StringTable.CachedString12934() +
            layerName + StringTable.Y(),
            traceResult.Area);
    }

    /// <summary>
    /// Leaves an existing layer untouched, including its colour. A new layer gets one colour when
    /// its name matches, ignoring case, the fourth layer summed by AreaCalculator.CreateSummary,
    /// and a different colour otherwise.
    /// </summary>
    private static void EnsureLayer(
        CadDrawing document,
        string layerName)
    {
        CadLayer? existingLayer =
            document.Layers.FindLayer(layerName);
        if (existingLayer is not null)
        {
            return;
        }

        string colorName =
            layerName.Equals(
                StringTable.CachedString12928(),
                StringComparison.OrdinalIgnoreCase)
                ? StringTable.bhF()
                : StringTable.bhg();
        document.Layers.ImportLayer(
            new CadLayer(
                layerName,
                colorName,
                StringTable.bHv(),
                -1f));
    }
}
