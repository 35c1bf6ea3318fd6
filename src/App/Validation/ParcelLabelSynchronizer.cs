using CadImport;
using Collections;
using Geometry;
using Localization;
using ParcelImport;
using Subdivision;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using TiePoints;

namespace App.Validation;

public sealed partial class ParcelLabelSynchronizer
{
    private const string GenericParcelLabelText = "DynamicTechnicalDescription";
    private const string DynamicParcelUpdateSource = "DynamicParcelUpdate";
    private const string ParcelNoLabelRole = "ParcelNo";
    private const string AreaLabelRole = "Area";
    private const string ClaimantLabelRole = "Claimant";
    private const string SegmentLabelRole = "SegmentLabel";
    private const string TempSegmentTextRole = "TempSegmentText";
    private const string SourceHandlePrefix = "SourceHandle=";

    /// <summary>
    /// Layer names compared case-insensitively. A closed polyline on any of these layers counts as
    /// a parcel in IsParcelPolygon, and GetParcelNumber skips XData strings equal to one of them.
    /// </summary>
    private static readonly HashSet<string> PolygonSidecarLayers =
        new(StringComparer.OrdinalIgnoreCase)
        {
            StringTable.jG(),
            StringTable.jF(),
            StringTable.jq(),
            StringTable.jH(),
            StringTable.jI(),
            StringTable.jJ(),
            StringTable.BZW()
        };

    private readonly CadDrawing _drawing;
    /// <summary>
    /// Invoked at each use rather than read once, so every setting read and record write goes
    /// through the sidecar object it returns at that moment.
    /// </summary>
    private readonly Func<CadNodSidecarData> _ensureSidecar;
    /// <summary>
    /// Re-entry guard shared by SynchronizeAll and OnEntityGeometryChanged. While it is true, both
    /// return at once, so geometry changes made by this class during a pass never start a nested
    /// update.
    /// </summary>
    private bool _updating;
    private readonly ParcelEntityConverter _parcelConverter = new();
    private readonly TechnicalDescriptionTableBuilder _tableBuilder = new(null, null);
    private readonly ParcelLabelCalloutService _calloutService = new();

    /// <summary>
    /// Subscribes at construction. Geometry edits then refresh the labels of the changed entity,
    /// and a restored drawing gets a full resynchronization.
    /// </summary>
    public ParcelLabelSynchronizer(
        CadDrawing drawing,
        Func<CadNodSidecarData> ensureSidecar)
    {
        _drawing = drawing;
        _ensureSidecar = ensureSidecar;
        drawing.EntityGeometryChanged += OnEntityGeometryChanged;
        drawing.DrawingRestored += SynchronizeAll;
    }

    /// <summary>
    /// Runs every parcel polygon through UpdateParcel, and afterwards every line or polyline,
    /// parcels included, through UpdateSegmentLabel. A call made while a pass is already running is
    /// ignored.
    /// </summary>
    public void SynchronizeAll()
    {
        if (_updating)
        {
            return;
        }

        _updating = true;

        try
        {
            // The query is copied to a list before the loop because UpdateParcel adds and removes
            // corner number labels in the drawing while it runs.
            foreach (ScPolyline polyline in _drawing.Entities
                .OfType<ScPolyline>()
                .Where(IsParcelPolygon)
                .ToList())
            {
                UpdateParcel(polyline);
            }

            // Lines and polylines both carry segment labels. This list is built only after the
            // parcel pass has finished.
            foreach (ScEntity segment in _drawing.Entities
                .Where(entity => entity is ScLine or ScPolyline)
                .ToList())
            {
                UpdateSegmentLabel(segment);
            }
        }
        finally
        {
            // Reset in finally, so an exception in any update does not leave the guard set and
            // block every later pass.
            _updating = false;
        }
    }

