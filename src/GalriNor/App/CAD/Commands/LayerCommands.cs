using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using LayerManager = Geometry.LayerManager;

namespace GalriNor.App.CAD.Commands;

/// <summary>Layer Pick command for picking an entity and applying a layer action to it.</summary>
public sealed class LayerPickCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _status;
    private readonly Action<CadDrawing, CommandHistory, ScEntity> _applyLayer;
    private readonly string _name;
    private readonly CadToolKind _tool;
    private bool _isComplete;

    /// <summary>Creates a Layer Pick command.</summary>
    /// <param name="document">The document.</param>
    /// <param name="status">The status.</param>
    /// <param name="name">The name.</param>
    /// <param name="tool">The tool.</param>
    /// <param name="applyLayer">The apply layer.</param>
    public LayerPickCommand(CadDrawing document, CommandHistory status, string name, CadToolKind tool, Action<CadDrawing, CommandHistory, ScEntity> applyLayer)
    {
        _document = document;
        _status = status;
        _name = name;
        _tool = tool;
        _applyLayer = applyLayer;
    }

    /// <summary>Gets the name.</summary>
    public string Name => _name;

    /// <summary>Gets the tool.</summary>
    public CadToolKind Tool => _tool;

    /// <summary>Gets the value indicating whether this instance is complete.</summary>
    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }

    /// <summary>Gets the value indicating whether this instance is picking an object.</summary>
    public bool IsPickingObject => !IsComplete;

    /// <summary>Gets the input mode.</summary>
    public CadToolMode InputMode => CadToolMode.Draw;

    /// <summary>Starts the command.</summary>
    public void Start()
    {
        // Start only prompts; no entity is touched until a point is picked.
        _status.Record(StringTable.CommandPrompt() + Name);
        _status.Record(StringTable.SelectObject());
    }

    /// <summary>Ignores text input.</summary>
    /// <param name="text">The text.</param>
    public bool HandleTextInput(string text) => false;

    /// <summary>Applies the layer action to the entity at the picked point.</summary>
    /// <param name="point">The point.</param>
    public void HandlePointInput(ScPoint point)
    {
        // A miss only records a message and returns, leaving IsComplete false so IsPickingObject
        // stays true and the next click is still a pick.
        ScEntity? entity = _document.HitTestEntity(point);
        if (entity is null)
        {
            _status.Record(StringTable.NoEntityFound());
            return;
        }

        // The callback runs before the command is marked complete, so a pick that finds nothing
        // keeps the command open for another try instead of ending it.
        _applyLayer(_document, _status, entity);
        IsComplete = true;
    }

    /// <summary>Ignores pointer movement.</summary>
    /// <param name="point">The point.</param>
    public void HandlePointMove(ScPoint point)
    {
    }

    /// <summary>Draws the preview using the active command.</summary>
    /// <param name="canvas">The canvas.</param>
    /// <param name="viewport">The viewport.</param>
    /// <param name="showSnapPreview">The show snap preview.</param>
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool showSnapPreview)
    {
    }

    /// <summary>Cancels the command.</summary>
    public void Cancel()
    {
        // Cancelling only marks the command complete; no layer action runs and nothing already
        // applied is undone.
        IsComplete = true;
    }
}

