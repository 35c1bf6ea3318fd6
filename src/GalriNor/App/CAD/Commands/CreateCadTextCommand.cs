/*
 * Places a parcel number text in two steps. First the user picks an existing ScDText whose
 * rotation is borrowed, then clicks where the new text goes. The text is upper-cased, centered on
 * the clicked point and put on a fixed layer with the borrowed rotation. Its content, height and
 * scale come from sidecar data looked up through CustomDataService. Pressing Enter at the pick
 * step skips picking and leaves the rotation at zero. Pressing Enter at the placement step ends
 * the command with no text.
 */
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class CreateCadTextCommand : ICadCommand, IObjectPickCommand, IUsesPointInputSnapCommand {
    /// <summary>
    /// Layer the created text is put on; it is registered on each placement.
    /// </summary>
    private const string Layer = "AdjoiningParcelNo";
    private const string Color = "2 Yellow";

    private enum TextStep {
        PickExisting,
        PlaceNew
    }

    private readonly CadDrawing _document;
    private readonly CadNodSidecarData _nod;
    private readonly CommandHistory _commandHistory;
    private readonly CustomDataService _lookup = new();
    private TextStep _step;
    /// <summary>
    /// Stays 0 if the pick step is skipped with Enter, so the text is then horizontal.
    /// </summary>
    private double _nodeRotationRadians;
    private bool _isComplete;

    public CreateCadTextCommand(CadDrawing document, CadNodSidecarData nod, CommandHistory actions) {
        _document = document;
        _nod = nod;
        _commandHistory = actions;
    }

    public string Name => "CAD Text";
    public CadToolKind Tool => CadToolKind.Extra;
    public bool IsComplete {
        get => _isComplete;
        private set => _isComplete = value;
    }
    /// <summary>
    /// Object picking is offered only in the first step and only until the command ends.
    /// </summary>
    public bool IsPickingObject => _step == TextStep.PickExisting && !IsComplete;
    /// <summary>
    /// Switches the viewer from selecting objects to point input once the node has been picked or
    /// skipped.
    /// </summary>
    public CadToolMode InputMode => _step == TextStep.PlaceNew ? CadToolMode.Point2 : CadToolMode.Select;

    public void Start() {
        _commandHistory.Record("AdjoiningParcelNo command ready");
        _commandHistory.Record("Pick the outer end node where the parcel number should be placed");
    }

    public bool HandleTextInput(string input) {
        if (!string.IsNullOrWhiteSpace(input)) {
            return false;
        }
        // Enter in the pick step skips to placement without borrowing a rotation.
        if (_step == TextStep.PickExisting) {
            _step = TextStep.PlaceNew;
            _commandHistory.Record("Pick text insertion point");
            return true;
        }
        // Enter in the placement step ends the command without creating text.
        _commandHistory.Record("Cancel or use right-click input to cancel");
        IsComplete = true;
        return true;
    }

    public void HandlePointInput(ScPoint point) {
        if (_step == TextStep.PickExisting) {
            TryPickNod(point);
        }
        else {
            PlaceText(point);
        }
    }

    public void HandlePointMove(ScPoint point) {
    }

    public void Draw(SkiaSharp.SKCanvas canvas, ViewTransform viewport, bool showCursor) {
    }

    public void Cancel() => IsComplete = true;

    private void TryPickNod(ScPoint point) {
        // The cast turns any hit that is not a ScDText into a miss; the tolerance is in screen
        // pixels.
        var picked = _document.HitTestEntityWithTolerance(point, _document.PickToleranceScreenPixels) as ScDText;
        if (picked == null) {
            _commandHistory.Record("No end node found; re-click on a node text");
            _commandHistory.Record("Pick the outer end node where the parcel number should be placed");
            return;
        }
        // Kept in radians and converted back on placement, so a 90 degree node becomes π/2 and
        // then 90 again.
        _nodeRotationRadians = picked.RotationDegrees * Math.PI / 180.0;
        _step = TextStep.PlaceNew;
        _commandHistory.Record("Pick text insertion point");
    }

    private void PlaceText(ScPoint point) {
        // TileBuffer scales the text height, with a default of 1000.
        var distance = GetDouble(_nod.Config.Variables.TileBuffer, 1000.0);
        // Height is TextHeightWasD × distance / 1000, with a floor of 0.001. For example, 2.0 with
        // a buffer of 500 gives 1.0, and a buffer of 0 gives 0.001.
        var height = (float)Math.Max(GetDouble(_nod.Config.ParcelNo.TextHeightWasD, 2.0) * distance / 1000.0, 0.001);
        // A missing value yields an empty string, so the text is then created empty.
        var value = GetText(_nod.Config.ParcelNo.Value).ToUpperInvariant();
        // Registers the target layer before the text that refers to it is created.
        _document.Layers.Add(new CadLayer(Layer, "White", "Continuous", -1f));
        var text = new ScDText(point, value, height, Layer, "White", "Continuous", -1f, _document.TextStyles.CurrentStyle);
        text.SetRotationDegrees((float)(_nodeRotationRadians * 180.0 / Math.PI));
        // Center/middle justification makes the clicked point the text's visual center.
        text.SetJustification(Enums.TextHorizontalJustification.Center, Enums.TextVerticalJustification.Middle);
        // Added through the undo path so the placement can be undone.
        _document.AddEntityWithUndo(text);
        _commandHistory.Record($"CadTextCreated {_nodeRotationRadians.ToString(CultureInfo.InvariantCulture)}");
        IsComplete = true;
    }

    private string GetText(string key) {
        // A missing key gives an empty string, which GetDouble fails to parse and so replaces with
        // its default.
        return _lookup.TryFindValue(_nod, key, out var value) ? value : string.Empty;
    }

    private double GetDouble(string key, double defaultValue) {
        var text = GetText(key);
        // Invariant culture is tried first, so "2.5" always reads as 2.5. The current culture is
        // tried second, so in a comma-decimal locale "2,5" also gives 2.5.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
            double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
            ? value
            : defaultValue;
    }
}
