/*
 * Provides the interactive commands that put parcel, area and claimant labels, numbered parcel
 * texts and a claimant table into a CAD drawing. Each command implements ICadCommand: it reacts to
 * Start, typed text, picked points and Cancel, and it records prompts and results in the command
 * history. The selection-driven commands derive from EntityBatchCommand. It labels the current
 * selection at Start or waits until the user confirms a selection with blank input, then passes
 * the closed polylines to a subclass's labeler. The remaining commands read a prefix from one
 * picked text, place a label or table at a clicked point, number labels click by click with an
 * undo of the last one, or recenter all parcel labels in one pass. Every command sets IsComplete
 * when it finishes or is cancelled.
 */
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Start first tries the drawing's existing selection. If nothing comes of it, selection events
/// build up document.Selection until a blank text entry runs ProcessSelection again. Subclasses
/// supply the name, tool, prompt and processing step.
/// </summary>
public abstract class EntityBatchCommand : ICadCommand, IObjectSelectionCommand
{
    protected readonly CadDrawing document;
    protected readonly CommandHistory history;
    /// <summary>
    /// Set when the command needs the user to pick objects. IsSelectingObjects reports it only
    /// while the command is still open.
    /// </summary>
    protected bool awaitingSelection;

    protected EntityBatchCommand(CadDrawing document, CommandHistory history)
    {
        this.document = document;
        this.history = history;
    }

    public abstract string Name { get; }
    public bool IsComplete { get; protected set; }
    public abstract CadToolKind Tool { get; }
    public virtual bool AcceptsRawTextInput => false;
    public virtual CadToolMode InputMode => CadToolMode.Select;
    public bool IsSelectingObjects => awaitingSelection && !IsComplete;
    protected abstract string SelectionPrompt { get; }

    /// <summary>
    /// Returns true when at least one label was produced, which ends the command. Returning false
    /// keeps the command open so the user can adjust the selection.
    /// </summary>
    protected abstract bool ProcessSelection(IReadOnlyList<ScEntity> entities);

    public virtual void Start()
    {
        history.Record(StringTable.CmdStartedPrefix() + Name);

        // With a non-empty selection that yields labels, the command finishes at once without
        // prompting. If the selection yields nothing, for example because it holds no closed
        // polylines, the command falls through to the prompt instead.
        if (document.Selection.SelectedEntities.Count > 0 && ProcessSelection(document.Selection.SelectedEntities))
            IsComplete = true;
        else
        {
            awaitingSelection = true;
            history.Record(SelectionPrompt);
        }
    }

    /// <summary>
    /// Only empty or whitespace input counts as confirmation. Any other text returns false and
    /// stays unconsumed, so subclasses check their own keywords before calling this.
    /// </summary>
    public virtual bool HandleTextInput(string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
            return false;

        // Confirmation processes whatever is selected at that moment. When nothing is labelled,
        // only the message is recorded and IsComplete stays false, so the command remains active.
        if (ProcessSelection(document.Selection.SelectedEntities))
            IsComplete = true;
        else
            history.Record(StringTable.CmdEmptySelectionCancels());
        return true;
    }

    /// <summary>
    /// Clicking only changes the drawing's selection and reports it. Labelling waits for the
    /// blank-input confirmation.
    /// </summary>
    public virtual void SelectAt(ScPoint point)
    {
        var entity = document.SelectEntityAt(point);
        history.Record(entity == null ? StringTable.CmdNoEntityNear() : StringTable.CmdEntityAdded());
    }

    public virtual void SelectWindow(ScPoint a, ScPoint b, bool crossing)
    {
        var entities = document.SelectEntitiesInBox(a, b, crossing);
        history.Record($"{entities.Count}{StringTable.CmdObjectsInArea()}");
    }

    /// <summary>
    /// With addToSelection the picked entities extend the current selection; otherwise they replace
    /// it. Both paths pass document.Entities along with them.
    /// </summary>
    public virtual void OnSelectionResult(IReadOnlyList<ScEntity> entities, CadSelectionResultKind resultKind, bool addToSelection)
    {
        if (addToSelection)
            document.Selection.AddToSelection(document.Entities, entities);
        else
            document.Selection.SetSelectionRange(document.Entities, entities);
        history.Record($"{entities.Count}{StringTable.CmdObjectsSelectedSuffix()}{(addToSelection ? StringTable.CmdSelectionAdded() : StringTable.CmdSelectionSelected())}{StringTable.CmdSelectionForCommandSuffix()}");
    }