/// <summary>Layer All command for applying a layer change to every drawing entity.</summary>
public sealed class LayerAllCommand : ICadCommand
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _status;
    private readonly string _name;
    private readonly CadToolKind _tool;
    private readonly Func<LayerManager, CadDrawing, int> _applyLayerToAll;
    /// <summary>
    /// Each command instance builds its own LayerManager, which is passed to the callback so the
    /// callback works on a fresh manager each run.
    /// </summary>
    private readonly LayerManager _layerManager = new();
    private bool _isComplete;

    /// <summary>Creates a Layer All command.</summary>
    /// <param name="document">The document.</param>
    /// <param name="status">The status.</param>
    /// <param name="name">The name.</param>
    /// <param name="tool">The tool.</param>
    /// <param name="applyLayerToAll">The apply layer to all.</param>
    public LayerAllCommand(CadDrawing document, CommandHistory status, string name, CadToolKind tool, Func<LayerManager, CadDrawing, int> applyLayerToAll)
    {
        _document = document;
        _status = status;
        _name = name;
        _tool = tool;
        _applyLayerToAll = applyLayerToAll;
    }

    /// <summary>Gets the name.</summary>
    public string Name => _name;

    /// <summary>Gets the tool.</summary>
    public CadToolKind Tool => _tool;

    /// <summary>Gets the value indicating whether this instance is complete.</summary>
    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }

    /// <summary>Applies the layer change and completes the command.</summary>
    public void Start()
    {
        // The whole change happens at start, so this command never waits for point or text input
        // and completes in the same call.
        int changed = _applyLayerToAll(_layerManager, _document);
        _status.Record(StringTable.CommandPrompt() + Name);
        // The count returned by the callback is shown as is, so a result of zero is reported
        // rather than treated as a failure.
        _status.Record($"{changed}{StringTable.LayerModifiedEntities()}");
        IsComplete = true;
    }

    /// <summary>Ignores text input.</summary>
    /// <param name="text">The text.</param>
    public bool HandleTextInput(string text) => false;

    /// <summary>Ignores point input.</summary>
    /// <param name="point">The point.</param>
    public void HandlePointInput(ScPoint point)
    {
    }

    /// <summary>Ignores pointer movement.</summary>
    /// <param name="point">The point.</param>
    public void HandlePointMove(ScPoint point)
    {
    }

    /// <summary>Draws the preview using the active command.</summary>
    /// <param name="canvas">The canvas.</param>
    /// <param name="viewport">The viewport.</param>
    /// <param name="showSnapPreview">The show snap preview.</param>
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool showSnapPreview)
    {
    }

    /// <summary>Cancels the command.</summary>
    public void Cancel()
    {
        IsComplete = true;
    }
}

/// <summary>Converts the layers of selected entities using a conversion file.</summary>
public sealed class ConvertLayerCommand : EntityBatchCommand
{
    private readonly bool _closedPolylineInput;
    private bool _acceptsRawTextInput;
    private readonly LayerManager _convertLayer = new();
    private string _convertFileName = string.Empty;

    /// <summary>Creates a Layer Convert command.</summary>
    /// <param name="document">The document.</param>
    /// <param name="status">The status.</param>
    public ConvertLayerCommand(CadDrawing document, CommandHistory status) : base(document, status) { _acceptsRawTextInput = true; }

    /// <summary>Creates a Layer Convert command.</summary>
    /// <param name="document">The document.</param>
    /// <param name="status">The status.</param>
    /// <param name="fileName">The file name.</param>
    /// <param name="closedPolylineInput">Whether only closed polylines are converted.</param>
    public ConvertLayerCommand(CadDrawing document, CommandHistory status, string fileName, bool closedPolylineInput)
        : base(document, status)
    {
        _convertFileName = fileName;
        _closedPolylineInput = closedPolylineInput;
        // A blank or whitespace file name falls back to asking for one as text, the same path the
        // two-argument constructor always takes.
        _acceptsRawTextInput = string.IsNullOrWhiteSpace(fileName);
    }

    /// <summary>Gets the name.</summary>
    public override string Name => StringTable.ConvertLayerCommandName();

    /// <summary>Gets the tool.</summary>
    public override CadToolKind Tool => CadToolKind.Encode;

    /// <summary>Gets the value indicating whether accepts raw text input.</summary>
    public override bool AcceptsRawTextInput => _acceptsRawTextInput;

    /// <summary>Gets the input mode.</summary>
    public override CadToolMode InputMode => _acceptsRawTextInput ? CadToolMode.Trim : CadToolMode.Select;

    /// <summary>Gets the selection prompt.</summary>
    protected override string SelectionPrompt => _closedPolylineInput ? StringTable.ConvertLayerPickClosedPolyline() : StringTable.ConvertLayerPickEntities();

    /// <summary>Starts the command.</summary>
    public override void Start()
    {
        history.Record(StringTable.ConvertLayerStarted());
        if (_acceptsRawTextInput)
        {
            history.Record(StringTable.ConvertLayerChooseFile());
            return;
        }

        // With a file name already given, selection starts at once and the file prompt is skipped.
        awaitingSelection = true;
        history.Record(SelectionPrompt);
    }

