/*
 * Lets the user pick a parcel boundary and then a placement point, and builds callout labels for
 * that boundary at that point. A two-state machine drives it. In Picking, a click hit-tests the
 * drawing and accepts only a polyline on a parcel layer. In PolylineSelected, the next click hands
 * the boundary, point, options and sidecar data to CalloutLabelBuilder, adds any resulting
 * entities as one undo step and refreshes the parcel's label placement. Each placement click
 * clears the boundary and returns to Picking, so the command keeps labeling boundaries until a
 * blank entry or Cancel ends it.
 */
using System.Linq;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using Subdivision;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class CalloutLabelCommand : ICadCommand, IObjectPickCommand, ISnapPointProvider, IUsesPointInputSnapCommand
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _prompt;
    private readonly CalloutLabelOptions _labelOptions;
    private readonly CadNodSidecarData? _nodData;
    private readonly ParcelLabelCalloutService _placement = new();
    private readonly CalloutLabelBuilder _calloutCreator = new();
    /// <summary>
    /// Boundary chosen while picking. It is set only on the move to PolylineSelected and is cleared
    /// again after each placement click or blank-entry reset.
    /// </summary>
    private ScPolyline? _selectedBoundary;
    /// <summary>
    /// Centroid of the chosen boundary, exposed as SnapReferencePoint so snapping during the
    /// placement click is relative to it.
    /// </summary>
    private ScPoint? _dragAnchor;
    private CalloutState _state;

    public CalloutLabelCommand(CadDrawing document, CommandHistory prompt)
        : this(document, prompt, new CalloutLabelOptions(true, true, false, false, false, false, null, null))
    {
    }

    public CalloutLabelCommand(
        CadDrawing document,
        CommandHistory prompt,
        CalloutLabelOptions options,
        CadNodSidecarData? nodData = null)
    {
        _document = document;
        _prompt = prompt;
        _labelOptions = options;
        _nodData = nodData;
    }

    public string Name => StringTable.CommandCalloutLabelsName();

    public CadToolKind Tool => CadToolKind.Align;

    public bool IsComplete { get; private set; }

    public bool AcceptsRawTextInput => false;

    /// <summary>
    /// Placement clicks are drawing input, so Draw mode and point-input snap are reported only
    /// while a boundary is held.
    /// </summary>
    public CadToolMode InputMode => _state == CalloutState.PolylineSelected
        ? CadToolMode.Draw
        : CadToolMode.Select;

    public bool IsPickingObject => _state == CalloutState.Picking && !IsComplete;

    public bool UsesPointInputSnap => _state == CalloutState.PolylineSelected;

    public bool AllowObjectSnap => true;

    public ScPoint? SnapReferencePoint => _dragAnchor;

    public void Start()
    {
        _prompt.Record(StringTable.Command_Callout_SelectBoundary());

        // When CalloutLabelBuilder.ShouldShowParcelNumber rejects the options, the command ends
        // here before any pick is taken.
        if (!_calloutCreator.ShouldShowParcelNumber(_labelOptions))
        {
            _prompt.Record(StringTable.Command_Callout_NoLayerSelected());
            IsComplete = true;
            return;
        }

        _prompt.Record(StringTable.Command_Callout_ContinuePick());
    }

    /// <summary>
    /// Only a blank entry is handled, and any other text returns false. A blank entry steps back
    /// one level: with a boundary held it drops it and resumes picking, otherwise it ends the
    /// command.
    /// </summary>
    public bool HandleTextInput(string? rawText)
    {
        if (!string.IsNullOrWhiteSpace(rawText))
        {
            return false;
        }

        if (_state == CalloutState.PolylineSelected)
        {
            _prompt.Record(StringTable.Command_Callout_Cancelled());
            _selectedBoundary = null;
            _dragAnchor = null;
            _state = CalloutState.Picking;
            _prompt.Record(StringTable.Command_Callout_ContinuePick());
            return true;
        }

        _prompt.Record(StringTable.Command_Callout_Complete());
        IsComplete = true;
        return true;
    }

    public void HandlePointInput(ScPoint point)
    {
        if (_state == CalloutState.Picking)
        {
            PickBoundary(point);
            return;
        }

        // A PolylineSelected state without a boundary falls back to picking rather than calling
        // the builder with null.
        if (_selectedBoundary is null)
        {
            _state = CalloutState.Picking;
            _prompt.Record(StringTable.Command_Callout_ContinuePick());
            return;
        }

        var entities = _calloutCreator.CreateCalloutLabels(_document, _selectedBoundary, point, _labelOptions, _nodData);
        if (entities.Count == 0)
        {
            _prompt.Record(StringTable.Command_Callout_NoLabelsCreated());
        }
        else
        {
            _document.AddEntitiesWithUndo(entities, StringTable.Undo_AddCalloutLabels());
            // Runs only when labels were added. The predicate accepts every label, and the
            // settings come from BuildPlacementSettings.
            _placement.TryUpdateParcelLabels(_document, _selectedBoundary, _ => true, BuildPlacementSettings());
            _prompt.Record(StringTable.Command_Callout_Added());
        }

        // The reset runs on both outcomes, so the next click always picks a new boundary.
        _selectedBoundary = null;
        _dragAnchor = null;
        _state = CalloutState.Picking;
        _prompt.Record(StringTable.Command_Callout_ContinuePick());
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool darkMode)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
    }

    /// <summary>
    /// Starts from preferences merged from the sidecar data, passing null when there is none. It
    /// then forces the rectangle on and takes fillet and arrow size from the options. Example:
    /// ArrowSize 2.5 gives 2.5, while null, 0 or -1 fall back to the preference value, because the
    /// 'is &gt; 0f' pattern is false for null.
    /// </summary>
    private ParcelLabelCalloutSettings BuildPlacementSettings()
    {
        var settings = ParcelLabelCalloutSettings.FromPreferences(_nodData == null ? null : PreferencesSidecar.LoadMergedPreferences(_nodData, null));
        var arrowSize = _labelOptions.ArrowSize is > 0f
            ? (double)_labelOptions.ArrowSize.Value
            : settings.ArrowSize;
        var result = settings with
        {
            DrawRectangle = true,
            FilletRectangle = _labelOptions.FilletBoundingBox,
            ArrowSize = arrowSize
        };
        return result;
    }

    private void PickBoundary(ScPoint point)
    {
        var entity = _document.HitTestEntity(point);
        if (entity is not ScPolyline boundary)
        {
            // A miss and a hit on a non-polyline entity get different messages; both leave the
            // state at Picking.
            _prompt.Record(entity is null ? StringTable.Command_Callout_NoEntityNearPoint() : StringTable.Command_Callout_RequiresParcelBoundary());
            _prompt.Record(StringTable.Command_Callout_ContinuePick());
            return;
        }

        // A polyline on any layer outside the parcel set is refused, and picking continues.
        if (!IsParcelLayer(boundary.LayerName))
        {
            _prompt.Record(StringTable.Command_Callout_NotParcelLayer());
            _prompt.Record(StringTable.Command_Callout_ContinuePick());
            return;
        }

        _selectedBoundary = boundary;
        _dragAnchor = PolylineMath.Centroid(boundary);
        _state = CalloutState.PolylineSelected;
        _prompt.Record(StringTable.Command_Callout_PickPlacement());
    }

    /// <summary>
    /// Matches the layer name against six localized parcel layer names with OrdinalIgnoreCase, so a
    /// name that differs only in letter case still matches.
    /// </summary>
    private static bool IsParcelLayer(string? layerName)
    {
        string[] parcelLayers = [StringTable.LayerBdy(), StringTable.LayerRow(), StringTable.LayerSub(), StringTable.LayerDef(), StringTable.LayerLtRow(), StringTable.LayerLtSub()];
        return parcelLayers.Contains(layerName, StringComparer.OrdinalIgnoreCase);
    }

    private enum CalloutState
    {
        Picking,
        PolylineSelected
    }
}
