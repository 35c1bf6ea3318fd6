/*
 * Replaces a closed parcel boundary with a copy whose vertex list starts at the corner nearest a
 * picked point. It reads the parcel number from the boundary's XData, gathers text labels tagged
 * with that number, pushes an undo snapshot, then swaps the boundary and deletes those labels.
 * When labels existed and the boundary is not on the land parcel layer, the copy is reoriented and
 * new numbered labels are placed on a corner label layer, using the label mode found on the old
 * labels. Counts and user messages come back in a TransferCornerOneResult.
 */
using CadImport;
using CadUndoCommands;
using Geometry;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Parcel;

namespace ParcelImport;

public sealed class PolylineCornerTransfer
{
    public TransferCornerOneResult TransferCornerOne(
        CadDrawing drawing,
        CadNodSidecarData nodData,
        ScPolyline sourceBoundary,
        ScPoint changedCorner)
    {
        // An open polyline or one with fewer than three vertices cannot form a parcel, so nothing
        // in the drawing is touched unless this check passes.
        if (!sourceBoundary.IsClosed || sourceBoundary.Vertices.Count < 3)
        {
            return TransferCornerOneResult.CreateFailure(StringTable.MustBeClosedPolygon());
        }

        // VertexLocator returns -1 only when there are no vertices, which the closed-polygon check
        // above already excludes.
        int changedIndex = new VertexLocator().FindNearestVertexIndex(sourceBoundary, changedCorner);
        if (changedIndex < 0)
        {
            return TransferCornerOneResult.CreateFailure(StringTable.CouldNotFindSelectedCorner());
        }

        // Empty when the boundary has no usable parcel number; the label search is then skipped,
        // so no labels are removed or placed.
        string parcelNumber = ReadParcelNumber(sourceBoundary);
        // Defaults to the X angle mode and changes only when a matching label carries a detected
        // mode.
        string sourceLabelMode = StringTable.XAngle();
        var sourceLabels = string.IsNullOrWhiteSpace(parcelNumber)
            ? []
            : FindSourceLabels(drawing, parcelNumber, out sourceLabelMode);
        bool hasSourceLabels = sourceLabels.Count > 0;

        // Pushed before the first removal or addition; the action receives the current entities,
        // layers and current layer name.
        var undoState = new FullCadUndoAction(
            StringTable.TransferCornerZeroToOne(),
            drawing.Entities,
            drawing.Layers.Layers,
            drawing.CurrentLayerName,
            null);
        drawing.PushUndo(undoState);

        // The replacement is a new polyline rather than an edit in place; the source is removed
        // and the copy added after the single undo push.
        ScPolyline transferred = CreateRotatedPolyline(sourceBoundary, changedIndex);
        drawing.RemoveEntity(sourceBoundary);
        drawing.AddEntityInternal(transferred);
        // Every matching label is deleted, even when new labels are later skipped because the
        // boundary sits on the land parcel layer.
        foreach (ScText label in sourceLabels)
        {
            drawing.RemoveEntity(label);
        }

        int relabeled = 0;
        // Renumbering needs old labels and a parcel number, and is skipped on the land parcel
        // layer, which then ends up with no corner labels at all.
        if (hasSourceLabels && !string.IsNullOrWhiteSpace(parcelNumber) &&
            !transferred.LayerName.Equals(StringTable.LandParcel(), StringComparison.OrdinalIgnoreCase))
        {
            // Reorientation happens only on this path, so a boundary without labels keeps exactly
            // the rotated vertex order.
            EnsureClockwise(transferred);
            // True only when the detected mode equals the X angle string; the H angle mode gives
            // false.
            relabeled = AddVertexLabels(drawing, nodData, transferred, parcelNumber, sourceLabelMode == StringTable.XAngle());
        }

        // Reset after the swap, once the source boundary and its old labels are gone from
        // Entities.
        drawing.Selection.ResetSelection(drawing.Entities);
        drawing.MarkDirty();

        var messages = new List<string>();
        if (!string.IsNullOrWhiteSpace(parcelNumber))
        {
            messages.Add(!hasSourceLabels
                ? StringTable.NoSourceLabelsSkipped() + parcelNumber
                : StringTable.CopiedSourceLabels() + sourceLabels.Count + StringTable.ForParcelM2() + parcelNumber);
        }

        // With labels present this reports the placed count even when relabeling was skipped for
        // the land parcel layer, in which case the count is 0.
        if (hasSourceLabels && !string.IsNullOrWhiteSpace(parcelNumber))
        {
            messages.Add(StringTable.PlacedVertexLabels() + relabeled + StringTable.MatchingParcelNumberM1() + parcelNumber);
            messages.Add(StringTable.KeptCopiedCornersInPlace());
        }
        else if (!hasSourceLabels)
        {
            messages.Add(StringTable.NoSourceLabelsNoVertices());
        }
        else
        {
            messages.Add(StringTable.CopiedRequestedCorner());
        }

        // ErasedLabelCount is the number of matching labels removed above.
        return TransferCornerOneResult.CreateSuccess(transferred, changedIndex, sourceLabels.Count, relabeled, messages);
    }