    /// <summary>
    /// During these commands a clicked point acts as an object pick, not as a placement location.
    /// </summary>
    public virtual void HandlePointInput(ScPoint point) => SelectAt(point);
    public virtual void HandlePointMove(ScPoint point) { }
    public virtual void Draw(SKCanvas canvas, ViewTransform viewport, bool highlightSelection) { }
    public virtual void Cancel() => IsComplete = true;

    /// <summary>
    /// Labelers only ever receive closed polylines. For example, a selection of three closed
    /// polylines, one open polyline and two texts yields a list of three.
    /// </summary>
    protected static IReadOnlyList<ScPolyline> GetClosedPolylines(IEnumerable<ScEntity> entities) =>
        entities.OfType<ScPolyline>().Where(p => p.IsClosed).ToList();
}

/// <summary>
/// Labels closed polylines with a user-typed area value. The mode keyword switches the next text
/// entry into capturing that value, and selection follows afterwards.
/// </summary>
public sealed class ParcelNumberLabelCommand : EntityBatchCommand
{
    /// <summary>
    /// Stays null until a value is typed, and is passed unchanged to LabelPolylinesWithValue. A
    /// batch run before the keyword therefore receives null.
    /// </summary>
    private string? _parcelArea;
    private bool AwaitingParcelArea;
    private readonly ParcelLabeler _action = new();

    public ParcelNumberLabelCommand(CadDrawing document, CommandHistory history) : base(document, history) { }

    public override string Name => StringTable.CmdParcelNumberLabel();
    public override CadToolKind Tool => CadToolKind.Toggle;
    /// <summary>
    /// While the value is awaited, raw text is accepted and the input mode changes, so the typed
    /// value reaches HandleTextInput as entered.
    /// </summary>
    public override bool AcceptsRawTextInput => AwaitingParcelArea;
    public override CadToolMode InputMode => AwaitingParcelArea ? CadToolMode.Trim : CadToolMode.Select;
    protected override string SelectionPrompt => StringTable.CmdSelectParcelNumberPolylines();

    public override bool HandleTextInput(string text)
    {
        if (AwaitingParcelArea)
        {
            // The trimmed value is stored, and the command returns to selection mode and prompts
            // for polylines to label with it.
            _parcelArea = text.Trim();
            AwaitingParcelArea = false;
            awaitingSelection = true;
            history.Record(StringTable.CmdSelectPolylinesForParcelArea());
            return true;
        }

        // The mode word and its shortcut, compared case-insensitively, both start the value
        // prompt. Any other text goes to the base class, where only blank input confirms.
        if (text.Equals(StringTable.ModeParcels(), StringComparison.OrdinalIgnoreCase) || text.Equals(StringTable.ShortcutArea(), StringComparison.OrdinalIgnoreCase))
        {
            AwaitingParcelArea = true;
            history.Record(StringTable.CmdTypeParcelArea());
            return true;
        }

        return base.HandleTextInput(text);
    }

    protected override bool ProcessSelection(IReadOnlyList<ScEntity> entities)
    {
        var polylines = GetClosedPolylines(entities);
        var count = _action.LabelPolylinesWithValue(document, polylines, _parcelArea);
        history.Record($"{count}{StringTable.CmdParcelNumberLabelsAdded()}");
        return count > 0;
    }
}

/// <summary>
/// Labels the closed polylines in the selection through the labeler's LabelBlockReferences and
/// reports how many labels were added.
/// </summary>
public sealed class AreaLabelCommand : EntityBatchCommand
{
    private readonly ParcelLabeler _action = new();

    public AreaLabelCommand(CadDrawing document, CommandHistory history) : base(document, history) { }

    public override string Name => StringTable.CmdAreaLabel();
    public override CadToolKind Tool => CadToolKind.Enable;
    protected override string SelectionPrompt => StringTable.CmdSelectAreaLabelPolylines();

    protected override bool ProcessSelection(IReadOnlyList<ScEntity> entities)
    {
        var count = _action.LabelBlockReferences(document, GetClosedPolylines(entities));
        history.Record($"{count}{StringTable.CmdAreaLabelsAdded()}");
        return count > 0;
    }
}

