/*
 * Adds annotation to a drawing that has parcel polylines on one layer and right-of-way polylines
 * on another. AddConnectorLines scans lines and polylines on other layers and finds where their
 * edges cross a right-of-way. Where an edge end sits on a parcel corner, it draws a tick from that
 * corner toward the crossing, and it labels each annotated polyline at its centroid.
 * AddProjectedLines draws a short outward line at every crossing of a parcel edge with a
 * right-of-way segment. RemoveMatchingPolylines deletes parcel polylines that cross any
 * right-of-way. All three build on shared helpers for segment lists, nearest crossings, offset
 * directions and label lookup.
 */
using System.Text.RegularExpressions;
using CadImport;
using Geometry;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;

namespace Boundary;

public sealed partial class BoundaryCleanup
{
    /// <summary>
    /// Returns the number of ticks created; labels are not counted. Returns 0 without touching the
    /// drawing when either the parcel layer or the right-of-way layer has no polylines.
    /// </summary>
    private static int AddConnectorLines(CadDrawing document, CadNodSidecarData sidecarData)
    {
        var parcels = GetPolylinesOnLayer(document, StringTable.ParcelLayer());
        if (parcels.Count == 0)
            return 0;

        var rightOfWays = GetPolylinesOnLayer(document, StringTable.RightOfWayLayer());
        if (rightOfWays.Count == 0)
            return 0;

        // Every parcel vertex, gathered once so tick start points can be snapped to a real parcel
        // corner.
        var corners = new List<ScPoint>();
        foreach (var parcel in parcels)
            corners.AddRange(parcel.Vertices);

        // With the defaults 1000 and 40, scaleRatio is 25 drawing units, planScale is 1000/75 ≈
        // 13.33 and a text height of 2 stays 2. A plan scale of 500 halves the height to 1. If
        // either scale is zero or negative, scaleRatio falls back to 25.
        var baseScale = ReadDouble(sidecarData, StringTable.PlanScaleKey(), 1000d);
        var paperScale = ReadDouble(sidecarData, StringTable.PrintScaleKey(), 40d);
        var scaleRatio = baseScale > 0 && paperScale > 0 ? baseScale / paperScale : 25d;
        var planScale = baseScale > 0 ? (float)(baseScale / 75d) : 1f;
        var annotationHeight = (float)(ReadDouble(sidecarData, StringTable.TextHeightKey(), 2d) * baseScale / 1000d);
        var siteDefaultText = ReadString(sidecarData, StringTable.DefaultTextKey());

        LabelFactory.EnsureLayer(document, StringTable.TickLayer(), StringTable.TickLayerColor(), false);
        LabelFactory.EnsureLayer(document, StringTable.LabelLayer(), StringTable.LabelLayerColor(), false);

        // Edge keys ignore direction, so an edge shared by two entities, or walked in reverse, is
        // annotated only once.
        var processedSides = new HashSet<string>(StringComparer.Ordinal);
        var processedEntities = new HashSet<ScEntity>();
        var createdTicks = new List<ScLine>();
        var createdLabels = new List<ScDText>();

        // Parcel, right-of-way and tick layers are skipped. The query is copied into a list before
        // the loop, and new entities are only added after the loop ends.
        foreach (var entity in document.Entities
                     .Where(entity => entity is ScPolyline or ScLine)
                     .Where(entity => !IsSurveyLayerName(entity.LayerName))
                     .ToList())
        {
            var wasAnnotated = false;

            foreach (var edge in GetVertexSegments(entity))
            {
                var start = edge.Start;
                var end = edge.End;
                var sideKey = MakeSegmentKey(start, end);
                // An edge whose key is already in the set is skipped before any intersection test.
                if (!processedSides.Add(sideKey))
                    continue;
                if (!FindNearestPointOnPolylines(start, end, rightOfWays, out var cutPoint))
                    continue;

                // Set before the corner test, so an entity whose crossing edges match no corner
                // still gets a label, just no tick.
                wasAnnotated = true;
                if (!FindNearestVertex(start, end, corners, 0.1d, out var matchedCorner))
                    continue;

                // The tick runs from the matched corner toward the crossing point, with a fixed
                // length of scaleRatio, and may extend past the crossing.
                var outsidePoint = MoveAlongDirection(matchedCorner, cutPoint, scaleRatio);
                var annotationLine = new ScLine(matchedCorner, outsidePoint, StringTable.TickLayer(),
                    StringTable.TickLayerColor(), StringTable.TickLineType(), -1f);
                annotationLine.SetLineTypeScale(planScale);
                annotationLine.SetXData(LabelFactory.BuildXData(
                    StringTable.TickXDataApp(),
                    Array.Empty<CadXDataItem>()));
                createdTicks.Add(annotationLine);
            }

            if (!wasAnnotated)
                continue;
            // Only polylines are labelled, and each polyline at most once.
            if (entity is not ScPolyline parcel || !processedEntities.Add(parcel))
                continue;

            var suffix = GetPolylineLabel(parcel, document);
            if (string.IsNullOrEmpty(suffix))
                continue;

            var center = ComputePolygonCentroid(parcel.Vertices);
            var annotationText = string.IsNullOrEmpty(siteDefaultText)
                ? StringTable.ParcelLabelPrefix() + suffix
                : StringTable.ParcelLabelPrefix() + suffix + StringTable.LabelSeparator() + siteDefaultText;

            // Finds the standard style or adds it, and sets its font every time a label is built.
            var textStyle = document.TextStyles.Find(StringTable.StandardStyleName())
                            ?? document.TextStyles.Add(StringTable.StandardStyleName());
            textStyle.FontName = StringTable.LabelFontName();

            var annotationLabel = new ScDText(center, annotationText, annotationHeight,
                StringTable.LabelLayer(), StringTable.LabelLayerColor(), StringTable.LabelLineType(),
                -1f, textStyle);
            annotationLabel.SetJustification(TextHorizontalJustification.Center, TextVerticalJustification.Middle);
            annotationLabel.SetXData(LabelFactory.BuildXData(
                StringTable.LabelXDataApp(),
                Array.Empty<CadXDataItem>()));
            createdLabels.Add(annotationLabel);
        }

        // Ticks are added before labels. Collinear lines are merged only after all ticks are in
        // the drawing.
        foreach (var createdTick in createdTicks)
            document.AddEntityInternal(createdTick);
        foreach (var createdLabel in createdLabels)
            document.AddEntityInternal(createdLabel);

        MergeCollinearLines(document, planScale);
        return createdTicks.Count;
    }

