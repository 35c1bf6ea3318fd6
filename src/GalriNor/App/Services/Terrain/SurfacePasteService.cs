/*
 * Builds new TIN surfaces in two ways: as a horizontally shifted copy of one surface, and as a
 * combined surface in which a pasted surface replaces the part of a target surface it covers.
 * PasteSurface finds both surfaces in a drawing and calls MergeSurfaces. Only after the merge
 * returns does it push an undo entry and add layers and entities. MergeSurfaces finds the pasted
 * surface's border loops by counting edges, splits the target triangles against that border, and
 * re-meshes the seam with Triangle.NET. It then joins the kept target, seam and pasted triangles
 * and rebuilds adjacency. Most geometry tests work in X and Y only, but edge keys, point equality
 * and segment lengths include Z.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using CadUndoCommands;
using Localization;
using TriangleNet.Geometry;
using TriangleNet.Meshing;
using SCE = GalriNor.App.CAD.Entities;
using SCM = GalriNor.App.CAD.Models;

namespace GalriNor.App.Services.Terrain;

/// <summary>
/// Service for pasting surfaces onto other surfaces.
/// The pasted surface replaces the part of the target surface it covers,
/// and the seam between both surfaces is re-triangulated.
/// </summary>
public sealed class SurfacePasteService
{
    /// <summary>
    /// Shared tolerance in drawing units. It is the per-axis slack in PointsEqual and OnSegment,
    /// the tie margin when GetEdgeKey orders endpoints, and the grid step behind GridKey and the
    /// vertex keys in TriangulateBorderRegion.
    /// </summary>
    private const double EpsilonPrecision = 1e-6;
    
    /// <summary>
    /// Duplicates a surface and applies a horizontal displacement.
    /// </summary>
    /// <param name="sourceSurface">The source surface to duplicate.</param>
    /// <param name="displacementX">Horizontal displacement in X.</param>
    /// <param name="displacementY">Horizontal displacement in Y.</param>
    /// <param name="newName">Name for the new surface (optional).</param>
    /// <returns>The new duplicated and displaced surface.</returns>
    public TinSurface TransformSurface(TinSurface sourceSurface, double displacementX, double displacementY, string newName)
    {
        // Only the source must be non-null. A null or blank newName selects the ".dup" default
        // below.
        ArgumentNullException.ThrowIfNull(sourceSurface);

        var duplicated = sourceSurface.Clone();
        // The copy gets a fresh Id so it can sit in the same drawing as the source without sharing
        // its identity.
        duplicated.Id = Guid.NewGuid();
        // Example: source "Ground" with a blank newName gives "Ground.dup". A newName of "  Pad  "
        // gives "Pad".
        duplicated.Name = string.IsNullOrWhiteSpace(newName) ? sourceSurface.Name + ".dup" : newName.Trim();
        // The layer name is derived from the final surface name, so choosing newName also chooses
        // the layer.
        duplicated.LayerName = TinSurfaceService.SanitizeSurfaceName(duplicated.Name);
        
        // Apply displacement
        duplicated.Vertices = duplicated.Vertices.Select(v => v.Translate(displacementX, displacementY)).ToList();
        // Triangles are rebuilt through CreateTriangleWithOffset, so their corners move by the
        // same offset as the vertex list above.
        duplicated.Triangles = duplicated.Triangles.Select(t => CreateTriangleWithOffset(t, displacementX, displacementY)).ToList();
        // Breaklines, boundaries and cached contours are rebuilt as new objects with translated
        // points. Their names, flags, elevations and layer names are copied as they are.
        duplicated.Breaklines = duplicated.Breaklines.Select(b => new TinBreakline
        {
            Name = b.Name,
            IsClosed = b.IsClosed,
            LayerName = b.LayerName,
            Vertices = b.Vertices.Select(v => v.Translate(displacementX, displacementY)).ToList()
        }).ToList();
        duplicated.Boundaries = duplicated.Boundaries.Select(b => new TinBoundary
        {
            Name = b.Name,
            IsOuter = b.IsOuter,
            Vertices = b.Vertices.Select(v => v.Translate(displacementX, displacementY)).ToList()
        }).ToList();
        // The contour cache is translated rather than discarded. Each contour keeps its Elevation
        // and moves with the shifted triangles.
        duplicated.ContourCache = duplicated.ContourCache.Select(c => new TinContour
        {
            Elevation = c.Elevation,
            IsMajor = c.IsMajor,
            LayerName = c.LayerName,
            Points = c.Points.Select(v => v.Translate(displacementX, displacementY)).ToList()
        }).ToList();
        
        duplicated.UpdatedAt = DateTimeOffset.UtcNow;
        // Marks the copy as modified. Adding it to a drawing is left to the caller.
        duplicated.IsDirty = true;

        return duplicated;
    }

    /// <summary>
    /// Pastes a source surface onto a target surface and adds results to the drawing.
    /// </summary>
    /// <param name="drawing">The drawing containing surfaces.</param>
    /// <param name="targetSurfaceId">ID of the target surface to paste onto.</param>
    /// <param name="sourceSurfaceId">ID of the source surface to paste.</param>
    /// <param name="newSurfaceName">Name for the new cumulative surface.</param>
    /// <param name="newLayerName">Layer name for the new cumulative surface.</param>
    /// <param name="createWireframe">Whether wireframe lines are created.</param>
    /// <param name="log">Optional logging callback.</param>
    /// <returns>Results containing the new surface and paste statistics.</returns>
    public SurfacePasteResult PasteSurface(
        CadDrawing drawing,
        Guid targetSurfaceId,
        Guid sourceSurfaceId,
        string newSurfaceName,
        string newLayerName,
        bool createWireframe,
        Action<string>? log = null)
    {
        // Indexes every TIN surface entity in the drawing by Id. ToDictionary throws an
        // ArgumentException if two entities share an Id.
        var surfaces = drawing.Entities.OfType<SCE.ScTinSurface>().ToDictionary(s => s.Id);
        // A missing target or source throws InvalidOperationException before anything in the
        // drawing changes.
        var targetSurface = surfaces.GetValueOrDefault(targetSurfaceId)
            ?? throw new InvalidOperationException("Target surface not found.");
        var sourceSurface = surfaces.GetValueOrDefault(sourceSurfaceId)
            ?? throw new InvalidOperationException("Source surface not found.");

        // Passing the same Id for both resolves both lookups to one entity, so this rejects
        // pasting a surface onto itself.
        if (targetSurface.Id == sourceSurface.Id)
        {
            throw new InvalidOperationException("Target and source surfaces must be different.");
        }

        // Check for name conflict
        if (surfaces.Values.Any(s => s.Surface.Name.Equals(newSurfaceName, StringComparison.OrdinalIgnoreCase)))
        {
            // Reached when an existing surface name equals newSurfaceName ignoring case, so "Pad"
            // clashes with "PAD". The drawing is still unchanged here.
            throw new InvalidOperationException("A surface with this name already exists: " + newSurfaceName);
        }

        // The merge reads only the surfaces' TinSurface data. If it throws, no undo entry is
        // pushed and no layer or entity is added.
        var result = MergeSurfaces(targetSurface.Surface, sourceSurface.Surface, new SurfacePasteOptions(newSurfaceName, newLayerName, createWireframe), log);
        // The undo entry is pushed before the new layers and entities are added. It is given the
        // entity list, layer list and current layer name as they stand before the paste.
        drawing.PushUndo(new FullCadUndoAction("Paste Surface", drawing.Entities, drawing.Layers.Layers, drawing.CurrentLayerName, null));
        // The wireframe layer is requested only when the merge actually produced wireframe lines,
        // not merely when createWireframe was true.
        AddPastedSurfaceLayers(drawing, targetSurface, result.Surface, result.WireframeEntities.Count > 0);
        // The new entity goes on the result surface's layer, which AddPastedSurfaceLayers has just
        // created with the target's colour.
        var cumulativeEntity = new SCE.ScTinSurface(result.Surface, result.Surface.LayerName, StringTable.DefaultEntityColor(), StringTable.DefaultLineType(), -1f);
        cumulativeEntity.SetXData(TinSurfaceService.BuildXData(result.Surface));

        // Add the result and wireframe entities to the drawing
        SCE.ScEntity[] addedEntities = [cumulativeEntity, .. result.WireframeEntities];
        // The surface entity is added first, then each wireframe line in the order
        // CreateWireframeEntities produced them.
        foreach (var entity in addedEntities)
        {
            drawing.AddEntityInternal(entity);
        }

        // Clears the selection across the whole drawing.
        drawing.Selection.ResetSelection(drawing.Entities);
        drawing.MarkDirty();

        // Returns the MergeSurfaces result unchanged, so the caller gets the paste statistics
        // along with the surface now in the drawing.
        return result;
    }

    /// <summary>
    /// Creates the layer for the merged surface, taking its colour from the target surface's layer.
    /// It adds the ".WIREFRAME" layer only when asked.
    /// </summary>
    private static void AddPastedSurfaceLayers(CadDrawing drawing, SCE.ScTinSurface targetSurface, TinSurface resultSurface, bool createWireframe)
    {
        var sourceColor = drawing.Layers.GetLayer(targetSurface.LayerName)?.ColorName;
        // Falls back to the default surface layer colour when the target layer is not found, has a
        // blank colour, or uses the default entity colour (compared ignoring case).
        if (string.IsNullOrWhiteSpace(sourceColor) || sourceColor.Equals(StringTable.DefaultEntityColor(), StringComparison.OrdinalIgnoreCase))
        {
            sourceColor = StringTable.DefaultSurfaceLayerColor();
        }

        drawing.Layers.Add(new SCM.CadLayer(resultSurface.LayerName, sourceColor, StringTable.DefaultLineType(), -1f));

        if (createWireframe)
        {
            // This name must match wireframeLayerName in CreateWireframeEntities, which appends
            // the same suffix, so the lines land on this layer.
            drawing.Layers.Add(new SCM.CadLayer(resultSurface.LayerName + ".WIREFRAME", "White", StringTable.DefaultLineType(), -1f));
        }
    }

    /// <summary>
    /// Returns a new triangle whose three corners are translated. Its neighbour fields and edge
    /// visibility flags are copied from the original, because a horizontal shift does not change
    /// which triangles touch.
    /// </summary>
    private static TinTriangle CreateTriangleWithOffset(TinTriangle triangle, double displacementX, double displacementY)
    {
        return new TinTriangle(
            triangle.VertexA.Translate(displacementX, displacementY),
            triangle.VertexB.Translate(displacementX, displacementY),
            triangle.VertexC.Translate(displacementX, displacementY))
        {
            AdjacentAB = triangle.AdjacentAB,
            AdjacentBC = triangle.AdjacentBC,
            AdjacentCA = triangle.AdjacentCA,
            IsEdgeABVisible = triangle.IsEdgeABVisible,
            IsEdgeBCVisible = triangle.IsEdgeBCVisible,
            IsEdgeCAVisible = triangle.IsEdgeCAVisible
        };
    }

    /// <summary>
    /// Pastes a source surface onto a target surface. Target triangles covered by the
    /// source border are replaced and the seam between both surfaces is re-meshed.
    /// </summary>
    /// <param name="targetSurface">The surface to paste onto (underlayment).</param>
    /// <param name="sourceSurface">The surface to paste (overlay).</param>
    /// <param name="options">Paste options.</param>
    /// <param name="log">Optional logging callback.</param>
    /// <returns>Results of the paste operation.</returns>
    public SurfacePasteResult MergeSurfaces(TinSurface targetSurface, TinSurface sourceSurface, SurfacePasteOptions options, Action<string>? log = null)
    {
        // A surface without triangles throws before any work, so no partial result is ever
        // returned.
        if (targetSurface.Triangles.Count == 0 || sourceSurface.Triangles.Count == 0)
        {
            throw new InvalidOperationException("Both surfaces must contain triangles.");
        }

        // Example default: "Site.ASC" and "Pad.ASC" give "Site + Pad". The removal is ordinal, so
        // a lower-case ".asc" is kept.
        var newName = string.IsNullOrWhiteSpace(options.NewTinName)
            ? $"{targetSurface.Name} + {sourceSurface.Name}".Replace(".ASC", "", StringComparison.Ordinal)
            : options.NewTinName.Trim();
        // An explicit layer name is only trimmed. Only the default layer name passes through
        // SanitizeSurfaceName.
        var newLayer = string.IsNullOrWhiteSpace(options.NewLayerName)
            ? TinSurfaceService.SanitizeSurfaceName(newName)
            : options.NewLayerName.Trim();

        // 1. Gather all triangles
        var sourceTriangles = sourceSurface.Triangles.Select(t => t.Clone()).ToList();
        // Both triangle lists are cloned element by element. Every later step, including the
        // adjacency rebuild, acts on these clones rather than on the input surfaces' triangle
        // objects.
        var targetTriangles = targetSurface.Triangles.Select(t => t.Clone()).ToList();
        
        if (log != null) log($"Source: {sourceTriangles.Count} triangles. Overlay: {targetTriangles.Count}");

        // 2. Detect the border of the pasted surface
        var sourceBorderLoops = DetectBorderLoops(sourceTriangles);
        // Borders come from edges used by exactly one pasted triangle. A mesh in which every edge
        // is shared has none, and the merge aborts.
        if (sourceBorderLoops.Count == 0)
        {
            throw new InvalidOperationException("Could not detect a border on the target surface.");
        }

        // Loops are sorted by absolute area, so the largest becomes the outer border and every
        // other loop is treated as a hole. For example, loops of area 100 and 4 give outer = 100
        // and hole = 4.
        var outerSourceLoops = ReorderLoopsToPreferOuter(sourceBorderLoops);
        var sourceOuterLoop = outerSourceLoops[0];
        var sourceInnerLoops = outerSourceLoops.Skip(1).ToList();
        // Segments from all loops, holes included, are used for the crossing tests against target
        // triangles.
        var sourceBorder2D = BuildBorderSegments2D(outerSourceLoops);

        if (log != null) log($"Border loops detected on source: {outerSourceLoops.Count} (inner holes: {sourceInnerLoops.Count}).");

        // 3. Keep the pasted triangles that lie inside the pasted border
        var sourceRegionTriangles = SelectTrianglesInsideBorder(sourceTriangles, sourceOuterLoop, sourceInnerLoops);
        // The first count is the pasted triangles kept; the second is those dropped as lying
        // outside the outer loop or inside a hole.
        if (log != null) log($"Overlay triangles projected: {sourceRegionTriangles.Count}/{sourceTriangles.Count - sourceRegionTriangles.Count}.");

        // 4. Split the target into triangles covered by the pasted border and the rest
        var remainingTargetTriangles = new List<TinTriangle>();
        var replacedTargetTriangles = new List<TinTriangle>();
        
        // A target triangle is replaced when any corner lies inside the pasted region or any of
        // its edges meets a border segment, even by touching. Target triangles wholly inside a
        // pasted hole and clear of its edges are kept.
        foreach (var triangle in targetTriangles)
        {
            if (TriangleOverlapsBorder(triangle, sourceOuterLoop, sourceInnerLoops, sourceBorder2D))
            {
                replacedTargetTriangles.Add(triangle);
            }
            else
            {
                remainingTargetTriangles.Add(triangle);
            }
        }

        // Drop remaining target triangles whose edges cross the pasted border
        var filteredTargetTriangles = FilterCrossingTriangles(remainingTargetTriangles, sourceBorder2D);
        // The kept target triangles are checked once more against the border segments. Any that
        // FilterCrossingTriangles reports as crossing are dropped, and the number dropped is
        // logged.
        if (filteredTargetTriangles.Count != remainingTargetTriangles.Count)
        {
            if (log is not null) log($"CHT: Merged {remainingTargetTriangles.Count - filteredTargetTriangles.Count} disconnected pieces ({filteredTargetTriangles.Count}).");
            remainingTargetTriangles = filteredTargetTriangles;
        }

        if (log != null) log($"Partitioned: {replacedTargetTriangles.Count} target tris excluded, {remainingTargetTriangles.Count} target tris kept");

        // 5. Border loops of the replaced target region
        var replacedRegionLoops = ReorderLoopsToPreferOuter(DetectRegionBorderLoops(remainingTargetTriangles, replacedTargetTriangles));
        // DetectRegionBorderLoops counts edges among the replaced triangles, so these loops trace
        // the outline of the removed target area, largest first.
        if (log != null) log(replacedRegionLoops.Count != 0 ? $"Replaced region border loops: {replacedRegionLoops.Count}" : "No replaced region border found.");

        // 6. Collect border vertices with elevations taken from both surfaces
        var averageEdgeLength = ComputeAverageEdgeLength(outerSourceLoops);
        // The average 3D length of all pasted loop segments sets the split threshold in
        // CollectBorderVertices. For example, an average of 10 splits segments longer than 12.
        var extraVertices = new List<TinPoint>();
        // The outer loop is sampled first, with elevations looked up once in the pasted region and
        // once in the kept target triangles.
        extraVertices.AddRange(CollectBorderVertices([sourceOuterLoop], sourceRegionTriangles, remainingTargetTriangles, averageEdgeLength));

        if (sourceInnerLoops.Count > 0)
        {
            extraVertices.AddRange(CollectBorderVertices(sourceInnerLoops, sourceRegionTriangles, remainingTargetTriangles, averageEdgeLength));
        }

        if (replacedRegionLoops.Count > 0)
        {
            // The outline of the removed target area is sampled the same way. The re-mesh then has
            // points both there and on the pasted border.
            extraVertices.AddRange(CollectBorderVertices(replacedRegionLoops, sourceRegionTriangles, remainingTargetTriangles, averageEdgeLength));
        }
        // The comparer matches X, Y and Z within tolerance, so two copies of one position that
        // differ in elevation both survive this step.
        extraVertices = extraVertices.Distinct(new TinPointComparer()).ToList();
        if (log != null) log($"Vertices for re-triangulation: {extraVertices.Count}");

        // 7. CDT re-mesh of the seam region
        List<List<TinPoint>> seamHoleLoops = [.. sourceInnerLoops, .. replacedRegionLoops];
        // The pasted outer loop is the only boundary contour. The pasted holes and the outline of
        // the removed target area are all passed as hole contours.
        var borderAreaTriangles = TriangulateBorderRegion(extraVertices, [sourceOuterLoop], seamHoleLoops, log);
        // Only seam triangles that reach the pasted outer loop and stay clear of every hole
        // contour are kept.
        borderAreaTriangles = ClipTrianglesAgainstBorder(borderAreaTriangles, sourceOuterLoop, seamHoleLoops, log);
        if (log != null) log(borderAreaTriangles.Count != 0 ? $"Pasted triangles: {borderAreaTriangles.Count}" : "No triangles pasted.");

        // 8. Merge remaining target + seam + pasted region
        var mergedTriangles = new List<TinTriangle>();
        // No overlap removal happens when joining the lists. The merged count is exactly kept
        // target + seam + pasted, the three counts reported in the result.
        mergedTriangles.AddRange(remainingTargetTriangles);
        mergedTriangles.AddRange(borderAreaTriangles);
        mergedTriangles.AddRange(sourceRegionTriangles);

        // 9. Gather FINAL list of vertices (deduplicated)
        var finalVertices = mergedTriangles.SelectMany(t => new[] { t.VertexA, t.VertexB, t.VertexC }).Distinct(new TinPointComparer()).ToList();

        // 10. Re-calculate topology for the new full surface
        var triangulationService = new TriangulationService();
        // The merged list mixes triangles from three sources, so neighbour links are recomputed
        // over the whole list.
        triangulationService.RebuildAdjacency(mergedTriangles);

        // 11. Construct New Surface
        var timestamp = DateTimeOffset.UtcNow;
        // CreatedAt and UpdatedAt share one timestamp, which BuildMetadata also records as text.
        var newSurfaceObj = new TinSurface
        {
            Id = Guid.NewGuid(),
            Name = newName,
            LayerName = newLayer,
            Vertices = finalVertices,
            Triangles = mergedTriangles,
            Breaklines = MergeBreaklines(targetSurface, sourceSurface),
            Boundaries = MergeBoundaries(targetSurface, sourceSurface),
            CreatedAt = timestamp,
            UpdatedAt = timestamp,
            IsDirty = true,
            Metadata = BuildMetadata(targetSurface, sourceSurface, timestamp)
        };
        
        // When no wireframe is requested this is empty, and PasteSurface then creates no wireframe
        // layer.
        var wireframeEntities = options.CreateWireframe ? CreateWireframeEntities(newSurfaceObj) : Array.Empty<SCE.ScEntity>();
        if (log != null) log($"Created border for '{newSurfaceObj.Name}' on layer '{newSurfaceObj.LayerName}'");

        if (log != null)
        {
            log($"Paste complete: {mergedTriangles.Count} triangles merged, {finalVertices.Count} vertices.");
        }

        // The statistics are, in order: kept target triangles, replaced target triangles, pasted
        // triangles and seam triangles.
        return new SurfacePasteResult(
            newSurfaceObj,
            wireframeEntities,
            remainingTargetTriangles.Count,
            replacedTargetTriangles.Count,
            sourceRegionTriangles.Count,
            borderAreaTriangles.Count);
    }

    /// <summary>
    /// Concatenates copies of the target breaklines, then the source breaklines, each with a new
    /// vertex list. Lines are kept whole, not clipped to the area where each surface survives.
    /// </summary>
    private static List<TinBreakline> MergeBreaklines(TinSurface target, TinSurface source)
    {
        var lines = new List<TinBreakline>();
        lines.AddRange(target.Breaklines.Select(b => new TinBreakline {
            Name = b.Name, LayerName = b.LayerName, IsClosed = b.IsClosed,
            Vertices = b.Vertices.ToList()
        }));
        lines.AddRange(source.Breaklines.Select(b => new TinBreakline {
            Name = b.Name, LayerName = b.LayerName, IsClosed = b.IsClosed,
            Vertices = b.Vertices.ToList()
        }));
        return lines;
    }

    /// <summary>
    /// Same as MergeBreaklines for boundaries, target first. IsOuter flags are kept, so the result
    /// can hold outer boundaries from both surfaces.
    /// </summary>
    private static List<TinBoundary> MergeBoundaries(TinSurface target, TinSurface source)
    {
        var bounds = new List<TinBoundary>();
        bounds.AddRange(target.Boundaries.Select(b => new TinBoundary { Name = b.Name, IsOuter = b.IsOuter, Vertices = b.Vertices.ToList() }));
        bounds.AddRange(source.Boundaries.Select(b => new TinBoundary { Name = b.Name, IsOuter = b.IsOuter, Vertices = b.Vertices.ToList() }));
        return bounds;
    }

    private static Dictionary<string, string> BuildMetadata(TinSurface target, TinSurface source, DateTimeOffset ts)
    {
        // Keys ignore case, so input keys that differ only in case collapse to the last one
        // written.
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The "Target." and "Source." prefixes keep a key present in both inputs from overwriting
        // itself.
        foreach (var kv in target.Metadata) metadata["Target." + kv.Key] = kv.Value;
        foreach (var kv in source.Metadata) metadata["Source." + kv.Key] = kv.Value;
        // These fixed keys are written after the copied ones and carry no prefix.
        metadata["Operation"] = "Cumulative Paste";
        metadata["TargetTin"] = target.Name;
        metadata["SourceTin"] = source.Name;
        // Format "O" with the invariant culture gives a round-trip ISO 8601 text that does not
        // depend on the user's locale.
        metadata["Timestamp"] = ts.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        return metadata;
    }

    /// <summary>
    /// Creates wireframe entities for a surface.
    /// </summary>
    private static IReadOnlyList<SCE.ScEntity> CreateWireframeEntities(TinSurface surface)
    {
        // Must match the layer that AddPastedSurfaceLayers creates with the same suffix.
        var wireframeLayerName = surface.LayerName + ".WIREFRAME";
        var processedEdges = new HashSet<string>();
        var entities = new List<SCE.ScEntity>();

        foreach (var triangle in surface.Triangles)
        {
            foreach (var edge in triangle.Edges)
            {
                // Edges with equal six-decimal keys are drawn once. A shared edge that yields the
                // same key from both of its triangles becomes a single line.
                var key = edge.ToKey(6);
                if (processedEdges.Contains(key)) continue;
                processedEdges.Add(key);

                var wireframeLine = new SCE.ScLine(
                    edge.Start.ToScPoint(),
                    edge.End.ToScPoint(),
                    wireframeLayerName,
                    StringTable.DefaultEntityColor(),
                    StringTable.DefaultLineType(),
                    -1f);
                wireframeLine.SetXData(new SCM.CadXData
                {
                    ApplicationName = StringTable.TinXDataApplicationName(),
                    Items =
                    [
                        SCM.CadXDataItem.FromString(surface.Name),
                        SCM.CadXDataItem.FromString(StringTable.TinXDataSurfacePrefix() + surface.Name),
                        SCM.CadXDataItem.FromString("Layer:" + wireframeLayerName),
                        SCM.CadXDataItem.FromString("Role:TIN-Wireframe"),
                    ]
                });

                entities.Add(wireframeLine);
            }
        }

        return entities;
    }

    #region Border Region Remeshing

    /// <summary>
    /// Constrained re-mesh of the seam region. The outer loops are added as boundary contours,
    /// the inner loops as hole contours, and every collected point as a vertex.
    /// Points created by the mesher take the elevation of the nearest collected point.
    /// </summary>
    private static List<TinTriangle> TriangulateBorderRegion(
        List<TinPoint> extraVertices,
        List<List<TinPoint>> outerLoops,
        List<List<TinPoint>> innerLoops,
        Action<string>? log = null)
    {
        var result = new List<TinTriangle>();
        
        // Fewer than three points cannot form a triangle, and the empty list makes the seam
        // contribute nothing.
        if (extraVertices.Count < 3)
        {
            return result;
        }
        
        // Any exception from the mesher or the conversion is logged, and the method returns the
        // triangles converted so far. That list is empty if Triangulate itself threw.
        try
        {
            var points = new List<TinPoint>();
            var vertexLookup = new Dictionary<string, int>();
            var pointLookup = new Dictionary<string, TinPoint>();
            var uniquePoints = new List<TinPoint>();

            // Deduplicates by GridKey, that is X and Y snapped to 1e-6, ignoring Z. The first
            // point stored at a position keeps its index and elevation, and later points there are
            // dropped, such as the second elevation copy from CollectBorderVertices.
            int AddTinPoint(TinPoint point)
            {
                var key = GridKey(point);
                if (vertexLookup.TryGetValue(key, out var existingIndex))
                {
                    return existingIndex;
                }

                var newIndex = points.Count;
                vertexLookup[key] = newIndex;
                points.Add(point);
                pointLookup[key] = point;
                return newIndex;
            }

            // Maps a mesh vertex back to a TinPoint. A key match returns the stored point with its
            // elevation. Any other vertex was created by the mesher and gets the Z of the nearest
            // stored point.
            TinPoint GetTinPoint(Vertex vertex)
            {
                // The key uses the same snapping and format as GridKey, so it matches the keys
                // that AddTinPoint stored.
                var key = $"{Math.Round(vertex.X / EpsilonPrecision) * EpsilonPrecision:F6},{Math.Round(vertex.Y / EpsilonPrecision) * EpsilonPrecision:F6}";
                if (pointLookup.TryGetValue(key, out var existing))
                {
                    return existing;
                }

                // Only X and Y of this projection take part in the nearest-point search.
                var projected = new TinPoint(vertex.X, vertex.Y, 0);
                return new TinPoint(vertex.X, vertex.Y, ComputeAverageElevation(projected, uniquePoints));
            }
            
            foreach (var p in extraVertices)
            {
                AddTinPoint(p);
            }
            
            var polygon = new Polygon();
            
            // Boundary contours of the outer loops
            foreach (var loop in outerLoops)
            {
                // Loop points go through AddTinPoint, so each contour vertex reuses the index and
                // position of an already collected point.
                var loopVertices = new List<Vertex>();
                foreach (var p in loop)
                {
                    var idx = AddTinPoint(p);
                    var finalPoint = points[idx];
                    loopVertices.Add(new Vertex(finalPoint.X, finalPoint.Y, idx));
                }
                // Loops of fewer than three points are skipped. Stitched loops are closed, so
                // their last point repeats the first and maps to the same index.
                if (loopVertices.Count >= 3)
                {
                    polygon.Add(new TriangleNet.Geometry.Contour(loopVertices, 0, false), false);
                }
            }

            // Contours of the inner loops
            foreach (var loop in innerLoops)
            {
                var loopVertices = new List<Vertex>();
                foreach (var p in loop)
                {
                    var idx = AddTinPoint(p);
                    var finalPoint = points[idx];
                    loopVertices.Add(new Vertex(finalPoint.X, finalPoint.Y, idx));
                }
                if (loopVertices.Count >= 3)
                {
                    // The true flag marks the contour as a hole. The library then searches for a
                    // hole seed inside it, since the contour need not be convex.
                    polygon.Add(new TriangleNet.Geometry.Contour(loopVertices, 0, false), true);
                }
            }
            
            // All collected points as mesh vertices
            for (int idx = 0; idx < points.Count; idx++)
            {
                var finalPoint = points[idx];
                // Every collected point is added as a vertex, so points that lie on no contour,
                // such as segment midpoints, still enter the mesh.
                polygon.Add(new Vertex(finalPoint.X, finalPoint.Y, idx));
            }
            
            var options = new ConstraintOptions
            {
                ConformingDelaunay = true,
                SegmentSplitting = 2
            };
            
            var mesher = new GenericMesher();
            var mesh = mesher.Triangulate(polygon, options);
            
            // Convert back to TinTriangle
            uniquePoints = points.ToList();
            // uniquePoints is filled just before conversion. GetTinPoint reads it for
            // mesher-created vertices; left empty, those vertices would get the projection's zero
            // elevation.
            foreach (var triangle in mesh.Triangles)
            {
                var p0 = GetTinPoint(triangle.GetVertex(0));
                var p1 = GetTinPoint(triangle.GetVertex(1));
                var p2 = GetTinPoint(triangle.GetVertex(2));
                
                var tinTri = new TinTriangle(p0, p1, p2);
                // Slivers with a 2D area of 1e-9 or less are discarded.
                if (tinTri.Area2D > 1e-9)
                {
                    result.Add(tinTri);
                }
            }
        }
        catch (Exception ex)
        {
            if (log != null) log($"Triangulation failed: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// Keeps re-meshed triangles that touch or cross the outer loop and that neither
    /// lie completely inside nor cross any inner loop.
    /// </summary>
    private static List<TinTriangle> ClipTrianglesAgainstBorder(
        List<TinTriangle> triangles,
        List<TinPoint> outerLoop,
        List<List<TinPoint>> innerLoops,
        Action<string>? log)
    {
        var result = new List<TinTriangle>();
        var removedCount = 0;
        // The outer segments are built once. The hole segments are built per loop inside the loop
        // below.
        var outerSegments = BuildBorderSegments2D([outerLoop]);

        foreach (var triangle in triangles)
        {
            var p0 = new TinPoint2d(triangle.VertexA.X, triangle.VertexA.Y);
            var p1 = new TinPoint2d(triangle.VertexB.X, triangle.VertexB.Y);
            var p2 = new TinPoint2d(triangle.VertexC.X, triangle.VertexC.Y);
            var edges = new[]
            {
                new TinSegment2d(p0, p1),
                new TinSegment2d(p1, p2),
                new TinSegment2d(p2, p0)
            };

            // One corner inside the outer loop is enough. Corners lying exactly on the loop may
            // test either way, which is why edge contact with the loop also keeps a triangle.
            var insideOuter = IsPointInLoop(p0, outerLoop) || IsPointInLoop(p1, outerLoop) || IsPointInLoop(p2, outerLoop);
            var crossesOuter = edges.Any(edge => outerSegments.Any(segment => EdgesIntersect(edge, segment)));

            var insideInner = false;
            var crossesInner = false;

            foreach (var innerLoop in innerLoops)
            {
                // A triangle with all three corners inside a hole is dropped without testing its
                // edges.
                if (IsPointInLoop(p0, innerLoop) && IsPointInLoop(p1, innerLoop) && IsPointInLoop(p2, innerLoop))
                {
                    insideInner = true;
                    break;
                }

                var innerSegments = BuildBorderSegments2D([innerLoop]);
                // EdgesIntersect also reports endpoint and collinear contact, so an edge that
                // merely touches a hole contour counts as crossing here.
                if (edges.Any(edge => innerSegments.Any(segment => EdgesIntersect(edge, segment))))
                {
                    crossesInner = true;
                    break;
                }
            }

            // A triangle is kept only if it reaches the outer loop, avoids every hole contour and
            // has a 2D area above 1e-9.
            if ((insideOuter || crossesOuter) && !insideInner && !crossesInner && triangle.Area2D > 1e-9)
            {
                result.Add(triangle);
            }
            else
            {
                removedCount++;
            }
        }

        if (log != null) log($"CHT#3 cleanup: Removed {removedCount} triangles, kept {result.Count}.");
        return result;
    }

    /// <summary>
    /// Collects the loop vertices, and the midpoints of long loop segments, once with the
    /// elevation of the nearest pasted vertex and once with that of the nearest target vertex.
    /// </summary>
    private static List<TinPoint> CollectBorderVertices(
        List<List<TinPoint>> loops,
        List<TinTriangle> sourceRegionTriangles,
        List<TinTriangle> targetRegionTriangles,
        double averageEdgeLength)
    {
        var result = new List<TinPoint>();
        // Each vertex list is built once per call and then searched linearly for every sample.
        var sourceVertices = ExtractUniqueVertices(sourceRegionTriangles);
        var targetVertices = ExtractUniqueVertices(targetRegionTriangles);
        // Example: an average of 10 gives a threshold of 12. With no segments the average is 0 and
        // the threshold is 0.01.
        var splitThreshold = Math.Max(averageEdgeLength * 1.2, 0.01);

        foreach (var loop in loops)
        {
            // Loops repeat their first point at the end, so stopping at Count - 1 visits each
            // segment once without wrapping around.
            for (int i = 0; i < loop.Count - 1; i++)
            {
                var start = loop[i];
                var end = loop[i + 1];

                // ComputeAverageElevation returns the Z of the single nearest vertex in X and Y.
                // The pasted-elevation copy is always added before the target-elevation copy.
                result.Add(new TinPoint(start.X, start.Y, ComputeAverageElevation(start, sourceVertices)));
                result.Add(new TinPoint(start.X, start.Y, ComputeAverageElevation(start, targetVertices)));

                // Distance is measured in 3D. For example, (0,0,0) to (9,0,12) has length 15 and
                // is split at a threshold of 12, even though its horizontal length is only 9.
                if (ComputeDistance(start, end) > splitThreshold)
                {
                    // The midpoint is taken in X and Y only; its elevation comes from the two
                    // lookups below.
                    var midpoint = new TinPoint((start.X + end.X) / 2d, (start.Y + end.Y) / 2d, 0d);
                    result.Add(new TinPoint(midpoint.X, midpoint.Y, ComputeAverageElevation(midpoint, sourceVertices)));
                    result.Add(new TinPoint(midpoint.X, midpoint.Y, ComputeAverageElevation(midpoint, targetVertices)));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Computes average edge length across all border loops for boundary buffer scaling.
    /// </summary>
    private static double ComputeAverageEdgeLength(List<List<TinPoint>> loops)
    {
        // Sums the 3D segment lengths of closed loops. For example,
        // (0,0,0),(4,0,0),(4,3,0),(0,0,0) gives 4, 3 and 5, averaging 4.
        var totalLength = 0.0;
        var segmentCount = 0;

        foreach (var loop in loops)
        {
            for (int i = 0; i < loop.Count - 1; i++)
            {
                totalLength += ComputeDistance(loop[i], loop[i + 1]);
                segmentCount++;
            }
        }

        // Returns 0 when there are no segments; CollectBorderVertices then uses its 0.01 floor.
        return segmentCount > 0 ? totalLength / segmentCount : 0;
    }

    #endregion

    #region Triangle Selection

    /// <summary>
    /// Keeps a triangle if its centroid or any corner lies inside the outer loop and outside every
    /// hole. The centroid test catches triangles whose corners all sit on the border, where the
    /// even-odd test may report either side.
    /// </summary>
    private static List<TinTriangle> SelectTrianglesInsideBorder(
        List<TinTriangle> triangles,
        List<TinPoint> outerLoop,
        List<List<TinPoint>> innerLoops)
    {
        var result = new List<TinTriangle>();

        foreach (var triangle in triangles)
        {
            var p0 = new TinPoint2d(triangle.VertexA.X, triangle.VertexA.Y);
            var p1 = new TinPoint2d(triangle.VertexB.X, triangle.VertexB.Y);
            var p2 = new TinPoint2d(triangle.VertexC.X, triangle.VertexC.Y);

            var centroidInside = IsPointInPolygon(new TinPoint2d((p0.X + p1.X + p2.X) / 3d, (p0.Y + p1.Y + p2.Y) / 3d), outerLoop, innerLoops);
            var vertexInside = IsPointInPolygon(p0, outerLoop, innerLoops) ||
                               IsPointInPolygon(p1, outerLoop, innerLoops) ||
                               IsPointInPolygon(p2, outerLoop, innerLoops);

            if (centroidInside || vertexInside)
            {
                result.Add(triangle);
            }
        }

        return result;
    }

    /// <summary>
    /// Keeps the triangles whose edges do not cross the border. An edge that touches a border
    /// segment only within that segment's extent does not count as crossing.
    /// </summary>
    private static List<TinTriangle> FilterCrossingTriangles(
        List<TinTriangle> triangles,
        List<TinSegment2d> border2D)
    {
        var result = new List<TinTriangle>();

        foreach (var triangle in triangles)
        {
            var p0 = new TinPoint2d(triangle.VertexA.X, triangle.VertexA.Y);
            var p1 = new TinPoint2d(triangle.VertexB.X, triangle.VertexB.Y);
            var p2 = new TinPoint2d(triangle.VertexC.X, triangle.VertexC.Y);
            var edges = new[]
            {
                new TinSegment2d(p0, p1),
                new TinSegment2d(p1, p2),
                new TinSegment2d(p2, p0)
            };

            var crosses = false;
            foreach (var edge in edges)
            {
                foreach (var segment in border2D)
                {
                    if (EdgesIntersect(edge, segment))
                    {
                        // OnSegment is a widened bounding-box test, so this checks whether each
                        // end of the triangle edge lies within the border segment's box.
                        var startOnSegment = OnSegment(segment.Start, edge.Start, segment.End);
                        var endOnSegment = OnSegment(segment.Start, edge.End, segment.End);

                        // An intersecting edge is exempt only when both ends lie in that box, for
                        // example an edge running along the border segment. Any other contact
                        // marks the triangle as crossing.
                        if (!(startOnSegment && endOnSegment))
                        {
                            crosses = true;
                            break;
                        }
                    }
                }

                if (crosses) break;
            }

            if (!crosses)
            {
                result.Add(triangle);
            }
        }

        return result;
    }

    #endregion

    #region Border Detection

    /// <summary>
    /// Detects all closed border loops in the surface tin.
    /// </summary>
    private static List<List<TinPoint>> DetectBorderLoops(List<TinTriangle> triangles)
    {
        // Edge keys include Z and order the two endpoints, so two triangles sharing an edge
        // produce the same key whichever direction each one walks it. TryAdd keeps the first
        // TinEdge seen for each key.
        var edgeCounts = new Dictionary<string, int>();
        var edgeMap = new Dictionary<string, TinEdge>();
        foreach (var t in triangles)
        {
            foreach (var edge in t.Edges)
            {
                var key = GetEdgeKey(edge);
                edgeCounts.TryGetValue(key, out int count);
                edgeCounts[key] = count + 1;
                edgeMap.TryAdd(key, edge);
            }
        }

        // Border edges are edges shared by exactly 1 triangle
        var borderEdges = new List<TinEdge>();
        foreach (var kvp in edgeCounts)
        {
            // A count of 1 marks a border edge. Interior edges count 2, and edges used by more
            // than two triangles are not treated as border either.
            if (kvp.Value == 1)
            {
                borderEdges.Add(edgeMap[kvp.Key]);
            }
        }

        // Stitch border edges into closed loops
        return StitchEdgesIntoLoops(borderEdges);
    }

    /// <summary>
    /// Detects the border loops of a triangle region.
    /// </summary>
    private static List<List<TinPoint>> DetectRegionBorderLoops(
        List<TinTriangle> remainingTriangles,
        List<TinTriangle> regionTriangles)
    {
        // Uses the same counting as DetectBorderLoops, applied to regionTriangles. The result
        // outlines that region, including any holes in it.
        var edgeCounts = new Dictionary<string, int>();
        var edgeMap = new Dictionary<string, TinEdge>();
        foreach (var t in regionTriangles)
        {
            foreach (var edge in t.Edges)
            {
                var key = GetEdgeKey(edge);
                edgeCounts.TryGetValue(key, out int count);
                edgeCounts[key] = count + 1;
                edgeMap.TryAdd(key, edge);
            }
        }

        var borderEdges = new List<TinEdge>();
        foreach (var kvp in edgeCounts)
        {
            if (kvp.Value == 1 && edgeMap.TryGetValue(kvp.Key, out var edge))
            {
                borderEdges.Add(edge);
            }
        }

        return StitchEdgesIntoLoops(borderEdges);
    }

    /// <summary>
    /// Turns each consecutive point pair into a 2D segment. Closed loops already repeat their first
    /// point, so a closed square of five points gives four segments with no extra closing segment.
    /// </summary>
    private static List<TinSegment2d> BuildBorderSegments2D(List<List<TinPoint>> loops)
    {
        var segments = new List<TinSegment2d>();
        foreach (var loop in loops)
        {
            for (int i = 0; i < loop.Count - 1; i++)
            {
                var s = loop[i];
                var e = loop[i + 1];
                segments.Add(new TinSegment2d(new TinPoint2d(s.X, s.Y), new TinPoint2d(e.X, e.Y)));
            }
        }
        return segments;
    }

    /// <summary>
    /// Sorts by absolute shoelace area, largest first. OrderByDescending is stable, so loops of
    /// equal area keep their input order.
    /// </summary>
    private static List<List<TinPoint>> ReorderLoopsToPreferOuter(List<List<TinPoint>> loops)
    {
        return loops
            .Select(loop => new { Loop = loop, Area = Math.Abs(ComputeSignedArea(loop)) })
            .OrderByDescending(entry => entry.Area)
            .Select(entry => entry.Loop)
            .ToList();
    }

    /// <summary>
    /// Shoelace sum with wrap-around. For a closed loop the duplicate end point adds a zero term.
    /// Example: the unit square taken counterclockwise gives +1, clockwise gives -1.
    /// </summary>
    private static double ComputeSignedArea(List<TinPoint> loop)
    {
        if (loop.Count < 3) return 0.0;
        var area = 0.0;
        for (var i = 0; i < loop.Count; i++)
        {
            var p1 = loop[i];
            var p2 = loop[(i + 1) % loop.Count];
            area += p1.X * p2.Y - p2.X * p1.Y;
        }
        return 0.5 * area;
    }

    /// <summary>
    /// Walks border edges greedily into loops, treating edges as undirected. Example: edges A-B,
    /// C-B and C-A. Starting from A-B gives [A,B]; C-B continues to C; C-A returns to A, closing
    /// [A,B,C,A].
    /// </summary>
    private static List<List<TinPoint>> StitchEdgesIntoLoops(List<TinEdge> edges)
    {
        var loops = new List<List<TinPoint>>();
        if (edges.Count == 0) return loops;

        var remainingEdges = new HashSet<string>(edges.Select(GetEdgeKey));
        var edgeMap = edges.ToDictionary(GetEdgeKey);

        while (remainingEdges.Count > 0)
        {
            // HashSet enumeration order decides which edge starts each loop and which edge is
            // taken at a point touched by more than two border edges.
            var firstKey = remainingEdges.First();
            var firstEdge = edgeMap[firstKey];
            var loop = new List<TinPoint> { firstEdge.Start, firstEdge.End };
            remainingEdges.Remove(firstKey);

            var currentPoint = firstEdge.End;
            while (true)
            {
                var nextEdgeKey = remainingEdges.FirstOrDefault(key =>
                    PointsEqual(edgeMap[key].Start, currentPoint) ||
                    PointsEqual(edgeMap[key].End, currentPoint));

                // No unused edge touches the current point, so the chain ends here.
                if (nextEdgeKey == null) break;

                var nextEdge = edgeMap[nextEdgeKey];
                remainingEdges.Remove(nextEdgeKey);

                currentPoint = PointsEqual(nextEdge.Start, currentPoint) ? nextEdge.End : nextEdge.Start;
                loop.Add(currentPoint);

                // Closure is detected by comparing rounded XYZ keys of the current point and the
                // loop's first point.
                if (GetPointKey(currentPoint) == GetPointKey(firstEdge.Start)) break;
            }

            // Chains of fewer than three points, such as a lone edge, are discarded. Longer chains
            // are closed by appending their first point if they do not already end on it.
            if (loop.Count >= 3)
            {
                if (!PointsEqual(loop[0], loop[loop.Count - 1])) loop.Add(loop[0]);
                loops.Add(loop);
            }
        }

        return loops;
    }

    #endregion

    #region Geometry & Intersection

    /// <summary>
    /// Example: a triangle with all corners outside the pasted region but one edge cutting the
    /// outer loop still counts as overlapping.
    /// </summary>
    private static bool TriangleOverlapsBorder(
        TinTriangle triangle,
        List<TinPoint> outerLoop,
        List<List<TinPoint>> innerLoops,
        List<TinSegment2d> boundary2D)
    {
        var polygon2D = new TinPoint2d(triangle.VertexA.X, triangle.VertexA.Y);
        var polygon2D2 = new TinPoint2d(triangle.VertexB.X, triangle.VertexB.Y);
        var polygon2D3 = new TinPoint2d(triangle.VertexC.X, triangle.VertexC.Y);
        var edges = new[]
        {
            new TinSegment2d(polygon2D, polygon2D2),
            new TinSegment2d(polygon2D2, polygon2D3),
            new TinSegment2d(polygon2D3, polygon2D)
        };

        var intersectOuterLoop = IsPointInPolygon(polygon2D, outerLoop, innerLoops) ||
                                 IsPointInPolygon(polygon2D2, outerLoop, innerLoops) ||
                                 IsPointInPolygon(polygon2D3, outerLoop, innerLoops);

        var borderIntersected = edges.Any(edge => boundary2D.Any(segment => EdgesIntersect(edge, segment)));

        return intersectOuterLoop || borderIntersected;
    }

    /// <summary>
    /// Returns the Z of the nearest point in X and Y, using squared distance since values are only
    /// compared. Ties keep the first point found, and an empty list returns the query's own Z.
    /// Example: query (0,0) against (1,0,5) and (0,2,7) gives 5.
    /// </summary>
    private static double ComputeAverageElevation(TinPoint point, List<TinPoint> outerLoop)
    {
        if (outerLoop.Count == 0) return point.Z;
        
        var minDist = double.MaxValue;
        var meanElevation = point.Z;

        foreach (var p in outerLoop)
        {
            var dx = p.X - point.X;
            var dy = p.Y - point.Y;
            var dist = dx * dx + dy * dy;
            if (dist < minDist)
            {
                minDist = dist;
                meanElevation = p.Z;
            }
        }
        return meanElevation;
    }

    /// <summary>
    /// Corner coordinates are deduplicated in X, Y and Z with the PointsEqual tolerance.
    /// </summary>
    private static List<TinPoint> ExtractUniqueVertices(List<TinTriangle> triangles)
    {
        return triangles.SelectMany(t => new[] { t.VertexA, t.VertexB, t.VertexC }).Distinct(new TinPointComparer()).ToList();
    }

    /// <summary>
    /// An empty outer loop contains nothing. Otherwise the point must be inside the outer loop and
    /// outside every hole.
    /// </summary>
    private static bool IsPointInPolygon(TinPoint2d point2D, List<TinPoint> outerLoop, List<List<TinPoint>> innerLoops)
    {
        if (outerLoop.Count == 0 || !IsPointInLoop(point2D, outerLoop)) return false;
        return innerLoops.All(loop => !IsPointInLoop(point2D, loop));
    }

    /// <summary>
    /// Even-odd ray casting toward +X. Each segment that straddles the point's Y and crosses to its
    /// right flips the flag. The zero-length closing segment of a closed loop never straddles, and
    /// an empty loop gives false.
    /// </summary>
    private static bool IsPointInLoop(TinPoint2d point, List<TinPoint> loop)
    {
        var inside = false;
        var j = loop.Count - 1;
        for (var i = 0; i < loop.Count; i++)
        {
            var pi = loop[i];
            var pj = loop[j];
            var intersect = ((pi.Y > point.Y) != (pj.Y > point.Y)) &&
                          (point.X < (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y + 1e-12) + pi.X);
            if (intersect) inside = !inside;
            j = i;
        }
        return inside;
    }

    /// <summary>
    /// Determines whether two line segments intersect or lie within epsilon proximity.
    /// Uses cross-product and collinear overlap checks.
    /// </summary>
    private static bool EdgesIntersect(TinSegment2d s1, TinSegment2d s2)
    {
        var p1 = s1.Start;
        var p2 = s1.End;
        var p3 = s2.Start;
        var p4 = s2.End;

        var d1 = Orientation(p1, p2, p3);
        var d2 = Orientation(p1, p2, p4);
        var d3 = Orientation(p3, p4, p1);
        var d4 = Orientation(p3, p4, p2);

        // A proper crossing: each segment's ends lie on different sides of the other. Example:
        // (0,0)-(2,0) and (2,0)-(3,1), which share only (2,0), already return true here.
        if (d1 != d2 && d3 != d4) return true;

        // Collinear cases: a zero orientation combined with a bounding-box hit means an endpoint
        // lies on the other segment.
        if (d1 == 0 && OnSegment(p1, p3, p2)) return true;
        if (d2 == 0 && OnSegment(p1, p4, p2)) return true;
        if (d3 == 0 && OnSegment(p3, p1, p4)) return true;
        if (d4 == 0 && OnSegment(p3, p2, p4)) return true;

        return false;
    }

    /// <summary>
    /// Computes the orientation of the ordered triplet (p, q, r).
    /// Returns 0 for collinear, 1 for clockwise, 2 for counterclockwise.
    /// </summary>
    private static int Orientation(TinPoint2d p, TinPoint2d q, TinPoint2d r)
    {
        // Example: p(0,0), q(1,0), r(1,1) gives -1, so the result is 2 (counterclockwise). The
        // 1e-9 cut-off applies to the raw cross product, whatever the coordinate scale.
        var val = (q.Y - p.Y) * (r.X - q.X) - (q.X - p.X) * (r.Y - q.Y);
        if (Math.Abs(val) < 1e-9) return 0;
        return val > 0 ? 1 : 2;
    }

    /// <summary>
    /// Determines if point q lies within the extent of segment pr, considering epsilon for floating point error.
    /// </summary>
    private static bool OnSegment(TinPoint2d p, TinPoint2d q, TinPoint2d r)
    {
        // This is only a bounding-box test widened by 1e-6 on each side. It confirms that a point
        // lies on the segment only when the orientation is also 0.
        return q.X <= Math.Max(p.X, r.X) + EpsilonPrecision && q.X + EpsilonPrecision >= Math.Min(p.X, r.X) &&
               q.Y <= Math.Max(p.Y, r.Y) + EpsilonPrecision && q.Y + EpsilonPrecision >= Math.Min(p.Y, r.Y);
    }

    /// <summary>
    /// Includes Z, so loop segment lengths and split decisions account for slope.
    /// </summary>
    private static double ComputeDistance(TinPoint a, TinPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var dz = b.Z - a.Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    #endregion

    #region Point Utilities

    private static string GetEdgeKey(TinEdge edge)
    {
        var start = edge.Start;
        var end = edge.End;

        // Orders endpoints by X, then Y, then Z, treating differences under 1e-6 as ties. Example:
        // (2,1,0)-(1,5,0) is swapped so that (1,5,0) comes first.
        var ordered = start.X < end.X
            || (Math.Abs(start.X - end.X) < EpsilonPrecision && start.Y < end.Y)
            || (Math.Abs(start.X - end.X) < EpsilonPrecision && Math.Abs(start.Y - end.Y) < EpsilonPrecision && start.Z < end.Z);

        if (!ordered)
        {
            (start, end) = (end, start);
        }

        // Six decimals with Z included, so two triangles share a key only when their corners agree
        // to that precision, elevation included.
        return $"{start.X:F6};{start.Y:F6};{start.Z:F6},{end.X:F6};{end.Y:F6};{end.Z:F6}";
    }

    /// <summary>
    /// Rounds X, Y and Z to six decimals. StitchEdgesIntoLoops uses it to detect that a loop has
    /// closed.
    /// </summary>
    private static string GetPointKey(TinPoint point)
    {
        return $"{Math.Round(point.X, 6):F6},{Math.Round(point.Y, 6):F6},{Math.Round(point.Z, 6):F6}";
    }

    /// <summary>
    /// The tolerance is per axis and inclusive, a box rather than a radius. For example, (0,0,0)
    /// and (1e-6,1e-6,0) are equal, although their planar distance is about 1.4e-6.
    /// </summary>
    private static bool PointsEqual(TinPoint a, TinPoint b)
    {
        return Math.Abs(a.X - b.X) <= EpsilonPrecision && 
               Math.Abs(a.Y - b.Y) <= EpsilonPrecision && 
               Math.Abs(a.Z - b.Z) <= EpsilonPrecision;
    }

    /// <summary>
    /// Converts a TinPoint to a grid-snapped key for deduplication.
    /// Uses epsilon precision (1e-6) to avoid floating point drift.
    /// </summary>
    internal static string GridKey(TinPoint point)
    {
        const double precision = EpsilonPrecision;
        // Snaps X and Y to the 1e-6 grid and ignores Z. For example, X = 10.0000004 becomes
        // 10.000000, so points at one position with different elevations share a key.
        var snappedX = Math.Round(point.X / precision) * precision;
        var snappedY = Math.Round(point.Y / precision) * precision;
        return $"{snappedX:F6},{snappedY:F6}";
    }

    #endregion

    #region Nested Types

    /// <summary>
    /// Planar point used by the 2D tests; being a record struct, it compares by value.
    /// </summary>
    private readonly record struct TinPoint2d(double X, double Y);

    /// <summary>
    /// Planar segment between two TinPoint2d values, also compared by value.
    /// </summary>
    private readonly record struct TinSegment2d(TinPoint2d Start, TinPoint2d End);

    /// <summary>
    /// Comparer used with Distinct: Equals applies the PointsEqual tolerance, and the hash uses
    /// coordinates rounded to six decimals.
    /// </summary>
    private sealed class TinPointComparer : IEqualityComparer<TinPoint>
    {
        public bool Equals(TinPoint a, TinPoint b) => PointsEqual(a, b);

        public int GetHashCode(TinPoint point) =>
            HashCode.Combine(Math.Round(point.X, 6), Math.Round(point.Y, 6), Math.Round(point.Z, 6));
    }

    #endregion
}
