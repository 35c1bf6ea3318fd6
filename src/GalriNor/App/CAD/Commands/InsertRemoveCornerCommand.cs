/*
 * Edits one vertex of a closed polyline in three stages. First the user picks add or remove,
 * either typed or given to the constructor. Then the user picks a closed polyline with at least
 * three vertices, or the command takes a single polyline that is already selected. Finally a point
 * is picked, and the corner engine inserts or removes a vertex there. Each edit sits inside one
 * undo snapshot that is pushed before the change and undone if the engine fails. A successful edit
 * syncs sidecar lot info, rewrites linked area and lot-number texts, rebuilds the corner number
 * labels for the polyline's layer and stores a metadata value set.
 */
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using ParcelImport;
using SkiaSharp;
using Subdivision;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Parcel;
using Undo;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Native NOD-style closed-polyline vertex editor.
/// </summary>
public sealed class InsertRemoveCornerCommand : ICadCommand, IObjectPickCommand, IUsesPointInputSnapCommand
{
    private readonly CadDrawing _drawing;
    private readonly CommandHistory _textSink;
    /// <summary>
    /// Optional sidecar store: when null, the area decimal places and label height fall back to
    /// defaults and no metadata is written.
    /// </summary>
    private readonly CadNodSidecarData? _nodData;
    /// <summary>
    /// Already passed through NormalizeAction, so it is null, Remove or Add; when set, Start skips
    /// the action prompt.
    /// </summary>
    private readonly string? _initialAction;
    private readonly CornerEditor _editEngine = new();
    private readonly LabelFactory _cornerLabelCreator = new();
    /// <summary>
    /// Starts at Idle, the enum's first value; moves to PickingPolyline or straight to
    /// PlacingCorner once an action is known.
    /// </summary>
    private CornerPickStage _state;
    /// <summary>
    /// Defaults to Remove, which matches the "&lt;Remove&gt;" default offered in the prompt.
    /// </summary>
    private string _requestedAction = InsertRemoveCornerEditEngine.Remove;
    /// <summary>
    /// Set only after the candidate passed the closed, three-or-more-vertex check; read by the
    /// point handler and the metadata writer.
    /// </summary>
    private ScPolyline? _selectedPolyline;
    private bool _isComplete;

    public InsertRemoveCornerCommand(CadDrawing drawing, CommandHistory textSink, CadNodSidecarData? nodData = null, string? initialAction = null)
    {
        _drawing = drawing;
        _textSink = textSink;
        _nodData = nodData;
        _initialAction = NormalizeAction(initialAction);
    }

    public string Name => "Insert/Remove Corner";

