/*
 * Creates area annotation texts for closed outlines in a CAD drawing and ties each text to the
 * outline it measures. Each public labelling method finds or receives a polygon and measures it
 * with the shoelace formula. It rejects areas at or below 0.000001, then picks an insertion point
 * and rotation and builds the text through CreateAreaText. That text can carry extended data
 * naming its source polyline. Extended data with a handle item (code 1005) is also read back to
 * find earlier area labels and parcel-number texts. The batch and single-polyline paths remove
 * those earlier labels in the same call that adds the new ones. Static helpers classify polylines
 * by layer or extended data and read numeric settings from a string dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using CadImport;
using Localization;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;

namespace Geometry;

    /// <summary>
    /// Handles the "Label Area" operation - creates area annotations for
    /// closed polylines.
    /// </summary>
    public sealed partial class AreaLabelService
    {
        /// <summary>
        /// One factory shared by every label this instance creates; CreateAreaText is its only
        /// user.
        /// </summary>
        private readonly LabelFactory _labelFactory = new();
        /// <summary>
        /// Used only by LabelAreaAtPoint, which collects segments and searches them with
        /// CancellationToken.None, so a boundary search cannot be cancelled from here.
        /// </summary>
        private readonly BoundaryDetector _boundaryDetector = new();
        /// <summary>
        /// Multiplier on text height used by OffsetFromText when no explicit offset is set. For a
        /// height of 2.5 it gives a gap of 3.75.
        /// </summary>
        private const double LabelClearanceFactor = 1.5;

        #region Public Methods

        /// <summary>
        /// Labels area at a specific picked point using automatic boundary detection.
        /// Returns area with label for the enclosed region.
        /// </summary>
        public GalriNor.App.CAD.Annotation.AreaLabelOperationResult LabelAreaAtPoint(
            CadDrawing drawing,
            ScPoint pickPoint,
            LabelAreaOptions options)
        {
            // Create boundary detection options from document settings
            var boundaryOptions = new BoundaryDetectionOptions(drawing.BoundaryGapTolerance);

            // Collect the visible segments
            var graph = _boundaryDetector.CollectVisibleSegments(drawing, boundaryOptions, CancellationToken.None);

            // Find boundary at pick point
            var boundaryResult = _boundaryDetector.FindBoundaryAt(graph, pickPoint, CancellationToken.None);

            // Stays null until either the boundary detector or the enclosing-polyline fallback
            // produces a polygon.
            ScPolyline? areaPolyline = null;
            // True only when the fallback found an existing polyline. It later selects the extra
            // note in the result message and lets that polyline serve as the linked parcel.
            bool areaWasSynthesized = false;

            // A boundary needs at least three vertices to enclose any area, so a successful result
            // with fewer is treated like a failure and falls through to the fallback.
            if (boundaryResult.Success && boundaryResult.Vertices.Count >= 3)
            {
                // Create polyline from detected boundary vertices
                areaPolyline = new ScPolyline(boundaryResult.Vertices, StringTable.hT(), StringTable.bHx(), StringTable.bHv(), 0f, true, 0f, null, null);
            }
            else
            {
                // Fallback: Find any enclosing closed polyline
                areaPolyline = FindEnclosingClosedPolyline(drawing, pickPoint);
                // The fallback picks the smallest closed polyline containing the pick point, so
                // nested outlines resolve to the innermost one.
                areaWasSynthesized = areaPolyline != null;
            }

            // Covers both a fallback that found nothing and any polygon that is open or too short.
            // The result reports zero labels and leaves the drawing untouched.
            if (areaPolyline == null || !areaPolyline.IsClosed || areaPolyline.Vertices.Count < 3)
            {
                return new GalriNor.App.CAD.Annotation.AreaLabelOperationResult(
                    false,
                    StringTable.dHa(),
                    0);
            }

            // CalculateArea returns the absolute shoelace value, so clockwise and
            // counter-clockwise boundaries give the same positive area.
            double area = CalculateArea(areaPolyline);
            // Zero-area and near-degenerate shapes, such as collinear points, are rejected here
            // rather than producing a label that reads zero.
            if (area <= 0.000001)
            {
                // Same failure message that LabelPolyline and LabelPointsArea use for a degenerate
                // area.
                return new GalriNor.App.CAD.Annotation.AreaLabelOperationResult(
                    false,
                    StringTable.dHB(),
                    0);
            }

            // Find linked parcel for standard parcel/story targeting and internal placement.
            var linkedParcel = FindEnclosingClosedPolyline(drawing, pickPoint) ?? (areaWasSynthesized ? areaPolyline : null);

            // Point picking places the label exactly where the user clicked, with no search for an
            // internal point or parcel-number text.
            ScPoint labelPoint = pickPoint;
            var rotationDegrees = options.RotationDegrees;

            // A copy of the options is made through a record with-expression, so the caller's
            // options object is not modified.
            LabelAreaOptions labelOptions = options with { RotationDegrees = rotationDegrees };
            // linkedParcel may be null; CreateAreaText then attaches no extended data and the text
            // is not tied to any polyline.
            var areaText = this.CreateAreaText(drawing, labelPoint, area, labelOptions, linkedParcel);
            // Nothing is passed for removal, so earlier labels for the same region stay in the
            // drawing alongside the new one.
            AddLabelEntity(drawing, new List<ScEntity> { areaText }, Array.Empty<ScEntity>(),
                StringTable.dHb());

            // Appended to the message only when the label came from the fallback polyline;
            // otherwise an empty string adds nothing.
            string detectedNote = areaWasSynthesized
                ? StringTable.dHC()
                : string.Empty;

            bool success = true;
            // The area is inserted with the default double formatting, not the decimal places from
            // the options.
            var message = StringTable.dHc()
                          + area.ToString()
                          + StringTable.aRH()
                          + detectedNote;
            // A successful point label always reports exactly one created entity.
            return new GalriNor.App.CAD.Annotation.AreaLabelOperationResult(
                success,
                message,
                1);
        }

        /// <summary>
        /// Labels areas for all eligible polylines. Useful for batch labeling.
        /// </summary>
        public int LabelByMode(CadDrawing drawing,
            LabelAreaOptions options,
            IEnumerable<ScEntity> selectedEntities)
        {
            // XdArea filters by the raw layer name, XdStories by normalized layer name or
            // extended-data text, and RegularParcels by the normalized parcel layers. Any other
            // mode labels the caller's selection.
            IEnumerable<ScPolyline> polylines = options.Mode switch
            {
                LabelAreaMode.XdArea => drawing.Entities.OfType<ScPolyline>().Where(IsOnAreaLabelLayer),
                LabelAreaMode.XdStories => drawing.Entities.OfType<ScPolyline>().Where(IsAreaLabelCandidate),
                LabelAreaMode.RegularParcels => drawing.Entities.OfType<ScPolyline>().Where(IsParcelLayer),
                _ => selectedEntities?.OfType<ScPolyline>() ?? Array.Empty<ScPolyline>()
            };

            // Returns the number of new labels. A null selection in the default mode becomes an
            // empty sequence and yields 0.
            return this.LabelPolylines(drawing, polylines, options);
        }

        /// <summary>
        /// Labels areas for the supplied polylines.
        /// </summary>
        public int LabelPolylines(CadDrawing drawing,
            IEnumerable<ScPolyline> polylines,
            LabelAreaOptions options)
        {
            // New texts to add, collected across all polylines so the whole batch goes to the
            // drawing in one AddLabelEntity call.
            var parcelEntities = new List<ScEntity>();
            // Earlier linked area labels to delete in that same call. The list is filled before
            // anything is added, so it never holds the texts created in this run.
            var boundaryEntities = new List<ScEntity>();

            // Open or too-short polylines are skipped silently rather than counted as failures.
            foreach (var polyline in polylines.Where(p => p.IsClosed && p.Vertices.Count >= 3))
            {
                // An area is computed per polyline; near-zero results are skipped and not counted
                // in the return value.
                double area = CalculateArea(polyline);

                if (area <= 0.000001)
                    continue;

                // Starts from the option rotation; a parcel-number text found below can replace
                // it.
                double rotationDegrees = options.RotationDegrees;
                // The centroid when it lies inside the polygon, else the vertex nearest to it,
                // which matters for concave shapes like an L.
                var insertionPoint = FindInternalPlacementPoint(polyline);

                // Story mode without parcel-number alignment offsets the label vertically
                bool skipParcelAlignment = options.Mode == LabelAreaMode.XdStories && !options.AlignWithParcelNo;

                // Unless story mode skips alignment, a parcel-number text takes precedence over the
                // internal placement point: the label is offset from that text and turned to its
                // rotation, so both read together.
                if (!skipParcelAlignment && TryFindParcelNoText(drawing, polyline, out var linkedParcelNoText))
                {
                    // OffsetFromText places the label perpendicular to the parcel-number text's
                    // direction, and the copied options take that text's rotation.
                    var text = this.CreateAreaText(drawing, OffsetFromText(linkedParcelNoText, options), area,
                        options with { RotationDegrees = linkedParcelNoText.RotationDegrees }, polyline);
                    parcelEntities.Add(text);
                    // AddRange runs the lazy query now, before any new text is in the drawing.
                    boundaryEntities.AddRange(FindLinkedAreaLabels(drawing, polyline));
                    continue;
                }

                // Runs when the previous branch did not take effect. It reuses an unlinked
                // parcel-number text inside the polygon as the placement anchor.
                if (options.AlignWithParcelNo && TryFindAnyParcelNoText(drawing, polyline, out var fallbackParcelNoText))
                {
                    insertionPoint = fallbackParcelNoText.InsertionPoint;
                    rotationDegrees = fallbackParcelNoText.RotationDegrees;
                }

                // In story mode without alignment the label moves straight along the drawing Y
                // axis. Otherwise it moves perpendicular to the rotation; for 0 degrees and offset
                // 2 that is (0, 2).
                var basePoint = skipParcelAlignment ? insertionPoint.Translate(0d, options.OffsetDistance) : OffsetPoint(insertionPoint, rotationDegrees, options.OffsetDistance);
                var parcelAreaText = this.CreateAreaText(drawing, basePoint, area, options with { RotationDegrees = rotationDegrees }, polyline);
                parcelEntities.Add(parcelAreaText);
                boundaryEntities.AddRange(FindLinkedAreaLabels(drawing, polyline));
            }

            // No drawing change and no undo step when nothing qualified.
            if (parcelEntities.Count == 0 && boundaryEntities.Count == 0)
                return 0;

            // One call for the batch, which removes every found old label and adds every new one.
            AddLabelEntity(drawing, parcelEntities, boundaryEntities, StringTable.BHh());

            // Counts new labels only; removed old labels do not affect the result.
            return parcelEntities.Count;
        }

        /// <summary>
        /// Labels area for a single polyline. Convenience method.
        /// </summary>
        public GalriNor.App.CAD.Annotation.AreaLabelOperationResult LabelPolyline(
            CadDrawing drawing,
            ScPolyline polyline,
            LabelAreaOptions options)
        {
            // Each validation failure returns its own message, unlike LabelPolylines which skips
            // bad input silently.
            if (!polyline.IsClosed)
            {
                return new GalriNor.App.CAD.Annotation.AreaLabelOperationResult(
                    false,
                    StringTable.dHd(),
                    0);
            }

            if (polyline.Vertices.Count < 3)
            {
                return new GalriNor.App.CAD.Annotation.AreaLabelOperationResult(
                    false,
                    StringTable.dHE(),
                    0);
            }

            // The same 0.000001 threshold as the other entry points decides a degenerate shape.
            double area = CalculateArea(polyline);

            if (area <= 0.000001)
            {
                return new GalriNor.App.CAD.Annotation.AreaLabelOperationResult(
                    false,
                    StringTable.dHB(),
                    0);
            }

            // The default position is the area centroid, with no check that it lies inside.
            // FindInternalPlacementPoint is not used on this path.
            var labelPoint = Centroid(polyline.Vertices);
            double rotationDegrees = options.RotationDegrees;

            // A linked parcel-number text, or failing that any parcel-number text inside the
            // polygon, moves the label next to it and adopts its rotation.
            if (TryFindParcelNoText(drawing, polyline, out var parcelNoText))
            {
                labelPoint = OffsetFromText(parcelNoText, options);
                rotationDegrees = parcelNoText.RotationDegrees;
            }

            // ToList materializes the old labels before the new text exists, so the replacement
            // label cannot end up in its own removal list.
            var boundaryEntities = FindLinkedAreaLabels(drawing, polyline).Cast<ScEntity>().ToList();
            var areaText = this.CreateAreaText(drawing, labelPoint, area, options with { RotationDegrees = rotationDegrees }, polyline);

            // Add as label with proper EPS_TYPE
            AddLabelEntity(drawing, new List<ScEntity> { areaText }, boundaryEntities, StringTable.dHe());
            // Reaching this point means one label was added; the count returned is fixed at 1.
            bool success = true;
            return new GalriNor.App.CAD.Annotation.AreaLabelOperationResult(
                success,
                StringTable.dHc() + area.ToString() + StringTable.aRH(),
                1);
        }

        /// <summary>
        /// Labels area within specified boundary points (for custom boundary input).
        /// </summary>
        public GalriNor.App.CAD.Annotation.AreaLabelOperationResult LabelPointsArea(
            CadDrawing drawing,
            IReadOnlyList<ScPoint> boundaryPoints,
            ScPoint insertionPoint,
            LabelAreaOptions options)
        {
            // Fewer than three points cannot enclose an area, so the call fails before any
            // polyline is built.
            if (boundaryPoints.Count < 3)
            {
                 return new GalriNor.App.CAD.Annotation.AreaLabelOperationResult(
                    false,
                    StringTable.dHF(),
                    0);
            }

            // The polyline built here is used only for measurement and is never added to the
            // drawing.
            double area = CalculateArea(new ScPolyline(boundaryPoints, StringTable.hT(), StringTable.bHx(), StringTable.bHv(), 0f, true, 0f, null, null));

            if (area <= 0.000001)
            {
                return new GalriNor.App.CAD.Annotation.AreaLabelOperationResult(
                    false,
                    StringTable.dHB(),
                    0);
            }

            // No source polyline is passed, so this label carries no extended data and later
            // relinking passes will not find it.
            var areaText = this.CreateAreaText(drawing, insertionPoint, area, options, null);
            // Goes straight to the drawing's own undo-aware add rather than AddLabelEntity, so
            // nothing is removed.
            drawing.AddEntitiesWithUndo(new List<ScEntity> { areaText }, StringTable.dHf());
            bool success = true;
            return new GalriNor.App.CAD.Annotation.AreaLabelOperationResult(
                success,
                StringTable.dHc()
                + area.ToString()
                + StringTable.aRH(),
                1);
        }

        /// <summary>
        /// Calculates the centroid of the given vertices; falls back to the first
        /// vertex when the enclosed area is degenerate.
        /// </summary>
        public static ScPoint Centroid(IReadOnlyList<ScPoint> vertices)
        {
            // An empty list yields the origin instead of throwing.
            if (vertices.Count == 0)
                return new ScPoint(0, 0, 0);

            // Accumulates twice the signed area plus the weighted coordinate sums of the standard
            // polygon centroid formula. The closing edge comes from the wrap-around index.
            double crossSum = 0.0;
            double sumX = 0.0;
            double sumY = 0.0;
            for (int i = 0; i < vertices.Count; i++)
            {
                var v1 = vertices[i];
                var v2 = vertices[(i + 1) % vertices.Count];
                double cross = v1.PreciseX * v2.PreciseY - v2.PreciseX * v1.PreciseY;
                crossSum += cross;
                sumX += (v1.PreciseX + v2.PreciseX) * cross;
                sumY += (v1.PreciseY + v2.PreciseY) * cross;
            }

            // Worked example for the square (0,0),(2,0),(2,2),(0,2): crossSum is 8, the signed
            // area is 4, and both sums are 24. The factor is 1/24, giving (1, 1).
            double signedArea = crossSum / 2.0;
            // A near-zero area would make the factor blow up, so the first vertex is returned.
            // CalculateCentroid instead averages the vertices in that case.
            if (System.Math.Abs(signedArea) < 0.00000001)
                return vertices[0];

            // Clockwise input makes the signed area and the sums negative together, so the sign
            // cancels and the centroid is the same.
            double factor = 1.0 / (6.0 * signedArea);
            return new ScPoint(sumX * factor, sumY * factor, 0.0);
        }

        #endregion

        #region Private Helper Methods

        /// <summary>
        /// Absolute value of the shoelace sum; fewer than three vertices give 0, so callers'
        /// threshold tests reject them.
        /// </summary>
        private static double CalculateArea(ScPolyline polyline)
        {
            if (polyline.Vertices.Count < 3)
                return 0;

            return System.Math.Abs(CalculateSignedArea(polyline));
        }

        /// <summary>
        /// Positive for counter-clockwise vertex order and negative for clockwise. The modulo index
        /// closes the polygon whether or not the last vertex repeats the first.
        /// </summary>
        private static double CalculateSignedArea(ScPolyline polyline)
        {
            double sum = 0.0;
            int count = polyline.Vertices.Count;

            for (int i = 0; i < count; i++)
            {
                var v1 = polyline.Vertices[i];
                var v2 = polyline.Vertices[(i + 1) % count];
                sum += v1.PreciseX * v2.PreciseY - v2.PreciseX * v1.PreciseY;
            }

            return sum * 0.5;
        }

        /// <summary>
        /// The centroid of a concave polygon can fall outside it. The fallback then picks the
        /// closest vertex, which is on the boundary rather than strictly inside.
        /// </summary>
        private static ScPoint FindInternalPlacementPoint(ScPolyline polyline)
        {
            var centroid = CalculateCentroid(polyline);

            if (polyline.IsClosed && IsPointInPolygon(polyline, centroid))
                return centroid;

            // On distance ties, OrderBy is stable, so the earliest such vertex in the list is
            // chosen.
            if (polyline.Vertices.Count != 0)
                return polyline.Vertices
                        .OrderBy(v => ScPoint.PreciseDistance(v, centroid))
                        .First();

            return new ScPoint(0, 0, 0);
        }

        /// <summary>
        /// Same formula as Centroid, but a near-zero area of 0.000001 or less falls back to the
        /// plain mean of the vertices.
        /// </summary>
        private static ScPoint CalculateCentroid(ScPolyline polyline)
        {
            if (polyline.Vertices.Count == 0)
                return new ScPoint(0, 0, 0);

            double signedArea = CalculateSignedArea(polyline);
            if (System.Math.Abs(signedArea) <= 0.000001)
            {
                return new ScPoint(
                    polyline.Vertices.Average(v => v.PreciseX),
                    polyline.Vertices.Average(v => v.PreciseY),
                    0.0);
            }

            double sumX = 0.0;
            double sumY = 0.0;
            for (int i = 0; i < polyline.Vertices.Count; i++)
            {
                var v1 = polyline.Vertices[i];
                var v2 = polyline.Vertices[(i + 1) % polyline.Vertices.Count];
                double cross = v1.PreciseX * v2.PreciseY - v2.PreciseX * v1.PreciseY;
                sumX += (v1.PreciseX + v2.PreciseX) * cross;
                sumY += (v1.PreciseY + v2.PreciseY) * cross;
            }

            double factor = 1.0 / (6.0 * signedArea);
            return new ScPoint(sumX * factor, sumY * factor, 0.0);
        }

        /// <summary>
        /// Even-odd ray cast. Each edge crossing the horizontal line through the point, to the
        /// right of the point, toggles the result, so an odd count means inside.
        /// </summary>
        private static bool IsPointInPolygon(ScPolyline polyline, ScPoint point)
        {
            if (!polyline.IsClosed || polyline.Vertices.Count < 3)
                return false;

            bool inside = false;
            for (int i = 0, j = polyline.Vertices.Count - 1; i < polyline.Vertices.Count; j = i++)
            {
                var current = polyline.Vertices[i];
                var prior = polyline.Vertices[j];
                double yDelta = prior.PreciseY - current.PreciseY;

                // An edge counts only when its endpoints lie strictly on opposite sides of the
                // point's Y. Horizontal edges never qualify, and a vertex shared by two edges is
                // counted once.
                if (current.PreciseY > point.PreciseY != prior.PreciseY > point.PreciseY)
                {
                    // Compares the point's X with the X where the edge meets that horizontal line.
                    // A near-zero Y span is replaced by 0.000001 to keep the division finite.
                    if (point.PreciseX < (prior.PreciseX - current.PreciseX) * (point.PreciseY - current.PreciseY) /
                        (System.Math.Abs(yDelta) <= 0.000001 ? 0.000001 : yDelta) + current.PreciseX)
                    {
                        inside = !inside;
                    }
                }
            }

            return inside;
        }

        /// <summary>
        /// Moves the point by the given distance at 90 degrees anticlockwise from the rotation. For
        /// rotation 90 and distance 2 the angle is pi, giving an offset of (-2, 0).
        /// </summary>
        private static ScPoint OffsetPoint(ScPoint startPoint, double rotationDegrees, double offsetDistance)
        {
            double radians = (rotationDegrees * System.Math.PI / 180.0) + (System.Math.PI / 2);
            double offsetX = offsetDistance * System.Math.Cos(radians);
            double offsetY = offsetDistance * System.Math.Sin(radians);
            return new ScPoint(startPoint.PreciseX + offsetX, startPoint.PreciseY + offsetY, 0);
        }

        /// <summary>
        /// A nonzero option offset is used as given. Otherwise the gap is negative, taken from the
        /// larger of the two heights times 1.5, so the label goes to the opposite side. Heights 2.5
        /// and 3 give -4.5.
        /// </summary>
        private static ScPoint OffsetFromText(ScText text, LabelAreaOptions options)
        {
            double offsetDistance = System.Math.Abs(options.OffsetDistance) > 0.000001
                ? options.OffsetDistance
                : -System.Math.Max(options.TextHeight, text.Height) * LabelClearanceFactor;

            return OffsetPoint(text.InsertionPoint, text.RotationDegrees, offsetDistance);
        }

        /// <summary>
        /// Central builder for every label; all five public labelling methods end here.
        /// </summary>
        private ScDText CreateAreaText(
            CadDrawing drawing,
            ScPoint insertionPoint,
            double area,
            LabelAreaOptions options,
            ScPolyline? sourcePolyline)
        {
            // The prefix, units and decimal setting are passed to FormatArea together.
            string areaString = FormatArea(area, options.Prefix, options.Units, options.DecimalPlaces);

            // Use the actual label settings from options
            var labelOptions = new LabelCreationOptions(
                StringTable.hT(),  // This ensures the label is identified as an area label
                (float)System.Math.Max(options.TextHeight, 0.001),
                StringTable.bHx(),
                TextAttachmentPoint.MiddleCenter,
                (float)options.RotationDegrees,
                null);

            // Centre attachment makes the insertion point the middle of the text, so placement
            // points act as label centres.
            var text = this._labelFactory.CreateText(drawing, insertionPoint, areaString, labelOptions);

            // Only labels with a known source polyline get the extended-data record.
            if (sourcePolyline != null)
            {
                text.SetXData(BuildLabelXData(sourcePolyline, options));
            }

            return text;
        }

        /// <summary>
        /// Among closed polylines containing the point, the one with the smallest area wins; null
        /// when none contains it.
        /// </summary>
        private static ScPolyline? FindEnclosingClosedPolyline(CadDrawing drawing, ScPoint point)
        {
            return drawing.Entities
                .OfType<ScPolyline>()
                .Where(p => p.IsClosed && p.Vertices.Count >= 3 && IsPointInPolygon(p, point))
                .OrderBy(CalculateArea)
                .FirstOrDefault();
        }

        /// <summary>
        /// Prefers a parcel-number text explicitly linked by handle to this polyline, then falls
        /// back to positional containment.
        /// </summary>
        private static bool TryFindParcelNoText(CadDrawing drawing,
            ScPolyline parcel,
            [NotNullWhen(true)] out ScText? parcelNo)
        {
            // Uses the parcel polyline's handle as returned by EnsureHandle.
            var parcelHandle = parcel.EnsureHandle();
            parcelNo = drawing.Entities
                .OfType<ScText>()
                .FirstOrDefault(t => t.LayerName.Equals(StringTable.Wz(), StringComparison.OrdinalIgnoreCase)
                    && TryGetLinkedHandle(t, out string labelHandle)
                    && labelHandle.Equals(parcelHandle, StringComparison.OrdinalIgnoreCase));

            if (parcelNo != null)
                return true;

            // Both searches take the first match in drawing entity order.
            return TryFindAnyParcelNoText(drawing, parcel, out parcelNo);
        }

        /// <summary>
        /// Ignores links entirely; any parcel-number text whose insertion point lies inside the
        /// polygon qualifies, even one linked to another parcel.
        /// </summary>
        private static bool TryFindAnyParcelNoText(CadDrawing drawing,
            ScPolyline parcel,
            [NotNullWhen(true)] out ScText? parcelNo)
        {
            parcelNo = drawing.Entities
                .OfType<ScText>()
                .FirstOrDefault(t => t.LayerName.Equals(StringTable.Wz(), StringComparison.OrdinalIgnoreCase)
                    && IsPointInPolygon(parcel, t.InsertionPoint));

            return parcelNo != null;
        }

        /// <summary>
        /// Finds existing texts on the area-label layer, the same StringTable layer the new labels
        /// use, whose linked handle matches this polyline. The query is lazy, so callers
        /// materialize it before adding labels.
        /// </summary>
        private static IEnumerable<ScText> FindLinkedAreaLabels(CadDrawing drawing, ScPolyline parcel)
        {
            var parcelHandle = parcel.EnsureHandle();

            return drawing.Entities
                .OfType<ScText>()
                .Where(t => t.LayerName.Equals(StringTable.hT(), StringComparison.OrdinalIgnoreCase)
                    && TryGetLinkedHandle(t, out string labelHandle)
                    && labelHandle.Equals(parcelHandle, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads the first extended-data item with code 1005, the DXF group code for a handle. The
        /// value is trimmed, and a missing or blank value returns false with an empty string.
        /// </summary>
        private static bool TryGetLinkedHandle(ScEntity entity, out string handle)
        {
            handle = entity.XData.Items
                .FirstOrDefault(item => item.Code == 1005)
                ?.StringValue?.Trim()
                ?? string.Empty;

            return !string.IsNullOrWhiteSpace(handle);
        }

        /// <summary>
        /// Seven items in a fixed order; readers of this record depend on that order. Null prefix
        /// or units become empty strings, and negative decimal places are stored as 0.
        /// </summary>
        private static CadXData BuildLabelXData(ScPolyline sourcePolyline, LabelAreaOptions options)
        {
            return new CadXData
            {
                ApplicationName = StringTable.bLc(),
                Items = new List<CadXDataItem>(7)
                {
                    CadXDataItem.FromString(StringTable.hT()),
                    CadXDataItem.FromString(GetSourcePolylineIdentity(sourcePolyline)),
                    CadXDataItem.FromString(sourcePolyline.LayerName),
                    CadXDataItem.FromHandle(sourcePolyline.EnsureHandle()),
                    CadXDataItem.FromString(options.Prefix ?? string.Empty),
                    CadXDataItem.FromString(options.Units ?? string.Empty),
                    CadXDataItem.FromLongInteger(System.Math.Max(0, options.DecimalPlaces))
                }
            };
        }

        /// <summary>
        /// Scans the polyline's extended-data strings in order and returns the remainder after the
        /// first recognised prefix, trimmed. Empty when nothing matches.
        /// </summary>
        private static string GetSourcePolylineIdentity(ScPolyline sourcePolyline)
        {
            foreach (var item in sourcePolyline.XData.Items)
            {
                var value = item.StringValue;
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                string[] prefixes =
                {
                    StringTable.bvF(),
                    StringTable.bvG(),
                    StringTable.bvg(),
                    StringTable.bvH()
                };

                foreach (var prefix in prefixes)
                {
                    if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return value[prefix.Length..].Trim();
                }
            }

            return string.Empty;
        }

        #endregion

        #region Detection Methods

        /// <summary>
        /// Checks if a polyline lies on one of the parcel layers.
        /// </summary>
        public static bool IsParcelLayer(ScPolyline polyline)
        {
            // Matched exactly against the normalized name, so whitespace and the removed
            // substrings do not affect the result.
            string layer = NormalizeLayerName(polyline.LayerName);
            return layer == StringTable.GetString17851() ||
                   layer == StringTable.ChF();
        }

        /// <summary>
        /// Checks if a polyline is tagged by its layer name or extended data.
        /// </summary>
        public static bool IsAreaLabelCandidate(ScPolyline polyline)
        {
            // A substring match on either layer token or on the extended-data text qualifies the
            // polyline, so several naming variants can match.
            string layer = NormalizeLayerName(polyline.LayerName);
            if (layer.Contains(StringTable.GetString17848(), StringComparison.OrdinalIgnoreCase) ||
                layer.Contains(StringTable.dHG(), StringComparison.OrdinalIgnoreCase))
                return true;
            return polyline.XData.Items.Any(item =>
                item.StringValue?.Contains(StringTable.GetString17849(), StringComparison.OrdinalIgnoreCase) == true);
        }

        /// <summary>
        /// Checks if a polyline lies on the area layer.
        /// </summary>
        public static bool IsOnAreaLabelLayer(ScPolyline polyline)
        {
            // Unlike the other checks, the raw layer name is compared, case-insensitively, without
            // normalization.
            return polyline.LayerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase);
        }

        private static double ReadDouble(
            System.Collections.Generic.IReadOnlyDictionary<string, string> areas,
            string key,
            double defaultValue)
        {
            // Invariant culture keeps stored values like "2.5" parsing the same under any UI
            // culture. A missing key or unparseable text returns the default.
            if (!areas.TryGetValue(key, out var rawValue) ||
                !double.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                return defaultValue;
            }

            return parsed;
        }

        private static string NormalizeLayerName(string? layerName)
        {
            // Null becomes empty, then the name is trimmed, three StringTable substrings are
            // stripped and it is upper-cased before comparison.
            return (layerName ?? string.Empty)
                .Trim()
                .Replace(StringTable.bDQ(), string.Empty, StringComparison.Ordinal)
                .Replace(StringTable.BBk(), string.Empty, StringComparison.Ordinal)
                .Replace(StringTable.Bbc(), string.Empty, StringComparison.Ordinal)
                .ToUpperInvariant();
        }

        #endregion

        #region Formatting Methods

        /// <summary>
        /// Formats area value with prefix, units, and decimal places.
        /// </summary>
        /// <param name="area">Area value</param>
        /// <param name="prefix">Prefix text</param>
        /// <param name="units">Units text</param>
        /// <param name="decimalPlaces">Number of decimal places</param>
        /// <returns>Formatted area string</returns>
        public static string FormatArea(double area, string prefix, string units, int decimalPlaces)
        {
            // A null prefix contributes nothing.
            string prefixPart = prefix ?? string.Empty;
            // The value uses the current culture, so the decimal separator follows the user's
            // locale.
            string formatted = area.ToString(CultureInfo.CurrentCulture);

            string result = prefixPart + formatted;

            // Blank units are omitted together with the separator that would precede them.
            if (!string.IsNullOrWhiteSpace(units))
            {
                result += StringTable.bDQ() + units.Trim();
            }

            return result;
        }

        /// <summary>
        /// Reads the drawing scale factor from the area options.
        /// </summary>
        /// <param name="areas">Area options dictionary</param>
        /// <returns>Scale factor</returns>
        public static double ReadDrawingScale(IReadOnlyDictionary<string, string> areas)
        {
            // With both defaults the scale is 1000 times 2 divided by 1000, which is 2.
            const double defaultSourceConversion = 1000.0;
            const double defaultTargetConversion = 2.0;

            double source = ReadDouble(
                areas,
                StringTable.cp(),
                defaultSourceConversion);
            double target = ReadDouble(
                areas,
                StringTable.bOr(),
                defaultTargetConversion);

            // The floor of 0.001 keeps a zero or negative setting from producing a zero or
            // negative scale; a source of 0 gives 0.001.
            return System.Math.Max((source * target) / 1000.0, 0.001);
        }

        /// <summary>
        /// Gets or parses decimal places from area options.
        /// </summary>
        /// <param name="areas">Area options dictionary</param>
        /// <returns>Number of decimal places</returns>
        public static int ReadDecimalPlaces(IReadOnlyDictionary<string, string> areas)
        {
            // Parsed with invariant culture; a value of 12 clamps to 8 and -1 clamps to 0.
            if (areas.TryGetValue(StringTable.BnA(), out var value) &&
                int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int accuracy))
            {
                return System.Math.Clamp(accuracy, 0, 8);
            }

            // A missing or unparseable setting means whole numbers.
            return 0;
        }

        #endregion
    
        /// <summary>
        /// Adds the new labels and removes the old labels they replace, as one undo step.
        /// </summary>
        private static void AddLabelEntity(CadDrawing drawing, IReadOnlyList<ScEntity> addedEntities, IReadOnlyList<ScEntity> removedEntities, string actionName)
        {
            // An empty call leaves the drawing and its undo history unchanged.
            if (addedEntities.Count == 0 && removedEntities.Count == 0)
            {
                return;
            }

            // The undo entry is pushed before any removal or addition, with the action name and
            // the drawing's current entity collection.
            drawing.PushUndo(new w.PrimaryEntityGroup(actionName, drawing.Entities));
            foreach (var entity in removedEntities)
            {
                // Removals happen before additions.
                drawing.RemoveEntity(entity);
            }

            foreach (var entity in addedEntities)
            {
                drawing.AddEntityInternal(entity);
            }

            // One dirty mark after all changes covers the whole batch.
            drawing.MarkDirty();
        }
}
