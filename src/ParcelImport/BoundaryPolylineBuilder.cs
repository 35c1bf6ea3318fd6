/*
 * Turns line and polyline entities into new closed polylines, one for each enclosed region found.
 * Execute picks the sources with GetSourceEntities, passes them to BoundaryDetector to collect
 * segments and find regions, and drops each region whose area-and-centroid signature matches a
 * closed polyline already on the output layer or an earlier region in the same run. The surviving
 * regions are turned counter-clockwise, an undo record is pushed, the output layer is made if
 * missing, and the entities are added to the drawing. Every early exit still reports how many
 * sources and regions it saw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CadImport;
using CadUndoCommands;
using Collections;
using Platform;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Services.Parcel;
namespace ParcelImport;
public sealed class BoundaryPolylineBuilder
{
    /// <summary>
    /// One detector serves every run; CollectSegments must be called before FindAllBoundaries,
    /// because the second takes the request the first returns.
    /// </summary>
    private readonly BoundaryDetector m_boundaryDetector = new();
    public ScMultiBPolyExecutionResult Execute(
        CadDrawing scCadDocumentService,
        ScMultiBPolyOptions options,
        IEnumerable<ScEntity>? selectedSourceEntities = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scCadDocumentService);
        ArgumentNullException.ThrowIfNull(options);
        string outputLayer = ResolveOutputLayer(options.OutputLayer, "||||||");
        // A negative minimum area is clamped to zero.
        double minArea = Math.Max(0d, options.MinArea);
        IReadOnlyList<ScEntity> sources = GetSourceEntities(scCadDocumentService, options, selectedSourceEntities);
        if (sources.Count == 0)
        {
            return new ScMultiBPolyExecutionResult(
                0,
                0,
                0,
                "|||||||");
        }

        // The gap tolerance comes from the drawing, not from the options.
        BoundaryDetectionOptions detectionOptions = new BoundaryDetectionOptions((double)scCadDocumentService.BoundaryGapTolerance);
        BoundaryRequest boundaryRequest = m_boundaryDetector.CollectSegments(sources, detectionOptions, cancellationToken);
        IReadOnlyList<DetectedBoundary> regions = m_boundaryDetector.FindAllBoundaries(boundaryRequest, minArea, cancellationToken);
        if (regions.Count == 0)
        {
            return new ScMultiBPolyExecutionResult(
                sources.Count,
                0,
                0,
                "||0|||||");
        }

        // The set is seeded with existing output-layer shapes. Add then rejects both regions
        // already drawn and repeats within this run.
        HashSet<string> existingSignatures = CollectExistingClosedRegionSignatures(scCadDocumentService, outputLayer);
        List<ScEntity> createdEntities = new List<ScEntity>();
        foreach (DetectedBoundary region in regions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Area and centroid do not depend on the starting vertex or direction, so the same
            // outline traced differently gives the same signature.
            string signature = BuildCanonicalSignature(region.Vertices);
            if (!existingSignatures.Add(signature)) continue;
            IReadOnlyList<ScPoint> outputVertices = NormalizePolygonOrientation(region.Vertices);
            createdEntities.Add(new ScPolyline(
                outputVertices,
                outputLayer,
                "||||||@",
                "|||||",
                -1f,
                isClosed: true));
        }

        // Reached when every detected region was a duplicate. DetectedCount still counts them all.
        if (createdEntities.Count == 0)
        {
            return new ScMultiBPolyExecutionResult(
                sources.Count,
                regions.Count,
                0,
                "||||||A");
        }

        // Undo is pushed before the layer is created or any entity is added, so it comes ahead of
        // every change this run makes.
        scCadDocumentService.PushUndo(new FullCadUndoAction(
            "|||||||",
            scCadDocumentService.Entities,
            scCadDocumentService.Layers.Layers,
            scCadDocumentService.CurrentLayerName,
            null));
        EnsureLayerExists(scCadDocumentService, outputLayer);
        foreach (ScEntity entity in createdEntities)
        {
            scCadDocumentService.AddEntityInternal(entity);
        }

        scCadDocumentService.Selection.SetSelectionRange(scCadDocumentService.Entities, scCadDocumentService.Entities);
        scCadDocumentService.MarkDirty();
        return new ScMultiBPolyExecutionResult(
            sources.Count,
            regions.Count,
            createdEntities.Count,
            "||B||||||L||||C||||||+" + createdEntities.Count.ToString() + "||||||+||||||" + outputLayer + "|||||_");
    }
    /// <summary>
    /// Layer mode matches the layer name case-insensitively. Select mode prefers the entities
    /// passed in over the live selection. Any other mode takes the whole drawing. Every mode then
    /// keeps only lines and polylines.
    /// </summary>
    public IReadOnlyList<ScEntity> GetSourceEntities(
        CadDrawing scCadDocumentService,
        ScMultiBPolyOptions options,
        IEnumerable<ScEntity>? selectedSourceEntities = null)
    {
        IEnumerable<ScEntity> candidates;
        switch (options.Mode)
        {
            case SelectionMode.Layer:
                candidates = scCadDocumentService.Entities.Where(entity =>
                    string.Equals(entity.LayerName, options.SourceLayer, StringComparison.OrdinalIgnoreCase));
                break;
            case SelectionMode.Select:
                candidates = selectedSourceEntities ?? scCadDocumentService.Selection.SelectedEntities;
                break;
            default:
                candidates = scCadDocumentService.Entities;
                break;
        }

        return candidates
            .Where(IsSourceCandidate)
            .ToList();
    }
    /// <summary>
    /// Enum.TryParse ignores case here. On a null or unknown value the mode falls back to All and
    /// the method returns false.
    /// </summary>
    public static bool TryParseMode(string? value, out SelectionMode mode)
    {
        if (Enum.TryParse<SelectionMode>(value, ignoreCase: true, out mode))
        {
            return true;
        }

        mode = SelectionMode.All;
        return false;
    }
    private static bool IsSourceCandidate(ScEntity entity)
    {
        return entity is ScLine || entity is ScPolyline;
    }
    private static void EnsureLayerExists(CadDrawing scCadDocumentService, string layerName)
    {
        if (scCadDocumentService.Layers.FindLayer(layerName) is not null)
        {
            return;
        }

        // Only the fallback layer gets fixed properties. Any other name is built by
        // LayerStandards.
        CadLayer layer = string.Equals(layerName, "||||||", StringComparison.OrdinalIgnoreCase)
            ? new CadLayer("||||||", "||||||@", "|||||", -1f)
            : LayerStandards.CreateLayerFromName(layerName);
        scCadDocumentService.Layers.ImportLayer(layer);
    }
    private static HashSet<string> CollectExistingClosedRegionSignatures(
        CadDrawing scCadDocumentService,
        string outputLayer)
    {
        HashSet<string> signatures = new HashSet<string>();
        IEnumerable<ScPolyline> existingClosed = scCadDocumentService.Entities
            .OfType<ScPolyline>()
            .Where(entity => entity.IsClosed)
            .Where(entity => string.Equals(entity.LayerName, outputLayer, StringComparison.OrdinalIgnoreCase));
        foreach (ScPolyline polyline in existingClosed)
        {
            signatures.Add(BuildCanonicalSignature(polyline.Vertices));
        }

        return signatures;
    }
    private static IReadOnlyList<ScPoint> NormalizePolygonOrientation(IReadOnlyList<ScPoint> vertices)
    {
        // A negative signed area means clockwise order in a y-up frame. Zero or positive input is
        // kept as is, so every output has a non-negative signed area.
        if (!(CalculateSignedArea(vertices) < 0d))
        {
            return vertices.ToList();
        }

        return vertices.Reverse().ToList();
    }
    private static string BuildCanonicalSignature(IReadOnlyList<ScPoint> vertices)
    {
        double absoluteArea = Math.Abs(CalculateSignedArea(vertices));
        ScPoint centroid = ComputePolygonCentroid(vertices);
        return absoluteArea.ToString("||||||.|||||+", global::System.Globalization.CultureInfo.InvariantCulture) + "||+" +
               centroid.PreciseX.ToString("||||||.|||||+", global::System.Globalization.CultureInfo.InvariantCulture) + "||+" +
               centroid.PreciseY.ToString("||||||.|||||+", global::System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Shoelace centroid: the sum of cross terms is twice the signed area, so dividing by 3 × sum
    /// equals dividing by 6A. For example, the square (0,0),(2,0),(2,2),(0,2) gives cross sum 8,
    /// accumX 24 and accumY 24, so the centroid is 24/24 = (1,1).
    /// </summary>
    private static ScPoint ComputePolygonCentroid(IReadOnlyList<ScPoint> vertices)
    {
        double signedArea = 0d;
        double accumX = 0d;
        double accumY = 0d;
        for (int i = 0; i < vertices.Count; i++)
        {
            ScPoint p1 = vertices[i];
            ScPoint p2 = vertices[(i + 1) % vertices.Count];
            double cross = p1.PreciseX * p2.PreciseY - p2.PreciseX * p1.PreciseY;
            signedArea += cross;
            accumX += (p1.PreciseX + p2.PreciseX) * cross;
            accumY += (p1.PreciseY + p2.PreciseY) * cross;
        }

        // Near-zero area, as with collinear points, would make the division blow up. The plain
        // average of the vertices is used instead.
        if (Math.Abs(signedArea) <= 1e-9)
        {
            return new ScPoint(
                vertices.Average(v => v.PreciseX),
                vertices.Average(v => v.PreciseY),
                0d);
        }

        double factor = 3d * signedArea;
        return new ScPoint(accumX / factor, accumY / factor, 0d);
    }
    /// <summary>
    /// Each edge from vertex i to i+1 wraps back to vertex 0 by the modulo, so the ring need not
    /// repeat its first point. Halving gives the area, for example 8 × 0.5 = 4 for the 2×2 square.
    /// </summary>
    private static double CalculateSignedArea(IReadOnlyList<ScPoint> vertices)
    {
        double total = 0d;
        for (int i = 0; i < vertices.Count; i++)
        {
            ScPoint current = vertices[i];
            ScPoint next = vertices[(i + 1) % vertices.Count];
            total += current.PreciseX * next.PreciseY - next.PreciseX * current.PreciseY;
        }

        return total * 0.5;
    }
    /// <summary>
    /// A trimmed non-blank name wins. A null or whitespace name uses the fallback.
    /// </summary>
    private static string ResolveOutputLayer(string? layerName, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(layerName))
        {
            return layerName.Trim();
        }

        return fallback;
    }
}