    /// <summary>
    /// Edges are not de-duplicated here. Each parcel edge gets one line for every right-of-way
    /// segment it crosses, so a single edge can produce several lines.
    /// </summary>
    private static int AddProjectedLines(CadDrawing document, CadNodSidecarData sidecarData)
    {
        var parcelDivisions = GetPolylinesOnLayer(document, StringTable.ParcelLayer());
        if (parcelDivisions.Count == 0)
            return 0;

        var planBoundaries = GetPolylinesOnLayer(document, StringTable.RightOfWayLayer());
        if (planBoundaries.Count == 0)
            return 0;

        var baseScale = ReadDouble(sidecarData, StringTable.PlanScaleKey(), 1000d);
        var paperScale = ReadDouble(sidecarData, StringTable.PrintScaleKey(), 40d);
        var scaleRatio = baseScale > 0 && paperScale > 0 ? baseScale / paperScale : 25d;
        var planScale = baseScale > 0 ? (float)(baseScale / 75d) : 1f;

        LabelFactory.EnsureLayer(document, StringTable.ProjectionLayer(), StringTable.ProjectionLayerColor(), false);

        var createdLines = new List<ScLine>();
        foreach (var parcelDivision in parcelDivisions)
        {
            foreach (var edge in GetVertexSegments(parcelDivision))
            {
                var start = edge.Start;
                var end = edge.End;
                foreach (var boundary in planBoundaries)
                {
                    var vertices = boundary.Vertices;
                    var vertexCount = vertices.Count;
                    if (vertexCount < 2)
                        continue;

                    // A closed boundary gets an extra segment from its last vertex back to the
                    // first, through the modulo index.
                    var segmentCount = boundary.IsClosed ? vertexCount : vertexCount - 1;
                    for (var i = 0; i < segmentCount; i++)
                    {
                        if (!IntersectSegments(
                                start,
                                end,
                                vertices[i],
                                vertices[(i + 1) % vertexCount],
                                out var t))
                        {
                            continue;
                        }

                        // t is used as a fraction along start→end and is clamped to 0..1 before
                        // interpolating.
                        var intersection = InterpolatePoint(start, end, Math.Clamp(t, 0d, 1d));
                        var outwardVector = ChooseOffsetDirection(intersection, start, end, boundary);
                        // The outward vector has unit length, so each line is exactly scaleRatio
                        // long.
                        var outsidePoint = new ScPoint(
                            intersection.PreciseX + outwardVector.PreciseX * scaleRatio,
                            intersection.PreciseY + outwardVector.PreciseY * scaleRatio,
                            intersection.PreciseZ);

                        var annotationLine = new ScLine(
                            intersection,
                            outsidePoint,
                            StringTable.ProjectionLayer(),
                            StringTable.ProjectionLayerColor(),
                            StringTable.ProjectionLineType(),
                            -1f);
                        annotationLine.SetLineTypeScale(planScale);
                        annotationLine.SetXData(LabelFactory.BuildXData(
                            StringTable.ProjectionXDataApp(),
                            Array.Empty<CadXDataItem>()));
                        createdLines.Add(annotationLine);
                    }
                }
            }
        }

        foreach (var line in createdLines)
            document.AddEntityInternal(line);

        return createdLines.Count;
    }

