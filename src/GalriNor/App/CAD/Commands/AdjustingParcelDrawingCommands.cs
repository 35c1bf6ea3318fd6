/*
 * Five interactive CAD commands for adjoining-parcel work, each driven by the host through Start,
 * then HandleTextInput or HandlePointInput, with IsComplete watched for the end; none of them
 * draws or reacts to pointer movement. The segment and corner commands pass a hit-tested entity or
 * a raw point to AdjoiningParcelWorkflow and log its message. The text-pick command hands the
 * picked string, or null on cancel, to a callback. The selection command gathers closed polylines
 * by point, window or preselection and reports one result through its callback and Completed
 * event. The info command checks a picked polyline against a dialog snapshot before running
 * AdjoiningParcelExecutor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using Collections;
using Geometry;
using Localization;
using ParcelImport;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.Services.Parcel;
using Workflows;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Stays active across repeated picks and ends only on blank input or Cancel. Each pick is sent to
/// the workflow with the same governing line and preview flag, so one command run can produce
/// several adjoining results.
/// </summary>
public sealed class AdjParcelSegmentCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _editor;
    private readonly CadNodSidecarData _sidecar;
    private readonly CommandHistory _log;
    private readonly string _governingLine;
    private readonly bool _preview;
    private readonly AdjoiningParcelWorkflow _service = new();
    private bool _completed;

    public AdjParcelSegmentCommand(CadDrawing editor, CadNodSidecarData sidecar,
        CommandHistory log, string governingLine, bool preview)
    {
        _editor = editor;
        _sidecar = sidecar;
        _log = log;
        _governingLine = governingLine;
        _preview = preview;
    }

    public string Name => StringTable.AdjoiningParcelCommandName();
    public CadToolKind Tool => CadToolKind.Parcel2;
    public bool IsComplete { get => _completed; private set => _completed = value; }
    /// <summary>
    /// Follows completion, so the host stays in object-pick mode for as long as the command is
    /// active.
    /// </summary>
    public bool IsPickingObject => !IsComplete;

    public void Start()
    {
        _log.Record(StringTable.PickAdjoiningSegmentPrompt());
    }

    public bool HandleTextInput(string input)
    {
        // Blank or whitespace input is the only text this command consumes and ends it. Any other
        // text returns false and leaves the command running.
        if (string.IsNullOrWhiteSpace(input))
        {
            IsComplete = true;
            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        // The entity is null when nothing lies within the editor's pick tolerance. The null is
        // still passed to the workflow, which produces the message for that case.
        ScEntity? entity = _editor.HitTestEntityWithTolerance(point, _editor.PickToleranceScreenPixels);
        AdjoiningParcelOperationResult result = _service.CreateAdjoiningFromPick(_editor, _sidecar, entity,
            point, _governingLine, _preview);
        _log.Record(result.Message);
        // Only a successful pick prompts again. After a failure only the workflow message is
        // logged, but the command stays active and accepts the next pick.
        if (result.Succeeded)
        {
            _log.Record(StringTable.PickAdjoiningSegmentPrompt());
        }
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool isDark)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
    }
}

/// <summary>
/// Single-shot command: the first point ends it whatever the workflow returns. Input runs in the
/// snapped Point2 mode, so the point may be a snapped location rather than the raw cursor.
/// </summary>
public sealed class AdjParcelCornerCommand : ICadCommand, IUsesPointInputSnapCommand
{
    private readonly CadDrawing _editor;
    private readonly CadNodSidecarData _sidecar;
    private readonly CommandHistory _log;
    private readonly string _cornerLabel;
    private readonly string _lineLabel;
    private readonly bool _preview;
    private readonly AdjoiningParcelWorkflow _service = new();
    private bool _completed;

    public AdjParcelCornerCommand(CadDrawing editor, CadNodSidecarData sidecar, CommandHistory log,
        string cornerLabel, string lineLabel, bool preview)
    {
        _editor = editor;
        _sidecar = sidecar;
        _log = log;
        _cornerLabel = cornerLabel;
        _lineLabel = lineLabel;
        _preview = preview;
    }

    public string Name => StringTable.AdjoiningParcelCommandName();
    public CadToolKind Tool => CadToolKind.Corner;
    public bool IsComplete { get => _completed; private set => _completed = value; }
    public CadToolMode InputMode => CadToolMode.Point2;

    public void Start()
    {
        _log.Record(StringTable.PickAdjoiningCornerPrompt());
    }

    public bool HandleTextInput(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            IsComplete = true;
            // The done message is logged only on this blank-input path. A point pick logs the
            // workflow's own message instead.
            _log.Record(StringTable.AdjoiningCornerDone());
            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        // No hit test is done here. The point itself, with both labels and the preview flag, goes
        // to the workflow, which finds the corner.
        AdjoiningParcelOperationResult result = _service.CreateAdjoiningAtPoint(_editor, _sidecar, point,
            _cornerLabel, _lineLabel, _preview);
        _log.Record(result.Message);
        // Set whether or not result.Succeeded is true, so a failed attempt also ends the command.
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool isDark)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
    }
}

/// <summary>
/// Keeps prompting until a text entity is picked, then passes its string to the callback. Cancel
/// passes null instead. Typed text is never consumed.
/// </summary>
public sealed class AdjParcelGetTextCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _editor;
    private readonly CommandHistory _log;
    private readonly Action<string?> _pickCompleted;
    private bool _completed;

    public AdjParcelGetTextCommand(CadDrawing editor, CommandHistory log, Action<string?> pickCompleted)
    {
        _editor = editor;
        _log = log;
        _pickCompleted = pickCompleted;
    }

    public string Name => StringTable.AdjoiningParcelCommandName();
    public CadToolKind Tool => CadToolKind.Parcel2;
    public bool IsComplete { get => _completed; private set => _completed = value; }
    public CadToolMode InputMode => CadToolMode.Point2;
    public bool IsPickingObject => !IsComplete;

    public void Start()
    {
        _log.Record(StringTable.PickTextPrompt());
    }

    public bool HandleTextInput(string input)
    {
        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        // Pick the text entity explicitly.
        ScText? text = _editor.HitTestEntityWithTolerance(point, _editor.PickToleranceScreenPixels) as ScText;
        // The as-cast gives null both when nothing is hit and when the hit is not ScText. A pick
        // on a polyline is therefore reported as no text, and the command keeps waiting.
        if (text is null)
        {
            _log.Record(StringTable.NoTextPicked());
            _log.Record(StringTable.PickTextPrompt());
            return;
        }

        // Marked complete before the callback runs, so code started by the callback already sees
        // this command as finished.
        IsComplete = true;
        _pickCompleted(text.TextString);
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool isDark)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
        _pickCompleted(null);
    }
}

/// <summary>
/// In immediate mode (deferCompletion false), closed polylines that are already selected, or one
/// picked by point, finish the command at once. In deferred mode it starts from an empty selection
/// and keeps accumulating until blank input. Only polylines that pass IsRectangular are ever kept.
/// </summary>
public sealed class AdjoiningParcelInfoSelectionCommand : ICadCommand, IObjectSelectionCommand,
    IObjectPickCommand, IAsyncCompletingCadCommand, IPolylineTraySelectionCommand
{
    /// <summary>
    /// Lower bound for the pick tolerance in screen pixels. It keeps hit-testing usable when the
    /// editor's own tolerance is small.
    /// </summary>
    private const float PickTargetSizePixels = 24f;
    /// <summary>
    /// Gap, in drawing units, within which a polyline's ends count as meeting for the closure test.
    /// </summary>
    private const double RectangularClosureToleranceDrawingUnits = 0.01;

    private readonly CadDrawing _editor;
    private readonly CommandHistory _log;
    private readonly Action<AdjoiningParcelInfoSelectionResult> _completed;
    private readonly bool _deferCompletion;

    /// <summary>The ordered, distinct polylines selected so far.</summary>
    private readonly List<ScPolyline> _picked = new();
    /// <summary>
    /// Latches after the first Complete, so a later Cancel or blank input cannot report a second
    /// result.
    /// </summary>
    private bool _confirmed;

    public event EventHandler? Completed;

    public AdjoiningParcelInfoSelectionCommand(CadDrawing editor, CommandHistory log,
        Action<AdjoiningParcelInfoSelectionResult> completed, bool deferCompletion = false)
    {
        _editor = editor;
        _log = log;
        _completed = completed;
        _deferCompletion = deferCompletion;
    }

    public string Name => StringTable.AdjoiningParcelInfoCommandName();
    public CadToolKind Tool => CadToolKind.Parcel2;
    public bool IsComplete { get; private set; }
    /// <summary>True while the command collects objects. Set by <see cref="Start"/>.</summary>
    public bool IsSelectingObjects { get; private set; }
    public bool IsPickingObject => IsSelectingObjects;
    public IReadOnlyList<ScPolyline> SelectedPolylines => _picked;
    public bool DeferCompletion => _deferCompletion;
    public bool PreservesSelectionAfterEnd => _deferCompletion;

    /// <summary>
    /// Tray filtering uses the same closure test as picking, so both routes accept the same
    /// polylines.
    /// </summary>
    public bool CanSelectPolyline(ScPolyline polyline)
    {
        return IsRectangular(polyline);
    }

    public void Start()
    {
        IsSelectingObjects = true;
        _log.Record(StringTable.SelectAdjoiningLinesPrompt());
        // Logs the effective tolerance, which is never below 24, not the editor's raw setting.
        _log.Record(StringTable.PickTolerancePrefix()
            + GetPickToleranceScreenPixels().ToString()
            + StringTable.PickToleranceSuffix());
        // Deferred mode drops any preselection, in both the local list and the editor, so
        // accumulation starts from nothing.
        if (_deferCompletion)
        {
            _picked.Clear();
            _editor.Selection.DeselectAll(_editor.Entities);
            return;
        }

        // Immediate mode takes closed polylines that are already selected. If there are any, it
        // finishes at once; otherwise it waits for picks.
        List<ScPolyline> preselected = _editor.Selection.SelectedEntities
            .OfType<ScPolyline>()
            .Where(IsRectangular)
            .ToList();
        if (preselected.Count > 0)
        {
            foreach (ScPolyline polyline in preselected)
            {
                AddPolyline(polyline);
            }
            FinishSelection();
        }
    }

    public bool HandleTextInput(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            // Blank input with nothing picked cancels. With at least one polyline it finishes and
            // reports success.
            if (_picked.Count == 0)
            {
                Complete(AdjoiningParcelInfoSelectionResult.Cancel());
            }
            else
            {
                FinishSelection();
            }

            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        SelectAt(point);
    }

    /// <summary>
    /// Only hit-tests here. OnSelectionPicked hit-tests the same point again and merges both
    /// results.
    /// </summary>
    public void SelectAt(ScPoint point)
    {
        OnSelectionPicked(_editor.HitTestEntities(point, GetPickToleranceScreenPixels()), point, false);
    }

    public void OnSelectionPicked(IReadOnlyList<ScEntity> entities, ScPoint point, bool isCrossing)
    {
        // Fresh hit results come first, then the caller's entities, keeping only visible ones;
        // Distinct removes entities found by both. Example: caller passes [A] and the hit test
        // returns [A, B], giving candidates [A, B].
        IReadOnlyList<ScEntity> candidates = _editor.HitTestEntities(point, GetPickToleranceScreenPixels())
            .Concat(entities)
            .Where(_editor.IsEntityVisible)
            .Distinct()
            .ToList();
        LogDiagnostics(point, candidates);
        // The first closed polyline in candidate order wins, so a point pick in this branch adds
        // at most one polyline.
        ScPolyline? polyline = candidates.OfType<ScPolyline>().FirstOrDefault(IsRectangular);
        if (polyline is not null)
        {
            OnSelectionResult(new SingleItemList<ScEntity>(polyline), CadSelectionResultKind.Picked, isCrossing);
            // In immediate mode a single accepted polyline is enough to finish. Deferred mode
            // keeps collecting.
            if (!_deferCompletion && _picked.Count >= 1)
            {
                FinishSelection();
            }
            return;
        }

        // No closed polyline was among the candidates, so all of them are forwarded. The helper's
        // predicate rejects them, which leads to the no-selection messages below.
        OnSelectionResult(candidates, CadSelectionResultKind.Picked, isCrossing);
    }

    public void SelectWindow(ScPoint firstCorner, ScPoint secondCorner, bool isCrossing)
    {
        OnSelectionResult(
            _editor.SelectEntitiesInBox(firstCorner, secondCorner, isCrossing).ToList(),
            isCrossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window,
            false);
    }

    public void OnSelectionResult(
        IReadOnlyList<ScEntity> picked,
        CadSelectionResultKind kind,
        bool isCrossing)
    {
        // A copy of the current picks is handed to the helper. _picked is rebuilt from that list
        // after the call, while the returned list is used only for the counts in the messages.
        List<ScEntity> currentEntities = _picked.Cast<ScEntity>().ToList();
        IReadOnlyList<ScEntity> pickedItems = SelectionHelpers.SelectEntities(
            _editor,
            currentEntities,
            picked,
            isCrossing,
            entity => entity is ScPolyline polyline && IsRectangular(polyline));
        _picked.Clear();
        _picked.AddRange(currentEntities.OfType<ScPolyline>());
        _log.Record(SelectionHelpers.BuildSelectionMessage(kind, pickedItems.Count, _picked.Count, isCrossing));
        // Nothing was accepted. The extra no-candidates line appears only when the input list
        // itself was empty; the user is then prompted again.
        if (pickedItems.Count == 0)
        {
            if (picked.Count == 0)
            {
                _log.Record(StringTable.NoSelectionCandidates());
            }
            _log.Record(StringTable.PickObjectPrompt());
            return;
        }

        // Example: 3 held polylines log "3" followed by the suffix, while exactly one logs the
        // singular message.
        _log.Record(_picked.Count != 1
            ? $"{_picked.Count}{StringTable.LinesAcceptedSuffix()}"
            : StringTable.OneLineAccepted());
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool isDark)
    {
    }

    public void Cancel()
    {
        IsSelectingObjects = false;
        Complete(AdjoiningParcelInfoSelectionResult.Cancel());
    }

    /// <summary>
    /// Duplicates are detected by Id rather than by reference, so the same polyline is never held
    /// twice.
    /// </summary>
    private void AddPolyline(ScPolyline polyline)
    {
        if (_picked.Any(existing => existing.Id == polyline.Id))
        {
            return;
        }

        _picked.Add(polyline);
        _editor.Selection.SetSelection(_editor.Entities, polyline);
    }

    /// <summary>
    /// Ends selection mode and builds the result. An empty list gives a failure result; otherwise
    /// distinct parcel numbers are gathered for the summary.
    /// </summary>
    private void FinishSelection()
    {
        IsSelectingObjects = false;
        if (_picked.Count == 0)
        {
            Complete(AdjoiningParcelInfoSelectionResult.Failure(
                StringTable.NoAdjoiningLinesSelected()));
            return;
        }

        List<string> parcelNumbers = new();
        foreach (ScPolyline polyline in _picked)
        {
            // lotInfo is used whether or not the read returned true. A null LotNumber becomes an
            // empty string and is then skipped.
            LotInfoBuilder.TryReadLotInfo(polyline, out LotInfoEntity lotInfo);
            string parcelNumber = lotInfo.LotNumber?.Trim() ?? string.Empty;
            // Numbers are trimmed and compared case-insensitively, so " 12a " and "12A" produce
            // one entry, "12a".
            if (!string.IsNullOrWhiteSpace(parcelNumber)
                && !parcelNumbers.Contains(parcelNumber, StringComparer.OrdinalIgnoreCase))
            {
                parcelNumbers.Add(parcelNumber);
            }

            _log.Record(
                $"{StringTable.CandidateDiagnosticPrefix()}{polyline.Id.ToString()}" +
                $"{StringTable.TypeLabel()}{polyline.GetType().Name}" +
                $"{StringTable.LayerLabel()}{polyline.LayerName}" +
                $"{StringTable.ClosedLabel()}{polyline.IsClosed}" +
                $"{StringTable.RectangularLabel()}{IsRectangular(polyline)}{StringTable.DiagnosticSuffix()}");
        }

        string normalizedParcelNumbers = string.Join(StringTable.ListSeparator(), parcelNumbers);
        string summary = $"{_picked.Count}{StringTable.LinesSelectedSuffix()}"
            + (string.IsNullOrWhiteSpace(normalizedParcelNumbers)
                ? string.Empty
                : StringTable.ParcelNumbersPrefix() + normalizedParcelNumbers +
                  StringTable.ParcelNumbersSuffix());
        // The parcel-number field is filled only when exactly one polyline is held. Ids and
        // handles are joined in pick order with the same separator, so each position in one list
        // matches the same position in the other.
        Complete(AdjoiningParcelInfoSelectionResult.Success(
            summary,
            _picked.Count == 1 ? normalizedParcelNumbers : string.Empty,
            string.Join(StringTable.LineSeparator(),
                _picked.Select(polyline => polyline.Id.ToString())),
            string.Join(StringTable.LineSeparator(), _picked.Select(polyline => polyline.EnsureHandle())),
            _picked.Count != 1
                ? $"{_picked.Count}{StringTable.MultipleLinesSelectedSuffix()}"
                : StringTable.OneLineSelected()));
    }

    /// <summary>
    /// Example: an editor tolerance of 5 gives 24 and one of 30 gives 30. The inner Max(1, …) only
    /// matters when that value is below 1, and the outer floor of 24 still applies.
    /// </summary>
    private float GetPickToleranceScreenPixels()
    {
        return MathF.Max(MathF.Max(1f, _editor.PickToleranceScreenPixels), PickTargetSizePixels);
    }

    /// <summary>
    /// Acceptance rests only on GeometryOps.IsPolygonClosed with the 0.01 tolerance; no other shape
    /// test is made here.
    /// </summary>
    private static bool IsRectangular(ScPolyline polyline)
    {
        return GeometryOps.IsPolygonClosed(polyline, RectangularClosureToleranceDrawingUnits);
    }

    /// <summary>
    /// Logs the pick point, the effective tolerance and the candidate count, then one detail line
    /// per candidate.
    /// </summary>
    private void LogDiagnostics(ScPoint point, IReadOnlyList<ScEntity> entities)
    {
        _log.Record(
            $"{StringTable.PickDiagnosticPrefix()}{point.PreciseX.ToString()}" +
            $"{StringTable.ListSeparator()}{point.PreciseY.ToString()}" +
            $"{StringTable.ToleranceLabel()}{GetPickToleranceScreenPixels().ToString()}" +
            $"{StringTable.CandidateCountLabel()}{entities.Count}{StringTable.DiagnosticSuffix()}");

        if (entities.Count == 0)
        {
            _log.Record(StringTable.NoEntitiesAtPoint());
            return;
        }

        // Detail lines are capped at the first eight candidates to keep the log short when many
        // entities overlap.
        foreach (ScEntity entity in entities.Take(8))
        {
            string rectangularText = RectangularText(entity);
            string geometry;
            if (entity is ScPolyline polyline)
            {
                geometry =
                    $"{StringTable.PolylineGeometryPrefix()}{polyline.Vertices.Count}" +
                    $"{StringTable.ClosedLabel()}{polyline.IsClosed}" +
                    $"{StringTable.RectangularLabel()}{IsRectangular(polyline)}";
            }
            else
            {
                geometry = StringTable.NotPolyline();
            }

            _log.Record(
                $"{StringTable.EntityDiagnosticPrefix()}{entity.Id.ToString()}" +
                $"{StringTable.TypeLabel()}{entity.GetType().Name}" +
                $"{StringTable.LayerLabel()}{entity.LayerName}" +
                $"{StringTable.GeometryLabel()}{geometry}" +
                $"{StringTable.RectangularStatusLabel()}{rectangularText}{StringTable.DiagnosticSuffix()}");
        }
    }

    private static string RectangularText(ScEntity entity)
    {
        if (entity is not ScPolyline polyline)
        {
            return StringTable.NotPolyline();
        }

        if (!IsRectangular(polyline))
        {
            return StringTable.NotRectangular();
        }

        return StringTable.Rectangular();
    }

    /// <summary>
    /// Sets both flags, then calls the callback before raising Completed. Handlers of the event
    /// therefore see state the callback may already have changed.
    /// </summary>
    private void Complete(AdjoiningParcelInfoSelectionResult result)
    {
        if (_confirmed)
        {
            return;
        }

        _confirmed = true;
        IsComplete = true;
        _completed(result);
        Completed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Each pick is checked against the dialog snapshot. A rejected pick re-prompts and keeps the
/// command active, while an accepted pick runs the executor once and ends the command, whether or
/// not that run succeeded.
/// </summary>
public sealed class AdjoiningParcelInfoCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _editor;
    private readonly CadNodSidecarData _sidecar;
    private readonly CommandHistory _log;
    private readonly AdjoiningParcelInfoDialogSnapshot _dialog;
    private readonly Action<AdjoiningParcelInfoExecutionResult>? _completed;
    private readonly AdjoiningParcelExecutor _service = new();
    private bool _isComplete;

    public AdjoiningParcelInfoCommand(
        CadDrawing editor,
        CadNodSidecarData sidecar,
        CommandHistory log,
        AdjoiningParcelInfoDialogSnapshot dialog,
        Action<AdjoiningParcelInfoExecutionResult>? completed = null)
    {
        _editor = editor;
        _sidecar = sidecar;
        _log = log;
        _dialog = dialog;
        _completed = completed;
    }

    public string Name => StringTable.AdjoiningParcelInfoCommandName();
    public CadToolKind Tool => CadToolKind.Parcel2;
    public bool IsComplete { get => _isComplete; private set => _isComplete = value; }
    public bool IsPickingObject => !IsComplete;

    public void Start()
    {
        _log.Record(StringTable.PickAdjoiningPolylinePrompt());
    }

    public bool HandleTextInput(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            IsComplete = true;
            _log.Record(StringTable.ClosingAdjoiningParcelInfo());
            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        // A pick is rejected when validation fails or no polyline comes back. The rejection
        // message is logged, followed by a fresh prompt.
        if (!AdjoiningParcelExecutor.TryValidateSelection(
                _editor.HitTestEntityWithTolerance(point, _editor.PickToleranceScreenPixels),
                _dialog,
                out ScPolyline? polyline,
                out string rejectionMessage)
            || polyline is null)
        {
            _log.Record(rejectionMessage);
            _log.Record(StringTable.PickAdjoiningPolylinePrompt());
            return;
        }

        AdjoiningParcelInfoExecutionResult result = _service.Execute(_editor, _sidecar, polyline, _dialog);
        _log.Record(result.Message);
        if (result.Succeeded)
        {
            // The label figure is the sum of parcel labels and corner labels. Example: 2 parcel
            // labels and 4 corner labels are logged as 6.
            _log.Record(
                $"{StringTable.AdjoiningParcelSummaryPrefix()}{result.AdjoiningSegmentCount}" +
                $"{StringTable.LabelCountLabel()}{result.ParcelLabelCount + result.CornerLabelCount}" +
                $"{StringTable.MonumentCountLabel()}{result.CornerMonumentCount}{StringTable.DiagnosticSuffix()}");
        }

        // The optional callback also receives failed results, so callers must check Succeeded
        // themselves.
        _completed?.Invoke(result);
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool isDark)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
    }
}