public sealed class ClaimantLabelCommand : EntityBatchCommand
{
    private readonly ParcelLabeler _action = new();
    /// <summary>
    /// Starts true, so the first text entry is always taken as the prefix rather than as a
    /// confirmation.
    /// </summary>
    private bool AskPrefix = true;
    private string _prefix = string.Empty;

    public ClaimantLabelCommand(CadDrawing document, CommandHistory history) : base(document, history) { }

    public override string Name => StringTable.CmdClaimantLabel();
    public override CadToolKind Tool => CadToolKind.Disable;
    public override bool AcceptsRawTextInput => AskPrefix;
    public override CadToolMode InputMode => AskPrefix ? CadToolMode.Trim : CadToolMode.Select;
    protected override string SelectionPrompt => StringTable.CmdSelectClaimantPolylines();

    /// <summary>
    /// Does not call the base Start, so an existing selection is not processed here. Nothing is
    /// labelled until a prefix has been entered and a later blank entry confirms the selection.
    /// </summary>
    public override void Start()
    {
        history.Record(StringTable.CmdEnterClaimantPrefix());
        history.Record(StringTable.CmdClaimantPrefixExample());
    }

    public override bool HandleTextInput(string text)
    {
        if (AskPrefix)
        {
            // Blank input is accepted here and gives an empty prefix. From then on text goes
            // through the base handler, where blank input confirms.
            _prefix = text.Trim();
            AskPrefix = false;
            awaitingSelection = true;
            history.Record(SelectionPrompt);
            return true;
        }
        return base.HandleTextInput(text);
    }

    protected override bool ProcessSelection(IReadOnlyList<ScEntity> entities)
    {
        var count = _action.LabelPolylinesWithFallback(document, GetClosedPolylines(entities), _prefix);
        history.Record($"{count}{StringTable.CmdClaimantLabelsAdded()}");
        return count > 0;
    }
}

/// <summary>
/// Reads a claimant prefix from one picked text entity and hands it to the completion callback
/// instead of labelling anything itself.
/// </summary>
public sealed class ClaimantLabelGetTextCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _history;
    private readonly Action<string> _complete;
    /// <summary>
    /// Optional, and invoked only from Cancel, never after a successful pick.
    /// </summary>
    private readonly Action? _selectionCancelled;

    private bool _isComplete;
    public string Name => StringTable.CmdClaimantLabel();
    public CadToolKind Tool => CadToolKind.Disable;
    public bool IsComplete { get => _isComplete; private set => _isComplete = value; }
    public CadToolMode InputMode => CadToolMode.Draw;
    public bool IsPickingObject => !IsComplete;

    public ClaimantLabelGetTextCommand(CadDrawing document, CommandHistory history, Action<string> complete, Action? selectionCancelled = null)
    {
        _document = document;
        _history = history;
        _complete = complete;
        _selectionCancelled = selectionCancelled;
    }

    public void Start()
    {
        _history.Record(StringTable.CmdEnterClaimantPrefix());
        _history.Record(StringTable.CmdPickTextForClaimantPrefix());
    }

    /// <summary>
    /// Typed text is never consumed; the value comes only from picking a text entity.
    /// </summary>
    public bool HandleTextInput(string text) => false;

    public void HandlePointInput(ScPoint point)
    {
        var entity = _document.HitTestEntity(point);
        // A click that hits nothing, or hits a non-text entity, re-prompts and leaves the command
        // open for another pick.
        if (entity is not ScText text)
        {
            _history.Record(StringTable.CmdNoTextNear());
            _history.Record(StringTable.CmdPickTextForClaimantPrefix());
            return;
        }

        // Removes every case-insensitive match of the claimant-prefix pattern from the picked
        // text, then trims the remainder before passing it on.
        var value = System.Text.RegularExpressions.Regex.Replace(text.TextString, StringTable.RegexClaimantPrefix(), string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
        // The callback runs before IsComplete is set, so during the callback the command still
        // reports itself as picking.
        _complete(value);
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint point) { }
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool highlightSelection) { }
    /// <summary>
    /// Marks the command complete first, then notifies the optional cancellation callback.
    /// </summary>
    public void Cancel()
    {
        IsComplete = true;
        _selectionCancelled?.Invoke();
    }
}