    /// <summary>Accepts the conversion file name or forwards text input.</summary>
    /// <param name="text">The text.</param>
    public override bool HandleTextInput(string text)
    {
        if (_acceptsRawTextInput)
        {
            // Any text is taken as the file name once trimmed, including an empty string; after
            // this, further text goes to the base selection handling.
            _convertFileName = text.Trim();
            _acceptsRawTextInput = false;
            // Selection can only begin after a file name is known, so picking and selection are
            // never active at the same time.
            awaitingSelection = true;
            history.Record(SelectionPrompt);
            return true;
        }

        return base.HandleTextInput(text);
    }

    /// <summary>Selects the entity at the picked point.</summary>
    /// <param name="point">The point.</param>
    public override void SelectAt(ScPoint point)
    {
        if (!_closedPolylineInput)
        {
            base.SelectAt(point);
            return;
        }

        ScEntity? entity = document.HitTestEntity(point);
        // In closed-polyline mode a hit on an open polyline or any other entity is refused with
        // its own message, and the current selection is left as it was.
        if (entity is not ScPolyline { IsClosed: true })
        {
            history.Record(entity is null ? StringTable.NoEntityFound() : StringTable.ConvertLayerNeedsClosedPolyline());
            return;
        }

        // The kept selection is filtered to closed polylines, so anything of another kind selected
        // earlier is dropped when the new pick is added.
        var entities = document.Selection.SelectedEntities.Where(e => e is ScPolyline { IsClosed: true }).ToList();
        // The Contains check keeps a repeated pick of the same polyline from being added twice.
        if (!entities.Contains(entity)) entities.Add(entity);
        document.Selection.SetSelectionRange(document.Entities, entities);
        history.Record(StringTable.ConvertLayerSelectedNext());
    }

    /// <summary>Selects the entities inside the window.</summary>
    /// <param name="first">The first point.</param>
    /// <param name="second">The second point.</param>
    /// <param name="crossingMode">The crossing mode.</param>
    public override void SelectWindow(ScPoint first, ScPoint second, bool crossingMode)
    {
        if (!_closedPolylineInput)
        {
            base.SelectWindow(first, second, crossingMode);
            return;
        }

        // A window pick replaces the whole selection instead of adding to it, keeping only closed
        // polylines found in the box.
        var entities = document.QueryEntitiesInBox(first, second, crossingMode).Where(e => e is ScPolyline { IsClosed: true }).ToList();
        document.Selection.SetSelectionRange(document.Entities, entities);
        history.Record($"{entities.Count}{StringTable.ConvertLayerSelectedClosedPolylines()}");
    }

    /// <summary>Adds or removes the selected entities.</summary>
    /// <param name="entities">The entities.</param>
    /// <param name="kind">The kind.</param>
    /// <param name="subtract">The subtract.</param>
    public override void OnSelectionResult(IReadOnlyList<ScEntity> entities, CadSelectionResultKind kind, bool subtract)
    {
        if (!_closedPolylineInput)
        {
            base.OnSelectionResult(entities, kind, subtract);
            return;
        }

        // Only closed polylines are added or removed; the message reports how many matched and the
        // closed-polyline total left in the selection.
        var matches = entities.Where(e => e is ScPolyline { IsClosed: true }).ToList();
        if (subtract) document.Selection.RemoveFromSelection(document.Entities, matches);
        else document.Selection.AddToSelection(document.Entities, matches);
        history.Record(SelectionHelpers.BuildSelectionMessage(kind, matches.Count, document.Selection.SelectedEntities.Count(e => e is ScPolyline { IsClosed: true }), subtract));
    }

    /// <summary>Converts the layers of the selected entities.</summary>
    /// <param name="entities">The entities.</param>
    protected override bool ProcessSelection(IReadOnlyList<ScEntity> entities)
    {
        // The filter runs again here because the entities handed in may still hold other kinds, so
        // only closed polylines reach the conversion.
        IReadOnlyList<ScEntity> targets = _closedPolylineInput ? entities.OfType<ScPolyline>().Where(p => p.IsClosed).Cast<ScEntity>().ToList() : entities;
        int changed = _convertLayer.MoveEntitiesToLayer(document, targets, _convertFileName);
        history.Record($"{changed}{StringTable.ConvertLayerResultMiddle()}{_convertFileName}{StringTable.ConvertLayerResultSuffix()}");
        // Returning false when nothing changed lets the base class treat an empty conversion as
        // having done no work.
        return changed > 0;
    }
}
