/*
 * Labels closed polylines with parcel numbers through ParcelNoLabeler, working from the current
 * selection when started, then from point picks and window selections. Each labeling pass adds its
 * count to a running total and passes the shared options object to the optional persist callback.
 * If Start finds closed polylines already selected, it labels them and finishes at once. Otherwise
 * it prompts and stays in selection mode until blank text input or Cancel ends it.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class LabelParcelNoPolylineSelectionCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand
{
    private readonly CadDrawing _context;
    private readonly CommandHistory _commandHistory;
    private readonly LabelParcelNoOptions _options;
    private readonly ParcelNoLabeler _service = new();
    private readonly Action<LabelParcelNoOptions>? _persistOptions;
    /// <summary>
    /// Running total of labels over every pass in this command. It is never reset and is reported
    /// in the finish message.
    /// </summary>
    private int _labelCount;

    public LabelParcelNoPolylineSelectionCommand(
        CadDrawing context,
        CommandHistory host,
        LabelParcelNoOptions options,
        Action<LabelParcelNoOptions>? persistOptions = null)
    {
        _context = context;
        _commandHistory = host;
        _options = options;
        _persistOptions = persistOptions;
    }

    public string Name => StringTable.LabelParcelNoPolylineSelectionCommand();

    public CadToolKind Tool => CadToolKind.Toggle;

    public bool IsComplete { get; private set; }

    public CadToolMode InputMode => CadToolMode.Select;

    /// <summary>
    /// Both selection flags follow IsComplete, so picking and window selection stay active until
    /// the command ends.
    /// </summary>
    public bool IsSelectingObjects => !IsComplete;

    public bool IsPickingObject => !IsComplete;

    public void Start()
    {
        // The prompt is recorded before the preselection check, so it appears even when the
        // command finishes immediately.
        _commandHistory.Record(StringTable.LabelParcelNoSelectPolylinesPrompt());
        if (_context.Selection.SelectedEntities.Count > 0)
        {
            var closedPolylines = new List<ScPolyline>();
            // Only closed polylines in the preselection count. Open polylines and other entities
            // are skipped, and if none remain, control falls through to the prompt.
            closedPolylines.AddRange(_context.Selection.SelectedEntities
                .OfType<ScPolyline>()
                .Where(polyline => polyline.IsClosed));
            IReadOnlyList<ScPolyline> distinctPolylines = new ListReadOnlyWrapper<ScPolyline>(closedPolylines);
            if (distinctPolylines.Count > 0)
            {
                LabelClosedPolylines(distinctPolylines);
                IsComplete = true;
                _persistOptions?.Invoke(_options);
                _commandHistory.Record($"{StringTable.LabelParcelNoFinishedPrefix()}{_labelCount}{StringTable.LabelParcelNoFinishedSuffix()}");
                return;
            }
        }

        PromptForSelection();
    }

    public bool HandleTextInput(string input)
    {
        // Non-blank input returns false and is left unconsumed. Empty or whitespace input, such as
        // "" or "  ", finishes the command.
        if (!string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        IsComplete = true;
        _persistOptions?.Invoke(_options);
        _commandHistory.Record($"{StringTable.LabelParcelNoFinishedPrefix()}{_labelCount}{StringTable.LabelParcelNoFinishedSuffix()}");
        return true;
    }

    public void HandlePointInput(ScPoint point)
    {
        SelectAt(point);
    }

    public void SelectAt(ScPoint point)
    {
        var entity = _context.HitTestEntity(point);
        // A hit on a closed polyline is labeled, an open polyline gets its own message, and a miss
        // (null) or any other entity gets a different one. Every branch then prompts again.
        if (entity is ScPolyline { IsClosed: true } closedPolyline)
        {
            LabelClosedPolylines(new SingleItemList<ScPolyline>(closedPolyline));
            _commandHistory.Record(StringTable.LabelParcelNoSelectionUpdated());
        }
        else if (entity is ScPolyline)
        {
            _commandHistory.Record(StringTable.LabelParcelNoSelectClosedPolyline());
        }
        else
        {
            _commandHistory.Record(entity is null ? StringTable.SelectionNoObjectFound() : StringTable.LabelParcelNoSelectPolylinesOnly());
        }

        PromptForSelection();
    }

    public void SelectWindow(ScPoint first, ScPoint second, bool crossing)
    {
        var hits = _context.QueryEntitiesInBox(first, second, crossing);
        OnSelectionResult(hits, crossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window, false);
    }

    public void OnSelectionResult(IReadOnlyList<ScEntity> hits, CadSelectionResultKind kind, bool removeFromSelection)
    {
        // Distinct keeps a polyline that appears twice in the hits from being labeled or counted
        // twice.
        var matches = hits.OfType<ScPolyline>().Where(polyline => polyline.IsClosed).Distinct().ToList();

        // The removal path only shrinks the selection and reports it. Nothing is labeled.
        if (removeFromSelection)
        {
            _context.Selection.RemoveFromSelection(_context.Entities, matches);
            _commandHistory.Record(SelectionHelpers.BuildSelectionMessage(kind, matches.Count, _context.Selection.SelectedEntities.Count, removeFromSelection));
            PromptForSelection();
            return;
        }

        if (matches.Count == 0)
        {
            // hits.Count tells an empty box apart from a box holding only open polylines or other
            // entities.
            _commandHistory.Record(hits.Count == 0 ? StringTable.SelectionNoObjectFound() : StringTable.LabelParcelNoNoVisibleObjectFound());
            PromptForSelection();
            return;
        }

        // The selection is replaced by the matches, so the message reports the match count and the
        // new selection size.
        _context.Selection.SetSelectionRange(_context.Entities, matches);
        LabelClosedPolylines(matches);
        _commandHistory.Record(SelectionHelpers.BuildSelectionMessage(kind, matches.Count, _context.Selection.SelectedEntities.Count, false));
        PromptForSelection();
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool dark)
    {
    }

    /// <summary>
    /// Cancel persists the options but records no finish message.
    /// </summary>
    public void Cancel()
    {
        IsComplete = true;
        _persistOptions?.Invoke(_options);
    }

    private void LabelClosedPolylines(IReadOnlyList<ScPolyline> polylines)
    {
        var result = _service.LabelPolylines(_context, polylines, _options, false);
        // Options are persisted after every pass, not only when the command finishes.
        _labelCount += result.ParcelLabelCount;
        _persistOptions?.Invoke(_options);
    }

    private void PromptForSelection()
    {
        _commandHistory.Record(StringTable.SelectObjectsCommandPrompt());
    }
}