/// <summary>
/// Like the pick-a-text command, but places the claimant label directly from the picked text using
/// the given options and sidecar data.
/// </summary>
public sealed class ClaimantLabelManualSourceTextCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _history;
    private readonly ClaimantLabelOptions _options;
    private readonly CadNodSidecarData? _nodData;
    private bool _complete;
    private readonly ClaimantLabeler _action = new();

    public ClaimantLabelManualSourceTextCommand(CadDrawing document, CommandHistory history, ClaimantLabelOptions options, CadNodSidecarData? nodData)
    {
        _document = document;
        _history = history;
        _options = options;
        _nodData = nodData;
    }

    public string Name => StringTable.CmdClaimantLabel();
    public CadToolKind Tool => CadToolKind.Disable;
    public bool IsComplete { get => _complete; private set => _complete = value; }
    public CadToolMode InputMode => CadToolMode.Draw;
    public bool IsPickingObject => !IsComplete;

    public void Start()
    {
        _history.Record(StringTable.CmdEnterClaimantPrefix());
        _history.Record(StringTable.CmdPickTextForClaimantPrefix());
    }

    public bool HandleTextInput(string text) => false;

    public void HandlePointInput(ScPoint point)
    {
        var entity = _document.HitTestEntity(point);
        if (entity is not ScText text)
        {
            _history.Record(StringTable.CmdNoTextNear());
            _history.Record(StringTable.CmdPickTextForClaimantPrefix());
            return;
        }

        // A positive result means a label was placed. The command completes either way, so a text
        // pick that yields no label still ends it, unlike a click that misses text.
        var result = _action.PlaceClaimantLabel(_document, text, _options, _nodData);
        _history.Record(result > 0 ? StringTable.CmdClaimantLabelAdded() : StringTable.CmdNoClaimantLabelAdded());
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint point) { }
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool highlightSelection) { }
    public void Cancel() => IsComplete = true;
}


/// <summary>
/// Places a claimant table with one click, passing the clicked point to the drawer together with
/// the options and the optional sidecar data.
/// </summary>
public sealed class ClaimantTableCommand : ICadCommand, ISnapPointProvider
{
    private readonly CadDrawing _document;
    private readonly CadNodSidecarData? _nodData;
    private readonly CommandHistory _history;
    private readonly TableClaimantOptions _options;
    private readonly TableClaimantDrawer _action = new();
    private bool _complete;

    /// <summary>
    /// The shortest constructor switches on all seven option flags. Both shorter constructors end
    /// up with null sidecar data.
    /// </summary>
    public ClaimantTableCommand(CadDrawing document, CommandHistory history) : this(document, history, new TableClaimantOptions(true, true, true, true, true, true, true)) { }
    public ClaimantTableCommand(CadDrawing document, CommandHistory history, TableClaimantOptions options) : this(document, null, history, options) { }

    public ClaimantTableCommand(CadDrawing document, CadNodSidecarData? nodData, CommandHistory history, TableClaimantOptions options)
    {
        _document = document;
        _nodData = nodData;
        _history = history;
        _options = options;
    }

    public string Name => StringTable.CmdClaimantTable();
    public CadToolKind Tool => CadToolKind.Select;
    public bool IsComplete { get => _complete; private set => _complete = value; }
    public CadToolMode InputMode => CadToolMode.Draw;
    public ScPoint? SnapReferencePoint => null;

    public void Start()
    {
        _history.Record(StringTable.CmdClickTopLeftTablePlacement());
        _history.Record(StringTable.CmdClaimantTableUsesCarryforward());
    }

    public bool HandleTextInput(string text) => false;

    public void HandlePointInput(ScPoint point)
    {
        // The drawer returns a row count, and zero or less is reported as no table added. The
        // command completes after the first click regardless.
        var result = _action.DrawTableCore(_document, point, _nodData, _options);
        _history.Record(result <= 0 ? StringTable.CmdNoClaimantTableAdded() : $"{result}{StringTable.CmdClaimantTableRowsAdded()}");
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint point) { }
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool highlightSelection) { }
    public void Cancel() => IsComplete = true;
}