    public CadToolKind Tool => CadToolKind.Text;

    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }

    /// <summary>
    /// True only while waiting for a polyline pick; once a polyline is chosen or the command ends,
    /// the host stops treating clicks as object picks.
    /// </summary>
    public bool IsPickingObject => _state == CornerPickStage.PickingPolyline && !IsComplete;

    /// <summary>
    /// Idle maps to Rotate and every other stage to Select.
    /// </summary>
    public CadToolMode InputMode => _state == CornerPickStage.Idle ? CadToolMode.Rotate : CadToolMode.Select;

    public void Start()
    {
        _textSink.Record("Corner edit: select a closed PARCEL/Payat polyline first; existing selected polylines are also accepted.");
        // A preset action skips the prompt and goes straight to choosing the polyline.
        if (_initialAction is not null)
        {
            _requestedAction = _initialAction;
            BeginObjectSelection();
            return;
        }

        _textSink.Record("Selected corner: [Add/Remove/Duplicate] <Remove>:");
    }

    /// <summary>
    /// Returns true when the input was consumed here; non-blank text after the Idle stage returns
    /// false, so the caller can handle it.
    /// </summary>
    public bool HandleTextInput(string input)
    {
        var text = input.Trim();
        if (_state == CornerPickStage.Idle)
        {
            // Blank input picks the default Remove. It must be tested before the prefix checks,
            // because an empty string is a prefix of both action words and would match Remove
            // anyway.
            if (string.IsNullOrWhiteSpace(text))
            {
                _requestedAction = InsertRemoveCornerEditEngine.Remove;
            }
            else if (InsertRemoveCornerEditEngine.Remove.StartsWith(text, StringComparison.OrdinalIgnoreCase))
            {
                _requestedAction = InsertRemoveCornerEditEngine.Remove;
            }
            else if (InsertRemoveCornerEditEngine.Add.StartsWith(text, StringComparison.OrdinalIgnoreCase))
            {
                _requestedAction = InsertRemoveCornerEditEngine.Add;
            }
            else
            {
                _textSink.Record("Selected corner action must be ADD, REMOVE, or DUPLICATE.");
                return true;
            }

            BeginObjectSelection();
            return true;
        }

        // Once past Idle, blank input cancels the whole command instead of acting as a default.
        if (string.IsNullOrWhiteSpace(text))
        {
            _textSink.Record("Corner edit cancelled.");
            IsComplete = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Clicks are routed by stage: in Idle nothing happens, the first useful click picks the
    /// polyline, and the next one performs the edit.
    /// </summary>
    public void HandlePointInput(ScPoint worldPoint)
    {
        if (_state == CornerPickStage.PickingPolyline)
        {
            CaptureObject(worldPoint);
            return;
        }

        if (_state == CornerPickStage.PlacingCorner)
        {
            ApplyStretchPoint(worldPoint);
        }
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
        // Point insert/remove does not need drag preview.
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool usePreciseGrips)
    {
        // No vertex/corner grips are drawn.
    }

    public void Cancel() => IsComplete = true;

    private void BeginObjectSelection()
    {
        if (TryUseSelectedPolyline())
        {
            return;
        }

        _state = CornerPickStage.PickingPolyline;
        _textSink.Record("Select closed polyline:");
    }

    /// <summary>
    /// Accepts the current selection only when it holds exactly one entity that is a closed
    /// polyline with three or more vertices. Any other single entity prints a message and falls
    /// back to interactive picking. An empty or multiple selection falls back silently.
    /// </summary>
    private bool TryUseSelectedPolyline()
    {
        var selection = _drawing.Selection.SelectedEntities;
        if (selection.Count != 1)
        {
            return false;
        }

        if (selection[0] is ScPolyline polyline && polyline.IsClosed && polyline.Vertices is { Count: >= 3 })
        {
            _selectedPolyline = polyline;
            _state = CornerPickStage.PlacingCorner;
            _textSink.Record($"Select vertex to {_requestedAction.ToLowerInvariant()} on the selected closed polyline:");
            return true;
        }

        _textSink.Record("Selected polyline is no longer available.");
        return false;
    }

    private void CaptureObject(ScPoint point)
    {
        // The hit test uses the drawing's pick tolerance in screen pixels. Anything other than a
        // closed polyline keeps the stage at PickingPolyline, so the user can try again.
        if (_drawing.HitTestEntityWithTolerance(point, _drawing.PickToleranceScreenPixels) is not ScPolyline polyline || !polyline.IsClosed)
        {
            _textSink.Record("That object is not a closed polyline. Select a closed parcel polyline to add/remove a point.");
            _textSink.Record("Select closed polyline:");
            return;
        }

        if (polyline.Vertices.Count < 3)
        {
            _textSink.Record("That object is not a closed polyline. Select a closed parcel polyline to add/remove a point.");
            _textSink.Record("Select closed polyline:");
            return;
        }

        _selectedPolyline = polyline;
        _state = CornerPickStage.PlacingCorner;
        _textSink.Record($"Select vertex to {_requestedAction.ToLowerInvariant()} on the selected closed polyline:");
    }

    /// <summary>
    /// Runs once per command: both success and engine failure end the command.
    /// </summary>
    private void ApplyStretchPoint(ScPoint point)
    {
        if (_selectedPolyline is null)
        {
            _textSink.Record("Selected polyline is no longer available.");
            IsComplete = true;
            return;
        }

        // The layer name is captured before the engine runs and is used afterwards to find and
        // rebuild that layer's corner labels and to choose the reminder message.
        var oldLayerName = _selectedPolyline.LayerName;
        // The snapshot must be pushed before the engine changes the polyline. On failure, the Undo
        // call below restores it and also consumes this entry, so a failed edit leaves nothing
        // extra on the undo stack.
        _drawing.PushUndo(new EntitySnapshotAction("Corner edit", _drawing, _nodData));

        // Any action other than Remove, which can only be Add here, is an insertion.
        var mutation = _requestedAction.Equals(InsertRemoveCornerEditEngine.Remove, StringComparison.OrdinalIgnoreCase)
            ? _editEngine.RemoveCorner(_selectedPolyline, point)
            : _editEngine.InsertCorner(_selectedPolyline, point);
        if (!mutation.Succeeded)
        {
            _drawing.Undo();
            _textSink.Record(mutation.Message);
            IsComplete = true;
            return;
        }

        // Follow-up updates run in this order so that the lot-number texts read the lot info after
        // the sidecar sync has run. The counts gathered here feed both the metadata and the
        // messages below.
        var metadataUpdated = LotInfoBuilder.SyncSidecarLotInfo(_nodData, _selectedPolyline);
        var areaLabelsUpdated = UpdateAreaLabels(_selectedPolyline);
        var lotNumberLabelsUpdated = UpdateLotNumberLabels(_selectedPolyline);
        var cornerLabelsMoved = MoveExistingCornerLabels(oldLayerName);
        WriteNodMetadata(mutation, areaLabelsUpdated, lotNumberLabelsUpdated, cornerLabelsMoved, metadataUpdated);
        // After the edit, every entity in the drawing is deselected.
        _drawing.Selection.ResetSelection(_drawing.Entities);
        _drawing.MarkDirty();
        _textSink.Record(mutation.Message);
        if (areaLabelsUpdated > 0)
        {
            _textSink.Record($"Updated LINEDIST/AREA label(s) for {areaLabelsUpdated} matching lot boundary segment(s).");
        }
        if (lotNumberLabelsUpdated > 0)
        {
            _textSink.Record($"Updated Survey Border line label(s) for {lotNumberLabelsUpdated} matching boundary segment(s).");
        }
        if (cornerLabelsMoved > 0)
        {
            _textSink.Record($"Moved corner label(s) off {oldLayerName}.");
            if (oldLayerName.Equals(ParcelCadLayers.LotBoundary, StringComparison.OrdinalIgnoreCase))
            {
                _textSink.Record(ParcelCadResources.ProcessAreaReminder);
            }
        }
        IsComplete = true;
    }

    /// <summary>
    /// Area texts are matched by a handle stored in their XData, not by position. Each match gets
    /// the polyline's new absolute area, formatted with the prefix, suffix and decimal places
    /// stored at XData items 4, 5 and 6.
    /// </summary>
    private int UpdateAreaLabels(ScPolyline selectedPolyline)
    {
        var polylineHandle = selectedPolyline.EnsureHandle();
        var areaSquareMeters = Math.Abs(PolylineMath.AbsoluteArea(selectedPolyline));
        var updated = 0;
        // The query is materialised first, so the loop walks a fixed list while it changes the
        // texts' content.
        foreach (var text in _drawing.Entities.OfType<ScText>().Where(IsCornerLayerText).ToList())
        {
            if (TryReadLinkedHandle(text, out var linkedHandle) && linkedHandle.Equals(polylineHandle, StringComparison.OrdinalIgnoreCase))
            {
                var prefix = GetStringXData(text, 4);
                var suffix = GetStringXData(text, 5);
                // The decimal places come from item 6, with negatives raised to 0. If item 6 is
                // missing or not an integer, the sidecar setting is used.
                var decimalPlaces = GetIntegerXData(text, 6, ResolveAreaDecimalPlaces());
                text.SetText(AreaLabelService.FormatArea(areaSquareMeters, prefix, suffix, decimalPlaces));
                updated++;
            }
        }

        return updated;
    }

    /// <summary>
    /// Texts on the survey border layer that are linked by handle are moved to the polyline's label
    /// anchor. Their text is replaced only when the polyline carries a non-blank lot number;
    /// otherwise the existing text is kept but still moved.
    /// </summary>
    private int UpdateLotNumberLabels(ScPolyline selectedPolyline)
    {
        var polylineHandle = selectedPolyline.EnsureHandle();
        var updated = 0;
        foreach (var text in _drawing.Entities.OfType<ScText>().Where(IsLotLayerText).ToList())
        {
            if (TryReadLinkedHandle(text, out var linkedHandle) && linkedHandle.Equals(polylineHandle, StringComparison.OrdinalIgnoreCase))
            {
                if (LotInfoBuilder.TryReadLotInfo(selectedPolyline, out var lotInfo) && !string.IsNullOrWhiteSpace(lotInfo.LotNumber))
                {
                    text.SetText(lotInfo.LotNumber);
                }

                text.SetInsertionPoint(PolylineMath.FindLabelAnchor(selectedPolyline));
                updated++;
            }
        }

        return updated;
    }

    /// <summary>
    /// Rebuilds corner number labels for every closed polyline on the edited polyline's layer, not
    /// only the edited one. Existing labels on the prefixed corner layer are deleted first. Labels
    /// are regenerated only if some existed, so a layer that never had corner labels is left
    /// without them.
    /// </summary>
    private int MoveExistingCornerLabels(string polylineLayerName)
    {
        // Only the layers listed in TryGetCornerLabelLayer get labels; any other layer returns 0
        // before anything is removed.
        if (!TryGetCornerLabelLayer(polylineLayerName, out var isPrimaryLayer))
        {
            return 0;
        }

        var cornerLayerName = ParcelCadLayers.CornerLabelPrefix + polylineLayerName;
        var existingLabels = _drawing.Entities
            .Where(entity => entity.LayerName.Equals(cornerLayerName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (existingLabels.Count == 0)
        {
            return 0;
        }

        foreach (var entity in existingLabels)
        {
            _drawing.RemoveEntity(entity);
        }

        var polylines = _drawing.Entities
            .OfType<ScPolyline>()
            .Where(polyline => polyline.IsClosed && polyline.Vertices.Count >= 3 && polyline.LayerName.Equals(polylineLayerName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (polylines.Count == 0)
        {
            return 0;
        }

        var textHeight = ResolveCornerLabelTextHeight();
        LabelFactory.EnsureLayer(_drawing, cornerLayerName, ResolveCornerLabelColor(cornerLayerName), false);
        // Shared across all polylines, so each new position is computed knowing every label placed
        // so far in this rebuild.
        var placedLabels = new List<ScPoint>();
        var created = 0;

        foreach (var polyline in polylines)
        {
            // The return value is ignored; lotInfo is used as it comes back, even when the read
            // fails.
            LotInfoBuilder.TryReadLotInfo(polyline, out var lotInfo);
            var vertexOrder = PolylineMath.CounterClockwiseIndices(polyline);
            var labelKind = isPrimaryLayer ? ParcelCadResources.CornerLabelKindPrimary : ParcelCadResources.CornerLabelKindSecondary;
            var polylineHandle = polyline.EnsureHandle();
            // Numbers run 1..n in counter-clockwise vertex order. For example, a four-vertex lot
            // gets labels "1" to "4", starting wherever CounterClockwiseIndices begins.
            for (var order = 0; order < vertexOrder.Count; order++)
            {
                var labelPoint = PolylineMath.ComputeLabelPosition(polyline, vertexOrder[order], textHeight, placedLabels, !isPrimaryLayer);
                placedLabels.Add(labelPoint);

                var cornerText = _cornerLabelCreator.CreateText(
                    _drawing,
                    labelPoint,
                    (order + 1).ToString(CultureInfo.InvariantCulture),
                    new LabelCreationOptions(
                        cornerLayerName,
                        textHeight,
                        ParcelCadResources.CornerLabelStyle,
                        TextAttachmentPoint.MiddleCenter,
                        0f,
                        null));

                // XData layout: 0 lot number, 1 source layer, 2 one-based corner number, 3 owning
                // polyline handle, 4 label kind (primary or secondary).
                cornerText.SetXData(new CadXData
                {
                    ApplicationName = ScPolylinePropertyService.ApplicationName,
                    Items =
                    [
                        CadXDataItem.FromString(lotInfo.LotNumber),
                        CadXDataItem.FromString(polyline.LayerName),
                        CadXDataItem.FromLongInteger(order + 1),
                        CadXDataItem.FromHandle(polylineHandle),
                        CadXDataItem.FromString(labelKind)
                    ]
                });

                _drawing.AddEntityInternal(cornerText);
                created++;
            }
        }

        return created;
    }

    /// <summary>
    /// Writes a single value set under the command's name. It is skipped when there is no sidecar
    /// store or no polyline.
    /// </summary>
    private void WriteNodMetadata(
        InsertRemoveCornerEditResult mutation,
        int updatedLotLabels,
        int updatedSurveyBorderLabels,
        int movedCornerLabels,
        bool metadataUpdated)
    {
        if (_nodData is null || _selectedPolyline is null)
        {
            return;
        }

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [CadMetadataKeys.FeatureType] = Name,
            [CadMetadataKeys.OperationType] = ParcelCadResources.OperationTypeInsertRemoveCorner,
            [CadMetadataKeys.SourceMode] = ParcelCadResources.SourceModeNative,
            [CadMetadataKeys.DiagnosticCategory] = ParcelCadResources.DiagnosticCategoryPolylineEdit,
            [CadMetadataKeys.EditAction] = _requestedAction,
            [CadMetadataKeys.EntityId] = _selectedPolyline.Id.ToString("D"),
            [CadMetadataKeys.EntityHandle] = _selectedPolyline.EnsureHandle(),
            [CadMetadataKeys.LayerName] = _selectedPolyline.LayerName,
            [CadMetadataKeys.VertexIndex] = (mutation.VertexIndex + 1).ToString(CultureInfo.InvariantCulture),
            [CadMetadataKeys.VertexCount] = _selectedPolyline.Vertices.Count.ToString(CultureInfo.InvariantCulture),
            [CadMetadataKeys.AreaSquareMeters] = Math.Abs(PolylineMath.AbsoluteArea(_selectedPolyline)).ToString("F4", CultureInfo.InvariantCulture),
            [CadMetadataKeys.UpdatedLotLabels] = updatedLotLabels.ToString(CultureInfo.InvariantCulture),
            [CadMetadataKeys.UpdatedSurveyBorderLabels] = updatedSurveyBorderLabels.ToString(CultureInfo.InvariantCulture),
            [CadMetadataKeys.MovedCornerLabels] = movedCornerLabels.ToString(CultureInfo.InvariantCulture),
            [CadMetadataKeys.AreaRecalculationStatus] = metadataUpdated ? ParcelCadResources.AreaRecalculationAutomaticLocalCache : ParcelCadResources.AreaRecalculationSidecarMissing,
            [CadMetadataKeys.CreatedByApp] = ParcelCadResources.MetadataNativeStandaloneCad,
            [CadMetadataKeys.CreatedAtUtc] = DateTimeOffset.UtcNow.ToString("O")
        };

        // The coordinates are written only when the engine reports an edited point.
        if (mutation.EditedPoint is { } editedPoint)
        {
            fields[CadMetadataKeys.VertexX] = editedPoint.PreciseX.ToString("F4", CultureInfo.InvariantCulture);
            fields[CadMetadataKeys.VertexY] = editedPoint.PreciseY.ToString("F4", CultureInfo.InvariantCulture);
        }

        SidecarStore.StoreValueSet(_nodData, Name, fields, true);
    }

    /// <summary>
    /// Reads the lot label magnification setting as the number of area decimals, clamped to 0..8.
    /// For example, "12" gives 8 and "-3" gives 0; a missing or non-integer value gives 0.
    /// </summary>
    private int ResolveAreaDecimalPlaces()
    {
        if (_nodData is null)
        {
            return 0;
        }

        var data = SidecarStore.CollectStringValues(_nodData, CadMetadataKeys.MetadataApplicationName);
        return data.TryGetValue(CadMetadataKeys.LotLabelMagnification, out var rawScale) && int.TryParse(rawScale, NumberStyles.Integer, CultureInfo.InvariantCulture, out var scale)
            ? Math.Clamp(scale, 0, 8)
            : 0;
    }

    /// <summary>
    /// Text height is the horizontal scale times the vertical exaggeration divided by 1000, with
    /// floor 0.001. The defaults give 1000 × 2 / 1000 = 2; a scale of 500 with exaggeration 1 gives
    /// 0.5; a zero or negative product gives 0.001. Unparsable values keep their defaults
    /// individually.
    /// </summary>
    private float ResolveCornerLabelTextHeight()
    {
        var horizontalScale = 1000d;
        var verticalExaggeration = 2d;
        if (_nodData is not null)
        {
            var data = SidecarStore.CollectStringValues(_nodData, CadMetadataKeys.MetadataApplicationName);
            if (data.TryGetValue(CadMetadataKeys.HorizontalScale, out var rawHorizontalScale) &&
                double.TryParse(rawHorizontalScale, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedHorizontalScale))
            {
                horizontalScale = parsedHorizontalScale;
            }

            if (data.TryGetValue(CadMetadataKeys.VerticalExaggeration, out var rawVerticalExaggeration) &&
                double.TryParse(rawVerticalExaggeration, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedVerticalExaggeration))
            {
                verticalExaggeration = parsedVerticalExaggeration;
            }
        }

        return (float)Math.Max(horizontalScale * verticalExaggeration / 1000.0, 0.001);
    }

    /// <summary>
    /// Lists the layers that get corner labels. The out value is true for primary labels; the lot
    /// boundary layer is the only entry mapped to false, which makes its labels secondary and
    /// switches ComputeLabelPosition's last flag on. Lookups ignore case.
    /// </summary>
    private static bool TryGetCornerLabelLayer(string layerName, out bool isPrimaryLayer)
    {
        var values = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            [InsertRemoveCornerYAxisVerticalMode.ViewportRelativeLabel] = true,
            [ParcelCadLayers.LotBoundary] = false,
            ["T"] = true,
            [InsertRemoveCornerYAxisVerticalMode.VerticalLabel] = true,
            [InsertRemoveCornerYAxisVerticalMode.BottomLabel] = true,
            [InsertRemoveCornerYAxisVerticalMode.MiddleLabel] = true
        };
        return values.TryGetValue(layerName, out isPrimaryLayer);
    }

    private static string ResolveCornerLabelColor(string cornerLayerName)
    {
        // The colour is chosen from the full corner layer name; any name not listed gets the
        // default colour.
        return cornerLayerName switch
        {
            ParcelCadLayers.CornerParcel or ParcelCadLayers.CornerLotBoundary => ParcelCadResources.CornerLabelColorPrimary,
            ParcelCadLayers.CornerLot => ParcelCadResources.CornerLabelColorSecondary,
            ParcelCadLayers.CornerSurveyBorder or ParcelCadLayers.CornerSideLines or ParcelCadLayers.CornerMeasurements => ParcelCadResources.CornerLabelColorSurvey,
            _ => ParcelCadResources.CornerLabelColorDefault
        };
    }

    /// <summary>
    /// Selects texts by their layer name, compared without case against the AreaSquareMeters
    /// metadata key.
    /// </summary>
    private static bool IsCornerLayerText(ScText text)
    {
        return text.LayerName.Equals(CadMetadataKeys.AreaSquareMeters, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLotLayerText(ScText text)
    {
        return text.LayerName.Equals(ParcelCadLayers.SurveyBorder, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Code 1005 is the DXF extended-data group code for an entity handle; the first such item is
    /// taken as the link to the owning polyline.
    /// </summary>
    private static bool IsLotNumberItem(CadXDataItem item)
    {
        return item.Code == 1005;
    }

    /// <summary>
    /// Yields false with an empty handle when no handle item exists or its value is blank;
    /// otherwise returns the trimmed handle.
    /// </summary>
    private static bool TryReadLinkedHandle(ScEntity entity, out string handle)
    {
        handle = string.Empty;
        var item = entity.XData.Items.FirstOrDefault(IsLotNumberItem);
        if (string.IsNullOrWhiteSpace(item?.StringValue))
        {
            return false;
        }

        handle = item.StringValue.Trim();
        return true;
    }

    /// <summary>
    /// Returns an empty string for a missing index or a null value, so the area formatter always
    /// gets a non-null prefix and suffix.
    /// </summary>
    private static string GetStringXData(ScEntity entity, int index)
    {
        if (entity.XData.Items.Count <= index)
        {
            return string.Empty;
        }

        return entity.XData.Items[index].StringValue ?? string.Empty;
    }

    private static int GetIntegerXData(ScEntity entity, int index, int defaultValue)
    {
        if (entity.XData.Items.Count > index && entity.XData.Items[index].IntegerValue is { } value)
        {
            return Math.Max(0, value);
        }

        return defaultValue;
    }

    /// <summary>
    /// Prefix match with case ignored, Remove checked first. For example, "re" gives Remove and
    /// "ADD" gives Add, while null, blank or unmatched text gives null.
    /// </summary>
    public static string? NormalizeAction(string? action)
    {
        if (string.IsNullOrWhiteSpace(action))
        {
            return null;
        }

        var normalized = action.Trim();
        if (InsertRemoveCornerEditEngine.Remove.StartsWith(normalized, StringComparison.OrdinalIgnoreCase))
        {
            return InsertRemoveCornerEditEngine.Remove;
        }

        return InsertRemoveCornerEditEngine.Add.StartsWith(normalized, StringComparison.OrdinalIgnoreCase)
            ? InsertRemoveCornerEditEngine.Add
            : null;
    }

    /// <summary>
    /// The stages advance in declaration order. No code path moves the state backward; the command
    /// ends instead.
    /// </summary>
    private enum CornerPickStage
    {
        Idle,
        PickingPolyline,
        PlacingCorner
    }
}