    /// <summary>
    /// Vertices, segment widths and bulges are all shifted by the same offset, so each segment
    /// keeps its own width and bulge; style, XData and line type scale are copied. For example,
    /// A,B,C,D starting at 2 become C,D,A,B, and segment C→D keeps its bulge as the new segment 0.
    /// </summary>
    private static ScPolyline CreateRotatedPolyline(ScPolyline source, int startIndex)
    {
        var vertices = RotateValues(source.Vertices, startIndex);
        var widths = SegmentValues(source.SegmentWidths, source.SegmentCount, startIndex);
        var bulges = SegmentValues(source.Bulges, source.SegmentCount, startIndex);
        var transferred = new ScPolyline(
            vertices,
            source.LayerName,
            source.ColorName,
            source.LineTypeName,
            source.LineWeight,
            source.IsClosed,
            source.ConstantWidth,
            widths,
            bulges);
        transferred.SetLineTypeScale(source.LineTypeScale);
        transferred.SetXData(source.XData);
        return transferred;
    }

    /// <summary>
    /// Element i of the result is values[(startIndex + i) % Count]; for 5 values and start 3 the
    /// order is 3,4,0,1,2.
    /// </summary>
    private static List<T> RotateValues<T>(IReadOnlyList<T> values, int startIndex)
    {
        // Returning early on empty input also avoids a modulo by zero.
        if (values.Count == 0)
        {
            return [];
        }

        var rotated = new List<T>(values.Count);
        for (int i = 0; i < values.Count; i++)
        {
            rotated.Add(values[(startIndex + i) % values.Count]);
        }

        return rotated;
    }

    /// <summary>
    /// Pads or trims per-segment values to exactly segmentCount entries, filling gaps with 0, then
    /// rotates them; widths [2,3] with 4 segments become [2,3,0,0] before rotation. An empty source
    /// stays empty instead of becoming all zeros.
    /// </summary>
    private static List<float> SegmentValues(IReadOnlyList<float> values, int segmentCount, int startIndex)
    {
        if (values.Count == 0 || segmentCount == 0)
        {
            return [];
        }

        var expanded = new List<float>();
        for (int i = 0; i < segmentCount; i++)
        {
            expanded.Add(i < values.Count ? values[i] : 0f);
        }

        return RotateValues(expanded, startIndex);
    }