/// <summary>
/// In Off mode it labels parcel polylines in one batch at Start and finishes. Otherwise each click
/// places a numbered text, and typed keywords step back, set the number, show the multiplier or
/// finish.
/// </summary>
public sealed class BlockParcelLabelCommand : ICadCommand, ISnapPointProvider
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _history;
    private readonly LabelBlockParcelOptions _options;
    private readonly ParcelLabeler _action = new();
    /// <summary>
    /// Holds the texts placed by clicks in this command, so the previous keyword removes them
    /// newest first. Labels made by the batch path are not pushed here.
    /// </summary>
    private readonly Stack<ScEntity> _lastAdded = new();
    /// <summary>
    /// Next number to place. It begins at StartingBlockNumber and goes up by one after each click.
    /// </summary>
    private int _number;
    private bool _complete;
    /// <summary>
    /// While set, the next text entry is read as the new starting number instead of as a keyword.
    /// </summary>
    private bool _waitingNumber;
    private bool _waitingMultiplier;

    public BlockParcelLabelCommand(CadDrawing document, CommandHistory history, LabelBlockParcelOptions? options = null)
    {
        _document = document;
        _history = history;
        // With no options given, Mode is Off and the start number and multiplier are 1, so Start
        // runs the batch path and completes.
        _options = options ?? new LabelBlockParcelOptions(BlockParcelLabelMode.Off, 1, string.Empty, 1f, StringTable.LayerParcelTie(), document.TextStyles.CurrentStyleName, StringTable.DefaultParcelLabelLayer(), false, false, StringTable.PreviewParcelTie(), StringTable.PreviewParcelTieAlternate());
        _number = _options.StartingBlockNumber;
    }

    public string Name => StringTable.CmdBlockParcelLabel();
    public CadToolKind Tool => CadToolKind.Deselect;
    public bool IsComplete { get => _complete; private set => _complete = value; }
    public bool AcceptsRawTextInput => true;
    /// <summary>
    /// The input mode changes while a number or multiplier value is awaited.
    /// </summary>
    public CadToolMode InputMode => _waitingNumber || _waitingMultiplier ? CadToolMode.Move : CadToolMode.Draw;
    public ScPoint? SnapReferencePoint => null;

    public void Start()
    {
        _history.Record(StringTable.CmdBlockParcelLabelWaitingForBlocks());
        // Off mode collects no points; the whole command runs and completes inside Start.
        if (_options.Mode == BlockParcelLabelMode.Off)
        {
            ApplyToSelectedBlocks();
            IsComplete = true;
            return;
        }

        PromptNextPoint();
    }

    public bool HandleTextInput(string text)
    {
        var value = text.Trim();
        if (_waitingNumber)
        {
            // Only positive integers in invariant format are accepted. Entries such as "0", "-3"
            // or "12a" record a message and keep waiting. Input is consumed in both cases.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0)
            {
                _number = n;
                _waitingNumber = false;
                PromptNextPoint();
                return true;
            }
            _history.Record(StringTable.CmdInvalidParcelStartNumber());
            return true;
        }

        if (_waitingMultiplier)
        {
            _history.Record(StringTable.CmdTextHeightMultiplierInfo());
            _waitingMultiplier = false;
            PromptNextPoint();
            return true;
        }

        // Removes the last clicked label and steps the number back, but never below 1. After
        // placing 5, 6 and 7 the number is 8; previous deletes 7 and sets it to 7. The decrement
        // runs whether or not UndoLast found a label.
        if (value.Equals(StringTable.ModePrevious(), StringComparison.OrdinalIgnoreCase) || value.Equals(StringTable.ShortcutPrevious(), StringComparison.OrdinalIgnoreCase))
        {
            UndoLast();
            if (_number > 1)
                _number--;
            PromptNextPoint();
            return true;
        }
        if (value.Equals(StringTable.ModeNumber(), StringComparison.OrdinalIgnoreCase) || value.Equals(StringTable.ModeNumberDots(), StringComparison.OrdinalIgnoreCase))
        {
            _waitingNumber = true;
            _history.Record($"{StringTable.CmdCurrentBlockNumberPrefix()}{_number}{StringTable.CmdEnterNewValueSuffix()}");
            return true;
        }
        if (value.Equals(StringTable.ModeHeightMultiplier(), StringComparison.OrdinalIgnoreCase) || value.Equals(StringTable.ModeHeightMultiplierDots(), StringComparison.OrdinalIgnoreCase))
        {
            _waitingMultiplier = true;
            _history.Record($"{StringTable.CmdCurrentTextHeightMultiplierPrefix()}{_options.TextHeightMultiplier.ToString()}{StringTable.CmdEnterNewValueSuffix()}");
            return true;
        }
        if (value.Equals(StringTable.ModeDone(), StringComparison.OrdinalIgnoreCase) || value.Equals(StringTable.ShortcutDone(), StringComparison.OrdinalIgnoreCase))
        {
            IsComplete = true;
            _history.Record(StringTable.CmdBlockParcelDone());
            return true;
        }
        // Unrecognized text returns false and stays unconsumed.
        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        // The created text is added through the undoable path and pushed onto the stack. The
        // message is built from the same number, which is incremented only afterwards.
        var text = _action.CreateNumberedText(_document, point, _number, _options);
        _document.AddEntityWithUndo(text);
        _lastAdded.Push(text);
        _history.Record(StringTable.CmdAddedBlockParcelLabelPrefix() + FormatLabel(_number) + StringTable.CmdAddedBlockParcelLabelSuffix());
        _number++;
        PromptNextPoint();
    }

    public void HandlePointMove(ScPoint point) { }
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool highlightSelection) { }
    public void Cancel() => IsComplete = true;

    private void ApplyToSelectedBlocks()
    {
        // LabelSelectedOnly chooses between the selection and the visible entities. Only polylines
        // on the parcel layer, matched case-insensitively, are labelled. If that labels none,
        // block references from the same source are labelled instead.
        IEnumerable<ScEntity> source = _options.LabelSelectedOnly ? _document.Selection.SelectedEntities : _document.VisibleEntities;
        var polylines = source
            .OfType<ScPolyline>().Where(p => p.LayerName.Equals(StringTable.LayerParcels(), StringComparison.OrdinalIgnoreCase)).ToList();
        var count = _action.LabelPolylinesWithOptions(_document, polylines, _options);
        if (count == 0)
        {
            var blocks = _action.LabelBlockReferences(_document, source.OfType<ScBlockReference>());
            _history.Record(blocks > 0 ? $"{blocks}{StringTable.CmdBlockLabelsAdded()}" : StringTable.CmdBlockParcelLabelNoBlocksFound());
        }
        else
            _history.Record($"{count}{StringTable.CmdBlockParcelLabelsAdded()}");
    }

    /// <summary>
    /// Deletes through the drawing's undoable path, so the removal can itself be undone.
    /// </summary>
    private void UndoLast()
    {
        if (_lastAdded.Count == 0) { _history.Record(StringTable.CmdNoPreviousParcelLabel()); return; }
        var entity = _lastAdded.Pop();
        _document.DeleteEntityWithUndo(entity);
        _history.Record(StringTable.CmdUndoLastParcelLabel());
    }

    private void PromptNextPoint() => _history.Record($"{StringTable.CmdBlockParcelNextPointPrefix()}{_number}{StringTable.CmdBlockParcelNextPointSuffix()}");

    /// <summary>
    /// Replaces the number token case-insensitively with the invariant-formatted number. If the
    /// result is blank, for example from an empty format, the fallback prefix followed by the
    /// number is used, such as the prefix then "12" for number 12.
    /// </summary>
    private string FormatLabel(int number)
    {
        var formatted = _options.LabelFormat.Replace(StringTable.TokenParcelNumber(), number.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        return string.IsNullOrWhiteSpace(formatted) ? $"{StringTable.BlockLabelFallbackPrefix()}{number}" : formatted;
    }
}

/// <summary>
/// Does all its work in Start and completes at once. It passes history.Record so the labeler can
/// report per-label messages, and clicks and text are ignored.
/// </summary>
public sealed class CenterParcelLabelCommand : ICadCommand
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _history;
    private bool _complete;
    private readonly PolylineLabeler _action = new();

    public CenterParcelLabelCommand(CadDrawing document, CommandHistory history)
    {
        _document = document;
        _history = history;
    }

    public string Name => StringTable.CmdCenterParcelLabel();
    public CadToolKind Tool => CadToolKind.Ungroup;
    public bool IsComplete { get => _complete; private set => _complete = value; }

    public void Start()
    {
        _history.Record(StringTable.CmdClickCenterAllParcelBlocks());
        var count = _action.ApplyPolylineLabels(_document, _history.Record);
        _history.Record($"{count}{StringTable.CmdCenteredParcelNumberLabels()}");
        IsComplete = true;
    }

    public bool HandleTextInput(string text) => false;
    public void HandlePointInput(ScPoint point) { }
    public void HandlePointMove(ScPoint point) { }
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool highlightSelection) { }
    public void Cancel() => IsComplete = true;
}