    /// <summary>
    /// The matching polylines are gathered into a list before removal, so the drawing's entity
    /// collection is not changed while it is being queried. Returns how many were removed.
    /// </summary>
    private static int RemoveMatchingPolylines(CadDrawing document)
    {
        var hiddenPlanGeometry = GetPolylinesOnLayer(document, StringTable.ParcelLayer());
        if (hiddenPlanGeometry.Count == 0)
            return 0;

        var rightOfWays = GetPolylinesOnLayer(document, StringTable.RightOfWayLayer());
        if (rightOfWays.Count == 0)
            return 0;

        var overlappingPolylines = hiddenPlanGeometry
            .Where(polyline => rightOfWays.Any(rightOfWay => PolylinesIntersect(polyline, rightOfWay)))
            .ToList();

        foreach (var polyline in overlappingPolylines)
            document.RemoveEntity(polyline);

        return overlappingPolylines.Count;
    }

    /// <summary>
    /// The layer match ignores case. The result is a list snapshot, so later changes to the drawing
    /// do not alter it.
    /// </summary>
    private static List<ScPolyline> GetPolylinesOnLayer(CadDrawing document, string layerName)
    {
        return document.Entities
            .OfType<ScPolyline>()
            .Where(polyline => polyline.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    private static bool IsSurveyLayerName(string layerName)
    {
        return layerName.Equals(StringTable.ParcelLayer(), StringComparison.OrdinalIgnoreCase) ||
               layerName.Equals(StringTable.RightOfWayLayer(), StringComparison.OrdinalIgnoreCase) ||
               layerName.Equals(StringTable.TickLayer(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A line gives one edge. A polyline with n vertices gives n−1 edges when open or n when
    /// closed. Polylines with fewer than two vertices, and any other entity type, give an empty
    /// list.
    /// </summary>
    private static List<(ScPoint Start, ScPoint End)> GetVertexSegments(ScEntity entity)
    {
        var edges = new List<(ScPoint Start, ScPoint End)>();
        switch (entity)
        {
            case ScLine line:
                edges.Add((line.Start, line.End));
                break;
            case ScPolyline polyline:
            {
                var vertices = polyline.Vertices;
                var pointCount = vertices.Count;
                if (pointCount >= 2)
                {
                    var segmentCount = polyline.IsClosed ? pointCount : pointCount - 1;
                    for (var i = 0; i < segmentCount; i++)
                        edges.Add((vertices[i], vertices[(i + 1) % pointCount]));
                }

                break;
            }
        }

        return edges;
    }

    private static string MakeSegmentKey(ScPoint start, ScPoint end)
    {
        // Orders the endpoints by X, and by Y when the X values are within 0.001, so A→B and B→A
        // format to the same key. The invariant culture keeps the decimal separator fixed.
        var isStartFirst = start.PreciseX < end.PreciseX ||
                           Math.Abs(start.PreciseX - end.PreciseX) < 0.001 && start.PreciseY < end.PreciseY;

        return isStartFirst
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture, StringTable.SegmentKeyFormat(),
                start.PreciseX, start.PreciseY, end.PreciseX, end.PreciseY)
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, StringTable.SegmentKeyFormat(),
                end.PreciseX, end.PreciseY, start.PreciseX, start.PreciseY);
    }

    /// <summary>
    /// Tests the edge against every segment of every candidate and keeps the crossing nearest to
    /// the edge start. hitPoint stays default when nothing crosses.
    /// </summary>
    private static bool FindNearestPointOnPolylines(
        ScPoint start,
        ScPoint end,
        IReadOnlyList<ScPolyline> candidateRightOfWays,
        out ScPoint hitPoint)
    {
        hitPoint = default;
        var closestDistance = double.MaxValue;
        var isHit = false;

        foreach (var rightOfWay in candidateRightOfWays)
        {
            var vertices = rightOfWay.Vertices;
            var vertexCount = vertices.Count;
            if (vertexCount < 2)
                continue;

            var segmentCount = rightOfWay.IsClosed ? vertexCount : vertexCount - 1;
            for (var i = 0; i < segmentCount; i++)
            {
                if (!IntersectSegments(
                        start,
                        end,
                        vertices[i],
                        vertices[(i + 1) % vertexCount],
                        out var t))
                {
                    continue;
                }

                var intersection = InterpolatePoint(start, end, Math.Clamp(t, 0d, 1d));
                var distance = ScPoint.PreciseDistance(start, intersection);
                // On a tie in distance, the first crossing found is kept.
                if (distance >= closestDistance)
                    continue;

                closestDistance = distance;
                hitPoint = intersection;
                isHit = true;
            }
        }

        return isHit;
    }

    /// <summary>
    /// Looks for a point strictly within threshold of start, choosing the closest. Only when none
    /// is found does it search around end, so a start match always wins even if end is closer.
    /// </summary>
    private static bool FindNearestVertex(
        ScPoint start,
        ScPoint end,
        IReadOnlyList<ScPoint> targetPoints,
        double threshold,
        out ScPoint matchedPoint)
    {
        matchedPoint = default;
        var closestDistance = double.MaxValue;
        var matched = false;

        foreach (var targetPoint in targetPoints)
        {
            var distance = ScPoint.PreciseDistance(start, targetPoint);
            if (distance >= threshold || distance >= closestDistance)
                continue;

            closestDistance = distance;
            matchedPoint = targetPoint;
            matched = true;
        }

        if (matched)
            return true;

        closestDistance = double.MaxValue;
        foreach (var targetPoint in targetPoints)
        {
            var distance = ScPoint.PreciseDistance(end, targetPoint);
            if (distance >= threshold || distance >= closestDistance)
                continue;

            closestDistance = distance;
            matchedPoint = targetPoint;
            matched = true;
        }

        return matched;
    }

    /// <summary>
    /// Moves from start by distance along the unit vector toward direction. For example, start
    /// (0,0), direction (3,4) and distance 25 give length 5 and the result (15,20). When the two
    /// points are within 1e-9, start is returned unchanged.
    /// </summary>
    private static ScPoint MoveAlongDirection(ScPoint start, ScPoint direction, double distance)
    {
        var deltaX = direction.PreciseX - start.PreciseX;
        var deltaY = direction.PreciseY - start.PreciseY;
        var length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        if (length <= 1e-9)
            return start;

        return new ScPoint(
            start.PreciseX + deltaX / length * distance,
            start.PreciseY + deltaY / length * distance,
            start.PreciseZ);
    }

    /// <summary>
    /// Probes 0.1 units from origin toward each edge end. The first probe lying outside the polygon
    /// made from the polyline's vertices gives the direction, tried start first. If both probes are
    /// inside, it uses the direction from the nearest boundary point to origin. When that vector is
    /// zero, as when origin lies on the boundary, it uses the start direction.
    /// </summary>
    private static ScPoint ChooseOffsetDirection(ScPoint origin, ScPoint start, ScPoint end, ScPolyline polyline)
    {
        var startDirection = GetUnitDirection(origin, start);
        var endDirection = GetUnitDirection(origin, end);

        var startProbe = new ScPoint(
            origin.PreciseX + startDirection.PreciseX * 0.1,
            origin.PreciseY + startDirection.PreciseY * 0.1,
            origin.PreciseZ);
        var endProbe = new ScPoint(
            origin.PreciseX + endDirection.PreciseX * 0.1,
            origin.PreciseY + endDirection.PreciseY * 0.1,
            origin.PreciseZ);

        if (!IsPointInPolygon(startProbe, polyline.Vertices))
            return startDirection;
        if (!IsPointInPolygon(endProbe, polyline.Vertices))
            return endDirection;

        var vertexDirection = GetUnitDirection(FindClosestPointOnPolyline(origin, polyline), origin);
        return vertexDirection.PreciseX != 0 || vertexDirection.PreciseY != 0
            ? vertexDirection
            : startDirection;
    }

    /// <summary>
    /// Projects the point onto each segment with t clamped to 0..1 and keeps the nearest
    /// projection. A zero-length segment projects onto its first point. The fallback is the first
    /// vertex, or the point itself when the polyline has no vertices.
    /// </summary>
    private static ScPoint FindClosestPointOnPolyline(ScPoint reverseCorner, ScPolyline boundary)
    {
        var defaultBoundaryPoint = boundary.Vertices.Count > 0
            ? boundary.Vertices[0]
            : reverseCorner;

        var closestDistance = double.MaxValue;
        foreach (var edge in GetVertexSegments(boundary))
        {
            var p1 = edge.Start;
            var p2 = edge.End;
            var deltaX = p2.PreciseX - p1.PreciseX;
            var deltaY = p2.PreciseY - p1.PreciseY;
            var lengthSquared = deltaX * deltaX + deltaY * deltaY;

            var t = lengthSquared <= 1e-12
                ? 0
                : Math.Clamp(
                    ((reverseCorner.PreciseX - p1.PreciseX) * deltaX +
                     (reverseCorner.PreciseY - p1.PreciseY) * deltaY) / lengthSquared,
                    0,
                    1);
            var projectedPoint = new ScPoint(
                p1.PreciseX + t * deltaX,
                p1.PreciseY + t * deltaY,
                p1.PreciseZ);

            var distance = ScPoint.PreciseDistance(reverseCorner, projectedPoint);
            // The negated comparison also skips a NaN distance.
            if (!(distance < closestDistance))
                continue;

            closestDistance = distance;
            defaultBoundaryPoint = projectedPoint;
        }

        return defaultBoundaryPoint;
    }

    /// <summary>
    /// Returns the zero vector when the points are within 1e-9 of each other. Callers test for that
    /// instead of dividing by zero.
    /// </summary>
    private static ScPoint GetUnitDirection(ScPoint start, ScPoint end)
    {
        var deltaX = end.PreciseX - start.PreciseX;
        var deltaY = end.PreciseY - start.PreciseY;
        var length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        return length <= 1e-9
            ? new ScPoint(0, 0, 0)
            : new ScPoint(deltaX / length, deltaY / length, 0);
    }

    /// <summary>
    /// Compares every edge of the first polyline with every edge of the second and stops at the
    /// first crossing.
    /// </summary>
    private static bool PolylinesIntersect(
        ScPolyline coordinateReverse,
        ScPolyline boundary)
    {
        foreach (var reverseEdge in GetVertexSegments(coordinateReverse))
        {
            var reverseStart = reverseEdge.Start;
            var reverseEnd = reverseEdge.End;

            foreach (var boundaryEdge in GetVertexSegments(boundary))
            {
                var boundaryStart = boundaryEdge.Start;
                var boundaryEnd = boundaryEdge.End;

                if (IntersectSegments(
                        reverseStart,
                        reverseEnd,
                        boundaryStart,
                        boundaryEnd,
                        out _))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// A label taken from XData takes precedence. Only an empty XData result falls back to text
    /// found inside the parcel.
    /// </summary>
    private static string GetPolylineLabel(ScPolyline parcel, CadDrawing document)
    {
        var xData = ComputeVertexAverage(parcel);
        return string.IsNullOrEmpty(xData)
            ? FindLabelFromText(parcel, document)
            : xData;
    }

    /// <summary>
    /// Requires the parcel application name, compared without case. It returns the first item with
    /// group code 1000, the XData string code, or an empty string if there is none.
    /// </summary>
    private static string ComputeVertexAverage(ScEntity entity)
    {
        if (!string.Equals(
                entity.XData.ApplicationName,
                StringTable.ParcelXDataApp(),
                StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        foreach (var item in entity.XData.Items)
        {
            if (item.Code == 1000)
                return item.StringValue ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Collects non-blank texts whose insertion point is inside the parcel and sorts them into four
    /// lists by layer and marker. Priority runs: dimension-layer text without the marker, then
    /// other text without it, then marked dimension text with the pattern stripped, then other
    /// marked text stripped. Document order decides which text is first. Parcels with fewer than
    /// three vertices give an empty string.
    /// </summary>
    private static string FindLabelFromText(ScPolyline parcel, CadDrawing document)
    {
        var corners = parcel.Vertices;
        if (corners.Count < 3)
            return string.Empty;

        var rawWithBChar = new List<string>();
        var cleanWithBChar = new List<string>();
        var rawWithoutBChar = new List<string>();
        var cleanWithoutBChar = new List<string>();

        foreach (var text in document.Entities.OfType<ScText>())
        {
            var content = text.TextString ?? string.Empty;
            if (string.IsNullOrWhiteSpace(content) || !IsPointInPolygon(text.InsertionPoint, corners))
                continue;

            var containsBChar = content.Contains(StringTable.ExcludedParcelMarker(),
                StringComparison.OrdinalIgnoreCase);
            if (text.LayerName.Equals(StringTable.DimensionLayer(), StringComparison.OrdinalIgnoreCase))
            {
                rawWithBChar.Add(content);
                if (!containsBChar)
                    cleanWithBChar.Add(content);
            }
            else
            {
                rawWithoutBChar.Add(content);
                if (!containsBChar)
                    cleanWithoutBChar.Add(content);
            }
        }

        // The raw lists also hold unmarked texts, but they are only reached when every enclosed
        // text carries the marker.
        if (cleanWithBChar.Count > 0)
            return cleanWithBChar[0].Trim();
        if (cleanWithoutBChar.Count > 0)
            return cleanWithoutBChar[0].Trim();
        if (rawWithBChar.Count > 0)
            return StripLabelDecorations(rawWithBChar[0]);
        return rawWithoutBChar.Count > 0 ? StripLabelDecorations(rawWithoutBChar[0]) : string.Empty;
    }

    /// <summary>
    /// Removes every case-insensitive match of the pattern, then trims the result.
    /// </summary>
    private static string StripLabelDecorations(string text)
    {
        return Regex.Replace(
                text,
                StringTable.ExcludedParcelPattern(),
                string.Empty,
                RegexOptions.IgnoreCase)
            .Trim();
    }

    /// <summary>
    /// Uses the shoelace formula over the closed ring. For the square (0,0),(2,0),(2,2),(0,2), the
    /// cross terms are 0,4,4,0, giving an area of 4 and xSum = ySum = 24, so the centroid is 24/24
    /// = (1,1). Z is always 0.
    /// </summary>
    private static ScPoint ComputePolygonCentroid(IReadOnlyList<ScPoint> points)
    {
        var vertexCount = points.Count;
        if (vertexCount < 3)
            return Centroid(points);

        double signedArea = 0, xSum = 0, ySum = 0;
        for (var i = 0; i < vertexCount; i++)
        {
            var current = points[i];
            var next = points[(i + 1) % vertexCount];
            var cross = current.PreciseX * next.PreciseY - next.PreciseX * current.PreciseY;
            signedArea += cross;
            xSum += (current.PreciseX + next.PreciseX) * cross;
            ySum += (current.PreciseY + next.PreciseY) * cross;
        }

        signedArea /= 2;
        // Nearly zero-area rings, like those with fewer than three vertices, use the plain
        // Centroid helper to avoid dividing by a tiny area.
        if (Math.Abs(signedArea) < 0.0001)
            return Centroid(points);

        var inverseArea = 1.0 / (6.0 * signedArea);
        return new ScPoint(xSum * inverseArea, ySum * inverseArea, 0);
    }
}