    /// <summary>
    /// Handles one changed entity. A parcel polyline gets the full UpdateParcel pass, and any line
    /// or polyline gets its segment labels realigned. A moved parcel or callout label triggers a
    /// callout refresh of the parcel it points to.
    /// </summary>
    private void OnEntityGeometryChanged(ScEntity entity)
    {
        if (_updating)
        {
            return;
        }

        _updating = true;

        try
        {
            if (entity is ScPolyline polyline &&
                IsParcelPolygon(polyline))
            {
                UpdateParcel(polyline);
            }

            // Checked independently of the parcel branch above, so a parcel polyline also has its
            // own segment labels updated.
            if (entity is ScLine or ScPolyline)
            {
                UpdateSegmentLabel(entity);
            }

            // The text's XData supplies the source handle. Only when that handle resolves to a
            // polyline in the drawing does the callout service update that parcel's labels, with
            // CanMoveSegmentLabel as the movability test.
            if (entity is ScText labelText)
            {
                if (_calloutService.IsEditableParcelLabel(labelText) ||
                    _calloutService.IsCalloutText(labelText))
                {
                    if (_calloutService.TryReadLabelXData(
                            labelText,
                            out string handle,
                            out _) &&
                        _calloutService.TryFindPolylineByHandle(
                            _drawing,
                            handle,
                            out ScPolyline? source) &&
                        source != null)
                    {
                        _calloutService.TryUpdateParcelLabels(
                            _drawing,
                            source,
                            CanMoveSegmentLabel,
                            BuildCalloutSettings());
                    }
                }
            }
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>
    /// Reads the parcel number and claimant from the polyline's XData and computes its area and
    /// label point. It then updates linked labels in order: parcel number labels first, so their
    /// old and new positions can carry area and claimant labels along, then callouts, corner
    /// numbers, corner markers, arrow lines, tables and the sidecar record. Because
    /// SaveSidecarRecord always returns true, the result is always true and MarkDirty always runs.
    /// </summary>
    private bool UpdateParcel(ScPolyline polyline)
    {
        string handle = polyline.EnsureHandle();
        string parcelNo = GetParcelNumber(polyline);
        string claimantName = GetClaimantName(polyline);
        double areaSquareMeters = PolylineMath.AbsoluteArea(polyline);
        ScPoint representativePoint = GetLabelPoint(polyline);
        bool labelChanged = false;
        List<ScText> parcelNoLabels = FindLabelsOnLayer(StringTable.Wz(), handle);
        // Captured before the loop below moves the labels. It is the anchor from which area and
        // claimant labels keep their offsets.
        ScPoint? oldReferencePoint = parcelNoLabels.FirstOrDefault()?.InsertionPoint;
        ScPoint? newReferencePoint = null;

        foreach (ScText label in parcelNoLabels)
        {
            // A label counts as manually placed only while it carries the manual marker and still
            // lies outside the polygon. A label moved back inside is snapped to the label point
            // and rewritten without the marker.
            bool manualPosition = IsManualParcelLabel(label) &&
                                  !PolylineMath.IsPointInside(
                                      polyline,
                                      label.InsertionPoint);

            string updatedLabelText = ReplaceParcelNo(
                label.TextString,
                parcelNo);
            if (!label.TextString.Equals(updatedLabelText, StringComparison.Ordinal))
            {
                // SetText is the call this class uses everywhere to replace a label's text
                // string.
                label.SetText(updatedLabelText);
                labelChanged = true;
            }

            // Every auto-placed label is moved and reported as a change, even when it already sits
            // at the label point. newReferencePoint stays null if all labels are manual, which
            // leaves area and claimant labels where they are.
            if (!manualPosition)
            {
                label.SetInsertionPoint(representativePoint);
                newReferencePoint = representativePoint;
                labelChanged = true;
            }

            // XData is rewritten on every pass, so the manual flag recorded here matches the
            // decision just made.
            label.SetXData(CreateSingleLabelXData(
                polyline,
                parcelNo,
                manualPosition));
        }

        // The |= chain makes the result true if any step changed something. Every step still runs
        // whatever earlier steps returned, because |= on bool always evaluates its right side.
        labelChanged |= UpdatePrimaryAreaLabels(
            polyline,
            handle,
            parcelNo,
            areaSquareMeters,
            oldReferencePoint,
            newReferencePoint);
        labelChanged |= UpdatePrimaryClaimantLabels(
            polyline,
            handle,
            parcelNo,
            claimantName,
            oldReferencePoint,
            newReferencePoint);

        // Callout labels are handled by the service, which receives CanMoveSegmentLabel to decide
        // which segments it may move, together with the current callout settings.
        labelChanged |= _calloutService.TryUpdateParcelLabels(
            _drawing,
            polyline,
            CanMoveSegmentLabel,
            BuildCalloutSettings());

        labelChanged |= UpdateCornerNumberLabels(polyline, handle, parcelNo);
        labelChanged |= UpdateCornerMarkers(polyline, handle);
        // Resizes every arrow line on its layer across the whole drawing, so during SynchronizeAll
        // this runs once per parcel.
        labelChanged |= UpdateArrowLines();
        // The table builder reports a count, and any positive count is treated as a change. Only
        // this polyline is passed, wrapped in a one-item list.
        labelChanged |= _tableBuilder.UpdateTechnicalDescriptionTables(
            _drawing,
            _ensureSidecar(),
            new SingleItemList<ScPolyline>(polyline),
            null) > 0;
        // The record is written before SaveParcelRecords regenerates the parcel array from all
        // entities.
        labelChanged |= SaveSidecarRecord(polyline, parcelNo, claimantName, areaSquareMeters);

        // Replaces the parcel records in the sidecar with a fresh conversion of every drawing
        // entity, not just this parcel.
        SaveParcelRecords();

        if (labelChanged)
        {
            _drawing.MarkDirty();
        }

        return labelChanged;
    }

    /// <summary>
    /// Snaps corner markers to this parcel's vertices. Markers are collected from the whole
    /// drawing, and TryResolveMarkerVertex drops those linked to other parcels or too far from any
    /// vertex. Each matched marker is moved, resized and relinked through XData that records the
    /// parcel handle, vertex index and counter-clockwise corner number.
    /// </summary>
    private bool UpdateCornerMarkers(ScPolyline polyline, string handle)
    {
        // Open or degenerate polylines have no corners to mark.
        if (!polyline.IsClosed || polyline.Vertices.Count < 3)
        {
            return false;
        }

        List<ScEntity> markers = _drawing.Entities
            .Where(IsCornerMarker)
            .ToList();
        if (markers.Count == 0)
        {
            return false;
        }

        bool changed = false;
        IReadOnlyList<int> cornerOrder = PolylineMath.CounterClockwiseIndices(polyline);
        // The bounding-box diagonal returned by PolygonArea is the farthest an unlinked marker may
        // lie from its nearest vertex.
        double maxDistance = PolygonArea(polyline);

        foreach (ScEntity marker in markers)
        {
            if (TryResolveMarkerVertex(
                    marker,
                    polyline,
                    handle,
                    cornerOrder,
                    maxDistance,
                    out int vertexIndex,
                    out string role))
            {
                ScPoint vertex = polyline.Vertices[vertexIndex];
                if (MoveMarkerToVertex(marker, vertex, polyline.LayerName, role))
                {
                    changed = true;
                }

                // Written for every resolved marker, whether or not MoveMarkerToVertex reported a
                // move.
                marker.SetXData(CreateMarkerXData(
                    marker,
                    role,
                    polyline.LayerName,
                    handle,
                    vertexIndex,
                    GetCornerNumber(cornerOrder, vertexIndex),
                    vertex));
            }
        }

        return changed;
    }

    /// <summary>
    /// Decides which vertex of this parcel a marker belongs to. A stored reference wins: a
    /// different parent handle rejects the marker, and a matching handle uses the stored vertex
    /// index if it is in range, else the stored corner number mapped through cornerOrder. Only
    /// markers with no parent handle fall back to the nearest vertex, accepted within maxDistance.
    /// Example: corner number 2 with cornerOrder [3, 0, 1, 2] resolves to vertex 0.
    /// </summary>
    private bool TryResolveMarkerVertex(
        ScEntity marker,
        ScPolyline polyline,
        string handle,
        IReadOnlyList<int> cornerOrder,
        double maxDistance,
        out int vertexIndex,
        out string role)
    {
        vertexIndex = -1;
        role = GetMarkerRole(marker);

        if (TryReadVertexReference(marker, out VertexLabelReference reference))
        {
            if (!string.IsNullOrWhiteSpace(reference.ParentHandle) &&
                !reference.ParentHandle.Equals(handle, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (reference.ParentHandle.Equals(handle, StringComparison.OrdinalIgnoreCase) &&
                reference.VertexIndex >= 0 &&
                reference.VertexIndex < polyline.Vertices.Count)
            {
                vertexIndex = reference.VertexIndex;
                role = reference.Role;
                return true;
            }

            if (reference.ParentHandle.Equals(handle, StringComparison.OrdinalIgnoreCase) &&
                reference.CornerNumber > 0 &&
                reference.CornerNumber <= cornerOrder.Count)
            {
                vertexIndex = cornerOrder[reference.CornerNumber - 1];
                role = reference.Role;
                return true;
            }

            // The marker has this parcel's handle but neither its index nor its corner number is
            // usable. It is left alone rather than matched by distance.
            if (!string.IsNullOrWhiteSpace(reference.ParentHandle))
            {
                return false;
            }
        }

        // No usable XData reference exists, so the marker's position decides.
        if (!TryGetMarkerCenter(marker, out ScPoint center))
        {
            return false;
        }

        int nearestIndex = FindNearestVertex(polyline, center, out double distance);
        if (nearestIndex < 0 || distance > maxDistance)
        {
            return false;
        }

        vertexIndex = nearestIndex;
        return true;
    }

    /// <summary>
    /// Moves a marker onto a vertex according to its kind. Rings are redrawn around the vertex at
    /// their current average radius, and circles take a radius computed from settings. Wipeouts get
    /// a fresh circular boundary. Text on its marker layer takes the vertex as insertion point and
    /// the arrow scale factor as height, never below 0.001. Any other entity returns false.
    /// </summary>
    private bool MoveMarkerToVertex(
        ScEntity marker,
        ScPoint vertex,
        string parcelLayerName,
        string role)
    {
        if (marker is ScPolyline ring && IsMarkerRing(ring))
        {
            double radius = ResolveMarkerRadius(ring.LayerName, parcelLayerName, role, ring);
            // Rings keep their existing resolution, but never fewer than 20 points; the ring is
            // redrawn through the points passed to SetVertices.
            int pointCount = Math.Max(ring.Vertices.Count, 20);
            ring.SetVertices(CreateCirclePoints(vertex, radius, pointCount));
            ring.ApplyClosedState(true);
            return true;
        }

        if (marker is ScCircle circle && IsMarkerCircleLayer(circle.LayerName))
        {
            circle.SetCenter(vertex);
            // No existing polyline is passed, so a circle's radius always comes from the scale and
            // size settings.
            circle.SetRadius((float)ResolveMarkerRadius(circle.LayerName, parcelLayerName, role, null));
            return true;
        }

        if (marker is ScWipeout wipeout)
        {
            // The radius is resolved as for a ring on StringTable.bhL(), whatever layer the
            // wipeout is on, and the boundary keeps at least 20 points.
            double radius = ResolveMarkerRadius(StringTable.bhL(), parcelLayerName, role, null);
            wipeout.SetBoundaryVertices(CreateCirclePoints(
                vertex,
                radius,
                Math.Max(wipeout.BoundaryVertices.Count, 20)));
            return true;
        }

        if (marker is ScText text &&
            marker.LayerName.Equals(StringTable.bTk(), StringComparison.OrdinalIgnoreCase))
        {
            text.SetInsertionPoint(vertex);
            text.SetHeight((float)Math.Max(
                PreferencesSidecar.GetArrowScaleFactor(_ensureSidecar(), null),
                0.001));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Accepts marker rings, circles on a marker circle layer, wipeouts on StringTable.aIR() and
    /// text on StringTable.bTk(). These are the kinds MoveMarkerToVertex can move.
    /// </summary>
    private static bool IsCornerMarker(ScEntity entity)
    {
        if (entity is ScPolyline ring && IsMarkerRing(ring))
        {
            return true;
        }

        if (entity is ScCircle circle && IsMarkerCircleLayer(circle.LayerName))
        {
            return true;
        }

        if (entity is ScWipeout &&
            entity.LayerName.Equals(StringTable.aIR(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return entity is ScText &&
               entity.LayerName.Equals(StringTable.bTk(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A closed polyline on one of the two ring layers with fewer than 8 vertices is not a ring.
    /// CreateCirclePoints never produces fewer than 8 points, so rings it draws always qualify.
    /// </summary>
    private static bool IsMarkerRing(ScPolyline polyline)
    {
        return polyline.IsClosed &&
               polyline.Vertices.Count >= 8 &&
               (polyline.LayerName.Equals(StringTable.bhL(), StringComparison.OrdinalIgnoreCase) ||
                polyline.LayerName.Equals(StringTable.bhl(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Circles may sit on a third layer that IsMarkerRing does not accept for rings.
    /// </summary>
    private static bool IsMarkerCircleLayer(string layerName)
    {
        return layerName.Equals(StringTable.bhL(), StringComparison.OrdinalIgnoreCase) ||
               layerName.Equals(StringTable.bhl(), StringComparison.OrdinalIgnoreCase) ||
               layerName.Equals(StringTable.bVs(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Circles use their center and text uses its insertion point. Polylines and wipeouts use the
    /// mean of their points, and an empty point list gives false.
    /// </summary>
    private static bool TryGetMarkerCenter(ScEntity entity, out ScPoint center)
    {
        switch (entity)
        {
            case ScCircle circle:
                center = circle.Center;
                return true;
            case ScText text:
                center = text.InsertionPoint;
                return true;
            case ScPolyline polyline when polyline.Vertices.Count > 0:
                center = AveragePoint(polyline.Vertices);
                return true;
            case ScWipeout wipeout when wipeout.BoundaryVertices.Count > 0:
                center = AveragePoint(wipeout.BoundaryVertices);
                return true;
        }

        center = default;
        return false;
    }

    /// <summary>
    /// Linear scan for the closest vertex; on a tie the earlier index is kept. A polyline without
    /// vertices returns -1 with distance double.MaxValue.
    /// </summary>
    private static int FindNearestVertex(
        ScPolyline polyline,
        ScPoint target,
        out double distance)
    {
        int nearestIndex = -1;
        distance = double.MaxValue;
        for (var index = 0; index < polyline.Vertices.Count; index++)
        {
            double candidate = ScPoint.PreciseDistance(polyline.Vertices[index], target);
            if (!(candidate >= distance))
            {
                distance = candidate;
                nearestIndex = index;
            }
        }

        return nearestIndex;
    }

    /// <summary>
    /// The base radius is half the marker size scaled to the drawing: scale * size / 1000 / 2,
    /// never below 0.001. With the defaults 1000 and 2 it is 1; with scale 500 it is 0.5.
    /// </summary>
    private double ResolveMarkerRadius(
        string markerLayerName,
        string parcelLayerName,
        string role,
        ScPolyline? existingPolyline)
    {
        double scale = ReadSettingNumber(StringTable.cp(), 1000d);
        double markerSize = ReadSettingNumber(StringTable.bSD(), 2d);
        double radius = Math.Max(scale * markerSize / 1000d / 2d, 0.001);

        // The second ring layer or the matching role multiplies the base radius by a factor
        // setting, which defaults to 1.8 and is never below 0.01. With default settings the result
        // is 1.8.
        if (markerLayerName.Equals(StringTable.bhl(), StringComparison.OrdinalIgnoreCase) ||
            role.Equals(StringTable.bTl(), StringComparison.OrdinalIgnoreCase))
        {
            return radius * Math.Max(ReadSettingNumber(StringTable.bTK(), 1.8), 0.01);
        }

        // An existing ring keeps its size: the mean distance from its point average to its points
        // is used when it exceeds 1e-6. A 20-point ring of radius 3 gives 3.
        if (existingPolyline != null &&
            TryGetMarkerCenter(existingPolyline, out ScPoint center))
        {
            double averageRadius = existingPolyline.Vertices.Count == 0
                ? 0d
                : existingPolyline.Vertices.Average(vertex => ScPoint.PreciseDistance(center, vertex));
            if (averageRadius > 1e-6 && !double.IsNaN(averageRadius))
            {
                return averageRadius;
            }
        }

        return radius;
    }

    /// <summary>
    /// Points run counter-clockwise from the +X direction at even steps, so 20 points are 18
    /// degrees apart. Counts below 8 are raised to 8, and Z is always 0.
    /// </summary>
    private static List<ScPoint> CreateCirclePoints(ScPoint center, double radius, int pointCount)
    {
        pointCount = Math.Max(pointCount, 8);
        var points = new List<ScPoint>();
        for (var index = 0; index < pointCount; index++)
        {
            double angle = 2 * Math.PI * index / pointCount;
            points.Add(new ScPoint(
                center.PreciseX + radius * Math.Cos(angle),
                center.PreciseY + radius * Math.Sin(angle),
                0d));
        }

        return points;
    }

    /// <summary>
    /// An empty list gives the origin instead of reaching Average, which would throw on an empty
    /// sequence.
    /// </summary>
    private static ScPoint AveragePoint(IReadOnlyList<ScPoint> points)
    {
        if (points.Count != 0)
        {
            return new ScPoint(
                points.Average(point => point.PreciseX),
                points.Average(point => point.PreciseY),
                0d);
        }

        return new ScPoint(0d, 0d, 0d);
    }

    /// <summary>
    /// Returns the diagonal of the vertex bounding box, floored at 1; a 30 by 40 box gives 50. A
    /// polyline with no vertices gives 1.
    /// </summary>
    private static double PolygonArea(ScPolyline polyline)
    {
        if (polyline.Vertices.Count == 0)
        {
            return 1d;
        }

        double minX = polyline.Vertices.Min(point => point.PreciseX);
        double maxX = polyline.Vertices.Max(point => point.PreciseX);
        double minY = polyline.Vertices.Min(point => point.PreciseY);
        double maxY = polyline.Vertices.Max(point => point.PreciseY);
        return Math.Max(
            ScPoint.PreciseDistance(new ScPoint(minX, minY, 0d), new ScPoint(maxX, maxY, 0d)),
            1d);
    }

    /// <summary>
    /// A role string stored in XData wins. Otherwise the layer decides, and an unmatched layer
    /// falls back to StringTable.bSe().
    /// </summary>
    private static string GetMarkerRole(ScEntity entity)
    {
        string? role = entity.XData.Items
            .Select(item => item.StringValue)
            .FirstOrDefault(value =>
                value == StringTable.bSe() ||
                value == StringTable.bTl() ||
                value == StringTable.bTM() ||
                value == StringTable.od() ||
                value == StringTable.oF());
        if (role != null)
        {
            return role;
        }

        if (entity.LayerName.Equals(StringTable.bhl(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.bTl();
        }

        if (entity.LayerName.Equals(StringTable.aIR(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.bTM();
        }

        if (entity.LayerName.Equals(StringTable.bTk(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.oF();
        }

        return StringTable.bSe();
    }

    /// <summary>
    /// Builds a reference from the marker's handle item (group 1005) and its prefixed vertex index
    /// and corner number strings. With no prefixed corner number, the first integer XData item is
    /// used, which is where CreateMarkerXData stores the corner number. Returns false only if all
    /// three are missing.
    /// </summary>
    private static bool TryReadVertexReference(ScEntity entity, out VertexLabelReference reference)
    {
        string role = GetMarkerRole(entity);
        string parentHandle = entity.XData.Items
            .FirstOrDefault(item => item.Code == 1005)?.StringValue?.Trim() ?? string.Empty;
        int vertexIndex = ReadPrefixedInteger(entity, StringTable.bSF());
        int cornerNumber = ReadPrefixedInteger(entity, StringTable.bSf());
        if (cornerNumber <= 0)
        {
            cornerNumber = entity.XData.Items
                .FirstOrDefault(item => item.IntegerValue.HasValue)?.IntegerValue ?? 0;
        }

        if (string.IsNullOrWhiteSpace(parentHandle) && vertexIndex < 0 && cornerNumber <= 0)
        {
            reference = default;
            return false;
        }

        reference = new VertexLabelReference(parentHandle, vertexIndex, cornerNumber, role);
        return true;
    }

    /// <summary>
    /// Finds the first string starting with the prefix and parses the rest as an invariant integer.
    /// The result is -1 when the string is absent or not a number, and callers treat that as
    /// missing.
    /// </summary>
    private static int ReadPrefixedInteger(ScEntity entity, string prefix)
    {
        string? value = entity.XData.Items
            .Select(item => item.StringValue)
            .FirstOrDefault(text => text?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ?? false);
        if (value != null &&
            int.TryParse(
                value.Substring(prefix.Length),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int number))
        {
            return number;
        }

        return -1;
    }

    /// <summary>
    /// Returns the one-based position of the vertex in counter-clockwise order: with cornerOrder
    /// [2, 3, 0, 1], vertex 0 is corner 3. A vertex not in the list falls back to its index plus
    /// one.
    /// </summary>
    private static int GetCornerNumber(IReadOnlyList<int> cornerOrder, int vertexIndex)
    {
        for (var index = 0; index < cornerOrder.Count; index++)
        {
            if (cornerOrder[index] == vertexIndex)
            {
                return index + 1;
            }
        }

        return vertexIndex + 1;
    }

    /// <summary>
    /// Writes the marker link in the layout TryReadVertexReference reads. The handle goes in group
    /// 1005, the vertex index and corner number go in prefixed strings, and the corner number also
    /// goes in a long integer. The vertex coordinates go in both prefixed strings and doubles, all
    /// in invariant culture.
    /// </summary>
    private static CadXData CreateMarkerXData(
        ScEntity marker,
        string role,
        string layerName,
        string handle,
        int vertexIndex,
        int cornerNumber,
        ScPoint vertex)
    {
        // An existing StringTable.aXT() tag is preserved; every other marker gets
        // StringTable.aXS().
        string tag = marker.XData.Items.Any(item =>
            item.StringValue?.Equals(StringTable.aXT(), StringComparison.OrdinalIgnoreCase) ?? false)
            ? StringTable.aXT()
            : StringTable.aXS();
        var data = new CadXData
        {
            ApplicationName = StringTable.bLc()
        };

        data.Items = new List<CadXDataItem>(11)
        {
            CadXDataItem.FromString(tag),
            CadXDataItem.FromString(role),
            CadXDataItem.FromString(layerName),
            CadXDataItem.FromHandle(handle),
            CadXDataItem.FromString(StringTable.bSF() + vertexIndex.ToString(CultureInfo.InvariantCulture)),
            CadXDataItem.FromLongInteger(cornerNumber),
            CadXDataItem.FromString(StringTable.bSf() + cornerNumber.ToString(CultureInfo.InvariantCulture)),
            CadXDataItem.FromString(StringTable.bSG() + vertex.PreciseX.ToString(CultureInfo.InvariantCulture)),
            CadXDataItem.FromString(StringTable.bSg() + vertex.PreciseY.ToString(CultureInfo.InvariantCulture)),
            CadXDataItem.FromDouble(vertex.PreciseX),
            CadXDataItem.FromDouble(vertex.PreciseY)
        };
        return data;
    }

    /// <summary>
    /// Sets every line on StringTable.bnZ() to length scale / divisor from its start, keeping its
    /// direction, and sets its line type scale to scale / 75. The defaults 1000 and 40 give length
    /// 25 and line type scale about 13.33. A zero or negative setting stops the pass.
    /// </summary>
    private bool UpdateArrowLines()
    {
        double scale = ReadSettingNumber(StringTable.cp(), 1000d);
        double lengthDivisor = ReadSettingNumber(StringTable.bVT(), 40d);
        if (scale <= 0d || lengthDivisor <= 0d)
        {
            return false;
        }

        bool changed = false;
        float lineTypeScale = (float)(scale / 75d);
        double targetLength = scale / lengthDivisor;

        foreach (ScLine line in _drawing.Entities
            .OfType<ScLine>()
            .Where(line => line.LayerName.Equals(StringTable.bnZ(), StringComparison.OrdinalIgnoreCase))
            .ToList())
        {
            double length = ScPoint.PreciseDistance(line.Start, line.End);
            // Lines shorter than 1e-7 have no usable direction and would cause a division by near
            // zero, so they are left unchanged.
            if (!(length <= 1e-7))
            {
                double directionX = (line.End.PreciseX - line.Start.PreciseX) / length;
                double directionY = (line.End.PreciseY - line.Start.PreciseY) / length;
                line.SetEnd(new ScPoint(
                    line.Start.PreciseX + directionX * targetLength,
                    line.Start.PreciseY + directionY * targetLength,
                    0d));
                line.SetLineTypeScale(lineTypeScale);
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Rewrites each area label's text from the label's own stored format and moves the label by
    /// the same shift as the parcel number label.
    /// </summary>
    private bool UpdatePrimaryAreaLabels(
        ScPolyline polyline,
        string handle,
        string parcelNo,
        double areaSquareMeters,
        ScPoint? oldReferencePoint,
        ScPoint? newReferencePoint)
    {
        bool changed = false;

        foreach (ScText label in FindLabelsOnLayer(StringTable.hT(), handle))
        {
            // The format is read before XData is replaced below, so prefix, units and decimal
            // places survive the rewrite.
            LabelFormat format = ReadLabelFormat(label);
            string targetText = FormatArea(areaSquareMeters, format);
            if (!label.TextString.Equals(targetText, StringComparison.Ordinal))
            {
                label.SetText(targetText);
                changed = true;
            }

            // Keeps the label's offset from the parcel number label. With old anchor (10, 10),
            // label at (10, 8) and new anchor (20, 15), the label moves to (20, 13). Without a new
            // anchor the label stays put.
            if (oldReferencePoint.HasValue &&
                newReferencePoint.HasValue)
            {
                ScPoint offset = new(
                    label.InsertionPoint.PreciseX - oldReferencePoint.Value.PreciseX,
                    label.InsertionPoint.PreciseY - oldReferencePoint.Value.PreciseY,
                    0d);
                label.SetInsertionPoint(newReferencePoint.Value.Translate(offset.PreciseX, offset.PreciseY));
                changed = true;
            }

            label.SetXData(CreateAreaLabelXData(polyline, parcelNo, format));
        }

        return changed;
    }

    /// <summary>
    /// Fills claimant labels line by line from the split claimant name and shifts them the same way
    /// as area labels.
    /// </summary>
    private bool UpdatePrimaryClaimantLabels(
        ScPolyline polyline,
        string handle,
        string parcelNo,
        string claimantName,
        ScPoint? oldReferencePoint,
        ScPoint? newReferencePoint)
    {
        // Ordered top to bottom, then left to right, so the first claimant line lands in the
        // highest label.
        List<ScText> labels = FindLabelsOnLayer(StringTable.jC(), handle)
            .OrderByDescending(label => label.InsertionPoint.PreciseY)
            .ThenBy(label => label.InsertionPoint.PreciseX)
            .ToList();
        if (labels.Count == 0)
        {
            return false;
        }

        bool changed = false;
        string[] claimantLines = SplitClaimantLines(claimantName);

        for (var index = 0; index < labels.Count; index++)
        {
            ScText label = labels[index];
            // Labels beyond the available lines are cleared to empty rather than removed.
            string targetText = index < claimantLines.Length
                ? claimantLines[index]
                : string.Empty;
            if (!label.TextString.Equals(targetText, StringComparison.Ordinal))
            {
                label.SetText(targetText);
                changed = true;
            }

            if (oldReferencePoint.HasValue &&
                newReferencePoint.HasValue)
            {
                ScPoint offset = new(
                    label.InsertionPoint.PreciseX -
                    oldReferencePoint.Value.PreciseX,
                    label.InsertionPoint.PreciseY -
                    oldReferencePoint.Value.PreciseY,
                    0d);
                label.SetInsertionPoint(newReferencePoint.Value.Translate(
                    offset.PreciseX,
                    offset.PreciseY));
                changed = true;
            }

            label.SetXData(CreateClaimantLabelXData(
                polyline,
                parcelNo));
        }

        return changed;
    }

    /// <summary>
    /// Numbers the corners 1..n in counter-clockwise order, reusing existing corner labels,
    /// creating missing ones and deleting extras. Nothing happens unless at least one label already
    /// exists. Example: 4 labels on a 6-corner parcel reuse 4 and create 2; 7 labels on a 5-corner
    /// parcel reuse 5 and remove 2.
    /// </summary>
    private bool UpdateCornerNumberLabels(
        ScPolyline polyline,
        string handle,
        string parcelNo)
    {
        // Corner labels live on a layer named by a prefix plus the parcel's own layer name.
        string layerName = StringTable.bVt() + polyline.LayerName;
        List<ScText> labels = FindCornerNumberLabels(polyline, handle, layerName);
        if (labels.Count == 0 || !polyline.IsClosed || polyline.Vertices.Count < 3)
        {
            return false;
        }

        bool changed = false;
        var createdLabels = new List<ScDText>();
        IReadOnlyList<int> cornerOrder = PolylineMath.CounterClockwiseIndices(polyline);
        // Collects the positions already chosen in this pass; each later position computation
        // receives them.
        var placedPoints = new List<ScPoint>();
        // New labels copy the height of the first existing label. The arrow scale fallback applies
        // only when the list is empty.
        float textHeight = labels.FirstOrDefault()?.Height ??
            (float)Math.Max(PreferencesSidecar.GetArrowScaleFactor(_ensureSidecar(), null), 0.001);
        // Parcels on StringTable.jF() set isBaseLayer, which is passed to position computation and
        // stored inverted as the outward-offset flag in XData.
        bool isBaseLayer = polyline.LayerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase);
        int reusedCount = Math.Min(labels.Count, cornerOrder.Count);

        for (var index = 0; index < reusedCount; index++)
        {
            ScText label = labels[index];
            string number = (index + 1).ToString(CultureInfo.InvariantCulture);
            ScPoint position = PolylineMath.ComputeLabelPosition(
                polyline,
                cornerOrder[index],
                textHeight,
                placedPoints,
                isBaseLayer);
            placedPoints.Add(position);
            label.SetText(number);
            label.SetInsertionPoint(position);
            label.SetXData(CreateCornerLabelXData(polyline, index + 1, parcelNo, !isBaseLayer));
            changed = true;
        }

        for (var index = reusedCount; index < cornerOrder.Count; index++)
        {
            ScPoint position = PolylineMath.ComputeLabelPosition(
                polyline,
                cornerOrder[index],
                textHeight,
                placedPoints,
                isBaseLayer);
            placedPoints.Add(position);
            var label = new ScDText(
                position,
                (index + 1).ToString(CultureInfo.InvariantCulture),
                textHeight,
                layerName,
                StringTable.bHx(),
                StringTable.bHv(),
                -1f,
                _drawing.TextStyles.A(StringTable.bTL()) ?? _drawing.TextStyles.CurrentStyle);
            label.SetJustification(
                TextHorizontalJustification.Center,
                TextVerticalJustification.Middle);
            label.SetXData(CreateCornerLabelXData(polyline, index + 1, parcelNo, !isBaseLayer));
            createdLabels.Add(label);
            changed = true;
        }

        // Labels sorted after the last corner are the extras to remove. Created labels are added
        // to the drawing only after this.
        foreach (ScText extraLabel in labels.Skip(cornerOrder.Count).ToList())
        {
            _drawing.RemoveEntity(extraLabel);
            changed = true;
        }

        foreach (ScDText label in createdLabels)
        {
            _drawing.AddEntityInternal(label);
        }

        return changed;
    }

    /// <summary>
    /// Finds existing corner labels for a parcel in three tiers. Labels linked by handle, or by the
    /// polyline's Id as text, win. Otherwise unlinked labels on the layer are taken: all of them
    /// when this is the only parcel on that layer, else only those inside the polygon or within the
    /// search radius of a vertex, nearest first, at most one per vertex.
    /// </summary>
    private List<ScText> FindCornerNumberLabels(
        ScPolyline polyline,
        string handle,
        string layerName)
    {
        // Sorted by stored corner number with unnumbered labels last, then by X and Y, so labels
        // are reused in their current numbering order.
        List<ScText> linkedLabels = _drawing.Entities
            .OfType<ScText>()
            .Where(label =>
                label.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase) &&
                TryGetSourceHandle(label, out string sourceHandle) &&
                MatchesParcelHandle(polyline, handle, sourceHandle))
            .OrderBy(label => GetCornerLabelNumber(label) ?? int.MaxValue)
            .ThenBy(label => label.InsertionPoint.PreciseX)
            .ThenBy(label => label.InsertionPoint.PreciseY)
            .ToList();
        if (linkedLabels.Count > 0)
        {
            return linkedLabels;
        }

        // Labels linked to some other parcel are excluded here; only labels with no handle item
        // are candidates.
        List<ScText> unlinkedLabels = _drawing.Entities
            .OfType<ScText>()
            .Where(label =>
                label.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase) &&
                !TryGetSourceHandle(label, out _))
            .ToList();
        if (unlinkedLabels.Count == 0)
        {
            return new List<ScText>();
        }

        // With a single parcel on this layer, every unlinked label can be claimed without a
        // distance test.
        if (_drawing.Entities
                .OfType<ScPolyline>()
                .Where(candidate =>
                    IsParcelPolygon(candidate) &&
                    candidate.LayerName.Equals(polyline.LayerName, StringComparison.OrdinalIgnoreCase))
                .ToList()
                .Count == 1)
        {
            return OrderCornerLabels(unlinkedLabels);
        }

        float textHeight = unlinkedLabels.FirstOrDefault()?.Height ??
            (float)Math.Max(PreferencesSidecar.GetArrowScaleFactor(_ensureSidecar(), null), 0.001);
        double maxDistance = GetLabelSearchRadius(polyline, textHeight);
        // Distance is measured to the nearest vertex. Take caps the result at the vertex count,
        // the most labels one parcel can use.
        List<ScText> nearbyLabels = unlinkedLabels
            .Select(label => new
            {
                Label = label,
                Distance = polyline.Vertices.Count == 0
                    ? double.MaxValue
                    : polyline.Vertices.Min(vertex => ScPoint.PreciseDistance(vertex, label.InsertionPoint))
            })
            .Where(candidate =>
                candidate.Distance <= maxDistance ||
                PolylineMath.IsPointInside(polyline, candidate.Label.InsertionPoint))
            .OrderBy(candidate => candidate.Distance)
            .Take(polyline.Vertices.Count)
            .Select(candidate => candidate.Label)
            .ToList();
        if (nearbyLabels.Count != 0)
        {
            return OrderCornerLabels(nearbyLabels);
        }

        return new List<ScText>();
    }

    /// <summary>
    /// Same ordering as the linked labels in FindCornerNumberLabels.
    /// </summary>
    private static List<ScText> OrderCornerLabels(IEnumerable<ScText> labels)
    {
        return labels
            .OrderBy(label => GetCornerLabelNumber(label) ?? int.MaxValue)
            .ThenBy(label => label.InsertionPoint.PreciseX)
            .ThenBy(label => label.InsertionPoint.PreciseY)
            .ToList();
    }

    /// <summary>
    /// Accepts either the handle or the polyline's Id rendered as a string.
    /// </summary>
    private static bool MatchesParcelHandle(ScPolyline polyline, string handle, string sourceHandle)
    {
        if (!sourceHandle.Equals(handle, StringComparison.OrdinalIgnoreCase))
        {
            return sourceHandle.Equals(polyline.Id.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        return true;
    }

    /// <summary>
    /// The search radius is the largest of 12 text heights, a quarter of the bounding-box diagonal,
    /// and 1. Height 2.5 with diagonal 200 gives max(30, 50, 1) = 50; no vertices gives 10 heights,
    /// at least 1.
    /// </summary>
    private static double GetLabelSearchRadius(ScPolyline polyline, float textHeight)
    {
        if (polyline.Vertices.Count == 0)
        {
            return Math.Max(textHeight * 10d, 1d);
        }

        double minX = polyline.Vertices.Min(point => point.PreciseX);
        double maxX = polyline.Vertices.Max(point => point.PreciseX);
        double minY = polyline.Vertices.Min(point => point.PreciseY);
        double maxY = polyline.Vertices.Max(point => point.PreciseY);
        double diagonal = ScPoint.PreciseDistance(new ScPoint(minX, minY, 0d), new ScPoint(maxX, maxY, 0d));
        return Math.Max(Math.Max(textHeight * 12d, diagonal * 0.25), 1d);
    }

    /// <summary>
    /// Realigns the segment labels linked to one line or polyline. Each label is matched by
    /// application name, a marker string and a prefixed source handle, then tied to one segment
    /// through its group 1071 index. Labels with the StringTable.dgn() marker are only moved to the
    /// midpoint and rotated. Other labels also get their text rebuilt and an offset that depends on
    /// placement and part.
    /// </summary>
    private bool UpdateSegmentLabel(ScEntity segment)
    {
        string segmentHandle = segment.EnsureHandle();
        // Read once per call and reused for every label's text.
        Dictionary<string, string> settings = SidecarStore.CollectStringValues(_ensureSidecar(), StringTable.pl());
        List<ScText> labels = _drawing.Entities
            .OfType<ScText>()
            .Where(label =>
                label.XData.ApplicationName.Equals(StringTable.dGG(), StringComparison.OrdinalIgnoreCase) &&
                label.XData.Items.Any(item =>
                    item.StringValue == StringTable.dgm() ||
                    item.StringValue == StringTable.dgn()) &&
                TryGetPrefixedSourceHandle(label, out string sourceHandle) &&
                sourceHandle.Equals(segmentHandle, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (labels.Count == 0)
        {
            return false;
        }

        var changed = false;

        foreach (ScText label in labels)
        {
            // A label whose stored index has no matching segment is skipped and left as it is.
            if (TryGetSegmentHit(segment, label, out SegmentHit? hit) && hit != null)
            {
                SegmentLabelTextMode state = ReadEnumValue(label, SegmentLabelTextMode.Idle);
                SegmentLabelPlacement kind = ReadEnumValue(label, SegmentLabelPlacement.Base);
                SegmentLabelPart format = ReadEnumValue(label, SegmentLabelPart.Dxf);
                string baseText = SegmentLabeler.BuildLabelText(hit.Start, hit.End, state, settings);

                if (label.XData.Items.Any(item => item.StringValue == StringTable.dgn()))
                {
                    label.SetInsertionPoint(TextInsertionAligner.Midpoint(hit.Start, hit.End));
                    label.SetRotationDegrees(TextInsertionAligner.ComputeAngleDegrees(hit.Start, hit.End));
                    changed = true;
                }
                else
                {
                    string targetText = BuildSegmentLabelText(
                        baseText,
                        state,
                        kind,
                        format,
                        hit.Start,
                        hit.End,
                        settings);
                    if (!label.TextString.Equals(targetText, StringComparison.Ordinal))
                    {
                        label.SetText(targetText);
                        changed = true;
                    }

                    float angle = TextInsertionAligner.ComputeAngleDegrees(hit.Start, hit.End);
                    // Overlay with Shp sits one text height to the left of the start-to-end
                    // direction, and Overlay with Pdf sits 1.2 heights to the right. Every other
                    // combination sits on the midpoint.
                    ScPoint position = kind == SegmentLabelPlacement.Overlay && format == SegmentLabelPart.Shp
                        ? OffsetPerpendicular(
                            TextInsertionAligner.Midpoint(hit.Start, hit.End),
                            hit.Start,
                            hit.End,
                            label.Height)
                        : kind == SegmentLabelPlacement.Overlay && format == SegmentLabelPart.Pdf
                            ? OffsetPerpendicular(
                                TextInsertionAligner.Midpoint(hit.Start, hit.End),
                                hit.Start,
                                hit.End,
                                -label.Height * 1.2f)
                            : TextInsertionAligner.Midpoint(hit.Start, hit.End);
                    label.SetInsertionPoint(position);
                    label.SetRotationDegrees(angle);
                    changed = true;
                }
            }
        }

        // Marks dirty itself because SynchronizeAll and OnEntityGeometryChanged call it directly,
        // outside UpdateParcel.
        if (changed)
        {
            _drawing.MarkDirty();
        }

        return changed;
    }

    /// <summary>
    /// Writes or replaces this parcel's JSON record in the sidecar. The record holds numbered
    /// vertices, segments with label text and rounded lengths, and the parcel number, claimant,
    /// area, handle and layer. A summary value set is stored alongside it. Always returns true.
    /// </summary>
    private bool SaveSidecarRecord(
        ScPolyline polyline,
        string parcelNo,
        string claimantName,
        double areaSquareMeters)
    {
        CadNodSidecarData data = _ensureSidecar();
        data.ApplicationName = StringTable.ZU();
        var vertices = new JsonArray();
        // Decimal places come from the preferences with fallback 2 and are clamped to 0..8.
        int coordinateDecimals = ReadDecimalPlaces(data, StringTable.BNz(), 2);
        int distanceDecimals = ReadDecimalPlaces(data, StringTable.BNZ(), 2);
        int pointNumber = 1;

        // Points are numbered from 1, and each stores Y before X, both rounded.
        foreach (ScPoint vertex in polyline.Vertices)
        {
            vertices.Add(new JsonObject
            {
                [StringTable.bVU()] = pointNumber++,
                [StringTable.bVu()] = Math.Round(vertex.PreciseY, coordinateDecimals),
                [StringTable.bVV()] = Math.Round(vertex.PreciseX, coordinateDecimals)
            });
        }

        var segments = new JsonArray();
        // Segment ends are one-based vertex numbers, and the end past the last vertex wraps to 1,
        // so on 4 vertices segment index 3 runs from 4 to 1. Label text is built in Syncing mode
        // and cut at its first comma.
        for (var index = 0; index < polyline.SegmentCount; index++)
        {
            if (polyline.TryGetSegment(index, out ScPoint start, out ScPoint end))
            {
                segments.Add(new JsonObject
                {
                    [StringTable.bVv()] = index + 1,
                    [StringTable.bVW()] = index + 2 > polyline.Vertices.Count ? 1 : index + 2,
                    [StringTable.r()] = SegmentLabeler.BuildLabelText(
                            start,
                            end,
                            SegmentLabelTextMode.Syncing,
                            SidecarStore.CollectStringValues(data, StringTable.pl()))
                        .Split(',', StringSplitOptions.None)[0]
                        .Trim(),
                    [StringTable.S()] = Math.Round(ScPoint.PreciseDistance(start, end), distanceDecimals)
                });
            }
        }

        var record = new JsonObject
        {
            [StringTable.bVw()] = polyline.EnsureHandle(),
            [StringTable.bVX()] = polyline.LayerName,
            [StringTable.bVL()] = parcelNo,
            [StringTable.bVm()] = claimantName,
            [StringTable.bVx()] = areaSquareMeters,
            [StringTable.bVY()] = DateTimeOffset.UtcNow.ToString(CultureInfo.InvariantCulture),
            [StringTable.bVy()] = vertices,
            [StringTable.bVZ()] = segments,
            [StringTable.bVz()] = StringTable.bvA()
        };

        // The stored array is deep-cloned before editing, so the earlier value in SeltaNoData
        // is never mutated in place.
        JsonArray records = ReadRecordArray(
            data.SeltaNoData.TryGetValue(StringTable.bva(), out object? existingRecords)
                ? existingRecords
                : null);
        // Matching is by handle, case-insensitive, so a parcel keeps a single record that is
        // replaced in place.
        int recordIndex = FindRecordIndex(records, polyline.EnsureHandle());
        if (recordIndex >= 0)
        {
            records[recordIndex] = record;
        }
        else
        {
            records.Add(record);
        }

        // The edited copy is written back, replacing the stored array.
        data.SeltaNoData[StringTable.bva()] = records;
        SidecarStore.StoreValueSet(
            data,
            StringTable.bvB(),
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.bvb()] = polyline.EnsureHandle(),
                [StringTable.bvC()] = polyline.LayerName,
                [StringTable.bvc()] = parcelNo,
                [StringTable.bvD()] = DateTimeOffset.UtcNow.ToString(CultureInfo.InvariantCulture),
                [StringTable.bvd()] = StringTable.bvA()
            },
            true);
        return true;
    }

    private void SaveParcelRecords()
    {
        // All drawing entities are handed over; the converter decides which ones become records.
        _ensureSidecar().SeltaNoData[StringTable.bvE()] = _parcelConverter.ToJsonArray(_drawing.Entities);
    }

    /// <summary>
    /// A closed polyline with at least 3 vertices is a parcel when it is on a listed layer, or when
    /// it is not a marker ring and its XData application is StringTable.bLc(). Otherwise, including
    /// rings and foreign XData, it qualifies only if some XData string contains StringTable.HH().
    /// </summary>
    private static bool IsParcelPolygon(ScPolyline polyline)
    {
        if (!polyline.IsClosed || polyline.Vertices.Count < 3)
        {
            return false;
        }

        if (!PolygonSidecarLayers.Contains(polyline.LayerName) &&
            (IsMarkerRing(polyline) ||
             !polyline.XData.ApplicationName.Equals(StringTable.bLc(), StringComparison.OrdinalIgnoreCase)))
        {
            return polyline.XData.Items.Any(item =>
                item.StringValue?.Contains(StringTable.HH(), StringComparison.OrdinalIgnoreCase) ?? false);
        }

        return true;
    }

    /// <summary>
    /// Returns text on the given layer whose handle item matches the parcel handle,
    /// case-insensitive.
    /// </summary>
    private List<ScText> FindLabelsOnLayer(string layerName, string handle)
    {
        return _drawing.Entities
            .OfType<ScText>()
            .Where(label =>
                label.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase) &&
                TryGetSourceHandle(label, out string sourceHandle) &&
                sourceHandle.Equals(handle, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Takes the first group 1005 item, trimmed. A blank or missing item means no link.
    /// </summary>
    private static bool TryGetSourceHandle(ScEntity entity, out string sourceHandle)
    {
        sourceHandle = entity.XData.Items
            .FirstOrDefault(item => item.Code == 1005)?.StringValue?.Trim() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(sourceHandle);
    }

    /// <summary>
    /// Segment labels store their source as a prefixed string rather than a handle item. The text
    /// after the prefix, trimmed, is the handle.
    /// </summary>
    private static bool TryGetPrefixedSourceHandle(ScText label, out string sourceHandle)
    {
        string? value = label.XData.Items
            .Select(item => item.StringValue)
            .FirstOrDefault(text => text?.StartsWith(StringTable.bve(), StringComparison.OrdinalIgnoreCase) ?? false);
        sourceHandle = value?.Substring(StringTable.bve().Length).Trim() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(sourceHandle);
    }

    /// <summary>
    /// Uses the first group 1071 item as the segment index, or 0 when absent, and looks it up among
    /// the segments SegmentLabeler collects from this one entity.
    /// </summary>
    private static bool TryGetSegmentHit(ScEntity segment, ScText label, out SegmentHit? hit)
    {
        int segmentIndex = label.XData.Items
            .Where(item => item.Code == 1071)
            .FirstOrDefault()?.IntegerValue ?? 0;
        hit = SegmentLabeler.CollectSegments(new SingleItemList<ScEntity>(segment))
            .FirstOrDefault(candidate => candidate.SegmentIndex == segmentIndex);
        return hit is not null;
    }

    /// <summary>
    /// Base placement, Dxf part or Idle mode keep the text as built. Otherwise Shp keeps only the
    /// part before the first comma, and any other part rebuilds the text in Idle mode.
    /// </summary>
    private static string BuildSegmentLabelText(
        string text,
        SegmentLabelTextMode state,
        SegmentLabelPlacement kind,
        SegmentLabelPart format,
        ScPoint start,
        ScPoint end,
        IReadOnlyDictionary<string, string> settings)
    {
        if (kind == SegmentLabelPlacement.Base || format == SegmentLabelPart.Dxf || state == SegmentLabelTextMode.Idle)
        {
            return text;
        }

        string[] parts = text.Split(',', 2, StringSplitOptions.None);
        if (format != SegmentLabelPart.Shp)
        {
            return SegmentLabeler.BuildLabelText(start, end, SegmentLabelTextMode.Idle, settings);
        }

        return parts[0].Trim();
    }

    /// <summary>
    /// Moves the point along the left-hand normal (-dy, dx) of start-to-end by offset. From (0, 0)
    /// to (10, 0) with offset 2, the point moves by (0, 2), and a negative offset moves it right.
    /// Segments shorter than 1e-6 return the point unchanged.
    /// </summary>
    private static ScPoint OffsetPerpendicular(ScPoint point, ScPoint start, ScPoint end, float offset)
    {
        double deltaX = end.PreciseX - start.PreciseX;
        double deltaY = end.PreciseY - start.PreciseY;
        double length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        if (length <= 1e-6)
        {
            return point;
        }

        return new ScPoint(
            point.PreciseX + -deltaY / length * offset,
            point.PreciseY + deltaX / length * offset,
            0d);
    }

    /// <summary>
    /// Uses the centroid when both coordinates are finite, else the bounding-box center. No
    /// vertices gives the origin.
    /// </summary>
    private static ScPoint GetLabelPoint(ScPolyline polyline)
    {
        if (polyline.Vertices.Count == 0)
        {
            return new ScPoint(0d, 0d, 0d);
        }

        ScPoint centroid = PolylineMath.Centroid(polyline);
        if (double.IsFinite(centroid.PreciseX) && double.IsFinite(centroid.PreciseY))
        {
            return centroid;
        }

        double minX = polyline.Vertices.Min(point => point.PreciseX);
        double maxX = polyline.Vertices.Max(point => point.PreciseX);
        double minY = polyline.Vertices.Min(point => point.PreciseY);
        double maxY = polyline.Vertices.Max(point => point.PreciseY);
        return new ScPoint((minX + maxX) / 2d, (minY + maxY) / 2d, 0d);
    }

    /// <summary>
    /// First pass: for each code 1000 string, the five prefixes are tested in order. The first
    /// match returns the trimmed text after the prefix.
    /// </summary>
    private static string GetParcelNumber(ScEntity entity)
    {
        foreach (CadXDataItem item in entity.XData.Items.Where(item => item.Code == 1000))
        {
            string value = item.StringValue?.Trim() ?? string.Empty;
            foreach (string prefix in new[]
                     {
                         StringTable.bvF(),
                         StringTable.bvf(),
                         StringTable.bvG(),
                         StringTable.bvg(),
                         StringTable.bvH()
                     })
            {
                if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return value.Substring(prefix.Length).Trim();
                }
            }
        }

        // Fallback: the first non-blank code 1000 string that is neither a listed layer name nor
        // one of the four marker strings, or empty when none exists.
        return entity.XData.Items
            .Where(item => item.Code == 1000)
            .Select(item => item.StringValue?.Trim() ?? string.Empty)
            .FirstOrDefault(value =>
                !string.IsNullOrWhiteSpace(value) &&
                !PolygonSidecarLayers.Contains(value) &&
                !value.Equals(StringTable.hT(), StringComparison.OrdinalIgnoreCase) &&
                !value.Equals(StringTable.bvI(), StringComparison.OrdinalIgnoreCase) &&
                !value.Equals(StringTable.bvi(), StringComparison.OrdinalIgnoreCase) &&
                !value.Equals(StringTable.bvJ(), StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
    }

    /// <summary>
    /// The claimant is the second non-blank code 1000 string; with one or none it is empty.
    /// </summary>
    private static string GetClaimantName(ScEntity entity)
    {
        List<string> values = entity.XData.Items
            .Where(item => item.Code == 1000)
            .Select(item => item.StringValue?.Trim() ?? string.Empty)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();
        if (values.Count <= 1)
        {
            return string.Empty;
        }

        return values[1];
    }

    /// <summary>
    /// A blank parcel number leaves the text unchanged. Otherwise the result is the prefix plus the
    /// number when the label is blank or already contains the prefix, and the bare number when it
    /// does not. Any other text in the label is dropped.
    /// </summary>
    private static string ReplaceParcelNo(string labelText, string parcelNo)
    {
        if (string.IsNullOrWhiteSpace(parcelNo))
        {
            return labelText;
        }

        if (string.IsNullOrWhiteSpace(labelText))
        {
            return StringTable.bta() + parcelNo;
        }

        if (!labelText.Contains(StringTable.bta(), StringComparison.OrdinalIgnoreCase))
        {
            return parcelNo;
        }

        return StringTable.bta() + parcelNo;
    }

    /// <summary>
    /// True when any XData string is the manual marker that CreateSingleLabelXData writes for
    /// manually placed labels.
    /// </summary>
    private static bool IsManualParcelLabel(ScText label)
    {
        return label.XData.Items.Any(item =>
            item.StringValue?.Equals(StringTable.bvJ(), StringComparison.OrdinalIgnoreCase) ?? false);
    }

    /// <summary>
    /// Segments that are hidden or not rendered, or whose layer's IsLocked is true, are not
    /// movable. If the comparison sees null, the segment counts as movable.
    /// </summary>
    private bool CanMoveSegmentLabel(ScEntity segment)
    {
        if (!_drawing.IsEntityVisible(segment) || segment.IsRenderSuppressed)
        {
            return false;
        }

        return _drawing.Layers.A(segment.LayerName)?.IsLocked != true;
    }

    private ParcelLabelCalloutSettings BuildCalloutSettings()
    {
        return ParcelLabelCalloutSettings.FromPreferences(
            SidecarStore.CollectStringValues(_ensureSidecar(), StringTable.pl()));
    }

    /// <summary>
    /// Splits at the first '&amp;' only, giving two trimmed lines, and prefixes the second with
    /// StringTable.bvh(). 'A &amp; B &amp; C' gives 'A' and the prefix plus 'B &amp; C'. A blank
    /// name gives one empty line, which clears every claimant label.
    /// </summary>
    private static string[] SplitClaimantLines(string claimantName)
    {
        if (string.IsNullOrWhiteSpace(claimantName))
        {
            return new[] { string.Empty };
        }

        string[] parts = claimantName.Split('&', 2, StringSplitOptions.TrimEntries);
        if (parts.Length == 2)
        {
            return new[] { parts[0], StringTable.bvh() + parts[1] };
        }

        return new[] { claimantName.Trim() };
    }

    /// <summary>
    /// Reads prefix, units and decimal places from XData positions 3, 4 and 5, where
    /// CreateAreaLabelXData writes them, shifted by one when the first item equals
    /// StringTable.hT(). Missing items give empty strings and 0, and decimals are clamped to 0..8.
    /// </summary>
    private static LabelFormat ReadLabelFormat(ScText label)
    {
        bool hasLayerTag = label.XData.Items.FirstOrDefault()?.StringValue?
            .Equals(StringTable.hT(), StringComparison.OrdinalIgnoreCase) ?? false;
        int prefixIndex = hasLayerTag ? 4 : 3;
        int unitsIndex = hasLayerTag ? 5 : 4;
        int decimalsIndex = hasLayerTag ? 6 : 5;
        string prefix = label.XData.Items.ElementAtOrDefault(prefixIndex)?.StringValue ?? string.Empty;
        string units = label.XData.Items.ElementAtOrDefault(unitsIndex)?.StringValue ?? string.Empty;
        int decimalPlaces = label.XData.Items.ElementAtOrDefault(decimalsIndex)?.IntegerValue ?? 0;
        return new LabelFormat(prefix, units, Math.Clamp(decimalPlaces, 0, 8));
    }

    /// <summary>
    /// The area text is the prefix, the area in the current culture and, when units are set, a
    /// separator and the units.
    /// </summary>
    private static string FormatArea(double areaSquareMeters, LabelFormat format)
    {
        string text = format.Prefix + areaSquareMeters.ToString(CultureInfo.CurrentCulture);
        if (!string.IsNullOrWhiteSpace(format.Units))
        {
            return text + StringTable.bDQ() + format.Units;
        }

        return text;
    }

    /// <summary>
    /// Layout: parcel number, layer, handle as group 1005, a fixed marker, and the manual or
    /// automatic placement marker last.
    /// </summary>
    private static CadXData CreateSingleLabelXData(
        ScPolyline polyline,
        string parcelNo,
        bool manualPosition)
    {
        var data = new CadXData
        {
            ApplicationName = StringTable.bLc()
        };

        data.Items = new List<CadXDataItem>(5)
        {
            CadXDataItem.FromString(parcelNo),
            CadXDataItem.FromString(polyline.LayerName),
            CadXDataItem.FromHandle(polyline.EnsureHandle()),
            CadXDataItem.FromString(StringTable.bvI()),
            CadXDataItem.FromString(manualPosition ? StringTable.bvJ() : StringTable.bvi())
        };
        return data;
    }

    /// <summary>
    /// The last three items are the format that ReadLabelFormat reads back from positions 3 to 5.
    /// </summary>
    private static CadXData CreateAreaLabelXData(
        ScPolyline polyline,
        string parcelNo,
        LabelFormat format)
    {
        var data = new CadXData
        {
            ApplicationName = StringTable.bLc()
        };

        data.Items = new List<CadXDataItem>(6)
        {
            CadXDataItem.FromString(parcelNo),
            CadXDataItem.FromString(polyline.LayerName),
            CadXDataItem.FromHandle(polyline.EnsureHandle()),
            CadXDataItem.FromString(format.Prefix),
            CadXDataItem.FromString(format.Units),
            CadXDataItem.FromLongInteger(format.DecimalPlaces)
        };
        return data;
    }

    /// <summary>
    /// Same three leading items as the other labels, ending with the claimant marker.
    /// </summary>
    private static CadXData CreateClaimantLabelXData(
        ScPolyline polyline,
        string parcelNo)
    {
        var data = new CadXData
        {
            ApplicationName = StringTable.bLc()
        };

        data.Items = new List<CadXDataItem>(4)
        {
            CadXDataItem.FromString(parcelNo),
            CadXDataItem.FromString(polyline.LayerName),
            CadXDataItem.FromHandle(polyline.EnsureHandle()),
            CadXDataItem.FromString(StringTable.bvj())
        };
        return data;
    }

    /// <summary>
    /// The corner number is the only integer item; GetCornerLabelNumber reads it back, and
    /// FindCornerNumberLabels uses it for ordering.
    /// </summary>
    private static CadXData CreateCornerLabelXData(
        ScPolyline polyline,
        int cornerNumber,
        string parcelNo,
        bool offsetOutward)
    {
        var data = new CadXData
        {
            ApplicationName = StringTable.bLc()
        };

        data.Items = new List<CadXDataItem>(5)
        {
            CadXDataItem.FromString(parcelNo),
            CadXDataItem.FromString(polyline.LayerName),
            CadXDataItem.FromLongInteger(cornerNumber),
            CadXDataItem.FromHandle(polyline.EnsureHandle()),
            CadXDataItem.FromString(offsetOutward ? StringTable.bvk() : StringTable.bvK())
        };
        return data;
    }

    /// <summary>
    /// Prefers the first integer XData item, then the label text parsed as an invariant integer.
    /// Null means neither exists, and such labels sort last.
    /// </summary>
    private static int? GetCornerLabelNumber(ScEntity entity)
    {
        int? number = entity.XData.Items
            .FirstOrDefault(item => item.IntegerValue.HasValue)?.IntegerValue;
        if (number.HasValue)
        {
            return number;
        }

        if (entity is not ScText text ||
            !int.TryParse(text.TextString.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int textNumber))
        {
            return null;
        }

        return textNumber;
    }

    private static JsonArray ReadRecordArray(object? value)
    {
        return value is JsonArray array
            ? CloneArray(array)
            : new JsonArray();
    }

    /// <summary>
    /// DeepClone is needed because a System.Text.Json node can belong to only one parent. Null
    /// entries stay null.
    /// </summary>
    private static JsonArray CloneArray(JsonArray source)
    {
        var copy = new JsonArray();
        foreach (JsonNode? node in source)
        {
            copy.Add(node?.DeepClone());
        }

        return copy;
    }

    /// <summary>
    /// Returns the index of the first object whose handle key matches case-insensitively, or -1.
    /// Non-object entries are skipped.
    /// </summary>
    private static int FindRecordIndex(JsonArray records, string handle)
    {
        for (var index = 0; index < records.Count; index++)
        {
            if (records[index] is JsonObject record &&
                string.Equals(record[StringTable.bVw()]?.GetValue<string>(), handle, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// A missing or non-integer preference gives the fallback; parsed values are clamped to 0..8.
    /// </summary>
    private static int ReadDecimalPlaces(CadNodSidecarData data, string key, int fallback)
    {
        if (!SidecarStore.CollectStringValues(data, StringTable.pl()).TryGetValue(key, out string? text) ||
            !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int decimalPlaces))
        {
            return fallback;
        }

        return Math.Clamp(decimalPlaces, 0, 8);
    }

    /// <summary>
    /// Tries the preference store first, then KeyValueData under the same key. Each value is parsed
    /// in invariant culture first and then in the current culture with thousands separators. An
    /// unparsable value falls through to the next, and the fallback is used when both fail.
    /// </summary>
    private double ReadSettingNumber(string key, double fallback)
    {
        CadNodSidecarData data = _ensureSidecar();
        Dictionary<string, string> settings = SidecarStore.CollectStringValues(data, StringTable.pl());
        foreach (object? candidate in new object?[]
                 {
                     settings.TryGetValue(key, out string? settingValue) ? settingValue : null,
                     data.KeyValueData.TryGetValue(key, out object? storedValue) ? storedValue : null
                 })
        {
            if (candidate != null)
            {
                string text = Convert.ToString(candidate, CultureInfo.InvariantCulture) ?? string.Empty;
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ||
                    double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value))
                {
                    return value;
                }
            }
        }

        return fallback;
    }

    /// <summary>
    /// An empty handle, index -1 or a corner number of 0 or less means that part of the reference
    /// is missing.
    /// </summary>
    private readonly record struct VertexLabelReference(
        string ParentHandle,
        int VertexIndex,
        int CornerNumber,
        string Role);

    /// <summary>
    /// DecimalPlaces is kept within 0..8 by ReadLabelFormat.
    /// </summary>
    private sealed record LabelFormat(
        string Prefix,
        string Units,
        int DecimalPlaces);
}