    /// <summary>
    /// Returns the first non-blank string item (code 1000), trimmed, that neither starts with the
    /// AcPrefix string nor equals the ConnectionLine marker; returns an empty string when none
    /// qualifies.
    /// </summary>
    private static string ReadParcelNumber(ScPolyline boundary)
    {
        foreach (CadXDataItem item in boundary.XData.Items)
        {
            if (item.Code != 1000 || string.IsNullOrWhiteSpace(item.StringValue))
            {
                continue;
            }

            string value = item.StringValue.Trim();
            if (!value.StartsWith(StringTable.AcPrefix(), StringComparison.Ordinal) &&
                !value.Equals(StringTable.ConnectionLine(), StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A text counts as a label of the parcel only when its XData application matches and its first
    /// non-blank string item equals the parcel number, ignoring case. Other string items equal to
    /// either angle mode set the detected mode in upper case. The last matching label that has a
    /// mode decides the result; otherwise the X angle default remains.
    /// </summary>
    private static List<ScText> FindSourceLabels(CadDrawing drawing, string parcelNumber, out string sourceLabelMode)
    {
        var labels = new List<ScText>();
        sourceLabelMode = StringTable.XAngle();

        foreach (ScText text in drawing.Entities.OfType<ScText>())
        {
            if (!text.XData.ApplicationName.Equals(StringTable.ParcelXDataAppName(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            bool hasParcelNumber = false;
            string detectedMode = string.Empty;
            int index = 0;
            foreach (CadXDataItem item in text.XData.Items)
            {
                if (item.Code != 1000 || string.IsNullOrWhiteSpace(item.StringValue))
                {
                    continue;
                }

                string value = item.StringValue.Trim();
                // Only the first counted item is tested against the parcel number; skipped blank
                // or non-string items do not advance the counter.
                if (index == 0 && value.Equals(parcelNumber, StringComparison.OrdinalIgnoreCase))
                {
                    hasParcelNumber = true;
                }
                else if (value.Equals(StringTable.XAngle(), StringComparison.OrdinalIgnoreCase) ||
                         value.Equals(StringTable.HAngle(), StringComparison.OrdinalIgnoreCase))
                {
                    detectedMode = value.ToUpperInvariant();
                }

                index++;
            }

            if (hasParcelNumber)
            {
                labels.Add(text);
                if (!string.IsNullOrWhiteSpace(detectedMode))
                {
                    sourceLabelMode = detectedMode;
                }
            }
        }

        return labels;
    }

    /// <summary>
    /// Places one text per vertex on the corner label prefix plus the boundary's layer, numbered
    /// 1..n in the order returned by CounterClockwiseIndices. Each label's XData holds the parcel
    /// number first and the mode string last, the same shape FindSourceLabels matches on a later
    /// transfer.
    /// </summary>
    private static int AddVertexLabels(
        CadDrawing drawing,
        CadNodSidecarData nodData,
        ScPolyline polyline,
        string parcelNumber,
        bool isXMode)
    {
        string layerName = StringTable.CornerLabelLayerPrefix() +
                           polyline.LayerName;
        EnsureTextLayer(drawing, layerName);

        float textHeight = PlotScaleSettings.FromSidecar(nodData).CornerNumberTextHeight;
        IReadOnlyList<int> vertices = PolylineMath.CounterClockwiseIndices(polyline);
        // Texts already on the target layer count as occupied points for ComputeLabelPosition;
        // each new position is appended, so later labels in this loop also avoid it.
        List<ScPoint> existingPoints = drawing.Entities.OfType<ScText>()
            .Where(text => text.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase))
            .Select(text => text.InsertionPoint)
            .ToList();

        var labels = new List<ScEntity>();
        string mode = isXMode ? StringTable.XAngle() : StringTable.HAngle();
        // Called once before the loop so every label stores the same boundary handle.
        string handle = polyline.EnsureHandle();
        for (int i = 0; i < vertices.Count; i++)
        {
            int vertex = vertices[i];
            ScPoint position = PolylineMath.ComputeLabelPosition(
                polyline,
                vertex,
                textHeight,
                existingPoints,
                !isXMode);
            existingPoints.Add(position);
            // The text is the 1-based position in the ordering, not the vertex index: i = 0 gives
            // "1", formatted with the invariant culture.
            var label = new ScDText(
                position,
                (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                textHeight,
                layerName,
                StringTable.DefaultColor(),
                StringTable.DefaultLineType(),
                -1,
                drawing.TextStyles.CurrentStyle);
            label.SetAttachmentPoint(GalriNor.App.CAD.Enums.TextAttachmentPoint.MiddleCenter);
            label.SetXData(new CadXData
            {
                ApplicationName = StringTable.ParcelXDataAppName(),
                Items =
                [
                    CadXDataItem.FromString(parcelNumber),
                    CadXDataItem.FromString(polyline.LayerName),
                    CadXDataItem.FromLongInteger(i + 1),
                    CadXDataItem.FromHandle(handle),
                    CadXDataItem.FromString(mode)
                ]
            });
            labels.Add(label);
        }

        // Labels join the drawing only after all positions have been computed.
        foreach (ScEntity label in labels)
        {
            drawing.AddEntityInternal(label);
        }

        // This count is what the result reports as RelabeledCount.
        return labels.Count;
    }

    /// <summary>
    /// Picks a colour by exact layer name: green for the parcel reference layer, red for the three
    /// boundary or rim text layers, white otherwise. It then imports a layer with that name.
    /// </summary>
    private static void EnsureTextLayer(CadDrawing drawing, string layerName)
    {
        string colorName = layerName.Equals(StringTable.ParcelReferenceLayer(), StringComparison.OrdinalIgnoreCase)
            ? StringTable.Green()
            : layerName.Equals(StringTable.BoundaryTextRedLayer(), StringComparison.OrdinalIgnoreCase) ||
              layerName.Equals(StringTable.ParcelRimTextRedLayer(), StringComparison.OrdinalIgnoreCase) ||
              layerName.Equals(StringTable.BoundaryTextLayer(), StringComparison.OrdinalIgnoreCase)
                ? StringTable.Red()
                : StringTable.White();
        drawing.Layers.ImportLayer(new CadLayer(
            layerName,
            colorName,
            StringTable.DefaultLineType(),
            -1.0f));
    }

    /// <summary>
    /// A positive shoelace area means counter-clockwise order, so the vertices are reversed while
    /// vertex 0 stays first, keeping the chosen corner at the start; A,B,C,D becomes A,D,C,B. Zero,
    /// near-zero or negative area leaves the polyline unchanged.
    /// </summary>
    private static void EnsureClockwise(ScPolyline polyline)
    {
        if (Area(polyline) <= 1e-09)
        {
            return;
        }

        var vertices = new List<ScPoint> { polyline.Vertices[0] };
        for (int i = polyline.Vertices.Count - 1; i >= 1; i--)
        {
            vertices.Add(polyline.Vertices[i]);
        }

        int segmentCount = polyline.SegmentCount;
        // New segment k runs along old segment n-1-k in the opposite direction. For A,D,C,B the
        // first segment A→D is old D→A, so the list is reversed and the bulges are negated to keep
        // each arc's side.
        List<float> widths = ReversedSegmentValues(polyline.SegmentWidths, segmentCount, false);
        List<float> bulges = ReversedSegmentValues(polyline.Bulges, segmentCount, true);
        polyline.SetVertices(vertices);
        polyline.SetSegmentWidths(widths);
        polyline.SetBulges(bulges);
        // Applies the closed state again after the vertex list has been replaced.
        polyline.ApplyClosedState(true);
    }

    private static List<float> ReversedSegmentValues(IReadOnlyList<float> values, int segmentCount, bool negate)
    {
        if (values.Count == 0 || segmentCount == 0)
        {
            return [];
        }

        var expanded = new List<float>();
        for (int i = 0; i < segmentCount; i++)
        {
            expanded.Add(i < values.Count ? values[i] : 0f);
        }

        var reversed = new List<float>();
        for (int i = segmentCount - 1; i >= 0; i--)
        {
            reversed.Add(negate ? -expanded[i] : expanded[i]);
        }

        return reversed;
    }

    /// <summary>
    /// Signed shoelace area with wraparound to the first vertex, ignoring bulges;
    /// (0,0),(1,0),(1,1),(0,1) sums to 2 and gives +1, while the reverse order gives -1.
    /// </summary>
    private static double Area(ScPolyline polyline)
    {
        double area = 0;
        for (int i = 0; i < polyline.Vertices.Count; i++)
        {
            ScPoint current = polyline.Vertices[i];
            ScPoint next = polyline.Vertices[(i + 1) % polyline.Vertices.Count];
            area += current.PreciseX * next.PreciseY - next.PreciseX * current.PreciseY;
        }

        return area * 0.5;
    }
}
