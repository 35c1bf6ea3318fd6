/*
 * Places numbered and coordinate text labels on polyline boundaries in a CAD drawing, and moves
 * existing numeric labels back onto boundary corners. Corner numbering visits each boundary's
 * vertices in the order given by PolylineMath.CounterClockwiseIndices and numbers them from 1. For
 * each label it asks ComputeLabelPosition for a position, passing the points already placed. Most
 * public methods gather new entities in a list and commit them with a single AddEntitiesWithUndo
 * call. BuildCornerNumberLabels instead returns its list uncommitted, and AddCornerNumberLabels
 * commits it. Text height comes from the sidecar arrow scale, an explicit multiplier or the
 * options, and the first two are floored at 0.001.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using Localization;
using ParcelImport;
using Subdivision;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;

namespace Geometry;

/// <summary>
/// Stateless apart from the shared label factory, so one instance can serve repeated calls on
/// different drawings.
/// </summary>
public sealed class LabelGenerator
{
    /// <summary>
    /// Used by the corner builder, vertex coordinate labels and boundary coordinate text; the
    /// static CreateText helper builds its text directly instead.
    /// </summary>
    private readonly LabelFactory _labelFactory = new();

    #region Lot Labels

    /// <summary>
    /// The label scale is the arrow scale factor from the sidecar preferences; label heights derive from it.
    /// </summary>
    public double ResolveNodScale(CadNodSidecarData? nodData) => PreferencesSidecar.GetArrowScaleFactor(nodData, null);

    /// <summary>
    /// Passes a null sidecar, so the height comes from GetArrowScaleFactor(null, null) before the
    /// 0.001 floor.
    /// </summary>
    public int CreatePointLabels(
        CadDrawing document,
        IEnumerable<ScPolyline> boundaries)
        => CreatePointLabelsWithNod(document, boundaries, null);

    /// <summary>
    /// Accepts open polylines with two or more vertices and puts every label on the shared label
    /// layer. Existing text in the drawing is not considered when placing labels.
    /// AddEntitiesWithUndo is still called when no boundary qualifies, with an empty list, and the
    /// method then returns 0.
    /// </summary>
    public int CreatePointLabelsWithNod(
        CadDrawing document,
        IEnumerable<ScPolyline> boundaries,
        CadNodSidecarData? nodData)
    {
        List<ScEntity> created = [];
        float textHeight = ToTextHeight(ResolveNodScale(nodData));

        foreach (ScPolyline boundary in boundaries.Where(static boundary => boundary.Vertices.Count >= 2))
        {
            IReadOnlyList<int> vertices = PolylineMath.CounterClockwiseIndices(boundary);
            // Reset for each boundary, so placement only accounts for labels of the same boundary.
            List<ScPoint> existingPoints = [];

            for (int position = 0; position < vertices.Count; position++)
            {
                int vertexIndex = vertices[position];
                // The last argument is the same flag the corner methods set to
                // !options.PlaceOutside, so false here matches outside placement.
                ScPoint point = PolylineMath.ComputeLabelPosition(boundary, vertexIndex, textHeight, existingPoints, false);
                existingPoints.Add(point);

                // The text is the 1-based position in counterclockwise order, not the stored
                // vertex index. A four-vertex boundary gets "1" to "4" wherever its first stored
                // vertex lies.
                created.Add(CreateText(
                    document,
                    point,
                    (position + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    StringTable.LabelLayerName(),
                    textHeight));
            }
        }

        document.AddEntitiesWithUndo(created, StringTable.LotLabelsUndoName());
        return created.Count;
    }

    /// <summary>
    /// Differs from the point labels in several ways. It only takes closed boundaries with at least
    /// three vertices and uses the layer chosen in the options. It attaches lot XData to each
    /// label. It seeds the placed points with the insertion points of all text already on that
    /// layer (layer name compared case-insensitively), so new labels account for earlier ones
    /// across every boundary.
    /// </summary>
    public int CreateCornerNumberLabels(
        CadDrawing document,
        IEnumerable<ScPolyline> boundaries,
        LabelCornerNosOptions options,
        CadNodSidecarData? nodData = null)
    {
        List<ScEntity> created = [];
        float textHeight = ToTextHeight(ResolveNodScale(nodData));
        string textLayerName = options.TextLayerName;
        LabelFactory.EnsureLayer(document, textLayerName, GetTextLayerColor(textLayerName), true);
        List<ScPoint> existingPoints = document.Entities.OfType<ScText>()
            .Where(text => text.LayerName.Equals(textLayerName, StringComparison.OrdinalIgnoreCase))
            .Select(text => text.InsertionPoint)
            .ToList();

        foreach (ScPolyline boundary in boundaries.Where(static boundary => boundary.IsClosed && boundary.Vertices.Count >= 3))
        {
            LotInfoBuilder.TryReadLotInfo(boundary, out LotInfoEntity lotInfo);
            IReadOnlyList<int> vertices = PolylineMath.CounterClockwiseIndices(boundary);
            string attachmentPoint = options.PlaceOutside ? StringTable.OutsidePlacementName() : StringTable.InsidePlacementName();
            // The boundary needs a handle so each label's XData can refer back to it.
            string boundaryHandle = boundary.EnsureHandle();

            for (int position = 0; position < vertices.Count; position++)
            {
                int vertexIndex = vertices[position];
                ScPoint point = PolylineMath.ComputeLabelPosition(
                    boundary,
                    vertexIndex,
                    textHeight,
                    existingPoints,
                    !options.PlaceOutside);
                existingPoints.Add(point);

                ScDText text = CreateText(
                    document,
                    point,
                    (position + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    textLayerName,
                    textHeight);
                // Corner number is position + 1, matching the visible text, so the XData and the
                // label agree.
                text.SetXData(CreateLotLabelXData(lotInfo.LotNumber, boundary.LayerName, position + 1, boundaryHandle, attachmentPoint));
                created.Add(text);
            }
        }

        document.AddEntitiesWithUndo(created, StringTable.LotLabelsUndoName());
        return created.Count;
    }

    /// <summary>
    /// Commits under the corner-labels undo name, whereas CreateCornerNumberLabels uses the
    /// lot-labels name for the same kind of labels.
    /// </summary>
    public int AddCornerNumberLabels(
        CadDrawing document,
        IEnumerable<ScPolyline> boundaries,
        LabelCornerNosOptions options,
        float heightScaleMultiplier)
    {
        List<ScEntity> created = BuildCornerNumberLabels(document, boundaries, options, heightScaleMultiplier);
        document.AddEntitiesWithUndo(created, StringTable.CornerLabelsUndoName());
        return created.Count;
    }

    /// <summary>
    /// Builds the same labels as CreateCornerNumberLabels, but the multiplier is used directly as
    /// the text height and text comes from the label factory with default colour, middle-centre
    /// attachment, zero rotation and no style name. The entities are not added to the drawing; the
    /// caller must commit them. EnsureLayer still changes the document here.
    /// </summary>
    public List<ScEntity> BuildCornerNumberLabels(
        CadDrawing document,
        IEnumerable<ScPolyline> boundaries,
        LabelCornerNosOptions options,
        float heightScaleMultiplier)
    {
        List<ScEntity> created = [];

        // A zero or negative multiplier gives 0.001, so text never has zero height.
        float textHeight = System.MathF.Max(heightScaleMultiplier, 0.001f);
        string textLayerName = options.TextLayerName;
        LabelFactory.EnsureLayer(document, textLayerName, GetTextLayerColor(textLayerName), true);
        List<ScPoint> existingPoints = document.Entities.OfType<ScText>()
            .Where(text => text.LayerName.Equals(textLayerName, StringComparison.OrdinalIgnoreCase))
            .Select(text => text.InsertionPoint)
            .ToList();

        foreach (ScPolyline boundary in boundaries.Where(static boundary => boundary.IsClosed && boundary.Vertices.Count >= 3))
        {
            LotInfoBuilder.TryReadLotInfo(boundary, out LotInfoEntity lotInfo);
            IReadOnlyList<int> vertices = PolylineMath.CounterClockwiseIndices(boundary);
            string attachmentPoint = options.PlaceOutside ? StringTable.OutsidePlacementName() : StringTable.InsidePlacementName();
            string boundaryHandle = boundary.EnsureHandle();

            for (int position = 0; position < vertices.Count; position++)
            {
                int vertexIndex = vertices[position];
                ScPoint point = PolylineMath.ComputeLabelPosition(
                    boundary,
                    vertexIndex,
                    textHeight,
                    existingPoints,
                    !options.PlaceOutside);
                existingPoints.Add(point);

                ScDText text = _labelFactory.CreateText(
                    document,
                    point,
                    (position + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    new LabelCreationOptions(
                        textLayerName,
                        textHeight,
                        StringTable.DefaultColorName(),
                        TextAttachmentPoint.MiddleCenter,
                        0f,
                        null));
                text.SetXData(CreateLotLabelXData(lotInfo.LotNumber, boundary.LayerName, position + 1, boundaryHandle, attachmentPoint));
                created.Add(text);
            }
        }

        return created;
    }

    /// <summary>
    /// Uses the drawing's current line type and weight and the shared label text style, and anchors
    /// the text at its middle centre so the computed point is the text centre. The entity is only
    /// created here; callers add it to the document.
    /// </summary>
    private static ScDText CreateText(
        CadDrawing document,
        ScPoint position,
        string text,
        string layerName,
        float textHeight)
    {
        LabelFactory.EnsureLayer(document, layerName, GetTextLayerColor(layerName), false);
        ScDText entity = new ScDText(
            position,
            text,
            textHeight,
            layerName,
            StringTable.DefaultColorName(),
            document.CurrentLineTypeName,
            document.CurrentLineWeight,
            GetOrCreateLabelTextStyle(document));
        entity.SetAttachmentPoint(TextAttachmentPoint.MiddleCenter);
        return entity;
    }

    /// <summary>
    /// Creates the label style once, with its font, width factor 1 and height 0. An existing style
    /// with that name is reused as it is, without resetting these values.
    /// </summary>
    private static CadTextStyle GetOrCreateLabelTextStyle(CadDrawing document)
    {
        CadTextStyle? style = document.TextStyles.FindStyle(StringTable.LabelTextStyleName());
        if (style is null)
        {
            style = document.TextStyles.AddStyle(StringTable.LabelTextStyleName());
            style.FontName = StringTable.LabelFontName();
            style.WidthFactor = 1f;
            style.Height = 0f;
        }

        return style;
    }

    /// <summary>
    /// Item order is lot number, boundary layer, corner number, boundary handle and placement name;
    /// anything reading this XData depends on that order.
    /// </summary>
    private static CadXData CreateLotLabelXData(
        string lotNumber,
        string layerName,
        int cornerNumber,
        string boundaryHandle,
        string attachmentPoint)
    {
        return new CadXData
        {
            ApplicationName = StringTable.LotLabelXDataAppName(),
            Items =
            [
                CadXDataItem.FromString(lotNumber),
                CadXDataItem.FromString(layerName),
                CadXDataItem.FromLongInteger(cornerNumber),
                CadXDataItem.FromHandle(boundaryHandle),
                CadXDataItem.FromString(attachmentPoint),
            ],
        };
    }

    /// <summary>
    /// The floor applies before the float cast, e.g. a scale of 0 or -2 becomes 0.001.
    /// </summary>
    private static float ToTextHeight(double value) => (float)Math.Max(value, 0.001);

    /// <summary>
    /// Matches names exactly and case-sensitively, unlike the case-insensitive layer filters above.
    /// Names 1 and 3 share the first colour, names 4 to 6 share the third, and any other name gets
    /// the default colour.
    /// </summary>
    private static string GetTextLayerColor(string layerName)
    {
        if (layerName == StringTable.TextLayerName1())
        {
            return StringTable.TextLayerColor1();
        }

        if (layerName == StringTable.TextLayerName2())
        {
            return StringTable.TextLayerColor2();
        }

        if (layerName == StringTable.TextLayerName3())
        {
            return StringTable.TextLayerColor1();
        }

        if (layerName == StringTable.TextLayerName4()
            || layerName == StringTable.TextLayerName5()
            || layerName == StringTable.TextLayerName6())
        {
            return StringTable.TextLayerColor3();
        }

        return StringTable.DefaultTextLayerColor();
    }

    #endregion

    #region Corner Number Labels

    /// <summary>
    /// Labels every stored vertex of every boundary, with no vertex-count or closed filter, using
    /// the drawing's default text height.
    /// </summary>
    public int LabelVertexCoordinates(CadDrawing document, IEnumerable<ScPolyline> boundaries)
    {
        List<ScEntity> created = [];
        float textHeight = LabelFactory.GetDefaultTextHeight(document);

        foreach (ScPolyline boundary in boundaries)
        {
            foreach (ScPoint vertex in boundary.Vertices)
            {
                // Y comes before X, and both use parameterless ToString, so the digits follow the
                // current culture, unlike the invariant formatting used elsewhere in this class.
                string text = $"{StringTable.CoordinateLabelPrefix()}{vertex.Y.ToString()}{StringTable.CoordinateLabelSeparator()}{vertex.X.ToString()}";
                // The label sits one text height right of and above the vertex, at top-left
                // attachment, with a wrap width of ten heights. A height of 2.5 puts it at (+2.5,
                // +2.5) with width 25.
                created.Add(_labelFactory.CreateMText(document, vertex.Translate(textHeight, textHeight), text, textHeight * 10f, new LabelCreationOptions(
                    StringTable.LabelLayerName(),
                    textHeight,
                    StringTable.DefaultColorName(),
                    TextAttachmentPoint.TopLeft,
                    0f,
                    StringTable.CoordinateTextStyleName())));
            }
        }

        document.AddEntitiesWithUndo(created, StringTable.CoordinateLabelsUndoName());
        return created.Count;
    }

    #endregion

    #region Boundary Inspection Coordinates

    /// <summary>
    /// Labels are numbered in stored vertex order starting at StartingVertexNumber, not in
    /// counterclockwise order. A boundary with no vertices adds nothing.
    /// </summary>
    public int CreateBoundaryLabels(
        CadDrawing document,
        IEnumerable<ScPolyline> boundaries,
        LabelBoundaryCoordinatesOptions options)
    {
        List<ScEntity> created = [];
        foreach (ScPolyline boundary in boundaries.Where(static boundary => boundary.Vertices.Count > 0))
        {
            for (int i = 0; i < boundary.Vertices.Count; i++)
            {
                created.AddRange(CreateBoundaryCoordinateLabelEntities(document, boundary.Vertices[i], i, options));
            }
        }

        document.AddEntitiesWithUndo(created, StringTable.CoordinateLabelsUndoName());
        return created.Count;
    }

    public int CreateVertexBoundaryLabels(
        CadDrawing document,
        ScPolyline boundary,
        int vertexIndex,
        LabelBoundaryCoordinatesOptions options)
    {
        // An out-of-range index returns 0 without touching the document or recording an undo step.
        if (vertexIndex < 0 || vertexIndex >= boundary.Vertices.Count)
        {
            return 0;
        }

        List<ScEntity> created = CreateBoundaryCoordinateLabelEntities(
            document,
            boundary.Vertices[vertexIndex],
            vertexIndex,
            options).ToList();
        document.AddEntitiesWithUndo(created, StringTable.CoordinateLabelsUndoName());
        return created.Count;
    }

    /// <summary>
    /// Stacks the lines below the vertex, each offset by offsetMultiplier × TextHeight. With height
    /// 2 and multiplier 1.5 the step is 3: in VertexAndCoordinates mode the vertex number goes at
    /// y−3 and the coordinates at y−6 and y−9. In CoordinatesOnly mode they go at y−3 and y−6. The
    /// multiplier is floored at 0.01; TextHeight is not floored.
    /// </summary>
    private IEnumerable<ScEntity> CreateBoundaryCoordinateLabelEntities(
        CadDrawing document,
        ScPoint vertex,
        int vertexIndex,
        LabelBoundaryCoordinatesOptions options)
    {
        List<ScEntity> created = [];
        float offsetMultiplier = MathF.Max(options.OffsetMultiplier, 0.01f);

        float textHeight = options.TextHeight;
        float verticalOffset = offsetMultiplier * textHeight;
        // Starts at 1 so the first line is one step below the vertex rather than on it.
        int verticalIndex = 1;
        if (options.ContentMode is LabelBoundaryCoordinateContentMode.VertexAndCoordinates
            or LabelBoundaryCoordinateContentMode.VertexOnly)
        {
            // With prefix "P", start 100 and index 2 the text is "P102".
            string vertexText = $"{options.VertexNumberPrefix}{options.StartingVertexNumber + vertexIndex}{options.VertexNumberSuffix}";
            created.Add(CreateBoundaryCoordinateText(
                document,
                vertex.Translate(0f, -verticalOffset * verticalIndex++),
                vertexText,
                options,
                StringTable.VertexTextStyleName()));
        }

        if (options.ContentMode is LabelBoundaryCoordinateContentMode.VertexAndCoordinates
            or LabelBoundaryCoordinateContentMode.CoordinatesOnly)
        {
            foreach (string coordinate in GetOrderedCoordinateStrings(vertex, options))
            {
                created.Add(CreateBoundaryCoordinateText(
                    document,
                    vertex.Translate(0f, -verticalOffset * verticalIndex++),
                    coordinate,
                    options,
                    StringTable.CoordinateTextStyleName()));
            }
        }

        return created;
    }

    /// <summary>
    /// The factory gets the default style for this kind of line. If the style named in the options
    /// exists, it replaces that style, and the height is set again afterwards so the entity keeps
    /// options.TextHeight.
    /// </summary>
    private ScDText CreateBoundaryCoordinateText(
        CadDrawing document,
        ScPoint position,
        string text,
        LabelBoundaryCoordinatesOptions options,
        string defaultTextStyleName)
    {
        ScDText entity = _labelFactory.CreateText(document, position, text, new LabelCreationOptions(
            options.LayerName,
            options.TextHeight,
            StringTable.DefaultColorName(),
            options.AttachmentPoint,
            options.RotationDegrees,
            defaultTextStyleName));

        CadTextStyle? style = document.TextStyles.FindStyle(options.TextStyleName);
        if (style is not null)
        {
            entity.ApplyTextStyle(style);
            entity.SetHeight(options.TextHeight);
        }

        return entity;
    }

    /// <summary>
    /// Easting is X and northing is Y, formatted with the invariant culture and both given the same
    /// suffix. Any order value other than NorthingThenEasting puts easting first.
    /// </summary>
    private static IEnumerable<string> GetOrderedCoordinateStrings(
        ScPoint vertex,
        LabelBoundaryCoordinatesOptions options)
    {
        string eastingText = options.EastingPrefix + vertex.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + options.CoordinateSuffix;
        string northingText = options.NorthingPrefix + vertex.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + options.CoordinateSuffix;

        return options.CoordinateOrder == LabelBoundaryCoordinateOrder.NorthingThenEasting
            ? [northingText, eastingText]
            : [eastingText, northingText];
    }

    #endregion

    #region Existing Text Shifts

    /// <summary>
    /// Moves existing label-layer text back to a corner of the closed boundary whose label anchor
    /// is nearest to it. The text's integer value picks the counterclockwise vertex. Text that does
    /// not parse as an integer is left where it is. Returns the number of labels moved, or 0 when
    /// the drawing has no labels or no closed boundaries.
    /// </summary>
    public int AssignNearestLabels(CadDrawing document)
    {
        List<ScText> textLabels = document.Entities.OfType<ScText>()
            .Where(static text => text.LayerName.Equals(StringTable.LabelLayerName(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        List<ScPolyline> boundaries = document.Entities.OfType<ScPolyline>()
            .Where(static polyline => polyline.IsClosed)
            .ToList();

        if (textLabels.Count == 0 || boundaries.Count == 0)
        {
            return 0;
        }

        // Labels are moved in place rather than added, so an undo checkpoint is recorded first and
        // the document is marked dirty afterwards. Both happen even if no label parses.
        document.RecordUndoCheckpoint();
        int shifted = 0;
        foreach (ScText label in textLabels)
        {
            if (!int.TryParse(label.TextString.Trim(), out int number))
            {
                continue;
            }

            ScPolyline? nearest = boundaries.MinBy(boundary => ScPoint.Distance(PolylineMath.FindLabelAnchor(boundary), label.InsertionPoint));
            if (nearest is null)
            {
                continue;
            }

            IReadOnlyList<int> vertices = PolylineMath.CounterClockwiseIndices(nearest);
            // Out-of-range numbers snap to the nearest valid vertex. For example, "7" on a
            // four-vertex boundary gives clamp(6, 0, 3) = 3, the fourth vertex, and "0" or a
            // negative number goes to the first vertex.
            int vertexIndex = Math.Clamp(number - 1, 0, vertices.Count - 1);
            // An empty list is passed, so other labels are not taken into account, and the label's
            // own height is used for the offset.
            ScPoint point = PolylineMath.ComputeLabelPosition(nearest, vertices[vertexIndex], label.Height, [], false);
            label.SetInsertionPoint(point);
            shifted++;
        }
        document.MarkDirty();

        return shifted;
    }

    #endregion
}
